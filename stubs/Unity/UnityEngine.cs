// Stand-in for the parts of Unity's UnityEngine that the mod calls, not the engine itself. A host drives it:
// it sets the frame's time, keys, click and typed text, runs coroutines, names the WAV that the microphone
// hears, and reads back the window's screen: the text of each label, box and button in drawing order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        readonly List<KeyValuePair<IEnumerator, float>> _coroutines = new List<KeyValuePair<IEnumerator, float>>();

        public void StartCoroutine(IEnumerator routine) => Resume(routine);

        void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            // Anything other than WaitForSeconds is due at once, so a coroutine that is started in
            // Update and yields null resumes in that same frame's RunCoroutines, whereas Unity
            // resumes it on the next frame.
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            _coroutines.Add(new KeyValuePair<IEnumerator, float>(routine, Time.time + wait));
        }

        // Host: resumes each coroutine whose wait is over; Unity does this after Update.
        public void RunCoroutines()
        {
            var due = _coroutines.FindAll(c => c.Value <= Time.time);
            _coroutines.RemoveAll(due.Contains);
            due.ForEach(c => Resume(c.Key));
        }

        // Host: calls a message such as Start, Update, OnGUI or OnDestroy by its name, as Unity does.
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time; // Host: advanced by deltaTime each frame.
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public enum KeyCode { F6, F10 }

    public static class Input
    {
        // Host: the keys pressed and released in this frame.
        public static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public static readonly Vector2 zero = new Vector2();
    }

    public struct Color
    {
        public float r, g, b, a;
        public static readonly Color white = new Color(1f, 1f, 1f);
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter, MiddleRight }

    public class Texture2D
    {
        readonly Color[,] _pixels;
        public Texture2D(int width, int height) { _pixels = new Color[width, height]; }
        public void SetPixel(int x, int y, Color color) => _pixels[x, y] = color;
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; alignment = other.alignment;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color backgroundColor = Color.white;
        public static readonly List<string> screen = new List<string>(); // Host: read, and cleared before each OnGUI.
        public static string clicked, typed; // Host: the button clicked and the text typed in this frame.
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Returns screenRect unchanged; Unity's layout window resizes the rect to fit its
        /// contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, Action<int> func, string text) { func(id); return screenRect; }

        static void Draw(string text) { if (text.Length > 0) GUI.screen.Add(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Draw(text);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Draw(content.text);
        // A bold box, such as a status light that is on, is drawn as *text*.
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Draw(style.fontStyle == FontStyle.Bold ? "*" + text + "*" : text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        /// <summary>
        /// True when the host's click names this text, so every button with that text reports a
        /// click; Unity reports only the one clicked.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { Draw(text); return GUI.clicked == text; }
        /// <summary>
        /// Returns the host's typed text for every field in the frame; Unity returns each field's
        /// own edited text.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.typed ?? text;

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public class AudioClip
    {
        public int channels = 1, frequency;
        internal float[] samples;
        public void GetData(float[] data, int offsetSamples) =>
            Array.Copy(samples, offsetSamples, data, 0, Math.Min(data.Length, samples.Length - offsetSamples));
    }

    // The microphone, a device: it hears the 16-bit PCM WAV that the host names (silence without one), first channel.
    public static class Microphone
    {
        public static string wavFile; // Host
        static AudioClip _clip;
        static float _startTime;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            _clip = new AudioClip { frequency = frequency, samples = new float[lengthSec * frequency] };
            _startTime = Time.time;
            byte[] wav = wavFile == null ? new byte[0] : File.ReadAllBytes(wavFile);
            int channels = 1, rate = frequency;
            for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + BitConverter.ToInt32(wav, pos + 4))
            {
                string chunk = Encoding.ASCII.GetString(wav, pos, 4);
                if (chunk == "fmt ") { channels = BitConverter.ToInt16(wav, pos + 10); rate = BitConverter.ToInt32(wav, pos + 12); }
                if (chunk != "data") continue;
                int frames = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8) / (2 * channels);
                for (int i = 0; i < _clip.samples.Length && (long)i * rate / frequency < frames; i++)
                    _clip.samples[i] = BitConverter.ToInt16(wav, pos + 8 + (int)((long)i * rate / frequency) * 2 * channels) / 32768f;
            }
            return _clip;
        }

        /// <summary>
        /// Stops at the clip's end even with loop true; Unity then wraps to the start.
        /// </summary>
        public static int GetPosition(string deviceName) =>
            _clip == null ? 0 : Math.Min(_clip.samples.Length, (int)((Time.time - _startTime) * _clip.frequency));

        public static void End(string deviceName) => _clip = null;
    }
}
