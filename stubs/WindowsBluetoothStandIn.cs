// Stand-in for the Windows Bluetooth LE stack (WinRT) and the measuring device, which these
// machines lack. It holds only the types and members that BluetoothLE.cs and DeviceSearch.cs call.
// The devices in range are read from the text file named by the environment variable BLE_DEVICES,
// one a line: address (12 hex digits)|local name|service UUID|payload|payload|...
// Blank lines and lines starting with '#' are skipped; no variable or no file means no devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly Buffer buffer;
        private int position;

        private DataReader(Buffer buffer)
        {
            this.buffer = buffer;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader((Buffer)buffer);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(buffer.Bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    /// <summary>
    /// One line of the BLE_DEVICES file: a device in range.
    /// </summary>
    internal class StandInDevice
    {
        /// <summary>
        /// Milliseconds between two advertisement rounds, and between two payloads.
        /// </summary>
        internal const int INTERVAL = 200;

        internal ulong Address;
        internal string Name;
        internal Guid? ServiceUuid;
        internal string[] Payloads;

        internal static List<StandInDevice> InRange()
        {
            string path = Environment.GetEnvironmentVariable("BLE_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<StandInDevice>();
            }
            return File.ReadAllLines(path)
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split('|'))
                .Select(fields => new StandInDevice
                {
                    Address = Convert.ToUInt64(fields[0].Trim(), 16),
                    Name = fields.Length > 1 ? fields[1] : "",
                    ServiceUuid = fields.Length > 2 && fields[2].Trim() != "" ? Guid.Parse(fields[2]) : null,
                    Payloads = fields.Skip(3).ToArray(),
                })
                .ToList();
        }

        /// <summary>
        /// Completes on a thread-pool thread, as the WinRT calls do.
        /// </summary>
        internal static Task<T> Later<T>(Func<T> result) => Task.Run(result);
    }

    public class BluetoothLEDevice : IDisposable
    {
        /// <summary>
        /// The listed device at this address when it was opened, or null when none answers.
        /// </summary>
        internal readonly StandInDevice Device;

        private BluetoothLEDevice(StandInDevice device)
        {
            Device = device;
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
            => StandInDevice.Later(() => bluetoothAddress == 0 ? null
                : new BluetoothLEDevice(StandInDevice.InRange().FirstOrDefault(device => device.Address == bluetoothAddress)));

        /// <summary>
        /// cacheMode is ignored in this stub, whereas Windows reads from its cache with Cached and
        /// asks the device with Uncached.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
            => StandInDevice.Later(() =>
            {
                if (Device == null)
                {
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]);
                }
                ConnectionStatus = BluetoothConnectionStatus.Connected;
                return new GattDeviceServicesResult(GattCommunicationStatus.Success,
                    Device.ServiceUuid == serviceUuid ? new[] { new GattDeviceService(this, serviceUuid) } : new GattDeviceService[0]);
            });

        /// <summary>
        /// Runs a payload's notification while the link is up; false once it has dropped.
        /// </summary>
        internal bool WhileConnected(Action send)
        {
            lock (this)
            {
                if (ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    return false;
                }
                send();
                return true;
            }
        }

        /// <summary>
        /// Drops the link once: Disconnected, then ConnectionStatusChanged.
        /// </summary>
        internal void EndLink()
        {
            lock (this)
            {
                if (ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    return;
                }
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            }
            ConnectionStatusChanged?.Invoke(this, null);
        }

        /// <summary>
        /// A closed device raises no more events; the open service keeps the link, as on Windows.
        /// </summary>
        public void Dispose() => ConnectionStatusChanged = null;
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        /// <summary>
        /// Always Success in this stub, unlike Windows, where a characteristic lookup can fail and
        /// report Unreachable or another failure status.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattSession : IDisposable
    {
        private readonly BluetoothLEDevice device;

        internal GattSession(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public void Dispose() => device.EndLink();
    }

    public class GattDeviceService : IDisposable
    {
        private static readonly Guid UART_SERVICE = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        private static readonly Guid TX_CHARACTERISTIC = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");

        internal readonly BluetoothLEDevice Device;
        private readonly Guid uuid;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
        {
            Device = device;
            this.uuid = uuid;
            Session = new GattSession(device);
        }

        public GattSession Session { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
            => StandInDevice.Later(() => new GattCharacteristicsResult(uuid == UART_SERVICE && characteristicUuid == TX_CHARACTERISTIC
                ? new[] { new GattCharacteristic(this) } : new GattCharacteristic[0]));

        public void Dispose() => Device.EndLink();
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattCharacteristic
    {
        internal GattCharacteristic(GattDeviceService service)
        {
            Service = service;
        }

        public GattDeviceService Service { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// With Notify, a background thread sends the device's payloads one by one as ASCII; after
        /// the last one the link drops.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
            => StandInDevice.Later(() =>
            {
                // Only Notify has an effect here: writing None returns Success but does not stop a
                // payload thread that is already running, unlike Windows, where writing None turns
                // notifications off.
                if (value == GattClientCharacteristicConfigurationDescriptorValue.Notify)
                {
                    BluetoothLEDevice device = Service.Device;
                    new Thread(() =>
                    {
                        foreach (string payload in device.Device.Payloads)
                        {
                            Thread.Sleep(StandInDevice.INTERVAL);
                            var args = new GattValueChangedEventArgs(new Storage.Streams.Buffer(Encoding.ASCII.GetBytes(payload)));
                            if (!device.WhileConnected(() => ValueChanged?.Invoke(this, args)))
                            {
                                return;
                            }
                        }
                        device.EndLink();
                    }) { IsBackground = true }.Start();
                }
                return GattCommunicationStatus.Success;
            });
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(StandInDevice device)
        {
            LocalName = device.Name;
            ServiceUuids = device.ServiceUuid.HasValue ? new List<Guid> { device.ServiceUuid.Value } : new List<Guid>();
        }

        public string LocalName { get; }

        public IList<Guid> ServiceUuids { get; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(StandInDevice device)
        {
            BluetoothAddress = device.Address;
            Advertisement = new BluetoothLEAdvertisement(device);
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private volatile bool started;

        /// <summary>
        /// Stored but ignored in this stub, so Passive and Active scans report the same
        /// advertisements; on Windows only an Active scan requests scan responses and can receive
        /// their extra data.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>
        /// A background thread advertises each listed device in file order, round after round,
        /// until Stop.
        /// </summary>
        public void Start()
        {
            List<StandInDevice> devices = StandInDevice.InRange();
            started = true;
            new Thread(() =>
            {
                while (started)
                {
                    foreach (StandInDevice device in devices.TakeWhile(device => started))
                    {
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(device));
                    }
                    Thread.Sleep(StandInDevice.INTERVAL);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only clears the flag that the scan thread polls; this stub has no Stopped event, which
        /// Windows raises when a watcher stops.
        /// </summary>
        public void Stop() => started = false;
    }
}
