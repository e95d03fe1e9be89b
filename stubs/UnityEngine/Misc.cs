// Stand-in for the Unity engine (UnityEngine): Debug, Mathf, Android bridge, yield instructions, textures and WWW.
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        // Host only: false silences every log call.
        public static bool enabled = true;
        static readonly object gate = new object();

        static void Write(string prefix, object message)
        {
            if (!enabled) return;
            // Only the prefixed text goes to standard output, whereas Unity's logger also records
            // a stack trace with each message.
            lock (gate) Console.WriteLine(prefix + (message?.ToString() ?? "Null"));
        }

        public static void Log(object message) => Write("", message);
        public static void LogFormat(string format, params object[] args) => Write("", string.Format(format, args));
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogWarningFormat(string format, params object[] args) => Write("[Warning] ", string.Format(format, args));
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogErrorFormat(string format, params object[] args) => Write("[Error] ", string.Format(format, args));
        public static void LogException(Exception exception) => Write("[Exception] ", exception);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
    }

    // Only reached on Android, which the stand-in never is.
    public class AndroidJavaClass
    {
        public AndroidJavaClass(string className) { throw new NotSupportedException("AndroidJavaClass is not available in the Unity stand-in"); }
        public T CallStatic<T>(string method, params object[] args) { throw new NotSupportedException("AndroidJavaClass is not available in the Unity stand-in"); }
    }

    public class AndroidJavaObject
    {
        public AndroidJavaObject(string className, params object[] args) { throw new NotSupportedException("AndroidJavaObject is not available in the Unity stand-in"); }
        public T Call<T>(string method, params object[] args) { throw new NotSupportedException("AndroidJavaObject is not available in the Unity stand-in"); }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class AsyncOperation
    {
        public bool isDone { get; protected internal set; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { this.bytes = bytes; this.name = name; }

        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public int width { get; private set; }
        public int height { get; private set; }

        // PNG only: the size comes from the IHDR chunk (bytes 16..23, big-endian).
        public bool LoadImage(byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // JPEG data, which Unity's LoadImage also accepts, returns false here, and no pixels
            // are decoded: only width and height change.
            if (data == null || data.Length < 24) return false;
            for (var i = 0; i < sig.Length; i++)
                if (data[i] != sig[i]) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    // file:// URLs only; the file is read at once, so there is never anything to wait for.
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly byte[] data;

        public WWW(string url)
        {
            var path = new Uri(url).LocalPath;
            if (File.Exists(path)) data = File.ReadAllBytes(path);
        }

        public override bool keepWaiting => false;

        // Null when the file is missing; an 8x8 placeholder when it is not a PNG.
        public Texture2D texture
        {
            get
            {
                if (data == null) return null;
                var t = new Texture2D(8, 8);
                t.LoadImage(data);
                return t;
            }
        }

        public void Dispose() { }
    }

    // Reads files under Application.dataPath/Resources/; the path has no extension.
    public static class Resources
    {
        public static Object Load(string path, Type type)
        {
            var full = Path.Combine(Application.dataPath, "Resources", path);
            var dir = Path.GetDirectoryName(full);
            var stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir))
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(file), stem, StringComparison.OrdinalIgnoreCase)) continue;
                var bytes = File.ReadAllBytes(file);
                if (type == typeof(Texture2D))
                {
                    var t = new Texture2D(0, 0) { name = stem };
                    return t.LoadImage(bytes) ? t : null;
                }
                // Any file with the matching name loads as a TextAsset whatever its extension,
                // whereas Unity only makes TextAssets of text and .bytes files.
                return type.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(bytes, stem) : null;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static void UnloadAsset(Object o) { if (!ReferenceEquals(o, null)) o.destroyed = true; }
    }
}
