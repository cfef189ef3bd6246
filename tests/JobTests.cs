/*
 * Runs each job of SolvaVikTools through the simulated BLE layer, then checks what the toys
 * received or which events were raised. Sdk starts the engine on first use, puts toys in range,
 * scans, connects and answers for them. Sdk.RunUntil advances Engine frames until a condition
 * holds, and Sdk.Lines decodes each write a toy received as ASCII. SDK state is static and shared,
 * and no listener added here is removed, so each test uses toy ids of its own and its listeners
 * filter on them. Sdk.Connect clears what a toy received after connecting, so expected lists start
 * with the test's own writes.
 */
using System.Collections.Generic;

using Brilenor.UnityKit.WinBle;
using UnityEngine;
using Xunit;
using static Brilenor.UnityKit.WinBle.BrilenorCommandType;

// one test for each job of the SDK, through it as Unity starts it
public class JobTests
{
    /// <summary>
    /// Reading Sdk.Tools starts the engine only on the first read in the run; every later test
    /// instance gets the same SolvaVikTools.Instance.
    /// </summary>
    private SolvaVikTools tools = Sdk.Tools;

    [Fact]
    public void StartUpCreatesTheSdkWithTheShippedSupportTable()
    {
        Assert.NotNull(SolvaVikTools.Instance);
        Assert.Same(SolvaVikTools.Instance, SolvaVikTools.GetInstance());
        // Lookup by type name is expected to ignore case: "solace pro" here, "Solace Pro" in the
        // next test.
        Assert.Contains(POSITION, tools.GetSupportCommandsByType("solace pro"));
        // DEPTH in the Other entry matches the Depth:0; line that StopAll is expected to write for
        // a toy whose symbol is not in the table.
        Assert.Contains(DEPTH, SolvaVikTools.BrilenorSupportCommands["Other"]);
    }

    [Fact]
    public void SupportedCommandsByTypeNameSymbolAndId()
    {
        // Results come in table order, and a one-letter symbol such as "G" is looked up like a
        // type name.
        Assert.Equal(new[] { THRUSTRING, POSITION }, tools.GetSupportCommandsByType("Solace Pro"));
        Assert.Equal(new[] { VIBTATE, OSCILLATE }, tools.GetSupportCommandsByType("G"));
        // An unknown type name gives an empty list, while an unknown id gives null.
        Assert.Empty(tools.GetSupportCommandsByType("no such type"));
        Assert.Null(tools.GetSupportById("no-such-toy"));
        // The toy must be found by a scan first; its id then resolves through the Dual type to
        // that type's list.
        Sdk.Find("support-1", Sdk.Dual);
        Assert.Equal(new[] { VIBTATE1, VIBTATE2 }, tools.GetSupportById("support-1"));
    }

    [Fact]
    public void ScanRaisesEachToyWithItsTypeNameThenTheEnd()
    {
        List<SolvaVikToy> found = new List<SolvaVikToy>();
        int ends = 0;
        SolvaVikTools.onGetToyEvent.AddListener((id, toy) => { if (id == "scan-1") found.Add(toy); });
        SolvaVikTools.onGetToyScanEnd.AddListener(() => ends++);
        BleApi.PutInRange(Sdk.Toy("scan-1", Sdk.Gush2));

        // The stub's StopDeviceScan empties the device queue but leaves the scanning flag set, so
        // the next poll reports FINISHED and the scan ends with no toy raised.
        tools.ScanDevices();
        tools.StopDeviceScan();
        Assert.True(Sdk.RunUntil(() => ends == 1));
        Assert.Empty(found);

        // StartDeviceScan queues every toy in range again, so this scan raises scan-1 before its
        // end.
        tools.ScanDevices();
        Assert.True(Sdk.RunUntil(() => ends == 2));
        // The type name comes from the toy's symbol, the first group of its service UUID, in lower
        // case.
        Assert.Equal("gush2", Assert.Single(found).typeName);
        Assert.Contains(found[0], SolvaVikTools.allToys);
    }

    [Fact]
    public void ConnectSubscribesAndWritesTheDataReportingCheck()
    {
        List<bool> changes = new List<bool>();
        int completed = 0;
        SolvaVikTools.onConnectChangeEvent.AddListener((id, connected) => { if (id == "connect-1") changes.Add(connected); });
        SolvaVikTools.onConnectToysCompletedEvent.AddListener(() => completed++);
        Sdk.Find("connect-1", Sdk.Vibe);

        tools.ConnectToys(new List<string>() { "connect-1" });
        // No frame has run yet, so the connect is still pending when the busy flag is read.
        Assert.True(tools.isConnectingOrDisConnecting());
        // The stub's SubscribeCharacteristic queues a true result for a toy in range, which is
        // where the single true change below comes from.
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("connect-1").Count > 0));

        Assert.True(tools.IsConnected("connect-1"));
        Assert.True(SolvaVikTools.allToys.Find(t => t.id == "connect-1").isConnected);
        Assert.Equal(new[] { true }, changes);
        Assert.True(completed > 0);
        Assert.False(tools.isConnectingOrDisConnecting());
        // The data-reporting check is expected to be the only line written while connecting.
        Assert.Equal(new[] { "Notify:off,CheckDR" }, Sdk.Lines("connect-1"));
    }

    [Fact]
    public void DisconnectEndsTheConnection()
    {
        List<bool> changes = new List<bool>();
        int completed = 0;
        // Connecting before adding the listener keeps the connect's true out of changes, so only
        // the false that the stub's Disconnect queues is recorded.
        SolvaVikToy toy = Sdk.Connect("disconnect-1", Sdk.Vibe);
        SolvaVikTools.onConnectChangeEvent.AddListener((id, connected) => { if (id == "disconnect-1") changes.Add(connected); });
        SolvaVikTools.onDisConnectToysCompletedEvent.AddListener(() => completed++);

        tools.DisconnectToys(new List<string>() { "disconnect-1" });
        Assert.True(Sdk.RunUntil(() => !tools.IsConnected("disconnect-1")));

        Assert.Equal(new[] { false }, changes);
        Assert.True(completed > 0);
        Assert.False(toy.isConnected);
        Assert.False(tools.isConnectingOrDisConnecting());
    }

    [Fact]
    public void SendFunctionsWritesSupportedFunctionsThenStops()
    {
        Sdk.Connect("send-1", Sdk.Vibe);

        // With the first float at 0.3 and the others at 0, the send is expected to close by
        // itself: the 8 lines are the 3 zero lines opening the send, Vibrate:5 and Rotate:7, and 3
        // closing zero lines. THRUSTRING 9 writes nothing, since the zero lines show a Vibe toy
        // has only vibrate, pump and rotate.
        tools.SendFunctions(new List<string>() { "send-1" }, new List<BrilenorCommand>() { Sdk.Command(VIBTATE, 5), Sdk.Command(ROTATE, 7), Sdk.Command(THRUSTRING, 9) }, 0.3f, 0, 0);
        Sdk.RunUntil(() => Sdk.Lines("send-1").Count >= 8);

        string[] zeros = { "Vibrate:0;", "Air:Level:0;", "Rotate:0;" };
        List<string> expected = new List<string>(zeros) { "Vibrate:5;", "Rotate:7;" };
        expected.AddRange(zeros);
        Assert.Equal(expected, Sdk.Lines("send-1"));
    }

    [Fact]
    public void StrokeCommandWritesTheFlvsLine()
    {
        Sdk.Connect("stroke-1", Sdk.SolacePro);

        // POSITION with a stroke range goes out as one binary FLVS write of value, low end and
        // high end as raw bytes, so the check compares bytes, not ASCII lines.
        BrilenorSolaceProCommand stroke = new BrilenorSolaceProCommand() { type = POSITION, value = 10, strokeLow = 20, strokeHigh = 80 };
        tools.SendFunctions(new List<string>() { "stroke-1" }, new List<BrilenorCommand>() { stroke }, 0, 0, 0);
        Sdk.RunUntil(() => Sdk.Lines("stroke-1").Count >= 3);

        Assert.Equal(new[] { "Thrusting:0;", "FSetSite:0;" }, Sdk.Lines("stroke-1").GetRange(0, 2));
        Assert.Equal(new byte[] { (byte)'F', (byte)'L', (byte)'V', (byte)'S', (byte)':', 10, 20, 80, (byte)';' }, BleApi.Received("stroke-1")[2]);

        // a thrust of 12 is speed 60 of 100, and a byte above 127 goes out as it is
        stroke.strokeHigh = 200;
        // This send opens with two more zero lines, at 3 and 4, so its FLVS write is at 5; the
        // THRUSTRING command supplies the speed byte, so 60 replaces the stroke's value of 10.
        tools.SendFunctions(new List<string>() { "stroke-1" }, new List<BrilenorCommand>() { stroke, Sdk.Command(THRUSTRING, 12) }, 0, 0, 0);
        Sdk.RunUntil(() => Sdk.Lines("stroke-1").Count >= 6);
        Assert.Equal(new byte[] { (byte)'F', (byte)'L', (byte)'V', (byte)'S', (byte)':', 60, 20, 200, (byte)';' }, BleApi.Received("stroke-1")[5]);
    }

    [Fact]
    public void SetPositionOnlyReachesToysThatSupportIt()
    {
        Sdk.Connect("position-1", Sdk.SolacePro);
        Sdk.Connect("position-2", Sdk.Vibe);

        // Both forms write one FSetSite line with no zero lines around it; the Vibe toy position-2
        // lacks POSITION and is skipped.
        tools.SetPosition("position-1", 40);
        tools.SetPosition(new List<string>() { "position-1", "position-2" }, 60);
        Sdk.RunUntil(() => Sdk.Lines("position-1").Count == 2);
        // Running on after the wait gives any late write to either toy time to show.
        Engine.Run(0.3f);

        Assert.Equal(new[] { "FSetSite:40;", "FSetSite:60;" }, Sdk.Lines("position-1"));
        Assert.Empty(Sdk.Lines("position-2"));
    }

    [Fact]
    public void PresetPlaysItsStrengthsWithAveragedPumpThenStops()
    {
        Sdk.Connect("preset-1", Sdk.Vibe);

        tools.SendPreset(new List<string>() { "preset-1" }, 1, 1);
        // Each zero group ends with Rotate:0;, so a second one marks the closing group after the
        // preset's steps.
        Sdk.RunUntil(() => Sdk.Lines("preset-1").FindAll(l => l == "Rotate:0;").Count == 2);

        // Index 3 is the first write after the opening zero group; the pump level comes before the
        // preset's vibrate and rotate steps.
        List<string> lines = Sdk.Lines("preset-1");
        Assert.Equal("Air:Level:2;", lines[3]); // 8..20 and 0 over 6 s average to level 2
        Assert.Contains("Vibrate:8;", lines);
        Assert.Contains("Rotate:8;", lines);
        Assert.Contains("Vibrate:10;", lines);
        Assert.Equal(new[] { "Vibrate:0;", "Air:Level:0;", "Rotate:0;" }, lines.GetRange(lines.Count - 3, 3));
    }

    [Fact]
    public void PatternPlaysStrengthsInTurnOnSupportedTypesThenStops()
    {
        Sdk.Connect("pattern-1", Sdk.Vibe);

        // On a Vibe toy only VIBTATE of the two types applies, so each step writes one Vibrate
        // line and the strengths 4 and 8 take turns.
        tools.SendPattern(new List<string>() { "pattern-1" }, new List<BrilenorCommandType>() { VIBTATE, THRUSTRING }, new List<int>() { 4, 8 }, 0.5f, 50);
        Sdk.RunUntil(() => Sdk.Lines("pattern-1").FindAll(l => l == "Rotate:0;").Count == 2);

        List<string> lines = Sdk.Lines("pattern-1");
        // Dropping the opening and closing zero groups of three leaves the played steps, starting
        // with strength 4.
        List<string> played = lines.GetRange(3, lines.Count - 6);
        Assert.True(played.Count >= 2);
        for (int i = 0; i < played.Count; i++)
        {
            Assert.Equal(i % 2 == 0 ? "Vibrate:4;" : "Vibrate:8;", played[i]);
        }
        Assert.Equal(new[] { "Vibrate:0;", "Air:Level:0;", "Rotate:0;" }, lines.GetRange(lines.Count - 3, 3));
    }

    [Fact]
    public void StopAllEndsTheRunningSendAndWritesZeros()
    {
        Sdk.Connect("stop-1", Sdk.Vibe);
        tools.SendFunctions(new List<string>() { "stop-1" }, new List<BrilenorCommand>() { Sdk.Command(VIBTATE, 9) }, 0, 1, 1);
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("stop-1").Contains("Vibrate:9;")));
        int before = Sdk.Lines("stop-1").Count;

        // Only one zero group is expected in 2.5 s of frames after StopAll, so the stopped send
        // writes nothing more.
        tools.StopAll(new List<string>() { "stop-1" });
        Engine.Run(2.5f);

        List<string> lines = Sdk.Lines("stop-1");
        Assert.Equal(new[] { "Vibrate:0;", "Air:Level:0;", "Rotate:0;" }, lines.GetRange(before, lines.Count - before));

        Sdk.Connect("stop-2", 0x5A300001); // "Z0": a symbol that is not in the table
        tools.StopAll(new List<string>() { "stop-2" });
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("stop-2").Contains("Depth:0;")));
    }

    [Fact]
    public void BatteryReplyRaisesTheEventAndSetsTheToy()
    {
        SolvaVikToy toy = Sdk.Connect("battery-1", Sdk.Vibe);
        string battery = null;
        SolvaVikTools.onGetBatteryEvent.AddListener((id, value) => { if (id == "battery-1") battery = value; });

        // The request goes out as Battery,GETBTY; the reply carries the level before the comma,
        // delivered zero-padded in a 512-byte buffer with its size.
        tools.GetBattery("battery-1");
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("battery-1").Contains("Battery,GETBTY")));
        Sdk.Answer("battery-1", "77,GETBTY");
        Assert.True(Sdk.RunUntil(() => battery != null));

        Assert.Equal("77", battery);
        Assert.Equal("77", toy.battery);
    }

    [Fact]
    public void DataReportingIsEnabledAndReachesTheListener()
    {
        SolvaVikToy toy = Sdk.Connect("report-1", Sdk.Gush2);
        bool enabled = false;
        List<string> events = new List<string>();
        SolvaVikTools.onGetToyDataReportingEnabled.AddListener(id => { if (id == "report-1") enabled = true; });

        // This answers the check written while connecting; the leading 1 marks the toy as
        // supporting data reporting.
        Sdk.Answer("report-1", "1,CheckDR;");
        Assert.True(Sdk.RunUntil(() => enabled)); // queued on the main thread
        Assert.True(toy.isSupportDataReporting);

        tools.SetDataReportingMode("report-1", true);
        tools.AddDataReportingListener("report-1", (id, type, k1, k2) => events.Add($"{id} {type} {k1} {k2}"));
        // The Evt reply is expected to raise SHAKE_TIMES with its second and third fields, 2 and
        // 3, as keys and to be followed by a Gser:3; write to the toy.
        Sdk.Answer("report-1", "Evt:1:2:3;");
        Assert.True(Sdk.RunUntil(() => events.Count > 0 && Sdk.Lines("report-1").Count >= 2));

        Assert.Equal(new[] { "report-1 SHAKE_TIMES 2 3" }, events);
        Assert.Equal(new[] { "Notify:On;", "Gser:3;" }, Sdk.Lines("report-1"));
    }

    [Fact]
    public void VersionReplySetsTheToysVersion()
    {
        SolvaVikToy toy = Sdk.Connect("version-1", Sdk.Dual);

        // The number after D: is taken as the version; the group after it is not checked.
        Sdk.Answer("version-1", "D:5:0A1B;");

        Assert.True(Sdk.RunUntil(() => toy.version == 5));
    }

    [Fact]
    public void PatternV2IsSetUpPlayedStoppedAndAnswered()
    {
        Sdk.Connect("v2-1", Sdk.SolacePro);
        List<string> events = new List<string>();
        SolvaVikTools.onPatternV2Event.AddListener((action, id, value) => events.Add($"{action} {id} {value}"));

        // One point at time 1500 and position 20 becomes 15, 0, 0, 20: the time divided by 100 in
        // three bytes, low byte first, then the position; 4 is the payload length and a CRC-8 ends
        // the packet.
        List<PositionPatternValue> points = new List<PositionPatternValue>() { new PositionPatternValue() { time = 1500, position = 20 } };
        tools.PatternV2SetUp("v2-1", points);
        tools.PlayPatternV2("v2-1");
        tools.StopPatternV2("v2-1");
        tools.PatternV2SetUp("v2-1", points); // the same points again

        // No frame runs before these checks, so set-up, play and stop reach the toy during the
        // calls; the repeated set-up is written again, not skipped.
        List<byte[]> sent = BleApi.Received("v2-1");
        byte[] setUp = { 0xAA, 0x86, 4, 15, 0, 0, 20 };
        Assert.Equal(new List<byte>(setUp) { Sdk.Crc8(setUp) }, sent[0]);
        Assert.Equal(new byte[] { 0xAA, 0x8A, 1, 2, Sdk.Crc8(new byte[] { 0xAA, 0x8A, 1, 2 }) }, sent[1]);
        Assert.Equal(new byte[] { 0xAA, 0x8A, 1, 0, Sdk.Crc8(new byte[] { 0xAA, 0x8A, 1, 0 }) }, sent[2]);
        Assert.Equal(sent[0], sent[3]);

        // Replies from the toy come through the poll queue and need frames: a 0x86 reply gives
        // SETUP with 7, a 0x8A reply PLAY_OR_STOP with 0.
        BleApi.SendFromToy("v2-1", new byte[] { 0xAA, 0x86, 1, 0, 7 });
        BleApi.SendFromToy("v2-1", new byte[] { 0xAA, 0x8A, 1, 2 });
        Assert.True(Sdk.RunUntil(() => events.Count == 2));
        Assert.Equal(new[] { "SETUP v2-1 7", "PLAY_OR_STOP v2-1 0" }, events);
    }

    [Fact]
    public void QuitEndsTheBlePlugIn()
    {
        BleApi.PutInRange(Sdk.Toy("quit-1", Sdk.Vibe));

        // Engine.Quit is expected to reach BleApi.Quit, which in the stub clears the toys in
        // range, so the scan after it cannot add quit-1.
        Engine.Quit();
        Sdk.Scan();

        Assert.DoesNotContain(SolvaVikTools.allToys, t => t.id == "quit-1");
    }
}
