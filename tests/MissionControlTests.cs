/*
 * Tests the mod end to end on the stubbed engine. Each test gets a fresh instance whose
 * constructor starts a WebSocket server on port 8765, builds the flight scene from the mod's
 * assembly and waits until the mod is drawn and connected. Tests push bridge messages with Send or
 * LiveState and set a frame's input with Frame. They check the screen with See, or what the mod
 * sent with Next, which reads _received in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

// Drives the mod as the example does, against a bridge on ws://localhost:8765 that records what the mod
// sends, and when a connection opens and closes.
public class MissionControlTests : IDisposable
{
    /// <summary>
    /// Its callbacks run on WebSocketSharp's threads and only add to the thread-safe _received.
    /// </summary>
    class BridgeSession : WebSocketBehavior
    {
        public MissionControlTests test;
        protected override void OnOpen() => test._received.Add("open");
        protected override void OnClose(CloseEventArgs e) => test._received.Add("close");
        protected override void OnMessage(MessageEventArgs e) => test._received.Add(e.Data);
    }

    readonly BlockingCollection<string> _received = new BlockingCollection<string>();
    readonly WebSocketServer _server = new WebSocketServer("ws://localhost:8765");
    readonly FlightScene _scene;
    string _screen = "";

    public MissionControlTests()
    {
        _server.AddWebSocketService<BridgeSession>("/", session => session.test = this);
        _server.Start();
        FlightGlobals.ActiveVessel = new Vessel { vesselName = "Kerbal X" };
        _scene = new FlightScene(typeof(MissionControlMod).Assembly);
        // The first thing recorded must be the mod's connection opening, so every test starts
        // connected.
        See("● MISSION CONTROL OFFLINE");
        Assert.Equal("open", Next());
    }

    public void Dispose()
    {
        _scene.Destroy();
        _server.Stop();
    }

    void Send(string json) => _server.WebSocketServices["/"].Sessions.Broadcast(json);
    void LiveState(string payload) => Send("{\"type\":\"live_state\",\"payload\":{" + payload + "}}");

    // Runs frames of dt seconds until done, for five seconds at most.
    void RunUntil(Func<bool> done, float dt)
    {
        // done is checked before each frame, so a condition already met runs none; after five
        // wall-clock seconds it returns and the caller's check fails.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 5 && !done(); Thread.Sleep(10))
            _screen = _scene.Frame(dt);
    }

    void See(string text, float dt = 0.05f)
    {
        RunUntil(() => _screen.Contains(text), dt);
        Assert.Contains(text, _screen);
    }

    // The next thing the bridge recorded, with frames of no time running meanwhile.
    string Next()
    {
        string item = null;
        // Zero-time frames keep the mod's timers still while waiting; nothing within five seconds
        // gives null.
        RunUntil(() => _received.TryTake(out item), 0f);
        return item;
    }

    void Frame(float dt, KeyCode? down = null, KeyCode? up = null, string click = null, string type = null)
    {
        if (down != null) Input.down.Add(down.Value);
        if (up != null) Input.up.Add(up.Value);
        // Click and text are replaced each call, so omitting them clears the last frame's;
        // FlightScene.Frame clears the keys after the frame.
        GUI.clicked = click;
        GUI.typed = type;
        _screen = _scene.Frame(dt);
    }

    static string PilotReport(string escapedText) =>
        "{\"type\":\"command\",\"command\":\"pilot_report\",\"text\":\"" + escapedText + "\"}";

    [Fact]
    public void ShowsTheConnectionStatusAndTheVesselName()
    {
        See("Bridge connected. Waiting for mission...");
        Assert.Contains("● MISSION CONTROL OFFLINE  |  Kerbal X", _screen);
        Send("{\"type\":\"krpc_status\",\"connected\":true}");
        See("● CONNECTED  |  Kerbal X");
        _server.Stop();
        See("● DISCONNECTED  |  Kerbal X", 0f);
        See("Bridge disconnected.", 0f);
    }

    [Fact]
    public void ReconnectsWithinFiveSecondsAndAtOnceOnReconnect()
    {
        _server.Stop();
        See("● DISCONNECTED", 0f);
        _server.Start();
        // Five 1-second frames give 5 s of game time, and Next runs only zero-time frames, so the
        // reconnect must be due by then; events come in order, so the old session's close precedes
        // the new open.
        for (int i = 0; i < 5; i++) Frame(1f);
        Assert.Equal("close", Next());
        Assert.Equal("open", Next());

        // A RECONNECT click must drop and reopen the connection with no time passing.
        Frame(0f, click: "RECONNECT");
        Assert.Equal("close", Next());
        Assert.Equal("open", Next());
    }

    [Fact]
    public void ShowsTheMissionState()
    {
        LiveState("\"procedure\":{\"currentPhase\":\"ASCENT\",\"expectedCall\":\"Liftoff\",\"expectedCallHint\":\"liftoff\","
            + "\"nextCall\":\"Gravity turn\",\"destinationBody\":\"Mun\",\"missionPreset\":\"apollo_return\"}");
        // The destination shows upper-cased, and the preset apollo_return shows as Land & Return.
        See("CURRENT PHASE\nASCENT\nEXPECTED CALL\nLiftoff\nSPEAK:\nliftoff\nNEXT →  Gravity turn\n");
        See("DESTINATION\nMUN\nPRESET\nLand & Return\n");

        // An empty currentPhase must leave ASCENT shown; grand_tour, a preset without a label,
        // shows as sent.
        LiveState("\"procedure\":{\"currentPhase\":\"\",\"missionPreset\":\"grand_tour\"}");
        See("PRESET\ngrand_tour\n");
        Assert.Contains("CURRENT PHASE\nASCENT\n", _screen);
    }

    [Fact]
    public void DrawsTheStatusLightsAsSent()
    {
        LiveState("\"lights\":{\"pilot\":true,\"capcom\":false,\"verify\":true,\"alert\":false}");
        // The stub draws a bold box as *text*, so the starred lights are those sent as true.
        See("*PILOT*\nCAPCOM\n*VERIFY*\nALERT\n");
        LiveState("\"lights\":{\"pilot\":false,\"capcom\":false,\"verify\":false,\"alert\":false}");
        See("PILOT\nCAPCOM\nVERIFY\nALERT\n");
    }

    [Fact]
    public void DrawsLogLinesColouredDecodedAndFiltered()
    {
        LiveState("\"log\":[{\"type\":\"CAPCOM\",\"text\":\"Roger \\u2014 go\"},{\"type\":\"PILOT\",\"text\":\"Liftoff\"},"
            + "{\"type\":\"ALERT\",\"text\":\"Low fuel\"},{\"type\":\"VERIFY\",\"text\":\"ASCENT verified by real telemetry.\"},"
            + "{\"type\":\"VERIFY\",\"text\":\"Auto telemetry monitoring started\"},{\"type\":\"SYSTEM\",\"text\":\"Speaking\"},"
            + "{\"type\":\"VERIFY\",\"text\":\"Apoapsis 80 km\"}]");
        See("LIVE LOG\n"
            + "<color=#FFFFFF>[00:00]</color> <color=#60A5F9>[CAPCOM] Roger — go</color>\n"
            + "<color=#FFFFFF>[00:01]</color> <color=#49DD7F>[PILOT] Liftoff</color>\n"
            + "<color=#FFFFFF>[00:02]</color> <color=#F78787>[ALERT] Low fuel</color>\n"
            + "[00:03]  ✓ ASCENT\n"
            + "<color=#FFFFFF>[00:06]</color> <color=#F9E044>[VERIFY] Apoapsis 80 km</color>\n"
            + "PILOT REPORT");
    }

    [Fact]
    public void DeduplicatesOrdinaryAndFullFrames()
    {
        // One, repeated in later messages, is drawn once, and Four, the third new entry, is
        // stamped [00:02]; the telemetry message, not a live_state, must change nothing.
        LiveState("\"log\":[{\"type\":\"CAPCOM\",\"text\":\"One\"}]");
        LiveState("\"log\":[{\"type\":\"CAPCOM\",\"text\":\"One\"},{\"type\":\"PILOT\",\"text\":\"Two\"}]");
        Send("{\"type\":\"telemetry\",\"payload\":{\"procedure\":{\"currentPhase\":\"IGNORED\"},\"log\":[{\"type\":\"CAPCOM\",\"text\":\"Three\"}]}}");
        LiveState("\"log_tail\":[{\"type\":\"CAPCOM\",\"text\":\"One\"},{\"type\":\"CAPCOM\",\"text\":\"Four\"}]");
        See("[00:02]</color> <color=#60A5F9>[CAPCOM] Four</color>\nPILOT REPORT");
        Assert.Contains("[00:00]</color> <color=#60A5F9>[CAPCOM] One</color>\n<color=#FFFFFF>[00:01]</color> <color=#49DD7F>[PILOT] Two", _screen);
        Assert.DoesNotContain("IGNORED", _screen);
        Assert.DoesNotContain("Three", _screen);
    }

    [Fact]
    public void SendsThePilotReportOrElseTheExpectedCall()
    {
        LiveState("\"procedure\":{\"expectedCall\":\"Ready for launch\"}");
        See("Ready for launch");
        // The report escapes the quote and backslash for JSON and drops the trailing space.
        Frame(0f, click: "SEND", type: "Say \"go\" at C:\\pad ");
        Assert.Equal(PilotReport("Say \\\"go\\\" at C:\\\\pad"), Next());
        // With nothing typed, the report falls back to the expected call last received.
        Frame(0f, click: "SEND");
        Assert.Equal(PilotReport("Ready for launch"), Next());
    }

    [Fact]
    public void SendsTheVoiceHeldOnF6AsAWav()
    {
        // One second of samples at 16000 Hz, a ramp from −32000 in steps of 4 to 31996, so each
        // position has its own value.
        short[] heard = Enumerable.Range(0, 16000).Select(i => (short)(i * 4 - 32000)).ToArray();
        Microphone.wavFile = Path.GetTempFileName();
        File.WriteAllBytes(Microphone.wavFile, Wav(heard));

        // A press released on the next 0.1 s frame must send no audio before the report that
        // follows.
        Frame(0.1f, down: KeyCode.F6);
        Frame(0.1f, up: KeyCode.F6);
        Frame(0.25f);
        Frame(0f, click: "SEND", type: "after");
        Assert.Equal(PilotReport("after"), Next());

        Frame(0.1f, down: KeyCode.F6);
        Assert.Contains("● TRANSMITTING", _screen);
        Frame(0.25f);
        Frame(0.5f);
        Frame(0f, up: KeyCode.F6);
        // The samples follow a 44-byte header, so count is (length − 44) / 2; about 8000 is half a
        // second at 16000 Hz, and the header must equal the helper's own for that count.
        byte[] wav = Convert.FromBase64String(Regex.Match(Next(), "\"command\":\"voice_audio\",\"audio\":\"([^\"]+)\"").Groups[1].Value);
        int count = (wav.Length - 44) / 2;
        Assert.InRange(count, 7900, 8100);
        Assert.Equal(Wav(new short[count]).Take(44), wav.Take(44));
        // Samples must line up from the first, within 1 for the short-to-float round trip.
        for (int i = 0; i < count; i++) Assert.InRange(BitConverter.ToInt16(wav, 44 + 2 * i) - heard[i], -1, 1);
    }

    /// <summary>
    /// Canonical 44-byte mono 16-bit PCM WAV at 16000 Hz: RIFF size 36 plus the data bytes, byte
    /// rate 32000, block align 2; 16000 samples give 32000 data bytes and a RIFF size of 32036.
    /// </summary>
    static byte[] Wav(short[] samples)
    {
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + samples.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(16000);
        w.Write(32000);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(samples.Length * 2);
        foreach (short s in samples) w.Write(s);
        return wav.ToArray();
    }

    [Fact]
    public void F10HidesAndShowsTheWindow()
    {
        Frame(0f, down: KeyCode.F10);
        Assert.Equal("", _screen);
        Frame(0f, down: KeyCode.F10);
        Assert.Contains("MISSION CONTROL  |  by Dortador", _screen);
    }

    [Fact]
    public void LeavingTheFlightSceneClosesTheConnection()
    {
        // No frames run after Destroy, so the close is awaited on _received directly, for up to
        // five seconds.
        _scene.Destroy();
        Assert.True(_received.TryTake(out string closed, 5000));
        Assert.Equal("close", closed);
    }
}
