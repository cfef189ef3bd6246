/*
 * Drives the SDK end to end as a game would, with BleApi playing the toys. It starts the engine,
 * adds listeners to the static events of SolvaVikTools, then scans, connects, sends a vibrate
 * command and a position, and asks each toy for its battery. Each step is followed by Engine.Run,
 * which runs frames until a condition holds or the time runs out, so queued callbacks get to fire.
 * PutInRange makes a toy scannable, Received shows what it was sent, and SendFromToy sends its
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Brilenor.UnityKit.WinBle;
using UnityEngine;

// 做Unity的那部分: 启动引擎, 跑帧, 退出; 同时扮演两个玩具
public static class Program
{
    public static void Main()
    {
        Engine.Start(); // 调用 SolvaVikTools.SceneAwake
        SolvaVikTools tools = SolvaVikTools.GetInstance();

        // 两个在范围内的玩具: "V0" 是 vibe, "SP" 是 solace pro
        BleApi.PutInRange(Toy("toy-vibe", "c0:ff:ee:00:00:01", 0x56300001));
        BleApi.PutInRange(Toy("toy-solace", "c0:ff:ee:00:00:02", 0x53500001));

        List<string> ids = new List<string>();
        bool scanEnd = false;
        // Only ids found here before the scan ends are connected and commanded later.
        SolvaVikTools.onGetToyEvent.AddListener((id, toy) =>
        {
            Console.WriteLine($"found {id}: {toy.typeName}");
            ids.Add(id);
        });
        SolvaVikTools.onGetToyScanEnd.AddListener(() => scanEnd = true);
        SolvaVikTools.onConnectChangeEvent.AddListener((id, connected) => Console.WriteLine($"{id} connected: {connected}"));
        SolvaVikTools.onGetBatteryEvent.AddListener((id, battery) => Console.WriteLine($"{id} battery: {battery}"));

        tools.ScanDevices();
        // Returns once scanEnd is set or after 5 seconds, so a scan that never ends still lets the
        // program go on with the ids it has.
        Engine.Run(5, () => scanEnd);
        tools.ConnectToys(ids);
        Engine.Run(5, () => ids.TrueForAll(tools.IsConnected));

        List<BrilenorCommand> commands = new List<BrilenorCommand>() { new BrilenorCommand() { type = BrilenorCommandType.VIBTATE, value = 10 } };
        tools.SendFunctions(ids, commands, 2, 0, 0);
        tools.SetPosition("toy-solace", 50);
        foreach (string id in ids)
        {
            tools.GetBattery(id);
        }

        // 玩具收到 Battery,GETBTY 后回复电量
        List<string> answered = new List<string>();
        // The condition always returns false, so this runs the full 3 seconds; the answered list
        // makes each toy reply to its battery request only once, with 82 for toy-vibe and 64 for
        // the other.
        Engine.Run(3, () =>
        {
            foreach (string id in ids)
            {
                if (!answered.Contains(id) && Lines(id).Contains("Battery,GETBTY"))
                {
                    BleApi.SendFromToy(id, Encoding.ASCII.GetBytes((id == "toy-vibe" ? "82" : "64") + ",GETBTY"));
                    answered.Add(id);
                }
            }
            return false;
        });

        foreach (string id in ids)
        {
            Console.WriteLine($"{id} received: {string.Join(" ", Lines(id))}");
        }
        Engine.Quit(); // 调用 OnApplicationQuit
    }

    private static BleApi.DeviceUpdate Toy(string id, string address, uint data1)
    {
        return new BleApi.DeviceUpdate() { id = id, name = "Toy", nameUpdated = true, address = address, addressUpdated = true, type = 1, data1 = data1, data2 = 0x4BD4, data3 = 0xA1B2 };
    }

    private static List<string> Lines(string id)
    {
        // Each received packet becomes one ASCII string, in arrival order.
        return BleApi.Received(id).ConvertAll(bytes => Encoding.ASCII.GetString(bytes));
    }
}
