using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Storage;
using Buffer = Windows.Storage.Streams.Buffer;
using System.Timers;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;

namespace EldaZa.DST_210SB_Monitor
{
    /// <summary>
    /// Connects to one BLE device, turns on notifications for the TX characteristic and passes
    /// received text to the callback. Observers get ConnectionProcessStatus values as ints and
    /// exceptions through OnError.
    /// </summary>
    class BluetoothLE : IObservable<int>
    {
        /// <summary>
        /// 受信データコールバック処理
        /// </summary>
        /// <param name="rcvData"></param>
        public delegate void RaceiveDataEvent(string rcvData);

        /// <summary>
        /// BLE接続結果
        /// </summary>
        public enum ConnectionProcessStatus
        {
            Success = 0,                //正常終了
            Disconnect = 1,             //接続切断
            PreprocessingError = 2,     //接続前処理エラー
            ServiceError = 3,           //サービスセット取得エラー
            CharacteristicError = 4,    //キャラクタリスティック取得エラー
            CCCDError = 5,              //CCCD設定エラー
        }

        //------------------BLE接続関係---------------------//
        private BluetoothLEDevice bluetootLeDevice;                             //接続中のBLE情報
        private GattCharacteristic SelectCharacteristic;                        //キャラクタリスティック情報
        private GattDeviceService gattDeviceService;                            //デバイス情報
        /// <summary>
        /// Milliseconds: a connection attempt that has not finished within 10 seconds is reported
        /// as PreprocessingError.
        /// </summary>
        private const int PROC_TIMER_VALUE = 10000;                             //オートパワーオフ保護処理タイマ
        private RaceiveDataEvent ReceiveDataCallback;                           //受信データコールバック
        /// <summary>
        /// Static, so all instances share one pending timeout. Start does nothing while a timer
        /// exists, so a second attempt started before the first ends gets no timer of its own.
        /// </summary>
        static private System.Timers.Timer ConnectProcessTimer;                  //オートパワーオフ保護処理タイマ
        static private readonly object ConnectProcessTimerLock = new object();   //タイマ停止の排他用
        private Guid UUID_SERVICE = new Guid("6E400001B5A3F393E0A9E50E24DCCA9E");//サービス情報
        private Guid UUID_TX_DATA = new Guid("6E400003B5A3F393E0A9E50E24DCCA9E");//キャラクタリスティック情報

        //--------------------以下デリゲート関係--------------//
        List<IObserver<int>> m_observers = new List<IObserver<int>>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="callbackFunc"></param>
        public BluetoothLE(RaceiveDataEvent callbackFunc)
        {
            //受信データコールバック
            ReceiveDataCallback = callbackFunc;
        }

        /// <summary>
        /// BLE接続処理
        /// </summary>
        public async void ConnectDevice(AdvertisementWatcherInformation advertisementData)
        {
            // Stays Success unless a step fails. Success itself is reported inside the
            // characteristic branch, not by the checks below.
            ConnectionProcessStatus result = ConnectionProcessStatus.Success;

            //何かしらの理由で接続タイムアウト時の処置（10秒で接続できなかったら失敗を返す）
            ConnectProcessTimer_Start();

            // Any exception, including one from the GATT calls, closes the device, stops the timer
            // and goes to observers through OnError instead of OnNext.
            try
            {
                //デバイスのBLE情報を取得
                // The device stays open for the whole connection: DisconnectBleDevice disposes it,
                // and so do the error paths below.
                bluetootLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(advertisementData.BluetoothDeviceAddrss_ulong);
                {
                    // FromBluetoothAddressAsync gives null when no device can be opened for the
                    // address; that is reported as PreprocessingError.
                    if (bluetootLeDevice != null)
                    {
                        // キャラクタリスティックを取得
                        GattDeviceServicesResult gattDeviceServicesResult = await bluetootLeDevice.GetGattServicesForUuidAsync(UUID_SERVICE, BluetoothCacheMode.Uncached);
                        // Uncached forces a fresh read from the device rather than the system
                        // cache.
                        if (gattDeviceServicesResult.Status == GattCommunicationStatus.Success)
                        {
                            // Only the first matching service is used. A Success status with an
                            // empty list would throw here and end up in the catch.
                            gattDeviceService = gattDeviceServicesResult.Services[0];
                            GattCharacteristicsResult gattCharacteristicsResult 
                                = await gattDeviceService.GetCharacteristicsForUuidAsync(UUID_TX_DATA, BluetoothCacheMode.Uncached);
                            
                            if (gattCharacteristicsResult.Status == GattCommunicationStatus.Success)     // 成功
                            {
                                // As with the service, only the first characteristic matching
                                // UUID_TX_DATA is used.
                                SelectCharacteristic = gattCharacteristicsResult.Characteristics[0];    //キャラクタリスティック
                                // The handler is attached before the CCCD write so that
                                // notifications sent just after it are not missed.
                                SelectCharacteristic.ValueChanged += Characteristic_ValueChanged;       //受信イベントをセット
                                // A rejected write is reported as CCCDError.
                                if (await SelectCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify) == GattCommunicationStatus.Success)//Popサインセット
                                {
                                    // Disconnect detection is attached only after notifications are
                                    // set up, so earlier failures report no Disconnect.
                                    bluetootLeDevice.ConnectionStatusChanged += DeviceConnectEvent;
                                    // The timer is stopped before the notice, so a late timeout cannot
                                    // follow the Success notice.
                                    ConnectProcessTimer_Stop();
                                    SendNotice((int)ConnectionProcessStatus.Success);  // 正常処理
                                }
                                else
                                {
                                    result = ConnectionProcessStatus.CCCDError;
                                }
                            }
                            else
                            {
                                // エラー処理
                                result = ConnectionProcessStatus.CharacteristicError;
                            }
                            // Both results lie inside this block, so the assignments below drop
                            // the references early.
                            gattDeviceServicesResult = null;
                            gattCharacteristicsResult = null;
                        }
                        else
                        {
                            // Nulled after disposal, so DisconnectBleDevice and the catch do not
                            // dispose it again.
                            bluetootLeDevice.Dispose();
                            bluetootLeDevice = null;
                            result = ConnectionProcessStatus.ServiceError;
                            ConnectProcessTimer_Stop();
                        }
                    }
                    else
                    {
                        result = ConnectionProcessStatus.PreprocessingError;
                    }

                    // Every error is reported to observers. A characteristic or CCCD error also tears
                    // down the connection first.
                    if ((result == ConnectionProcessStatus.PreprocessingError) || (result == ConnectionProcessStatus.ServiceError))
                    {
                        //タイムアウト防止タイマーストップ
                        ConnectProcessTimer_Stop();

                        //エラー返却
                        SendNotice((int)result);
                    }
                    else if (result != ConnectionProcessStatus.Success)
                    {
                        //タイムアウト防止タイマーストップ
                        ConnectProcessTimer_Stop();
                        DisconnectBleDevice();
                        SendNotice((int)result);
                    }
                }
            }
            catch (Exception ex)
            {
                bluetootLeDevice?.Dispose();
                ConnectProcessTimer_Stop();
                SendError(ex);
            }
        }

        /// <summary>
        /// Bleデバイス状態変更イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void DeviceConnectEvent(BluetoothLEDevice sender, object args)
        {
            // Only Disconnected is handled. Other status changes are ignored.
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                //状態がDisconnectedならデバイスと各キャラクタリスティックは破棄
                if (bluetootLeDevice != null)
                {
                    // Only the handler is detached here. The device itself is not disposed in this
                    // method.
                    sender.ConnectionStatusChanged -= DeviceConnectEvent;
                    sender = null;
                }

                // The characteristic is assumed to exist whenever the service does, because
                // ConnectDevice sets both in the same success path.
                if (gattDeviceService != null)
                {
                    gattDeviceService = null;
                    SelectCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                    SelectCharacteristic = null;
                }


                // Forces a collection so the released WinRT objects are finalized and the device
                // is released promptly.
                System.GC.Collect();

                //状態通知
                SendNotice((int)ConnectionProcessStatus.Disconnect);    //切断
            }
        }

        /// <summary>
        /// イベントハンドラ(キャラクタリスティック 受信イベント)
        /// </summary>
        /// <param name="args"></param>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            //受信データをセットする
            var data = new byte[args.CharacteristicValue.Length];
            // Copies the whole notification payload into a byte array of the same length.
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            reader.ReadBytes(data);

            //受信データ処理
            string display = Encoding.ASCII.GetString(data);
            // Runs on the thread the notification arrives on, not the UI thread. Bytes outside
            // ASCII become '?'.
            ReceiveDataCallback(display);
        }

        /// <summary>
        /// BLE接続切断処理
        /// </summary>
        public void DisconnectBleDevice()
        {
            // Disposes the session and service reached through the characteristic first, then the
            // stored service and device. The fields keep their references after disposal.
            if (SelectCharacteristic != null)
            {
                SelectCharacteristic?.Service?.Session?.Dispose();
                SelectCharacteristic?.Service?.Dispose();
            }
            if (gattDeviceService != null)
            {
                gattDeviceService?.Dispose();
            }
            if (bluetootLeDevice != null)
            {
                bluetootLeDevice?.Dispose();
            }
        }

        /// <summary>
        /// 接続状態通知処理
        /// </summary>
        /// <param name="status"></param>
        public void SendNotice(int status)
        { 
            // Runs on whichever thread raised the event: the connect continuation, a BLE callback
            // or a timer thread.
            foreach(var observer in m_observers)
            {
                observer.OnNext(status);
            }
        }

        /// <summary>
        /// エラー通知処理
        /// </summary>
        /// <param name="err"></param>
        public void SendError(Exception err)
        {
            foreach (var observer in m_observers)
            {
                observer.OnError(err);
            }
        }

        /// <summary>
        /// commonへの登録処理
        /// </summary>
        /// <param name="observer"></param>
        /// <returns></returns>
        public IDisposable Subscribe(IObserver<int> observer)
        {
            // The same observer is never added twice, but every call still returns an Unsubscriber
            // for it.
            if (!m_observers.Contains(observer))
            {
                m_observers.Add(observer);
            }
            return new Unsubscriber(m_observers, observer);
        }

        /// <summary>
        /// Removes its observer from the shared list when disposed. Disposing it twice is harmless,
        /// because List.Remove of a missing item does nothing.
        /// </summary>
        private class Unsubscriber : IDisposable
        {
            private List<IObserver<int>> m_observers;
            private IObserver<int> m_observer;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="observers"></param>
            /// <param name="observer"></param>
            public Unsubscriber(List<IObserver<int>> observers, IObserver<int> observer)
            {
                this.m_observers = observers;
                this.m_observer = observer;
            }

            /// <summary>
            /// 後処理
            /// </summary>
            public void Dispose()
            {
                m_observers.Remove(m_observer);
            }
        }

        /// <summary>
        /// 接続処理フェールセーフ用タイマ
        /// </summary>
        private void ConnectProcessTimer_Start()
        {
            // An existing timer is neither restarted nor replaced.
            if (ConnectProcessTimer == null)
            {
                ConnectProcessTimer = new System.Timers.Timer(PROC_TIMER_VALUE);
                ConnectProcessTimer.Elapsed += ConnectProcessTimer_Timeout;
                ConnectProcessTimer.Start();
            }
        }

        /// <summary>
        /// 接続プロセス終了時にタイマー停止(フェールセーフ用オートパワーオフタイマ停止処理)
        /// </summary>
        private void ConnectProcessTimer_Stop()
        {
            // Disposes the timer and clears the field, so that the next Start creates a new one.
            // The lock keeps the timeout and the connect path from stopping it at the same time.
            lock (ConnectProcessTimerLock)
            {
                if (ConnectProcessTimer != null && ConnectProcessTimer.Enabled)
                {
                    ConnectProcessTimer.Stop();
                    ConnectProcessTimer.Elapsed -= ConnectProcessTimer_Timeout;
                    ConnectProcessTimer.Dispose();
                    ConnectProcessTimer = null;
                }
            }
        }

        /// <summary>
        /// タイムアウト処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectProcessTimer_Timeout(System.Object sender, ElapsedEventArgs e)
        {
            // Releases the timer, so the next attempt gets a new one. The connection attempt keeps
            // running and may still report its own result later.
            ConnectProcessTimer_Stop();
            SendNotice((int)ConnectionProcessStatus.PreprocessingError);    //切断
        }

    }
}
