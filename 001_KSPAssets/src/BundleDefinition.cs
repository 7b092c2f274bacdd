/*
 * Holds the metadata of one bundle and its list of assets, and turns it to and from XML under the
 * root element KSPBundleDefinition. Save writes the XML to disk, while LoadFromFile and
 * CreateFromText read it back; on any failure they log an error and return null. Each lookup
 * method scans the assets list in order and returns either the first match (or null) or an array
 * of every match. Dependency names are serialized, but the resolved dependency bundles and the
 * dependenciesFound flag are not, so a freshly loaded instance has them empty and false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using UnityEngine;

//
// Bundle = the actual unity3d file
//
namespace KSPAssets
{
    [Serializable]
    [XmlRoot("KSPBundleDefinition")]
    public class BundleDefinition
    {
        public void Save(string path)
        {
            // A bare file name gives an empty directory name: the file goes in the current one.
            string directoryName = System.IO.Path.GetDirectoryName(path);
            if (directoryName != "" && !System.IO.Directory.Exists(directoryName))
            {
                System.IO.Directory.CreateDirectory(directoryName);
            }

            // Create a TextWriter to write out the XML
            using (TextWriter writer = new StreamWriter(path))
            {
                // Write the XML
                XmlSerializer xmlFormat = new XmlSerializer(this.GetType());
                // GetType() gives the runtime type, so a derived class writes its own extra fields
                // too.
                xmlFormat.Serialize(writer, this);
                writer.Flush();
            }
        }

        public static BundleDefinition LoadFromFile(string path)
        {
            // Any exception, such as a missing file or malformed XML, is caught, so callers must
            // check for null rather than catch.
            try
            {
                // Create a fileStream for opening files
                using (FileStream fileStream = System.IO.File.OpenRead(path))
                {
                    XmlSerializer xmlFormat = new XmlSerializer(typeof(BundleDefinition));
                    return xmlFormat.Deserialize(fileStream) as BundleDefinition;
                }
            }
            catch
            {
                Debug.LogError("KSPBundleDefinition: Could not deserialise from '" + path + "'");
            }

            return null;
        }

        /// <summary>
        /// Works like LoadFromFile, but reads XML already held in memory.
        /// </summary>
        public static BundleDefinition CreateFromText(string text)
        {
            try
            {
                // Create a stream for reading the text
                using (System.IO.MemoryStream fileStream = GenerateStreamFromString(text))
                {
                    XmlSerializer xmlFormat = new XmlSerializer(typeof(BundleDefinition));
                    return xmlFormat.Deserialize(fileStream) as BundleDefinition;
                }
            }
            catch
            {
                Debug.LogError("KSPBundleDefinition: Could not deserialise from text");
            }

            return null;
        }

        /// <summary>
        /// The writer is left undisposed because disposing it would close the stream. Position is
        /// reset to 0 so the deserializer reads from the start rather than from the end of the
        /// written text.
        /// </summary>
        private static System.IO.MemoryStream GenerateStreamFromString(string s)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        [XmlAttribute("UrlName")]
        public string urlName = "";
        [XmlAttribute("Name")]
        public string name = "";
        /// <summary>
        /// Not written to XML, so it stays empty after loading unless set by the caller.
        /// </summary>
        [XmlIgnore]
        public string path = "";
        [XmlAttribute("CreatedTime")]
        public long createdTime = -1;
        [XmlAttribute("AutoLoad")]
        public bool autoLoad = false;
        [XmlElement("Author")]
        public string author = "";
        [XmlElement("Info")]
        public string info = "";

        [XmlArray("Assets")]
        [XmlArrayItem("Asset")]
        public List<AssetDefinition> assets = new List<AssetDefinition>();

        [XmlArray("Dependencies")]
        [XmlArrayItem("Dependency")]
        public List<string> dependencyNames = new List<string>();

        /// <summary>
        /// Runtime-only list, excluded from both binary and XML serialization.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public List<BundleDefinition> dependencyBundles = new List<BundleDefinition>();

        /// <summary>
        /// Set only by code outside this class; it is false after deserialization.
        /// </summary>
        [XmlIgnore]
        public bool dependenciesFound = false;

        /// <summary>
        /// Exact, case-sensitive match; if several assets share a url, only the earliest in the
        /// list is ever returned.
        /// </summary>
        public AssetDefinition GetAssetWithUrl(string assetUrl)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].url == assetUrl)
                {
                    return assets[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a stored path equal to either the lowercased or the original text, so "Foo.PNG"
        /// finds a stored "foo.png" or "Foo.PNG".
        /// </summary>
        public AssetDefinition GetAssetWithPath(string assetPath)
        {
            // always make it lower case because windows doesn't care about
            // case, but unity will make everything lower case
            string lowerAssetPath = assetPath.ToLower();

            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].path == lowerAssetPath || assets[i].path == assetPath)
                {
                    return assets[i];
                }
            }
            return null;
        }

        public AssetDefinition GetAssetWithName(string assetName)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName)
                {
                    return assets[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an empty array, never null, when nothing matches.
        /// </summary>
        public AssetDefinition[] GetAssetsWithName(string assetName)
        {
            List<AssetDefinition> results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName)
                {
                    results.Add(assets[i]);
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Reads each asset's bundle link, which XML loading leaves null, so every asset must have
        /// it set first or this throws NullReferenceException.
        /// </summary>
        public AssetDefinition GetAssetWithBundleName(string bundleName)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].bundle.name == bundleName)
                {
                    return assets[i];
                }
            }
            return null;
        }

        public AssetDefinition[] GetAssetsWithBundleName(string bundleName)
        {
            List<AssetDefinition> results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].bundle.name == bundleName)
                {
                    results.Add(assets[i]);
                }
            }
            return results.ToArray();
        }

        public AssetDefinition GetAssetWithType(string assetType)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].type == assetType)
                {
                    return assets[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Type.Name is the short name without namespace, so typeof(UnityEngine.Texture2D) is
        /// matched as "Texture2D".
        /// </summary>
        public AssetDefinition GetAssetWithType(Type assetType)
        {
            return GetAssetWithType(assetType.Name);
        }

        public AssetDefinition[] GetAssetsWithType(string assetType)
        {
            List<AssetDefinition> results = new List<AssetDefinition>();
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].type == assetType)
                {
                    results.Add(assets[i]);
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Uses the same short-name matching as GetAssetWithType(Type).
        /// </summary>
        public AssetDefinition[] GetAssetsWithType(Type assetType)
        {
            return GetAssetsWithType(assetType.Name);
        }

        /// <summary>
        /// Both name and type must match exactly.
        /// </summary>
        public AssetDefinition GetAssetWithNameOfType(string assetName, string assetType)
        {
            for (int i = 0; i < assets.Count; ++i)
            {
                if (assets[i].name == assetName && assets[i].type == assetType)
                {
                    return assets[i];
                }
            }
            return null;
        }

        public AssetDefinition GetAssetWithNameOfType(string assetName, Type type)
        {
            return GetAssetWithNameOfType(assetName, type.Name);
        }

    }
}
