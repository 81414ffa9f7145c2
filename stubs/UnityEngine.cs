/*
 * Stand-in for the Unity engine, which can't run here: only the members PartReadouts calls, doing
 * their work for real on a plain screen image, plus what the game's side (FlightScene) needs to
 * drive them. There is no renderer, no font and no scene graph.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    public struct Vector2 {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public struct Vector3 {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    }

    public struct Quaternion {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // The game's side turns a part's transforms with this.
        public static Quaternion AngleAxis(float angle, Vector3 axis) {
            float length = Mathf.Sqrt(Vector3.Dot(axis, axis));
            float half = angle * Mathf.PI / 360f;
            float s = Mathf.Sin(half) / length;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        // Rotations are unit quaternions, so the conjugate is the inverse.
        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b) {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        // The angle comes out from 0 to 360 degrees; no rotation gives the x axis.
        public void ToAngleAxis(out float angle, out Vector3 axis) {
            float cos = Mathf.Clamp(w, -1f, 1f);
            angle = 2f * (float)Math.Acos(cos) * 180f / Mathf.PI;
            float sin = Mathf.Sqrt(1f - cos * cos);
            axis = sin < 1e-6f ? Vector3.right : new Vector3(x / sin, y / sin, z / sin);
        }
    }

    // GUI.matrix is only saved and restored; this stand-in draws no rotation.
    public struct Matrix4x4 {
    }

    public struct Color {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) {
        }

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public static Color red { get { return new Color(1f, 0f, 0f); } }
        public static Color green { get { return new Color(0f, 1f, 0f); } }
        public static Color blue { get { return new Color(0f, 0f, 1f); } }
    }

    public struct Rect {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }

        public bool Contains(Vector2 point) {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }

        public static bool operator ==(Rect a, Rect b) {
            return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        }

        public static bool operator !=(Rect a, Rect b) { return !(a == b); }
        public override bool Equals(object other) { return other is Rect && this == (Rect)other; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() * 7 ^ width.GetHashCode() * 13 ^ height.GetHashCode() * 17; }
        public override string ToString() { return "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")"; }
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;

        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    }

    public class Object {
        private static int lastId;
        private readonly int id = ++lastId;
        public string name;

        // Set by Destroy, so the game's side can see what was destroyed.
        public bool destroyed { get; private set; }

        public int GetInstanceID() { return id; }

        /// <summary>
        /// This stub only sets the flag: the object is never removed, and unlike Unity it never
        /// compares equal to null after Destroy.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj != null)
                obj.destroyed = true;
        }
    }

    public class MonoBehaviour : Object {
    }

    public class Transform : Object {
        public Quaternion localRotation = Quaternion.identity;
    }

    public enum TextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>
    /// Pixels in rows from the bottom, as in Unity. Drawing samples the nearest pixel, whatever the
    /// filter mode.
    /// </summary>
    public class Texture2D : Texture {
        private static Texture2D white;
        internal readonly Color[] pixels;

        /// <summary>
        /// This stub ignores format and mipChain, keeping one Color per pixel and no mip levels,
        /// whereas Unity builds a mip chain when one is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture {
            get {
                if (white == null) {
                    white = new Texture2D(4, 4, TextureFormat.ARGB32, false);
                    for (int i = 0; i < white.pixels.Length; i++)
                        white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) {
            if (x >= 0 && x < width && y >= 0 && y < height)
                pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) {
            // Coordinates outside the texture are clamped to the edge whatever wrapMode says,
            // unlike Unity, which repeats them when wrapMode is Repeat.
            x = Math.Min(Math.Max(x, 0), width - 1);
            y = Math.Min(Math.Max(y, 0), height - 1);
            return pixels[y * width + x];
        }

        // Unity uploads the pixels to the graphics card here; this stand-in draws from them as
        // they are.
        public void Apply() {
        }
    }

    public static class Screen {
        public static int width { get; private set; }
        public static int height { get; private set; }

        /// <summary>
        /// The screen image that GUI paints on Repaint, in rows from the top.
        /// </summary>
        internal static Color[] image;

        static Screen() {
            SetResolution(1920, 1080, true);
        }

        /// <summary>
        /// Unlike Unity, where a resolution switch takes effect only when the current frame ends,
        /// this stub sets width, height and a new all-clear screen image at once, dropping whatever
        /// was painted.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) {
            Screen.width = width;
            Screen.height = height;
            image = new Color[width * height];
        }
    }

    public static class ScreenCapture {
        public static Texture2D CaptureScreenshotAsTexture() {
            Texture2D shot = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
            for (int y = 0; y < Screen.height; y++)
                Array.Copy(Screen.image, y * Screen.width, shot.pixels,
                    (Screen.height - 1 - y) * Screen.width, Screen.width);
            return shot;
        }

        /// <summary>
        /// Writes the screen as an RGB PNG file: rows with no filter, one deflated IDAT chunk.
        /// </summary>
        public static void CaptureScreenshot(string filename) {
            MemoryStream raw = new MemoryStream();
            foreach (Color c in Screen.image) {
                if (raw.Length % (Screen.width * 3 + 1) == 0)
                    raw.WriteByte(0);
                raw.WriteByte(Byte(c.r));
                raw.WriteByte(Byte(c.g));
                raw.WriteByte(Byte(c.b));
            }
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9c);
            using (DeflateStream deflate = new DeflateStream(zlib, CompressionLevel.Fastest, true))
                raw.WriteTo(deflate);
            uint a = 1, b = 0;
            foreach (byte value in raw.ToArray()) {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            WriteNumber(zlib, b << 16 | a);

            MemoryStream header = new MemoryStream();
            WriteNumber(header, (uint)Screen.width);
            WriteNumber(header, (uint)Screen.height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            using (FileStream png = File.Create(filename)) {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Chunk(png, "IHDR", header.ToArray());
                Chunk(png, "IDAT", zlib.ToArray());
                Chunk(png, "IEND", new byte[0]);
            }
        }

        private static byte Byte(float channel) {
            return (byte)Math.Round(Mathf.Clamp01(channel) * 255f);
        }

        private static void Chunk(Stream png, string type, byte[] data) {
            byte[] body = new byte[data.Length + 4];
            for (int i = 0; i < 4; i++)
                body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            uint crc = 0xffffffff;
            foreach (byte value in body) {
                crc ^= value;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xedb88320 ^ crc >> 1 : crc >> 1;
            }
            WriteNumber(png, (uint)data.Length);
            png.Write(body, 0, body.Length);
            WriteNumber(png, ~crc);
        }

        private static void WriteNumber(Stream stream, uint number) {
            for (int shift = 24; shift >= 0; shift -= 8)
                stream.WriteByte((byte)(number >> shift));
        }
    }

    public static class Input {
        /// <summary>
        /// The cursor as a GUI point, y down from the top, and whether the left button went down
        /// this frame; FlightScene sets both.
        /// </summary>
        internal static Vector2 point;
        internal static bool pressed;

        public static Vector3 mousePosition { get { return new Vector3(point.x, Screen.height - point.y, 0f); } }

        /// <summary>
        /// Only the left button (0) can read as down here; any other button gives false, while
        /// Unity reports the right and middle buttons too.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && pressed; }
    }

    public static class Time {
        public static float time { get; internal set; }
    }

    public static class Debug {
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }
}
