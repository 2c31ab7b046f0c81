using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The dialogs and the stand-in's threads run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaZa.DST_210SB_Monitor
{
    public class DeviceSearchTests
    {
        public DeviceSearchTests()
        {
            Environment.SetEnvironmentVariable("BLE_DEVICES", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt"));
        }

        /// <summary>
        /// Looks a control up by its Name among the form's direct children; an unknown name gives
        /// null, which the cast passes through, so the test fails where the control is first used.
        /// </summary>
        private static T Find<T>(Form dialog, string name) where T : Control => (T)dialog.Controls[name];

        /// <summary>
        /// Presses the search button, checks that the searching picture shows, and pumps the
        /// dialog's messages until the scan has ended.
        /// </summary>
        private static void Search(DeviceSearch dialog)
        {
            dialog.Show();
            Find<Button>(dialog, "btnStartSeaech").PerformClick();
            Assert.True(Find<PictureBox>(dialog, "pictureBox1").Visible && Find<Label>(dialog, "label1").Visible);
            Stopwatch watch = Stopwatch.StartNew();
            while (!Find<Button>(dialog, "btnStartSeaech").Enabled)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the scan did not end");
                // The test thread created the dialog, so without DoEvents its queued messages
                // would not be handled while this loop waits; the 30-second check turns a scan
                // that never ends into a failure.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.False(Find<PictureBox>(dialog, "pictureBox1").Visible || Find<Label>(dialog, "label1").Visible);
        }

        [Fact]
        public void SearchListsEachMatchingDeviceOnce()
        {
            using (DeviceSearch dialog = new DeviceSearch(new AdvertisementWatcherInformation()))
            {
                Search(dialog);
                ListBox list = Find<ListBox>(dialog, "lstbDeviceList");
                Assert.Equal(new[] { "DST-210SB-0001(00:11:aa:bb:22:33)", "DST-210SB-0003(00:11:aa:bb:22:55)" }, list.Items.Cast<string>());
                Button connect = Find<Button>(dialog, "btnConnectDevice");
                Assert.False(connect.Enabled);
                list.SelectedIndex = 0;
                Assert.True(connect.Enabled);
            }
        }

        [Fact]
        public void ConnectButtonHandsTheChosenDeviceToTheCaller()
        {
            AdvertisementWatcherInformation chosen = new AdvertisementWatcherInformation();
            using (DeviceSearch dialog = new DeviceSearch(chosen))
            {
                Search(dialog);
                Find<ListBox>(dialog, "lstbDeviceList").SelectedIndex = 1;
                Find<Button>(dialog, "btnConnectDevice").PerformClick();
                Assert.Equal("DST-210SB-0003", chosen.Name);
                Assert.Equal("00:11:aa:bb:22:55", chosen.BluetoothDeviceAddrss_string);
                // The number is the same address as the text: 00:11:aa:bb:22:55 read as hex is
                // 0x0011AABB2255.
                Assert.Equal(0x0011AABB2255UL, chosen.BluetoothDeviceAddrss_ulong);
                Assert.True(dialog.IsDisposed);
            }
        }

        [Fact]
        public void CancelClearsTheCallersDevice()
        {
            // Filled beforehand so that Cancel clearing all three fields can be seen; Cancel needs
            // no search first.
            AdvertisementWatcherInformation chosen = new AdvertisementWatcherInformation
            {
                Name = "DST-210SB-0001",
                BluetoothDeviceAddrss_string = "00:11:aa:bb:22:33",
                BluetoothDeviceAddrss_ulong = 0x0011AABB2233,
            };
            using (DeviceSearch dialog = new DeviceSearch(chosen))
            {
                dialog.Show();
                Find<Button>(dialog, "btnCancel").PerformClick();
                Assert.Null(chosen.Name);
                Assert.Null(chosen.BluetoothDeviceAddrss_string);
                Assert.Equal(0UL, chosen.BluetoothDeviceAddrss_ulong);
                Assert.True(dialog.IsDisposed);
            }
        }
    }
}
