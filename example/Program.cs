/*
 * Runs the mod from the console. A background thread queues input lines. About every 50 ms the
 * main loop turns at most one line into the next frame's key, click or typed text, runs that frame
 * with the real time elapsed, and prints the screen when it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;

// The mod in KSP's flight scene. Usage: Example.exe [VESSEL NAME] [MICROPHONE.wav]
// Each line of input: /F10 presses F10, /F6 SECONDS holds F6 that long, /RECONNECT clicks RECONNECT,
// any other line is typed into PILOT REPORT and SEND is clicked.
static class Program
{
    static void Main(string[] args)
    {
        FlightGlobals.ActiveVessel = new Vessel { vesselName = args.Length > 0 ? args[0] : "Untitled Space Craft" };
        Microphone.wavFile = args.Length > 1 ? args[1] : null;

        // Reading on its own thread keeps frames running while no line arrives; CompleteAdding at
        // end of input lets the loop end.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var scene = new FlightScene(Assembly.Load("MissionControlMod"));
        var clock = Stopwatch.StartNew();
        float releaseF6At = -1f, last = 0f;
        string shown = null;
        // While F6 is held no line is taken, and the loop outlives the input: /F6 2 at Time.time
        // 10 releases F6 on the first frame at or after 12.
        while (!lines.IsCompleted || releaseF6At >= 0f)
        {
            if (releaseF6At >= 0f && Time.time >= releaseF6At)
            {
                Input.up.Add(KeyCode.F6);
                releaseF6At = -1f;
            }
            else if (releaseF6At < 0f && lines.TryTake(out string line))
            {
                if (line == "/F10") Input.down.Add(KeyCode.F10);
                else if (line == "/RECONNECT") GUI.clicked = "RECONNECT";
                else if (line.StartsWith("/F6"))
                {
                    // Seconds that fail to parse become 0, so F6 is released on the next frame.
                    float.TryParse(line.Substring(3), NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds);
                    Input.down.Add(KeyCode.F6);
                    releaseF6At = Time.time + seconds;
                }
                else
                {
                    GUI.typed = line;
                    GUI.clicked = "SEND";
                }
            }
            float now = (float)clock.Elapsed.TotalSeconds;
            string screen = scene.Frame(now - last);
            last = now;
            if (screen != shown) Console.WriteLine((shown = screen) + "\n" + new string('-', 40));
            Thread.Sleep(50);
        }
        scene.Destroy();
    }
}
