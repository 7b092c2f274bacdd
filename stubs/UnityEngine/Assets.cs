// Stand-in for the engine's (Unity's) asset types, as plain data: nothing is rendered or animated.
// Asset bundles are zip files: each entry is one asset named by its path; a ".prefab" entry holds a
// game object as XML (see the README), any other entry loads as a TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Texture, shader and material objects carry no data here, and bundle loads finish at once:
    /// each asset is built on its first LoadAsset and kept under its lower-cased path. A prefab
    /// becomes a game object outside the scene whose components get no Awake, as with Unity's
    /// prefab assets.
    /// </summary>
    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, where Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader argument is ignored here; in Unity it becomes the material's shader.
        /// </summary>
        public Material(Shader shader) { }

        public Texture mainTexture { get; set; }
        public Color color { get; set; }
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Host call: whether the animator was enabled when the last frame evaluated animations
        /// (after Update, before LateUpdate).
        /// </summary>
        public bool ranLastFrame { get; internal set; }
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;

        internal TextAsset(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }

        public string text { get { return Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return data; } }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public readonly Object asset;

        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
            // Done when created, unlike Unity, where an asynchronous asset load can finish in a
            // later frame.
            isDone = true;
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>
        /// Null for data that is no zip file.
        /// </summary>
        internal static AssetBundle Open(string fileName, byte[] data)
        {
            AssetBundle bundle = new AssetBundle { name = fileName };
            try
            {
                using (ZipArchive zip = new ZipArchive(new MemoryStream(data)))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries.Where(e => !e.FullName.EndsWith("/")))
                    {
                        MemoryStream content = new MemoryStream();
                        using (Stream s = entry.Open())
                            s.CopyTo(content);
                        bundle.entries[entry.FullName.ToLowerInvariant()] = content.ToArray();
                    }
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
            return bundle;
        }

        public string[] GetAllAssetNames() { return entries.Keys.ToArray(); }

        /// <summary>
        /// The asset at that path (any case), loaded once; null when there is none.
        /// </summary>
        public Object LoadAsset(string name)
        {
            string key = name.ToLowerInvariant();
            Object asset;
            if (!loaded.TryGetValue(key, out asset) && entries.ContainsKey(key))
            {
                asset = key.EndsWith(".prefab") ? ReadGameObject(XElement.Parse(Encoding.UTF8.GetString(entries[key])), null)
                    : new TextAsset(Path.GetFileNameWithoutExtension(key), entries[key]);
                loaded[key] = asset;
            }
            return asset;
        }

        public AssetBundleRequest LoadAssetAsync(string name) { return new AssetBundleRequest(LoadAsset(name)); }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object { return new AssetBundleRequest(LoadAsset(name) as T); }

        /// <summary>
        /// With true, every asset loaded from this bundle is destroyed too.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in loaded.Values)
                    Destroy(asset);
            }
            destroyed = true;
        }

        private static GameObject ReadGameObject(XElement element, Transform parent)
        {
            GameObject go = new GameObject((string)element.Attribute("name"), false);
            go.transform.SetParent(parent, false);
            foreach (XElement c in element.Elements("Component"))
            {
                string typeName = (string)c.Attribute("type");
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                if (type == null)
                {
                    Debug.LogWarning("The referenced script (" + typeName + ") on '" + go.name + "' is missing!");
                    continue;
                }
                Component component = go.GetComponent(type) ?? go.AddComponent(type);
                foreach (XAttribute a in c.Attributes().Where(a => a.Name != "type"))
                {
                    FieldInfo field = type.GetField(a.Name.LocalName);
                    if (field != null)
                        field.SetValue(component, a.Value);
                    else
                        type.GetProperty(a.Name.LocalName).SetValue(component, a.Value);
                }
            }
            foreach (XElement child in element.Elements("GameObject"))
                ReadGameObject(child, go.transform);
            return go;
        }
    }
}
