// Stands in for UnityEngine's objects, the renderer's holders and the audio device here; it is not
// Unity. Scene objects live in a plain list; meshes keep what they are given, materials and textures
// draw nothing, and an AudioSource prints what it plays.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// This stub removes a GameObject at once, together with its colliders and children, and
        /// ignores every other kind of object; Unity delays destruction to the end of the frame and
        /// also destroys components and assets.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is not GameObject go || !GameObject.Live.Remove(go)) return;
            foreach (var c in go.Components) if (c is Collider col) Physics.Colliders.Remove(col);
            foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>
        /// This stub searches only the components of live GameObjects, so it never returns a
        /// GameObject, mesh or material as Unity can.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly HashSet<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is Collider col) Physics.Colliders.Add(col);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    /// <summary>World position and rotation only; a parent is kept but not composed.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new(1, 1, 1);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    // ---- the renderer's holders ----------------------------------------------------------------

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector4[] tangents { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class MeshRenderer : Component { public Material sharedMaterial { get; set; } }

    public class Shader : Object
    {
        /// <summary>
        /// This stub never returns null, whereas Unity's Shader.Find gives null for a name it
        /// doesn't know.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader s) { shader = s; }
        public bool HasProperty(string n) => true;
        public void SetTexture(string n, Texture2D t) { }
        public void SetColor(string n, Color c) { }
        public void SetFloat(string n, float f) { }
        public void EnableKeyword(string k) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { }
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D t, byte[] data) => true;
    }

    // ---- the audio device ------------------------------------------------------------------------

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels };

        /// <summary>
        /// This stub ignores the offset and replaces the whole buffer, and samples stays as Create
        /// set it; Unity writes into the clip at the offset.
        /// </summary>
        public bool SetData(float[] d, int offsetSamples) { data = d.ToArray(); return true; }
        public bool GetData(float[] d, int offsetSamples) { Array.Copy(data, 0, d, 0, Math.Min(d.Length, data.Length)); return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Component
    {
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool playOnAwake { get; set; }
        public float pitch { get; set; } = 1f;

        public void PlayOneShot(AudioClip clip, float volume)
            => Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[audio] {0} plays {1} (volume {2:F2}, pitch {3:F2})",
                gameObject.name, clip.name, volume, pitch));
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
