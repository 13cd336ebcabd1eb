// Stand-in for the mission-control bridge, the backend that speaks to KSP through kRPC and listens to the
// pilot; not the bridge itself. It walks a short built-in procedure from the pilot's reports and describes
// the voice it hears. Usage: Bridge.exe [PRESET] [DESTINATION] [--offline]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

class Bridge : WebSocketBehavior
{
    // Each phase: its name, the expected call, the words the pilot should speak and the next call.
    static readonly string[][] Procedure =
    {
        new[] { "PRE-LAUNCH", "Ready for launch", "ready for launch", "Liftoff" },
        new[] { "ASCENT", "Liftoff", "liftoff", "Gravity turn" },
        new[] { "GRAVITY TURN", "Gravity turn", "gravity turn", "Orbit achieved" },
        new[] { "ORBIT", "Orbit achieved", "orbit achieved", "Mission complete" },
        new[] { "MISSION COMPLETE", "Mission complete", "mission complete", "" },
    };

    static readonly object Lock = new object();
    static readonly List<string[]> History = new List<string[]>();
    static List<string[]> _exchange = new List<string[]>();
    static int _phase;
    static bool _krpcConnected;
    static string _preset, _destination;

    static void Main(string[] args)
    {
        _krpcConnected = !args.Contains("--offline");
        string[] words = args.Where(a => a != "--offline").ToArray();
        _preset = words.Length > 0 ? words[0] : "orbit";
        _destination = words.Length > 1 ? words[1] : "Kerbin";
        History.Add(new[] { "CAPCOM", $"Mission Control online — {_preset} at {_destination}. First call: {Procedure[0][1]}" });

        var server = new WebSocketServer("ws://localhost:8765");
        server.AddWebSocketService<Bridge>("/");
        server.Start();
        Console.WriteLine("Bridge stand-in listening on ws://localhost:8765; Ctrl-C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    protected override void OnOpen()
    {
        lock (Lock)
        {
            Send("{\"type\":\"krpc_status\",\"connected\":" + (_krpcConnected ? "true" : "false") + "}");
            Send(LiveState("log_tail", History));
        }
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        string command = Field(e.Data, "command");
        lock (Lock)
        {
            _exchange = new List<string[]>();
            if (command == "pilot_report")
            {
                string text = Regex.Replace(Field(e.Data, "text"), @"\\(.)", "$1");
                Console.WriteLine("pilot_report: " + text);
                string[] phase = Procedure[_phase];
                Add("PILOT", text);
                if (string.Equals(text.Trim(), phase[2], StringComparison.OrdinalIgnoreCase))
                {
                    Add("VERIFY", phase[0] + " verified by real telemetry.");
                    _phase = Math.Min(_phase + 1, Procedure.Length - 1);
                    Add("CAPCOM", "Roger — next call: " + Procedure[_phase][1]);
                }
                else Add("ALERT", $"Expected: {phase[2]}. Heard: {text}");
            }
            else if (command == "voice_audio")
            {
                byte[] wav = Convert.FromBase64String(Field(e.Data, "audio"));
                Console.WriteLine($"voice_audio: {wav.Length} bytes");
                Add("CAPCOM", DescribeVoice(wav));
            }
            else return;
            Send(LiveState("log", _exchange));
        }
    }

    static void Add(string type, string text)
    {
        var entry = new[] { type, text };
        History.Add(entry);
        _exchange.Add(entry);
    }

    static string Field(string json, string key) =>
        Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value;

    // Length, rate, channels and peak level, from the header and samples of a 16-bit PCM WAV.
    static string DescribeVoice(byte[] wav)
    {
        int channels = 1, rate = 0, samples = 0, peak = 0;
        for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + BitConverter.ToInt32(wav, pos + 4))
        {
            string chunk = Encoding.ASCII.GetString(wav, pos, 4);
            if (chunk == "fmt ") { channels = BitConverter.ToInt16(wav, pos + 10); rate = BitConverter.ToInt32(wav, pos + 12); }
            if (chunk != "data") continue;
            samples = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8) / 2;
            for (int i = 0; i < samples; i++) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(wav, pos + 8 + 2 * i)));
        }
        return string.Format(CultureInfo.InvariantCulture, "Voice received: {0:0.00} s, {1} Hz, {2} ch, peak {3:0.00}.",
            rate == 0 ? 0 : (double)samples / channels / rate, rate, channels, peak / 32768.0);
    }

    static string LiveState(string logKey, List<string[]> entries)
    {
        string[] p = Procedure[_phase];
        Func<string, string> light = type => _exchange.Any(entry => entry[0] == type) ? "true" : "false";
        return "{\"type\":\"live_state\",\"payload\":{\"procedure\":{"
            + $"\"currentPhase\":{Json(p[0])},\"expectedCall\":{Json(p[1])},\"expectedCallHint\":{Json(p[2])},"
            + $"\"nextCall\":{Json(p[3])},\"destinationBody\":{Json(_destination)},\"missionPreset\":{Json(_preset)}}},"
            + $"\"lights\":{{\"pilot\":{light("PILOT")},\"capcom\":{light("CAPCOM")},\"verify\":{light("VERIFY")},\"alert\":{light("ALERT")}}},"
            + $"\"{logKey}\":[{string.Join(",", entries.Select(e => $"{{\"type\":{Json(e[0])},\"text\":{Json(e[1])}}}"))}]}}}}";
    }

    // A JSON string with quotes and backslashes escaped and everything outside printable ASCII as \uXXXX.
    static string Json(string s) => "\"" + string.Concat(s.Select(c =>
        c == '"' || c == '\\' ? "\\" + c : c < ' ' || c > '~' ? $"\\u{(int)c:x4}" : c.ToString())) + "\"";
}
