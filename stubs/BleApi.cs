// Stand-in for the Windows BLE plug-in (BleApi) and the toys in range, which these machines lack:
// only the calls SolvaVikTools makes, over simulated toys. No toy answers by itself: whoever plays
// the toys' part puts them in range (PutInRange), reads what they received (Received) and makes
// them send (SendFromToy).
using System.Collections.Generic;

namespace Brilenor.UnityKit.WinBle
{
    public class BleApi
    {
        public enum ScanStatus
        {
            PROCESSING,
            AVAILABLE,
            FINISHED
        }

        public struct DeviceUpdate
        {
            public string id;
            public string name;
            public bool nameUpdated;
            public string address;
            public bool addressUpdated;
            public bool isConnected;
            public bool isConnectedUpdated;
            public int type;
            public uint data1;
            public ushort data2;
            public ushort data3;
        }

        public struct Service
        {
            public string id;
            public string uuid;
        }

        public struct Characteristic
        {
            public string id;
            public string uuid;
        }

        public struct BLEData
        {
            public string deviceId;
            public string serviceUuid;
            public string characteristicUuid;
            public byte[] buf;
            public short size;
        }

        public struct ToyConnectResult
        {
            public string id;
            public bool result;
        }

        private static Dictionary<string, DeviceUpdate> toysInRange = new Dictionary<string, DeviceUpdate>();
        private static Dictionary<string, List<byte[]>> received = new Dictionary<string, List<byte[]>>();
        private static Queue<DeviceUpdate> deviceQueue = new Queue<DeviceUpdate>();
        private static Queue<Service> serviceQueue = new Queue<Service>();
        private static Queue<Characteristic> characteristicQueue = new Queue<Characteristic>();
        private static Queue<ToyConnectResult> connectQueue = new Queue<ToyConnectResult>();
        private static Queue<BLEData> dataQueue = new Queue<BLEData>();
        private static bool scanning;
        private static bool scanningServices;
        private static bool scanningCharacteristics;

        public static bool BLEIsSupported()
        {
            return true;
        }

        public static void StartDeviceScan()
        {
            foreach (DeviceUpdate toy in toysInRange.Values)
            {
                deviceQueue.Enqueue(toy);
            }
            scanning = true;
        }

        public static void StopDeviceScan()
        {
            deviceQueue.Clear();
        }

        public static ScanStatus PollDevice(ref DeviceUpdate device)
        {
            return Poll(deviceQueue, out device, ref scanning);
        }

        public static void ScanServices(string deviceId)
        {
            if (toysInRange.ContainsKey(deviceId))
            {
                serviceQueue.Enqueue(new Service { id = deviceId, uuid = Uuid(toysInRange[deviceId], 0) });
            }
            scanningServices = true;
        }

        public static ScanStatus PollService(out Service service)
        {
            return Poll(serviceQueue, out service, ref scanningServices);
        }

        // the toy's write and read characteristics: its service's first group +1 and +2
        public static void ScanCharacteristics(string deviceId, string serviceUuid)
        {
            if (toysInRange.ContainsKey(deviceId))
            {
                characteristicQueue.Enqueue(new Characteristic { id = deviceId, uuid = Uuid(toysInRange[deviceId], 1) });
                characteristicQueue.Enqueue(new Characteristic { id = deviceId, uuid = Uuid(toysInRange[deviceId], 2) });
            }
            scanningCharacteristics = true;
        }

        public static ScanStatus PollCharacteristic(out Characteristic characteristic)
        {
            return Poll(characteristicQueue, out characteristic, ref scanningCharacteristics);
        }

        public static bool SubscribeCharacteristic(string deviceId, string serviceUuid, string characteristicUuid, bool block)
        {
            bool inRange = toysInRange.ContainsKey(deviceId);
            connectQueue.Enqueue(new ToyConnectResult { id = deviceId, result = inRange });
            return inRange;
        }

        public static void Disconnect(string deviceId, string serviceUuid, string characteristicUuid)
        {
            connectQueue.Enqueue(new ToyConnectResult { id = deviceId, result = false });
        }

        public static bool GetToyConnected(out ToyConnectResult result)
        {
            return connectQueue.TryDequeue(out result);
        }

        public static void SendData(in BLEData data)
        {
            byte[] bytes = new byte[data.size];
            System.Array.Copy(data.buf, bytes, data.size);
            Received(data.deviceId).Add(bytes);
        }

        public static bool PollData(out BLEData data)
        {
            return dataQueue.TryDequeue(out data);
        }

        public static void Quit()
        {
            toysInRange.Clear();
        }

        // for the one playing the toys' part

        public static void PutInRange(DeviceUpdate toy)
        {
            toysInRange[toy.id] = toy;
        }

        public static List<byte[]> Received(string deviceId)
        {
            if (!received.ContainsKey(deviceId))
            {
                received.Add(deviceId, new List<byte[]>());
            }
            return received[deviceId];
        }

        // what the toy sends arrives zero-padded in a 512-byte buf, as the plug-in gives it
        public static void SendFromToy(string deviceId, byte[] bytes)
        {
            BLEData data = new BLEData { deviceId = deviceId, buf = new byte[512], size = (short)bytes.Length };
            bytes.CopyTo(data.buf, 0);
            dataQueue.Enqueue(data);
        }

        // one AVAILABLE for each queued result, then FINISHED once
        private static ScanStatus Poll<T>(Queue<T> queue, out T result, ref bool scanning)
        {
            if (queue.TryDequeue(out result))
            {
                return ScanStatus.AVAILABLE;
            }
            if (!scanning)
            {
                return ScanStatus.PROCESSING;
            }
            scanning = false;
            return ScanStatus.FINISHED;
        }

        private static string Uuid(DeviceUpdate toy, uint offset)
        {
            return "{" + (toy.data1 + offset).ToString("X8") + "-" + toy.data2.ToString("X4") + "-" + toy.data3.ToString("X4") + "-BBD5-A6920E4C5653}";
        }
    }
}
