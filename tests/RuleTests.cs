/*
 * Checks the branches and error cases behind the jobs with the same Sdk helpers and simulated
 * toys. Each test writes through SolvaVikTools, runs frames with Sdk.RunUntil or Engine.Run, and
 * compares what a toy received, raw or as ASCII lines, or which events were raised. Like JobTests,
 * the tests share static SDK state and give each toy an id of its own.
 */
using System.Collections.Generic;

using Brilenor.UnityKit.WinBle;
using UnityEngine;
using Xunit;
using static Brilenor.UnityKit.WinBle.BrilenorCommandType;

// the rules, branches and error paths the jobs rest on
public class RuleTests
{
    private SolvaVikTools tools = Sdk.Tools;

    [Fact]
    public void AToyThatIsNotConnectedGets404AndReceivesNothing()
    {
        List<string> errors = new List<string>();
        SolvaVikTools.onSendCommandErrorEvent.AddListener((id, code) => { if (id == "offline-1") errors.Add(code.ToString()); });
        Sdk.Find("offline-1", Sdk.SolacePro);
        List<string> ids = new List<string>() { "offline-1" };

        // Six calls reach a toy that was found but never connected; only three 404 events are
        // expected, and nothing may be written to the toy.
        tools.SendFunctions(ids, new List<BrilenorCommand>() { Sdk.Command(THRUSTRING, 5) }, 0, 0, 0);
        tools.SendPreset(ids, 2, 1);
        tools.SendPattern(ids, new List<BrilenorCommandType>(), new List<int>() { 5 }, 1);
        tools.SetPosition("offline-1", 30);
        tools.GetBattery("offline-1");
        tools.PatternV2SetUp("offline-1", new List<PositionPatternValue>() { new PositionPatternValue() { time = 100, position = 5 } });
        // Half a second of frames lets any queued send run before the checks.
        Engine.Run(0.5f);

        Assert.Equal(new[] { "404", "404", "404" }, errors);
        Assert.Empty(BleApi.Received("offline-1"));
    }

    [Fact]
    public void AToyWhoseCharacteristicsAreNotKnownIsScannedBeforeSubscribing()
    {
        List<string> connected = new List<string>();
        SolvaVikTools.onConnectChangeEvent.AddListener((id, result) => { if (id.StartsWith("unknown-") && result) connected.Add(id); });
        BleApi.PutInRange(Sdk.Toy("unknown-1", Sdk.Vibe, 0)); // an update without the toy's type
        BleApi.PutInRange(Sdk.Toy("unknown-2", Sdk.Flex, 0)); // scanned after the first
        Sdk.Scan();

        // With type 0 in the update the SDK is expected to scan services and characteristics
        // before subscribing; the stub answers those scans from each toy's symbol.
        tools.ConnectToys(new List<string>() { "unknown-1", "unknown-2" });
        Assert.True(Sdk.RunUntil(() => connected.Count == 2));
        // A battery request after connecting shows the write characteristic found by that scan
        // works.
        tools.GetBattery("unknown-1");

        Assert.True(Sdk.RunUntil(() => Sdk.Lines("unknown-1").Contains("Battery,GETBTY")));
        Assert.True(tools.IsConnected("unknown-1"));
    }

    [Fact]
    public void TheMultiMotorLineIsWrittenOnlyForAVersionInItsRange()
    {
        SolvaVikToy toy = Sdk.Connect("motors-1", Sdk.Dual);
        List<string> ids = new List<string>() { "motors-1" };
        List<BrilenorCommand> vibrate = new List<BrilenorCommand>() { Sdk.Command(VIBTATE, 6) };

        // Before any version reply the Dual toy gets a Vibrate1 and a Vibrate2 line per step:
        // zeros to open, then 6.
        tools.SendFunctions(ids, vibrate, 0, 0, 0);
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("motors-1").Count == 4));
        Assert.Equal(new[] { "Vibrate1:0;", "Vibrate2:0;", "Vibrate1:6;", "Vibrate2:6;" }, Sdk.Lines("motors-1"));

        // Version 5 is in range, so the next send writes one Mply line for both motors, zeros then
        // 6 and 6.
        Sdk.Answer("motors-1", "D:5:0A1B;");
        Assert.True(Sdk.RunUntil(() => toy.version == 5));
        tools.SendFunctions(ids, vibrate, 0, 0, 0);
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("motors-1").Count == 6));
        Assert.StartsWith("Mply:0:0;", Sdk.Lines("motors-1")[4]);
        Assert.StartsWith("Mply:6:6;", Sdk.Lines("motors-1")[5]);

        // Version 11 is outside it and the send goes back to separate lines: four more, at 6 to 9,
        // ending in Vibrate2:6;.
        Sdk.Answer("motors-1", "D:11:0A1B;");
        Assert.True(Sdk.RunUntil(() => toy.version == 11));
        tools.SendFunctions(ids, vibrate, 0, 0, 0);
        Assert.True(Sdk.RunUntil(() => Sdk.Lines("motors-1").Count == 10));
        Assert.Equal("Vibrate2:6;", Sdk.Lines("motors-1")[9]);
    }

    [Fact]
    public void LoopRunningAndPauseTurnTheToyOffAndOn()
    {
        Sdk.Connect("loop-1", Sdk.Vibe);

        tools.SendFunctions(new List<string>() { "loop-1" }, new List<BrilenorCommand>() { Sdk.Command(VIBTATE, 5) }, 1.6f, 0.5f, 0.5f);
        Sdk.RunUntil(() => Sdk.Lines("loop-1").FindAll(l => l == "Vibrate:5;").Count == 2 && Sdk.Lines("loop-1").FindAll(l => l == "Vibrate:0;").Count == 4);

        List<string> vibrate = Sdk.Lines("loop-1").FindAll(l => l.StartsWith("Vibrate"));
        // The opening zero, 5, a zero, 5 again and two zeros fit a run of 1.6 with 0.5 on and 0.5
        // off: on at 0 and 1.0, off at 0.5 and 1.5, then the closing zero.
        Assert.Equal(new[] { "Vibrate:0;", "Vibrate:5;", "Vibrate:0;", "Vibrate:5;", "Vibrate:0;", "Vibrate:0;" }, vibrate);
    }

    [Fact]
    public void APatternWithoutTypesPlaysEveryFunctionTheToySupports()
    {
        Sdk.Connect("all-types-1", Sdk.Flex);

        // An empty type list is expected to play every function in the Flex entry of the table, in
        // table order, each at strength 10.
        tools.SendPattern(new List<string>() { "all-types-1" }, new List<BrilenorCommandType>(), new List<int>() { 10 }, 0.4f, 200);
        // Two Vibrate3:0; lines mark the opening and the closing zero groups.
        Sdk.RunUntil(() => Sdk.Lines("all-types-1").FindAll(l => l == "Vibrate3:0;").Count == 2);

        List<string> lines = Sdk.Lines("all-types-1");
        Assert.Equal(new[] { "Finger:0;", "Vibrate3:0;", "Depth:0;", "Finger:10;", "Vibrate3:10;", "Depth:2;" }, lines.GetRange(0, 6)); // 8..14 is depth level 2
    }

    [Fact]
    public void EachToyOfAPatternKeepsItsOwnSupportedTypes()
    {
        Sdk.Connect("own-types-1", Sdk.Flex);
        Sdk.Connect("own-types-2", Sdk.Gush2);

        // Both toys share one empty type list, yet each plays its own functions: Finger for the
        // Flex, Slap for the Gush2.
        tools.SendPattern(new List<string>() { "own-types-1", "own-types-2" }, new List<BrilenorCommandType>(), new List<int>() { 5 }, 0.6f, 200);
        Sdk.RunUntil(() => Sdk.Lines("own-types-2").FindAll(l => l == "Vibrate:0;").Count == 2);

        Assert.Contains("Finger:5;", Sdk.Lines("own-types-1"));
        Assert.Contains("Slap:5;", Sdk.Lines("own-types-2"));
        // Playing the pattern leaves the Flex entry of the table as it was.
        Assert.Equal(new[] { FINGERING, VIBTATE3, DEPTH }, tools.GetSupportCommandsByType("flex"));
    }

    [Fact]
    public void DataReportingRepliesAreParsedUntilTheListenerIsRemoved()
    {
        SolvaVikToy toy = Sdk.Connect("replies-1", Sdk.SolacePro);
        List<string> events = new List<string>();
        UnityEngine.Events.UnityAction<string, BrilenorDataReportingEventType, int, int> listener = (id, type, k1, k2) => events.Add($"{type} {k1} {k2}");
        tools.AddDataReportingListener("replies-1", listener);

        // A check reply that does not start with 1 leaves the toy without data-reporting support
        // and raises no event.
        Sdk.Answer("replies-1", "unkown,CheckDR");
        Sdk.Answer("replies-1", "Evt:1:2;");
        Sdk.Answer("replies-1", "Gser:4:1;");
        Sdk.Answer("replies-1", "H:12:34;");
        Assert.True(Sdk.RunUntil(() => events.Count == 3));
        // The Evt:1:2; reply gives SHAKE with -1 and 20, Gser:4:1; gives SHAKE_TIMES with -1 and
        // 1, and H:12:34; gives STROKE_SPEED_POSITION with 12 and 34.
        Assert.Equal(new[] { "SHAKE -1 20", "SHAKE_TIMES -1 1", "STROKE_SPEED_POSITION 12 34" }, events);
        Assert.False(toy.isSupportDataReporting);

        tools.RemoveDataReportingListener("replies-1", listener);
        // After removal a further H reply, given 0.2 s of frames, adds no event.
        Sdk.Answer("replies-1", "H:1:2;");
        Engine.Run(0.2f);
        Assert.Equal(3, events.Count);
    }

    [Fact]
    public void DataReportingModeWritesTheLinesOfTheToysType()
    {
        Sdk.Connect("mode-1", Sdk.SolacePro);
        Sdk.Connect("mode-2", Sdk.Vibe);

        // On a Solace Pro, turning the mode on writes Notify:On; then BM for mode 0 or SGM for
        // mode 1, and off writes EM alone; a Vibe toy gets Notify:Off; and Gser:0; instead.
        tools.SetDataReportingMode("mode-1", true, 0);
        tools.SetDataReportingMode("mode-1", true, 1);
        tools.SetDataReportingMode("mode-1", false);
        tools.SetDataReportingMode("mode-2", false);
        // mode-2 gets the last writes, so waiting on its two lines covers all four calls.
        Sdk.RunUntil(() => Sdk.Lines("mode-2").Count == 2);

        Assert.Equal(new[] { "Notify:On;", "BM", "Notify:On;", "SGM", "EM" }, Sdk.Lines("mode-1"));
        Assert.Equal(new[] { "Notify:Off;", "Gser:0;" }, Sdk.Lines("mode-2"));
    }

    [Fact]
    public void PatternV2SplitsIntoPacketsOfSixtyPointsWithTheirCrc()
    {
        Sdk.Connect("v2-split-1", Sdk.SolacePro);
        List<PositionPatternValue> points = new List<PositionPatternValue>();
        // 61 points make one full packet of 60 and a second of a single point.
        for (int i = 0; i < 61; i++)
        {
            points.Add(new PositionPatternValue() { time = 100 * i, position = i });
        }
        points[0].position = -5;
        points[60].position = 120;
        // 7000000 divided by 100 is 70000, 0x011170, written low byte first as 0x70, 0x11, 0x01.
        points[60].time = 7000000;

        // No frame runs before the checks, so both packets are written during the call.
        tools.PatternV2SetUp("v2-split-1", points);

        List<byte[]> sent = BleApi.Received("v2-split-1");
        Assert.Equal(2, sent.Count);
        // The header's 240 is 60 points times 4 bytes; point 0 is time 0, point 1 is time 100,
        // which gives 1, 0, 0, then position 1.
        byte[] first = sent[0];
        Assert.Equal(new byte[] { 0xAA, 0x86, 240, 0, 0, 0, 0, 1, 0, 0, 1 }, first[0..11]); // the position below 0 is sent as 0
        // 244 bytes: 3 header bytes, 240 for the points, and a CRC-8 over the 243 before it.
        Assert.Equal(244, first.Length);
        Assert.Equal(Sdk.Crc8(first[0..243]), first[243]);
        byte[] second = { 0xAA, 0x85, 4, 0x70, 0x11, 0x01, 100 }; // 70000 in three bytes, the position capped at 100
        // The last packet carries 0x85 where the first carries 0x86, with a payload length of 4
        // for its single point.
        Assert.Equal(new List<byte>(second) { Sdk.Crc8(second) }, sent[1]);
    }
}
