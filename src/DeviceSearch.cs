/*
 * Lets the user pick one DST-210SB meter by scanning Bluetooth LE advertisements for a fixed
 * window, then copies the chosen device's address and name into an object the caller passed in.
 * The Start button creates a watcher. Its Received handler filters packets by service UUID and
 * name, stores each new device in detectDeviceList and posts a matching list box line to the UI
 * thread, so a device's list index and box index stay the same. The scan timer's tick, or closing
 * the form, stops and nulls the watcher, and the handler treats a null watcher as the signal to
 * drop late packets. Connect reads the selected entry through that shared index, and Cancel clears
 * the caller's object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;

namespace EldaZa.DST_210SB_Monitor
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
    public partial class DeviceSearch : System.Windows.Forms.Form
    {
        /// <summary>
        /// 検索対象デバイス名
        /// </summary>
        private const string DEVICE_NAME = "DST-210SB";

        /// <summary>
        /// アドバタイズ情報取得のタグ
        /// </summary>
        private BluetoothLEAdvertisementWatcher? advertisementWatcher;

        /// <summary>
        /// 検索で見つかったすべてのDST測定器の情報を保存
        /// </summary>
        private List<AdvertisementWatcherInformation>? detectDeviceList;

        /// <summary>
        /// 選択された測定器の情報を保存
        /// </summary>
        private AdvertisementWatcherInformation? selectDeviceInfo;

        /// <summary>
        /// Bluetooth機能付きDST測定器が見つかったことを示すフラグ
        /// </summary>
        private bool isFoundBleDevice;

        //スキャンタイマーの初期値[ms] ※デバイス検索開始後でも、2秒未満は検索中にSTOPすることがあったため、2秒としています。
        private const int SCAN_TIMER_VALUE = ( 2000 );

        //BLEのサービスUUID
        Guid UUID_SERVICE = Guid.Parse("6E400001B5A3F393E0A9E50E24DCCA9E");

        //BLEの通信方向TX(PCからデバイスへデータを送る通信路のUUID）
        Guid UUID_TX_DATA = Guid.Parse("6E400003B5A3F393E0A9E50E24DCCA9E");

        /// <summary>
        /// The designer sets this .NET 6 Form property, which net48 lacks. The dialog is no MDI
        /// parent, so the value only needs a place to stay.
        /// </summary>
        private bool MdiChildrenMinimizedAnchorBottom { get; set; }

        /// <summary>
        /// コンストラクター
        /// </summary>
        public DeviceSearch()
        {
            InitializeComponent();
        }

        /// <summary>
        /// オーバーロードコンストラクター
        /// </summary>
        /// <param name="selectDvice">選択された測定器情報</param>
        [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
        public DeviceSearch(AdvertisementWatcherInformation selectDvice)
        {
            InitializeComponent();
            // The reference is kept as passed, so Connect and Cancel change the caller's own
            // object. With the parameterless constructor this stays null and Connect does nothing.
            selectDeviceInfo = selectDvice;
        }

        /// <summary>
        /// Advertisement情報取得タグ作成
        /// </summary>
        private void AdvertisementWatcher_Start()
        {
            //測定器保存リスト
            detectDeviceList = new List<AdvertisementWatcherInformation>();

            //リストボックスを無効
            lstbDeviceList.Enabled = false;
            //リストボックス情報をクリア
            lstbDeviceList.Items.Clear();

            //BLEのadvertisement情報取ためのタグ
            advertisementWatcher = new BluetoothLEAdvertisementWatcher();

            // advertisement情報取得方式をアクティブに設定
            advertisementWatcher.ScanningMode = BluetoothLEScanningMode.Active;

            // Receivedのイベントハンドラを登録。BLEのadvertisement情報を受信するたびにAdvertisementWatcher_Receivedを呼出し
            advertisementWatcher.Received += AdvertisementWatcher_Received;

            // BLEのadvertisement情報取得開始
            advertisementWatcher.Start();

            // This overrides the 3000 ms set in the designer, so each scan lasts 2000 ms before
            // the tick ends it.
            tmrScanTimer.Interval = SCAN_TIMER_VALUE;
            tmrScanTimer.Start();    // タイマ【タイマの値で設定した時間】スタート

            // The picture and the searching label sit over the centre of the list box and stay
            // shown until the tick hides them.
            label1.Visible = true;
            pictureBox1.Visible = true;
        }

        /// <summary>
        /// BLEのadvertisement情報取得(アドバタイズのイベント毎に処理）
        /// </summary>
        /// <param name="watcher"></param>
        /// <param name="eventArgs"></param>
        private void AdvertisementWatcher_Received(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {

            // A fresh object is made for each packet, so every entry added to detectDeviceList is
            // a separate instance.
            AdvertisementWatcherInformation bleDevice = new AdvertisementWatcherInformation();
            string name = eventArgs.Advertisement.LocalName;

            // Packets that arrive after the tick or the closing of the form has stopped and nulled
            // the watcher are ignored here.
            if (advertisementWatcher != null)
            {
                // The flag is set when any advertised service UUID equals UUID_SERVICE. It is
                // cleared only after a new device is added or a new search starts, so a match from
                // one packet still counts for later packets until then.
                foreach (var serviceUuid in eventArgs.Advertisement.ServiceUuids)
                {
                    if (serviceUuid == UUID_SERVICE)
                    {
                        isFoundBleDevice = true;
                        //見つけた測定器のUUIDを格納
                        bleDevice.ServiceUuid = serviceUuid;
                    }
                }
                //サービスUUIDが一致し、デバイス名にDST-210SBが含まれていれば対象の測定器と判定
                if (isFoundBleDevice && name.Contains(DEVICE_NAME) == true)
                {
                    //見つかった測定器のアドレスをstring型に変換
                    string wk = string.Format("{0:x12}", eventArgs.BluetoothAddress);
                    //見つかった測定器のアドレスを":"で保存
                    bleDevice.BluetoothDeviceAddrss_string = wk[0].ToString() + wk[1].ToString() + ":" + wk[2].ToString() + wk[3].ToString() + ":" + wk[4].ToString() + wk[5].ToString() + ":" + wk[6].ToString() + wk[7].ToString() + ":" + wk[8].ToString() + wk[9].ToString() + ":" + wk[10].ToString() + wk[11].ToString();
                    //見つかった測定器のアドレスをulong型で保存
                    bleDevice.BluetoothDeviceAddrss_ulong = eventArgs.BluetoothAddress;
                    //見つかった測定器の"DST-210SB-" + SNをデバイス名として保存
                    bleDevice.Name = eventArgs.Advertisement.LocalName;
                    //測定器リストに新しいデバイスが見つかった場合、測定器のリストに追加
                    if (detectDeviceList.Exists(x => x.BluetoothDeviceAddrss_string == bleDevice.BluetoothDeviceAddrss_string) == false)
                    {
                        // The duplicate check compares the colon form, which is built from the
                        // address as 12 zero-padded lowercase hex digits: 0x0012AB34CD56 gives
                        // "0012ab34cd56" and then "00:12:ab:34:cd:56". BeginInvoke queues the box
                        // update on the form's thread in the same order as these adds, so box item
                        // i shows detectDeviceList[i].
                        detectDeviceList.Add(bleDevice);
                        //Bluetooth機能付きDST測定器が見つかったことを示すフラグを解除
                        isFoundBleDevice = false;
                        //見つかったDST測定器のデバイス名とアドレスを表示
                        this.BeginInvoke(new Action(() => lstbDeviceList.Items.Add(bleDevice.Name + "(" + bleDevice.BluetoothDeviceAddrss_string + ")")));
                    }
                }
            }

        }

        /// <summary>
        /// 機器接続ボタンのイベントハンドラ
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント</param>
        private void btnConnectDevice_Click(object sender, EventArgs e)
        {
            // A selection is only possible after the tick re-enables the list box, so
            // SelectedIndex points into a finished list whose entries match the box items one to
            // one.
            if (selectDeviceInfo != null && lstbDeviceList.SelectedIndex > -1)
            {
                // Only the address in both forms and the name are copied. Any ServiceUuid in the
                // caller's object is left as it was.
                selectDeviceInfo.BluetoothDeviceAddrss_string = detectDeviceList[lstbDeviceList.SelectedIndex].BluetoothDeviceAddrss_string;
                selectDeviceInfo.BluetoothDeviceAddrss_ulong = detectDeviceList[lstbDeviceList.SelectedIndex].BluetoothDeviceAddrss_ulong;
                selectDeviceInfo.Name = detectDeviceList[lstbDeviceList.SelectedIndex].Name;
                //ウィンドウを閉じる
                Close();
            }
        }

        /// <summary>
        /// キャンセルボタンのイベントハンドラ
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            //すべての引数のメモリの初期化
            if (selectDeviceInfo != null)
            {
                // The caller's object is reset through Clear before closing. Without a passed
                // object, only the window closes.
                selectDeviceInfo.Clear();
            }
            //ウィンドウを閉じる
            Close();
        }

        /// <summary>
        /// 検索中にウィンドウを閉じた場合、スキャンタイマーとBLEのAdvertisement情報取得を停止
        /// </summary>
        /// <param name="e">イベント</param>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The tick would stop the watcher, but the timer goes with the form, so it is stopped here.
            if (advertisementWatcher != null)
            {
                // A non-null watcher means a scan is still running. The timer is stopped first so
                // that no tick can fire against the watcher once it has been nulled.
                tmrScanTimer.Stop();
                advertisementWatcher.Stop();
                // Unsubscribing and nulling make any packet still in flight fall through the
                // handler's null check.
                advertisementWatcher.Received -= AdvertisementWatcher_Received;
                advertisementWatcher = null;
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// 検索開始ボタンのイベントハンドラ
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント</param>
        private void btnStartSeaech_Click(object sender, EventArgs e)
        {
            // Start stays disabled for the whole scan, so a second watcher cannot be created over
            // the running one. The tick re-enables it.
            btnStartSeaech.Enabled = false;
            // Bluetooth機能付きDST測定器が見つかったことを示すフラグを解除
            isFoundBleDevice = false;
            //機器を検索開始
            AdvertisementWatcher_Start();
        }

        /// <summary>
        /// リストボックスのイベントハンドラ
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント</param>
        private void lstbDeviceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty box or a cleared selection gives -1, which keeps Connect disabled.
            if (((ListBox)sender).SelectedIndex > -1)
            {
                btnConnectDevice.Enabled = true;
            }
            else
            {
                btnConnectDevice.Enabled = false;
            }
        }

        /// <summary>
        /// スキャンタイマーのイベントハンドラ
        /// </summary>
        /// <param name="sender">オブジェクト</param>
        /// <param name="e">イベント</param>
        private void tmrScanTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first makes the 2000 ms window fire only once per search.
            tmrScanTimer.Stop();    // タイマを停止

            //BLEのAdvertisement情報取得を停止
            advertisementWatcher.Stop();
            //イベントハンドラをクリア
            advertisementWatcher.Received -= AdvertisementWatcher_Received;
            //advertisementWatcherにnullを代入
            advertisementWatcher = null;

            //リストボックスを有効
            lstbDeviceList.Enabled = true;
            // The search controls come back only here, so the user can scan again. A new scan
            // clears the list and the box together, which keeps their indexes aligned.
            btnStartSeaech.Enabled = true;
            pictureBox1.Visible = false;
            label1.Visible = false;
            //リストボックスの機器が見つからなかった場合、エラーメッセージを表示
            if (lstbDeviceList.Items.Count == 0)
            {
                // This is shown only when the whole window found no device. The box stays empty
                // and Connect stays disabled, so the user can only search again or cancel.
                MessageBox.Show(this, "機器が見つかりませんでした。\n機器の電源状態や設定をご確認ください。", "機器検索に失敗しました", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
