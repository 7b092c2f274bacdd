/*
 * Describes one asset entry whose fields are written as XML attributes, with a back link to its
 * owning bundle kept out of serialization; ToString shows type, name and url.
 */
using System;
using System.Xml.Serialization;
//
// Asset = the actual object in the Bundle
//
namespace KSPAssets
{
    [Serializable]
    public class AssetDefinition
    {
        [XmlAttribute("Name")]
        public string name = "";
        [XmlAttribute("Path")]
        public string path = "";
        [XmlAttribute("Type")]
        public string type = "";
        [XmlAttribute("Url")]
        public string url = "";
        [XmlAttribute("AutoLoad")]
        public bool autoLoad = false;

        // link back to parent Bundle
        [NonSerialized]
        [XmlIgnore]
        public BundleDefinition bundle = null;

        /// <summary>
        /// Parameterless constructor so XmlSerializer can create instances.
        /// </summary>
        public AssetDefinition()
        {
        }

        public AssetDefinition(string path, string name, string type)
        {
            this.path = path;
            this.name = name;
            this.type = type;
            // Cuts the path at its first '.' and then drops the first seven characters, so
            // "abcdefgh/x.png" gives "h/x"; a path without a dot or with fewer than seven
            // characters before it throws.
            this.url = path.Substring(0, path.IndexOf('.')).Substring(7);
        }

        public override string ToString()
        {
            return ("(" + this.type + ") " + name + " : '" + url + "'");
        }
    }
}
