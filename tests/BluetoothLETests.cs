using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Status = EldaZa.DST_210SB_Monitor.BluetoothLE.ConnectionProcessStatus;

namespace EldaZa.DST_210SB_Monitor
{
    public class BluetoothLETests
    {
        public BluetoothLETests()
        {
            Environment.SetEnvironmentVariable("BLE_DEVICES", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt"));
        }

        /// <summary>
        /// Keeps what BluetoothLE hands on, statuses, errors and received texts, in arrival order.
        /// </summary>
        private class Recorder : IObserver<int>
        {
            public readonly BlockingCollection<object> Events = new BlockingCollection<object>();

            public void OnNext(int status) => Events.Add((Status)status);

            public void OnError(Exception error) => Events.Add(error);

            public void OnCompleted()
            {
            }

            /// <summary>
            /// Waits up to 30 seconds for each of count items; ToArray forces the waits in order,
            /// and a timeout fails the test instead of hanging it.
            /// </summary>
            public object[] Take(int count) => Enumerable.Range(0, count).Select(_ =>
            {
                Assert.True(Events.TryTake(out object next, TimeSpan.FromSeconds(30)), "nothing more arrived");
                return next;
            }).ToArray();
        }

        /// <summary>
        /// Connects as the program does: ConnectDevice runs on the thread pool.
        /// </summary>
        private static void Connect(BluetoothLE bluetoothLE, ulong address)
            => Task.Run(() => bluetoothLE.ConnectDevice(new AdvertisementWatcherInformation { BluetoothDeviceAddrss_ulong = address }));

        /// <summary>
        /// Connects to the address with one recorder for both the received texts and the statuses.
        /// </summary>
        private static Recorder Connected(ulong address)
        {
            Recorder recorder = new Recorder();
            BluetoothLE bluetoothLE = new BluetoothLE(recorder.Events.Add);
            bluetoothLE.Subscribe(recorder);
            Connect(bluetoothLE, address);
            return recorder;
        }

        [Fact]
        public void ConnectPassesEachPayloadThenReportsTheDrop()
        {
            Assert.Equal(new object[] { Status.Success, "12.3", "12.5", "12.4", Status.Disconnect }, Connected(0x0011AABB2233).Take(5));
        }

        [Fact]
        public void FailedConnectionsAreReported()
        {
            Assert.Equal(Status.PreprocessingError, Connected(0).Take(1)[0]);
            Assert.Equal(Status.ServiceError, Connected(0x665544332211).Take(1)[0]);
            Assert.IsAssignableFrom<Exception>(Connected(0xC0FFEE000002).Take(1)[0]);
        }

        [Fact]
        public void DisconnectOnRequestStopsThePayloads()
        {
            Recorder recorder = new Recorder();
            BluetoothLE bluetoothLE = null;
            bluetoothLE = new BluetoothLE(text =>
            {
                recorder.Events.Add(text);
                bluetoothLE.DisconnectBleDevice();
            });
            bluetoothLE.Subscribe(recorder);
            Connect(bluetoothLE, 0x0011AABB2233);
            Assert.Equal(new object[] { Status.Success, "12.3", Status.Disconnect }, recorder.Take(3));
            Assert.False(recorder.Events.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void UnsubscribedObserverGetsNothing()
        {
            Recorder dropped = new Recorder();
            Recorder kept = new Recorder();
            BluetoothLE bluetoothLE = new BluetoothLE(text => { });
            // Disposing the subscription at once must detach this observer before the connection
            // produces any status.
            bluetoothLE.Subscribe(dropped).Dispose();
            bluetoothLE.Subscribe(kept);
            Connect(bluetoothLE, 0);
            Assert.Equal(Status.PreprocessingError, kept.Take(1)[0]);
            Assert.Empty(dropped.Events);
        }
    }
}
