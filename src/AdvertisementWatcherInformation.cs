using System;

namespace EldaZa.DST_210SB_Monitor
{
    /// <summary>
    /// AdvertisementWatcherから取得できる情報を格納する構造体
    /// </summary>
    public class AdvertisementWatcherInformation
    {
        /// <summary>
        /// デバイスのMACアドレス
        /// </summary>
        public string BluetoothDeviceAddrss_string { get; set; }

        /// <summary>
        /// Bluetoothデバイスの名前
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// サービスのUUID
        /// </summary>
        public Guid ServiceUuid { get; set; }

        /// <summary>
        /// デバイスのMACアドレス(数値)
        /// </summary>
        public ulong BluetoothDeviceAddrss_ulong { get; set; }

        /// <summary>
        /// データの初期化
        /// </summary>
        /// <returns></returns>
        public void Clear()
        {
            // Resets every property to its default so the object can hold the next advertisement
            // found.
            BluetoothDeviceAddrss_string = null;
            Name = null;
            // Guid.Empty, meaning no service UUID has been recorded.
            ServiceUuid = Guid.Empty;
            // 0 marks an unset address. ConnectDevice passes this value to
            // FromBluetoothAddressAsync unchanged.
            BluetoothDeviceAddrss_ulong = 0;
        }

    }
}
