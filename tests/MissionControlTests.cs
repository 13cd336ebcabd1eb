using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

// Drives the mod as the example does, against a bridge on ws://localhost:8765 that records what the mod sends.
public class MissionControlTests : IDisposable
{
    class BridgeSession : WebSocketBehavior
    {
        public MissionControlTests test;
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
        See("● MISSION CONTROL OFFLINE");
    }

    public void Dispose()
    {
        _scene.Destroy();
        _server.Stop();
    }

    void Send(string json) => _server.WebSocketServices["/"].Sessions.Broadcast(json);
    void LiveState(string payload) => Send("{\"type\":\"live_state\",\"payload\":{" + payload + "}}");

    // Runs frames of dt seconds until the window shows text, for five seconds at most.
    void See(string text, float dt = 0.05f)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 5 && !_screen.Contains(text); Thread.Sleep(10))
            _screen = _scene.Frame(dt);
        Assert.Contains(text, _screen);
    }

    [Fact]
    public void ShowsTheConnectionStatusAndTheVesselName()
    {
        See("● MISSION CONTROL OFFLINE  |  Kerbal X");
        See("Bridge connected. Waiting for mission...");
        Send("{\"type\":\"krpc_status\",\"connected\":true}");
        See("● CONNECTED  |  Kerbal X");
        _server.Stop();
        See("● DISCONNECTED  |  Kerbal X");
        See("Bridge disconnected.");
    }

    [Fact]
    public void DrawsTheStatusLightsAsSent()
    {
        LiveState("\"lights\":{\"pilot\":true,\"capcom\":false,\"verify\":true,\"alert\":false}");
        See("*PILOT*\nCAPCOM\n*VERIFY*\nALERT\n");
        LiveState("\"lights\":{\"pilot\":false,\"capcom\":false,\"verify\":false,\"alert\":false}");
        See("PILOT\nCAPCOM\nVERIFY\nALERT\n");
    }
}
