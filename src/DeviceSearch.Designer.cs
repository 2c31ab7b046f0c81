#nullable disable
namespace EldaZa.DST_210SB_Monitor
{
    partial class DeviceSearch
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceSearch));
            lstbDeviceList = new System.Windows.Forms.ListBox();
            btnStartSeaech = new System.Windows.Forms.Button();
            btnConnectDevice = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            tmrScanTimer = new System.Windows.Forms.Timer(components);
            pictureBox1 = new System.Windows.Forms.PictureBox();
            label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // lstbDeviceList
            // 
            lstbDeviceList.Font = new System.Drawing.Font("Yu Gothic UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            lstbDeviceList.FormattingEnabled = true;
            lstbDeviceList.ItemHeight = 25;
            lstbDeviceList.Location = new System.Drawing.Point(12, 62);
            lstbDeviceList.Name = "lstbDeviceList";
            lstbDeviceList.Size = new System.Drawing.Size(380, 279);
            lstbDeviceList.TabIndex = 0;
            lstbDeviceList.SelectedIndexChanged += lstbDeviceList_SelectedIndexChanged;
            // 
            // btnStartSeaech
            // 
            btnStartSeaech.Location = new System.Drawing.Point(12, 12);
            btnStartSeaech.Name = "btnStartSeaech";
            btnStartSeaech.Size = new System.Drawing.Size(96, 33);
            btnStartSeaech.TabIndex = 1;
            btnStartSeaech.Text = "検索開始";
            btnStartSeaech.UseVisualStyleBackColor = true;
            btnStartSeaech.Click += btnStartSeaech_Click;
            // 
            // btnConnectDevice
            // 
            btnConnectDevice.Enabled = false;
            btnConnectDevice.Location = new System.Drawing.Point(57, 377);
            btnConnectDevice.Name = "btnConnectDevice";
            btnConnectDevice.Size = new System.Drawing.Size(100, 40);
            btnConnectDevice.TabIndex = 2;
            btnConnectDevice.Text = "機器接続";
            btnConnectDevice.UseVisualStyleBackColor = true;
            btnConnectDevice.Click += btnConnectDevice_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(245, 377);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(100, 40);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "キャンセル";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // tmrScanTimer
            // 
            tmrScanTimer.Interval = 3000;
            tmrScanTimer.Tick += tmrScanTimer_Tick;
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = System.Drawing.SystemColors.Window;
            pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            pictureBox1.Image = (System.Drawing.Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.Location = new System.Drawing.Point(158, 157);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(88, 88);
            pictureBox1.TabIndex = 4;
            pictureBox1.TabStop = false;
            pictureBox1.Visible = false;
            // 
            // label1
            // 
            label1.BackColor = System.Drawing.SystemColors.Window;
            label1.Location = new System.Drawing.Point(183, 194);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(43, 15);
            label1.TabIndex = 5;
            label1.Text = "検索中";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            label1.Visible = false;
            // 
            // DeviceSearch
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(404, 441);
            Controls.Add(label1);
            Controls.Add(pictureBox1);
            Controls.Add(btnCancel);
            Controls.Add(btnConnectDevice);
            Controls.Add(btnStartSeaech);
            Controls.Add(lstbDeviceList);
            MaximizeBox = false;
            MdiChildrenMinimizedAnchorBottom = false;
            MinimizeBox = false;
            Name = "DeviceSearch";
            ShowIcon = false;
            Text = "機器検索";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ListBox lstbDeviceList;
        private System.Windows.Forms.Button btnStartSeaech;
        private System.Windows.Forms.Button btnConnectDevice;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Timer tmrScanTimer;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label1;
    }
}
