// Stand-in for Unity's runtime services (UnityEngine): clock, input, application events, logging, math,
// random numbers, JSON, textures and audio. The host drives the clock and the keys; nothing is rendered or heard.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum KeyCode { None, F8, F9, F10 }
    public enum LogType { Error, Assert, Log, Exception }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Host side: starts the next frame dt seconds after the last one (every clock advances by dt)
        /// and makes the keys pressed since the last frame the ones down in this frame.</summary>
        public static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt; unscaledTime += dt; realtimeSinceStartup += dt;
            Input.NextFrame();
        }
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>True only during the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>Host side: the key goes down in the next frame (the next Time.Advance) and is down for that frame only.</summary>
        public static void PressKey(KeyCode key) => pressed.Add(key);
        internal static void NextFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Raised for every Debug log message, from any thread.</summary>
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        /// <summary>Host side: the application is quitting.</summary>
        public static void RaiseQuitting() => quitting?.Invoke();
    }

    public static partial class Debug
    {
        public static void Log(object message) => Application.RaiseLog(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Log);
        public static void LogError(object message) => Application.RaiseLog(message?.ToString() ?? "Null", Environment.StackTrace, LogType.Error);
        public static void LogException(Exception exception) => Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static partial class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3 - 2 * t); return from + (to - from) * t; }
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static partial class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>A float in [0, 1].</summary>
        public static float value { get { lock (rng) return (float)rng.NextDouble(); } }
        /// <summary>An int in [min, max); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) { lock (rng) return maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive; }
    }

    /// <summary>Public fields as JSON, through System.Text.Json: properties and [NonSerialized] fields are skipped, unknown keys ignored.</summary>
    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions options = Options(false);
        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = indented,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };
        // Unity serializes fields, not properties, and skips [NonSerialized] ones.
        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute), false)) info.Properties.RemoveAt(i);
        }
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                white.SetPixels32(Array.ConvertAll(new Color32[16], _ => new Color32(255, 255, 255, 255)));
                return white;
            }
        }
    }

    public static partial class ImageConversion
    {
        static readonly byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        /// <summary>Accepts a PNG (signature and IHDR); the texture takes its size. Pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < png.Length; i++) if (data[i] != png[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.width = w; tex.height = h;
            return true;
        }
    }

    public partial class Sprite : Object { }

    public partial class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1;
        public bool ignoreListenerPause { get; set; }
        /// <summary>Host side: the name of every clip played through PlayOneShot, in order.</summary>
        public List<string> Played { get; } = new List<string>();
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) Played.Add(clip.name); }
    }
}
