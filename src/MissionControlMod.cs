/*
 * A flight-scene Unity component that connects to a local WebSocket bridge, shows the mission
 * state it sends in a draggable window, and sends back typed pilot reports and push-to-talk voice
 * clips. WebSocket callbacks run off the main thread and only enqueue raw JSON under _lock. Update
 * drains that queue every frame through ApplyMessage, which pulls fields out with regexes into
 * display fields and a deduplicated log, and OnGUI then draws from those fields. Update also
 * reconnects whenever the socket is missing or Closed, one attempt every ReconnectInterval
 * seconds. Voice audio is captured on the main thread, then encoded and sent from a Task, with
 * sends serialized by _wsLock.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebSocketSharp;
using System.Text.RegularExpressions;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public class MissionControlMod : MonoBehaviour
{
    /// <summary>
    /// Gates the per-message and per-frame debug logging of received JSON and the vessel name.
    /// </summary>
    private static readonly bool DEBUG_LOGGING = false;

    // ---- GUI ----
    Rect _win = new Rect(20, 60, 460, 520);
    /// <summary>
    /// The hash of a fixed string stays the same within a run, so GUILayout.Window sees the same
    /// window id every frame.
    /// </summary>
    int _winId = "MissionControlMod".GetHashCode();
    /// <summary>
    /// Toggled by F10 in Update; while false, OnGUI returns before building styles or drawing.
    /// </summary>
    bool _show = true;
    Vector2 _logScroll = Vector2.zero;
    /// <summary>
    /// Styles copy GUI.skin styles, so they are built lazily on the first OnGUI call and then
    /// reused.
    /// </summary>
    bool _stylesReady = false;
    GUIStyle _sHeader, _sPhase, _sCall, _sLog, _sHint, _sNextHint, _sTitle;
    GUIStyle _sCommsIdle, _sCommsLive, _sSpeakText, _sCallSmall, _sLogVerify, _sLogLine, _sBotStat, _sHintRight, _sDivider;
    /// <summary>
    /// One-pixel textures for the transmitting button background and the divider lines, made once
    /// in EnsureStyles.
    /// </summary>
    Texture2D _texCommsLive, _texLine;

    // ---- WebSocket — sends guarded by _wsLock ----
    WebSocket _ws;
    /// <summary>
    /// Serializes sends from the main thread (SendPilot) and from the voice Task.
    /// </summary>
    object _wsLock = new object();

    // ---- Shared state — use _lock ----
    object _lock = new object();
    /// <summary>
    /// Raw JSON strings from OnMessage; emptied on the main thread in Update.
    /// </summary>
    Queue<string> _queue = new Queue<string>();

    // ---- Display state ----
    string _phase = "—";
    /// <summary>
    /// Shown until a live_state supplies expectedCall; connection callbacks also overwrite it, and
    /// SendPilot sends it when the input is blank.
    /// </summary>
    string _expected = "Connecting to bridge...";
    string _hint = "";
    string _nextCall = "";
    string _vesselName = "";
    string _destination = "";
    string _preset = "";
    /// <summary>
    /// Written only from ApplyMessage on the main thread and read by DrawWindow.
    /// </summary>
    bool _lPilot, _lCapcom, _lVerify, _lAlert, _krpcConnected;

    // ---- Log — deduped shadow list, only appended in ApplyMessage (main thread) ----
    List<LogEntry> _log = new List<LogEntry>();
    /// <summary>
    /// Keys are "type|decodedText", so an entry with the same type and text as an earlier one is
    /// never added twice, even if the bridge resends it.
    /// </summary>
    HashSet<string> _logSeen = new HashSet<string>();

    // ---- Pilot input ----
    string _input = "";

    // ---- Voice ----
    bool _recording = false;
    /// <summary>
    /// Set by StartRecordingAfterDelay and cleared when F6 is released.
    /// </summary>
    AudioClip _recordingClip;
    /// <summary>
    /// Requested rate; the clip's real frequency is read back from the clip before encoding.
    /// </summary>
    const int RecordingHz = 16000;
    /// <summary>
    /// The clip is not looped, so recording covers at most this many seconds.
    /// </summary>
    const int RecordingMaxSec = 10;

    // ---- Reconnect ----
    float _reconnectTimer = 0f;
    /// <summary>
    /// Seconds between reconnect attempts while the socket is Closed.
    /// </summary>
    const float ReconnectInterval = 5f;
    // ----------------------------------------------------------------
    // Unity lifecycle
    // ----------------------------------------------------------------

    void Start()
    {
        Debug.Log("MCM: Start() called, connecting to bridge");
        // Only the first connection starts here; later ones come from the reconnect logic in
        // Update.
        Connect();
    }

    void OnDestroy()
    {
        // Close errors during teardown are ignored.
        try { _ws?.Close(); } catch { }
    }

    // ----------------------------------------------------------------
    // WebSocket — background thread receives, main thread processes
    // ----------------------------------------------------------------

    void Connect()
    {
        // Each call builds a fresh socket, replaces _ws and attaches the handlers to that new
        // instance.
        _ws = new WebSocket("ws://localhost:8765");
        _ws.OnOpen  += (s, e) =>
        {
            Debug.Log("MCM: WebSocket opened");
            // Callbacks write through SetExpected so the change to _expected takes _lock.
            SetExpected("Bridge connected. Waiting for mission...");
        };

        // OnMessage fires on background thread — queue for main thread
        _ws.OnMessage += (s, e) =>
        {
            if (DEBUG_LOGGING)
            {
                Debug.Log("MCM received: " + e.Data);
            }

            // Only enqueues; parsing and every Unity call wait for Update on the main thread.
            lock (_lock) { _queue.Enqueue(e.Data); }
        };

        _ws.OnError += (s, e) =>
        {
            Debug.Log("MCM: WebSocket error: " + e.Message);
            // This text stays until a later live_state message carries expectedCall.
            SetExpected("Bridge error — check backend terminal.");
        };
        _ws.OnClose += (s, e) =>
        {
            Debug.Log("MCM: WebSocket closed");
            SetExpected("Bridge disconnected.");
        };
        // Returns at once; while the state reads Connecting, Update does not reconnect and the
        // window shows CONNECTING.
        _ws.ConnectAsync();
    }

    void Reconnect()
    {
        Debug.Log("MCM: Reconnect() requested");
        try { _ws?.Close(); } catch { }
        // Connect is not called here: if the socket reads Closed on the next frame, Update
        // connects at once; if it is still closing, the open-state branch resets the timer to
        // ReconnectInterval.
        _reconnectTimer = 0f; // Main loop will reconnect
    }

    void SetExpected(string msg)
    {
        // May run on a socket thread, hence the lock.
        lock (_lock) { _expected = msg; }
    }

    // ----------------------------------------------------------------
    // Main thread — runs every frame, processes queued messages
    // ----------------------------------------------------------------

    void Update()
    {
        // F10 toggle
        if (Input.GetKeyDown(KeyCode.F10)) _show = !_show;

        // Get vessel name
        if (FlightGlobals.ActiveVessel != null)
        {
            // Cached so the status line still has a name on frames without an active vessel.
            _vesselName = FlightGlobals.ActiveVessel.vesselName;
        }
        if (DEBUG_LOGGING)
        {
            Debug.Log($"[MissionControlMod] vesselName: {_vesselName}");
        }

        // Voice recording
        if (Input.GetKeyDown(KeyCode.F6) && !_recording)
        {
            // The flag is set before the delay so a release during the delay cancels the start,
            // since the coroutine checks it again.
            _recording = true;
            StartCoroutine(StartRecordingAfterDelay(0.2f));
        }
        if (Input.GetKeyUp(KeyCode.F6) && _recording)
        {
            _recording = false;
            // Sample position per channel written so far, read before End stops the device.
            int pos = Microphone.GetPosition(null);
            Microphone.End(null);
            Debug.Log($"MCM: Recording stopped, {pos} samples");

            // A release within the 0.2 s delay leaves the clip null, so nothing is sent.
            if (_recordingClip != null && pos > 0)
            {
                // Extract samples on main thread before clip is destroyed
                int ch = _recordingClip.channels;
                int freq = _recordingClip.frequency;
                // Sized to the recorded part only; e.g. 3 s mono at 16000 Hz gives pos 48000 and
                // 48000 floats.
                float[] data = new float[pos * ch];
                _recordingClip.GetData(data, 0);
                // Cleared so the next press starts from a fresh clip.
                _recordingClip = null;


                // Only the copied array, frequency and channel count are captured, so the Task
                // never touches the AudioClip.
                Task.Run(() =>
                {
                    try
                    {
                        byte[] wav = BuildWav(data, freq, ch);
                        string b64 = Convert.ToBase64String(wav);
                        // Base64 uses only letters, digits, '+', '/' and '=', so it goes into the
                        // JSON string unescaped.
                        WsSend("{\"type\":\"command\",\"command\":\"voice_audio\",\"audio\":\"" + b64 + "\"}");
                        
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[MissionControlMod] voice send failed: " + e);
                    }
                });
            }
            else
            {
                // Drops the clip when no samples were recorded.
                _recordingClip = null;
            }
        }

        // Process messages from background thread
        lock (_lock)
        {
            // ApplyMessage runs while _lock is held, so socket callbacks wait until this frame's
            // messages are applied.
            while (_queue.Count > 0)
                ApplyMessage(_queue.Dequeue());
        }
        // Only a missing or Closed socket counts down. E.g. once a socket closes, the timer still
        // holds 5 from the last open frame, so Connect runs about 5 s later and again every 5 s
        // while it stays Closed.
        if (_ws == null || _ws.ReadyState == WebSocketState.Closed)
        {
            _reconnectTimer -= Time.deltaTime;
            if (_reconnectTimer <= 0f)
            {
                _reconnectTimer = ReconnectInterval;
                Connect();
            }
        }
        else
        {
            // Any other state (Open, Connecting, Closing) keeps the full interval ready for the
            // next close.
            _reconnectTimer = ReconnectInterval;
        }
    }

    void ApplyMessage(string json)
    {
        // A parse failure is logged and the message dropped, leaving the earlier display state as
        // it was.
        try
        {
            // Handle krpc_status
            if (json.Contains("\"krpc_status\""))
            {
                // Only these two spacings of true are recognized; anything else reads as
                // disconnected.
                _krpcConnected = json.Contains("\"connected\": true") ||
                                json.Contains("\"connected\":true");
                return;
            }

            // Messages that are neither krpc_status nor live_state are ignored.
            if (!json.Contains("\"live_state\"")) return;

            // ── Extract procedure fields with single ExtractJsonString, good enough for MVP ──────────
            string phase = ExtractJsonString(json, "currentPhase");
            // The pattern requires a quote right after the key, so "expectedCall" does not match
            // "expectedCallHint".
            string expected = ExtractJsonString(json, "expectedCall");
            string hint = ExtractJsonString(json, "expectedCallHint");
            // Phase, destination and preset change only on non-empty values, while expected, hint
            // and nextCall change whenever the key is present, so an empty value clears them.
            if (!string.IsNullOrEmpty(phase)) _phase = phase;
            if (expected != null) _expected = expected;
            if (hint != null) _hint = hint;
            string nextCall = ExtractJsonString(json, "nextCall");
            if (nextCall != null) _nextCall = nextCall;
            string dest = ExtractJsonString(json, "destinationBody");
            if (!string.IsNullOrEmpty(dest)) _destination = dest;
            string preset = ExtractJsonString(json, "missionPreset");
            if (!string.IsNullOrEmpty(preset)) _preset = PresetDisplayName(preset);


            // A missing key reads as false, so each live_state turns off any light it does not
            // mention.
            _lPilot = ExtractJsonBool(json, "pilot");
            _lCapcom = ExtractJsonBool(json, "capcom");
            _lVerify = ExtractJsonBool(json, "verify");
            _lAlert = ExtractJsonBool(json, "alert");

            // ── Log — entries of full and other frames alike are deduped against _logSeen ──────────
            int logIdx = json.IndexOf("\"log_tail\"");
            bool fullFrame = logIdx >= 0;
            string logSlice = fullFrame ? json.Substring(logIdx) : json;

            // Matches only objects holding exactly "type" then "text", in that order; text may
            // contain escaped characters, type may not contain quotes.
            var logMatches = Regex.Matches(logSlice,
                "\\{\\s*\"type\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"text\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*\\}");

            bool newEntries = false;
            foreach (Match m in logMatches)
            {
                string rawText = m.Groups[2].Value;
                string cleanText = System.Text.RegularExpressions.Regex.Replace(
                    rawText,
                    @"\\u([0-9a-fA-F]{4})",
                    match => ((char)System.Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
                string key = m.Groups[1].Value + "|" + cleanText;
                if (!_logSeen.Contains(key))
                {
                    _log.Add(new LogEntry { type = m.Groups[1].Value, text = cleanText });
                    _logSeen.Add(key);
                    newEntries = true;
                }
            }
            // A huge y offset scrolls the log view to its end on the next draw.
            if (newEntries)
                _logScroll.y = float.MaxValue;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[MissionControlMod] Parse error: {e.Message}");
        }
    }

    // ==============================================================
    // JSON parsing helpers
    // ==============================================================
    static string ExtractJsonString(string json, string key)
    {
        // The key goes into the pattern unescaped, so callers pass plain identifiers. The first
        // match anywhere wins; null means absent, "" means an empty value, and escapes are
        // returned as written.
        var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    static bool ExtractJsonBool(string json, string key)
    {
        // Absent keys and non-boolean values both yield false.
        var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(true|false)");
        return m.Success && m.Groups[1].Value == "true";
    }

    // ---- GUI --------------------------------------

    void OnGUI()
    {
        if (!_show) return;
        // Called before the skin swap, so the styles copy from whatever GUI.skin is at this point,
        // not HighLogic.Skin.
        EnsureStyles();

        GUISkin prev = GUI.skin;
        // Swapped only for this window and restored afterwards, so other OnGUI code keeps its
        // skin.
        GUI.skin = HighLogic.Skin;
        // The returned rect includes any drag, which keeps the window where it was moved.
        _win = GUILayout.Window(_winId, _win, DrawWindow, "");
        GUI.skin = prev;
    }

    void DrawWindow(int id)
    {
        // Four display states: e.g. socket Open but kRPC not connected gives yellow "MISSION
        // CONTROL OFFLINE"; only both connected gives green.
        bool wsConnected = _ws != null && _ws.ReadyState == WebSocketState.Open;
        bool wsConnecting = _ws != null && _ws.ReadyState == WebSocketState.Connecting;
        string connLabel = wsConnected && _krpcConnected
            ? "● CONNECTED"
            : wsConnected
            ? "● MISSION CONTROL OFFLINE"
            : wsConnecting
            ? "● CONNECTING"
            : "● DISCONNECTED";
        
        Color connColor = wsConnected && _krpcConnected
            ? new Color(0.35f, 1f, 0.45f)
            : wsConnected
            ? new Color(1f, 1f, 0.45f)
            : wsConnecting
            ? new Color(1f, 1f, 0.45f)
            : new Color(1f, 0.45f, 0.45f);

        ///////// Title /////////
        GUILayout.Space(4);
        GUILayout.Label("MISSION CONTROL  |  by Dortador", _sTitle,
            GUILayout.ExpandWidth(true));
        GUILayout.Space(6);

        ///////// Left Panel /////////
        GUILayout.BeginHorizontal();

        GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
        GUILayout.Label("CURRENT PHASE", _sHeader);
        GUILayout.Label(_phase, _sPhase);
        GUILayout.Space(6);

        Color boxColor = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0.08f, 0.12f, 0.18f, 1f);
        // The tint is restored right after the box opens, so only the box background uses it.
        GUILayout.BeginVertical(GUI.skin.box);
        GUI.backgroundColor = boxColor;
        GUILayout.Label("EXPECTED CALL", _sHeader);
        GUILayout.Label(_expected, _sCall);

        if (!string.IsNullOrEmpty(_hint))
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("SPEAK:", _sHint, GUILayout.ExpandWidth(false));
            GUILayout.Label(_hint, _sSpeakText);
            GUILayout.EndHorizontal();
        }

        if (!string.IsNullOrEmpty(_nextCall))
            GUILayout.Label("NEXT →  " + _nextCall, _sNextHint);

        GUILayout.EndVertical();
        GUILayout.EndVertical();
        ///////// Right Panel /////////
        GUILayout.Space(8);
        // A one-pixel-wide box stretched to full height draws the vertical divider.
        GUILayout.Box(GUIContent.none, _sDivider, GUILayout.Width(1f), GUILayout.ExpandHeight(true));
        GUILayout.Space(8);
        GUILayout.BeginVertical(GUILayout.Width(150f));
        GUILayout.Space(5);
        StatusLight("PILOT", _lPilot, new Color(0.29f, 0.87f, 0.50f));
        StatusLight("CAPCOM", _lCapcom, new Color(0.38f, 0.65f, 0.98f));
        StatusLight("VERIFY", _lVerify, new Color(0.98f, 0.88f, 0.27f));
        StatusLight("ALERT", _lAlert, new Color(0.97f, 0.53f, 0.53f));
        GUILayout.Space(10);

        if (!string.IsNullOrEmpty(_destination))
        {
            GUILayout.Label("DESTINATION", _sHeader);
            GUILayout.Label(_destination.ToUpper(), _sCallSmall);
            GUILayout.Space(10);
        }
        if (!string.IsNullOrEmpty(_preset))
        {
            GUILayout.Label("PRESET", _sHeader);
            GUILayout.Label(_preset, _sCallSmall);
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        ///////// Divider /////////
        GUILayout.Space(6);
        GUILayout.Box(GUIContent.none, _sDivider, GUILayout.Height(1f), GUILayout.ExpandWidth(true));
        GUILayout.Space(6);

        // ---- Live Log ----
        GUILayout.Label("LIVE LOG", _sHeader);
        // Fixed 180 px height; the log scrolls inside it.
        _logScroll = GUILayout.BeginScrollView(_logScroll, GUILayout.Height(180));

        // Timestamps come from the list index, not time: entry 125 shows [02:05], and hidden
        // entries still use up indices.
        for (int i = 0; i < _log.Count; i++)
        {
            LogEntry e = _log[i];

            // Suppress background bridge speak for VERIFY entries
            if (e.type == "VERIFY")
            {
                // These VERIFY entries are never shown.
                if (e.text.Contains("Auto telemetry monitoring")) continue;
                if (e.text.Contains("verified by real telemetry"))
                {
                    // E.g. "Ascent verified by real telemetry." becomes "Ascent ." after Replace,
                    // then Trim, TrimEnd('.') and Trim leave "Ascent".
                    string phaseName = e.text.Replace("verified by real telemetry", "").Trim().TrimEnd('.').Trim();
                    GUILayout.Label($"[{i / 60:00}:{i % 60:00}]  ✓ {phaseName}", _sLogVerify);
                    continue;
                }
            }

            // Suppress SYSTEM bridge speak entries — don't render at all
            if (e.type == "SYSTEM") continue;

            // Grey for any type not listed below.
            Color col = new Color(0.40f, 0.40f, 0.45f);
            if (e.type == "CAPCOM") col = new Color(0.38f, 0.65f, 0.98f);
            else if (e.type == "PILOT") col = new Color(0.29f, 0.87f, 0.50f);
            else if (e.type == "ALERT") col = new Color(0.97f, 0.53f, 0.53f);
            else if (e.type == "VERIFY") col = new Color(0.98f, 0.88f, 0.27f);

            string hex = ColorToHex(col);
            // Label time stamps in white, log level tags and msg in color
            string markup = $"<color=#FFFFFF>[{i / 60:00}:{i % 60:00}]</color> <color=#{hex}>[{e.type}] {e.text}</color>";
            GUILayout.Label(markup, _sLogLine, GUILayout.ExpandWidth(true));
        }
        GUILayout.EndScrollView();

        // ---- Pilot report ----
        GUILayout.Space(4);
        GUILayout.Label("PILOT REPORT", _sHeader);
        GUILayout.BeginHorizontal();
        _input = GUILayout.TextField(_input, GUILayout.ExpandWidth(true));
        // SendPilot also clears the field.
        if (GUILayout.Button("SEND", GUILayout.Width(60))) SendPilot();
        GUILayout.EndHorizontal();

        // ---- Voice: Comms button ----
        GUILayout.Space(4);
        // Works only as an indicator; the button's click result is ignored.
        if (_recording)
            GUILayout.Button("● TRANSMITTING", _sCommsLive, GUILayout.Height(36));
        else
            GUILayout.Button("PUSH F6 TO TALK", _sCommsIdle, GUILayout.Height(36));

        // Bottom Status
        GUILayout.Space(4);
        GUILayout.BeginHorizontal();
        // Falls back to the name cached in Update when no vessel is active.
        string activeVessel = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.vesselName : _vesselName;
        string st = string.IsNullOrEmpty(activeVessel) ? connLabel : $"{connLabel}  |  {activeVessel}";
        // The shared style's color is rewritten on every draw to match the connection state.
        _sBotStat.normal.textColor = connColor;
        GUILayout.Label(st, _sBotStat);
        GUILayout.FlexibleSpace();

        if (GUILayout.Button("RECONNECT", GUILayout.Width(100)))
            Reconnect();
        GUILayout.EndHorizontal();

        GUILayout.Label("F10 to toggle UI", _sHintRight);

        // Called last so the controls drawn above get their clicks before the drag area does.
        GUI.DragWindow();
    }

    void StatusLight(string label, bool on, Color col)
    {

        Color prev = GUI.backgroundColor;
        // A lit state tints the box with the light's color at 30%; an unlit one uses a dark grey.
        GUI.backgroundColor = on ? col * 0.3f : new Color(0.08f, 0.08f, 0.1f);
        GUILayout.Box(label, new GUIStyle(GUI.skin.box)
        {
            fontStyle = on ? FontStyle.Bold : FontStyle.Normal,
            fontSize = 11,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = on ? col : new Color(0.3f, 0.3f, 0.35f) }
        }, GUILayout.Width(90), GUILayout.Height(24));
        GUI.backgroundColor = prev;
    }

    // ==============================================================
    // GUI styles 
    // ==============================================================
    void EnsureStyles()
    {
        if (_stylesReady) return;
        // Set first so styles are built only once.
        _stylesReady = true;
        _sHeader = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.38f, 0.65f, 0.98f) }
        };
        _sPhase = new GUIStyle(GUI.skin.label)
        {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white }
        };
        _sCall = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            wordWrap = true,
            normal = { textColor = Color.white }
        };
        _sLog = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            wordWrap = true
        };
        _sHint = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            wordWrap = true,
            normal = { textColor = new Color(0.99f, 0.84f, 0.20f) }
        };
        _sNextHint = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            wordWrap = true,
            normal = { textColor = new Color(0.55f, 0.55f, 0.55f) }
        };
        _sTitle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = Color.white }
        };

        // Textures must exist before the styles that use them below.
        _texCommsLive = MakeTex(new Color(0.45f, 0.10f, 0.10f));
        _texLine = MakeTex(new Color(1f, 1f, 1f, 0.10f));

        _sCommsIdle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
        };
        _sCommsIdle.normal.textColor = Color.white;

        _sCommsLive = new GUIStyle(GUI.skin.button)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
        };
        _sCommsLive.normal.background = _texCommsLive;
        _sCommsLive.normal.textColor = new Color(1f, 0.50f, 0.50f);

        // Styles derived from _sLog, _sCall, _sHeader and _sNextHint copy them, so those base
        // styles must be created first.
        _sSpeakText = new GUIStyle(_sLog)
        {
            fontSize = 12,
            wordWrap = true,
        };
        _sSpeakText.normal.textColor = Color.white;

        _sCallSmall = new GUIStyle(_sCall)
        {
            fontSize = 11,
        };

        _sLogVerify = new GUIStyle(_sLog);
        _sLogVerify.normal.textColor = new Color(0.92f, 0.75f, 0.10f);

        _sLogLine = new GUIStyle(_sLog)
        {
            fontSize = 12,
            wordWrap = true,
            richText = true
        };
        _sLogLine.normal.textColor = Color.white;

        // Its text color is set on every draw in DrawWindow.
        _sBotStat = new GUIStyle(_sHeader);
        _sHintRight = new GUIStyle(_sNextHint)
        {
            alignment = TextAnchor.MiddleRight
        };

        // Only the line texture is set; layout options give the divider its size.
        _sDivider = new GUIStyle
        {
            normal = { background = _texLine }
        };
    }

    // ==============================================================
    // Texture helpers
    // ==============================================================
    Texture2D MakeTex(Color c)
    {
        // A 1x1 texture stretched as a style background; Apply makes the pixel change take effect.
        Texture2D t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    // ==============================================================
    // WebSocket send helpers
    // ==============================================================
    void SendPilot()
    {
        string t = _input.Trim();
        // A blank field sends the current expected call, e.g. an empty input while "Go for launch"
        // is shown sends that text.
        if (t.Length == 0) t = _expected;
        WsSend($"{{\"type\":\"command\",\"command\":\"pilot_report\",\"text\":\"{Esc(t)}\"}}");
        // Cleared even when WsSend drops the message.
        _input = "";
    }

    System.Collections.IEnumerator StartRecordingAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        // False here means F6 was released during the delay, so no recording starts.
        if (_recording)
        {
            // Default device, not looped, RecordingMaxSec seconds at RecordingHz.
            _recordingClip = Microphone.Start(null, false, RecordingMaxSec, RecordingHz);
            Debug.Log("MCM: Recording started (after delay)");
        }
    }

    void SendVoiceAudio(AudioClip clip, int sampleCount)
    {
        // Encodes the given clip through AudioClipToWav and sends it; any failure is only logged.
        try
        {
            byte[] wavBytes = AudioClipToWav(clip, sampleCount);
            string b64 = System.Convert.ToBase64String(wavBytes);
            WsSend($"{{\"type\":\"command\",\"command\":\"voice_audio\",\"audio\":\"{b64}\"}}");
            Debug.Log($"MCM: Sent {wavBytes.Length} WAV bytes as base64");
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"MCM: SendVoiceAudio failed: {e.Message}");
        }
    }

    // ----------------------------------------------------------------
    // WAV conversion — PCM16 mono or stereo, at the clip's sample rate
    // ----------------------------------------------------------------
    static byte[] AudioClipToWav(AudioClip clip, int sampleCount)
    {
        int channels = clip.channels;
        int sampleRate = clip.frequency;

        float[] samples = new float[sampleCount * channels];
        // Reads the clip, so this runs on the main thread.
        clip.GetData(samples, 0);

        using (var ms = new System.IO.MemoryStream())
        using (var bw = new System.IO.BinaryWriter(ms))
        {
            int byteRate = sampleRate * channels * 2;
            int dataSize = samples.Length * 2;
            // RIFF size is the file length minus 8: 36 header bytes after it plus the data. E.g. 1
            // s mono at 16000 Hz gives 32000 data bytes, chunkSize 32036 and a 32044-byte file.
            int chunkSize = 36 + dataSize;

            // BinaryWriter writes little-endian integers, as RIFF requires, and these ASCII chars
            // take one byte each.
            bw.Write(new char[] { 'R', 'I', 'F', 'F' });
            bw.Write(chunkSize);
            bw.Write(new char[] { 'W', 'A', 'V', 'E' });
            bw.Write(new char[] { 'f', 'm', 't', ' ' });
            bw.Write(16);
            bw.Write((short)1);        // PCM
            bw.Write((short)channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write((short)(channels * 2));
            bw.Write((short)16);
            bw.Write(new char[] { 'd', 'a', 't', 'a' });
            bw.Write(dataSize);

            foreach (float s in samples)
            {
                // Clamped before the cast so out-of-range samples saturate instead of wrapping.
                short pcm = (short)Mathf.Clamp(s * 32767f, -32768f, 32767f);
                bw.Write(pcm);
            }

            return ms.ToArray();
        }
    }

    /// <summary>
    /// Same 44-byte PCM16 layout as AudioClipToWav, but built from samples already copied out, so
    /// it needs no AudioClip and can run in the voice Task.
    /// </summary>
    static byte[] BuildWav(float[] data, int freq, int channels)
    {
        using (var ms = new System.IO.MemoryStream())
        {
            using (var bw = new System.IO.BinaryWriter(ms))
            {
                int byteRate = freq * channels * 2;
                int dataSize = data.Length * 2;
                int chunkSize = 36 + dataSize;

                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                bw.Write(chunkSize);
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)channels);
                bw.Write(freq);
                bw.Write(byteRate);
                bw.Write((short)(channels * 2));
                bw.Write((short)16);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write(dataSize);
                foreach (float s in data)
                {
                    // Truncates to int and then clamps to the 16-bit range.
                    short pcm = (short)System.Math.Max(-32768, System.Math.Min(32767, (int)(s * 32767f)));
                    bw.Write(pcm);
                }
            }
            // The writer is disposed first, flushing it; MemoryStream.ToArray still works on the
            // closed stream.
            return ms.ToArray();
        }
    }

    void WsSend(string json)
    {
        lock (_wsLock)
        {
            // A message sent while the socket is not alive is dropped without notice.
            if (_ws != null && _ws.IsAlive) _ws.Send(json);
        }
    }

    static string PresetDisplayName(string key)
    {
        // Case-insensitive match; unknown keys are returned unchanged.
        switch ((key ?? "").ToLower())
        {
            case "orbit": return "Orbit";
            case "flyby": return "Flyby";
            case "land": return "Land on Body";
            case "apollo_return": return "Land & Return";
            case "rendezvous_docking": return "Rendezvous";
            default: return key;
        }
    }

    static string ColorToHex(Color c)
    {
        // Channels are truncated and alpha is dropped, e.g. (0.38, 0.65, 0.98) gives 96, 165, 249,
        // which is "60A5F9".
        return string.Format("{0:X2}{1:X2}{2:X2}",
            (int)(c.r * 255f), (int)(c.g * 255f), (int)(c.b * 255f));
    }

    /// <summary>
    /// Escapes backslash and quote and turns newlines into spaces for the hand-built JSON in
    /// SendPilot.
    /// </summary>
    static string Esc(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ");
}
