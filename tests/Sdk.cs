using System;
using System.Collections.Generic;
using System.Text;

using Brilenor.UnityKit.WinBle;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

// the SDK keeps static state and SceneAwake adds "Other" once: one engine, tests one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// plays Unity's part and the toys' part for the tests
internal static class Sdk
{
    // a toy's symbol is the first group of its service
    public const uint Vibe = 0x56300001, SolacePro = 0x53500001, Gush2 = 0x47300001, Dual = 0x44300001, Flex = 0x46300001;

    /// <summary>
    /// Set on the first use of Tools, so Engine.Start runs once for all tests.
    /// </summary>
    private static bool started;

    public static SolvaVikTools Tools
    {
        get
        {
            if (!started)
            {
                started = true;
                Engine.Start();
            }
            return SolvaVikTools.Instance;
        }
    }

    public static bool RunUntil(Func<bool> until, float seconds = 5)
    {
        Engine.Run(seconds, until);
        // The condition is checked again, so callers can assert that it held rather than that time
        // ran out.
        return until();
    }

    public static BleApi.DeviceUpdate Toy(string id, uint data1, int type = 1)
    {
        // data2 and data3 fix the rest of the service id. A Vibe toy gets
        // {56300001-4BD4-A1B2-BBD5-A6920E4C5653}, and its characteristics start with 56300002 and
        // 56300003.
        return new BleApi.DeviceUpdate() { id = id, name = "Toy", nameUpdated = true, address = id, addressUpdated = true, type = type, data1 = data1, data2 = 0x4BD4, data3 = 0xA1B2 };
    }

    // a whole scan, to its end
    public static void Scan()
    {
        bool ended = false;
        UnityAction end = () => ended = true;
        SolvaVikTools.onGetToyScanEnd.AddListener(end);
        Tools.ScanDevices();
        Assert.True(RunUntil(() => ended));
        // Removed so listeners do not pile up across scans.
        SolvaVikTools.onGetToyScanEnd.RemoveListener(end);
    }

    public static void Find(string id, uint data1)
    {
        BleApi.PutInRange(Toy(id, data1));
        Scan();
        Assert.Contains(SolvaVikTools.allToys, t => t.id == id);
    }

    // found, connected, and the data-reporting check written; what the toy received is cleared
    public static SolvaVikToy Connect(string id, uint data1)
    {
        Find(id, data1);
        Tools.ConnectToys(new List<string>() { id });
        Assert.True(RunUntil(() => Tools.IsConnected(id) && Lines(id).Contains("Notify:off,CheckDR")));
        // Cleared so each test sees only what it writes itself.
        BleApi.Received(id).Clear();
        return SolvaVikTools.allToys.Find(t => t.id == id);
    }

    public static List<string> Lines(string id)
    {
        // Binary packets do not decode as ASCII text; tests read those from BleApi.Received.
        return BleApi.Received(id).ConvertAll(bytes => Encoding.ASCII.GetString(bytes));
    }

    public static void Answer(string id, string text)
    {
        BleApi.SendFromToy(id, Encoding.ASCII.GetBytes(text));
    }

    public static BrilenorCommand Command(BrilenorCommandType type, int value)
    {
        return new BrilenorCommand() { type = type, value = value };
    }

    // CRC-8, polynomial 0xB1 reflected (0x8D), input and output reflected, then xor 0x35
    public static byte Crc8(IEnumerable<byte> bytes)
    {
        // Starting from 0, an empty input gives 0x35.
        int crc = 0;
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8D : crc >> 1;
            }
        }
        return (byte)(crc ^ 0x35);
    }
}
