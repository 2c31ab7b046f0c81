using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldaZa.DST_210SB_Monitor
{
    /// <summary>
    /// Starts the device search, connects to the chosen device and writes what it sends and the
    /// connection's status to the console.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// エントリーポイント
        /// </summary>
        [STAThread]
        static void Main()
        {
            //選択された測定器の情報
            AdvertisementWatcherInformation selectDevice = new AdvertisementWatcherInformation();
            Application.Run(new DeviceSearch(selectDevice));

            // Cancel clears the object and closing the window leaves it empty: address 0 means
            // no device was chosen.
            if (selectDevice.BluetoothDeviceAddrss_ulong == 0)
            {
                return;
            }
            Console.WriteLine(selectDevice.Name + "(" + selectDevice.BluetoothDeviceAddrss_string + ")");

            BluetoothLE bluetoothLE = new BluetoothLE(rcvData => Console.WriteLine(rcvData));
            bluetoothLE.Subscribe(new StatusObserver());
            // ConnectDevice is async void: it runs on the thread pool, since the dialog's message
            // loop has ended.
            Task.Run(() => bluetoothLE.ConnectDevice(selectDevice));

            //Enterで切断して終了
            Console.ReadLine();
            bluetoothLE.DisconnectBleDevice();
        }

        /// <summary>
        /// 接続状態を表示する
        /// </summary>
        private class StatusObserver : IObserver<int>
        {
            public void OnNext(int status) => Console.WriteLine((BluetoothLE.ConnectionProcessStatus)status);

            public void OnError(Exception error) => Console.WriteLine(error.Message);

            public void OnCompleted()
            {
            }
        }
    }
}
