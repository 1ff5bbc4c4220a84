// Stand-in for the Unity engine: a plain scene of objects in memory with the members the plugin
// calls, so the plugin can run without the engine. The host sets the time and sends Update.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, in the order made, as the scene
        static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int instanceId = ++nextId;
        bool destroyed;

        public Object() { live.Add(this); }

        public int GetInstanceID() { return instanceId; }

        public static T[] FindObjectsOfType<T>() where T : Object { return live.OfType<T>().ToArray(); }

        /// <summary>
        /// Destruction here happens at once: the object leaves the scene and OnDestroy runs before
        /// Destroy returns. Unity defers destruction until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
                foreach (var component in go.components.ToArray())
                    Destroy(component);
            if (obj is Component c)
            {
                c.Call("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        // As in the engine, a destroyed object that is still referenced compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return instanceId; }
    }

    public class GameObject : Object
    {
        public string name;
        public int layer;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform(this);
            components.Add(transform);
        }

        // Runs the new component's Awake, as the engine does.
        public Component AddComponent(System.Type type)
        {
            var component = (Component)System.Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here. Unity also calls OnEnable right after Awake when the object is
            // active.
            component.Call("Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped silently here. Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (var component in components.ToArray())
                component.Call(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public void SendMessage(string methodName) { gameObject.SendMessage(methodName); }

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                System.Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 eulerAngles;

        internal Transform(GameObject owner) { gameObject = owner; }

        // Pitch (x, nose down when positive) and yaw (y) turn the forward axis; roll does not.
        public Vector3 forward
        {
            get
            {
                float pitch = eulerAngles.x * Mathf.Deg2Rad, yaw = eulerAngles.y * Mathf.Deg2Rad;
                return new Vector3((float)(System.Math.Sin(yaw) * System.Math.Cos(pitch)), (float)-System.Math.Sin(pitch),
                    (float)(System.Math.Cos(yaw) * System.Math.Cos(pitch)));
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    // An axis-aligned box around its transform's position, on its GameObject's layer.
    public class BoxCollider : Component
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // The first point where the segment enters any collider on a layer in the mask.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
        {
            hitInfo = default;
            float best = float.MaxValue;
            var direction = end - start;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0)
                    continue;
                var min = box.transform.position - box.size * 0.5f;
                var max = box.transform.position + box.size * 0.5f;
                // Because enter starts at 0, a segment that begins inside a box hits it at its
                // start point. Unity's Linecast does not detect a collider that contains its
                // start.
                float enter = 0f, exit = 1f;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float from = start[axis], d = direction[axis];
                    if (d == 0f)
                    {
                        if (from < min[axis] || from > max[axis])
                            exit = -1f;
                        continue;
                    }
                    float t1 = (min[axis] - from) / d, t2 = (max[axis] - from) / d;
                    enter = System.Math.Max(enter, System.Math.Min(t1, t2));
                    exit = System.Math.Min(exit, System.Math.Max(t1, t2));
                }
                if (enter <= exit && enter < best)
                {
                    best = enter;
                    hitInfo.point = start + direction * enter;
                }
            }
            return best <= 1f;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        /// <summary>
        /// Any axis other than 0 or 1 gives z here, whereas Unity's indexer throws for an index
        /// outside 0 to 2.
        /// </summary>
        public float this[int axis] { get { return axis == 0 ? x : axis == 1 ? y : z; } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)System.Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : new Vector3(); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(System.Math.PI / 180.0);

        // System.Math.Round sends an exact half to the even number, as the engine's does.
        public static float Round(float f) { return (float)System.Math.Round(f); }
        public static float Pow(float f, float p) { return (float)System.Math.Pow(f, p); }
        public static float Sqrt(float f) { return (float)System.Math.Sqrt(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }

    public static class Time
    {
        // Set by the host as its frames run.
        public static float realtimeSinceStartup;
    }

    // A texture held only by its size; every pixel is clear.
    public class Texture2D : Object
    {
        public readonly int width, height;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        // An 8-bit RGBA PNG of the texture's pixels.
        public byte[] EncodeToPNG()
        {
            var raw = new byte[(width * 4 + 1) * height];
            var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal, true))
                deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            var idat = new List<byte> { 0x78, 0x9C };
            idat.AddRange(deflated.ToArray());
            idat.AddRange(BigEndian(b << 16 | a));

            var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            var header = new List<byte>(BigEndian((uint)width));
            header.AddRange(BigEndian((uint)height));
            header.AddRange(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", idat);
            Chunk(png, "IEND", new List<byte>());
            return png.ToArray();
        }

        static byte[] BigEndian(uint value) { return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }; }

        static void Chunk(List<byte> png, string type, List<byte> data)
        {
            var body = new List<byte>(System.Text.Encoding.ASCII.GetBytes(type));
            body.AddRange(data);
            uint crc = 0xFFFFFFFF;
            foreach (var x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.AddRange(BigEndian((uint)data.Count));
            png.AddRange(body);
            png.AddRange(BigEndian(~crc));
        }
    }
}
