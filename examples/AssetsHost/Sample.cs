/*
 * Builds a small game folder in which each bundle is a zip file, using the project's own save
 * calls so the files match what the loaders read. Screens are authored by writing prefab XML into
 * a one-entry bundle and loading it back through UnityWebRequestAssetBundle, then added to two
 * KSPedia databases: a core one with Rockets and Engines, and a mod one with a text-only Rockets
 * and an Extra screen. Each bundle gets a definition entry named <name>_bundle.xml, saved by
 * BundleDefinition.Save, followed by its asset entries. The core bundle also nests one effects
 * bundle per platform. All intermediate files go to an authoring folder under the game folder,
 * which is deleted once every bundle is written.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using KSPAssets;
using KSPAssets.KSPedia;
using UnityEngine;
using UnityEngine.Networking;

namespace AssetsHost
{
    /// <summary>
    /// Writes a small sample game folder with the project's own calls: bundle definitions saved by
    /// BundleDefinition.Save, KSPedia databases authored from DatabaseScreen objects.
    /// </summary>
    public static class Sample
    {
        /// <summary>
        /// One GameObject tree in XML, with components and their fields as attributes. Screen loads
        /// it to author the database, and the same bytes are stored in the bundle under the
        /// assetPath named in its DatabaseScreen. The More child holds a Button and a link to
        /// Engines that the host's click command can find by its component URL.
        /// </summary>
        public const string RocketsPrefab = @"<GameObject name='Rockets'>
  <Component type='KSPAssets.KSPedia.DatabaseScreen' screenName='Rockets' title='Rockets' bundleName='squadcore' assetPath='assets/kspedia/rockets.prefab'/>
  <GameObject name='Title'><Component type='UnityEngine.UI.Text' text='Rockets'/></GameObject>
  <GameObject name='Body'>
    <Component type='UnityEngine.UI.Text' text='A rocket goes up.'/>
    <GameObject name='Hint'><Component type='KSPAssets.KSPedia.DatabaseTooltip' text='Point it away from the ground.'/></GameObject>
  </GameObject>
  <GameObject name='More'>
    <Component type='UnityEngine.UI.Button'/>
    <Component type='KSPAssets.KSPedia.DatabaseLinkButton' linkUrl='Engines'/>
    <GameObject name='Label'><Component type='UnityEngine.UI.Text' text='Engines'/></GameObject>
  </GameObject>
</GameObject>";

        public const string EnginesPrefab = @"<GameObject name='Engines'>
  <Component type='KSPAssets.KSPedia.DatabaseScreen' screenName='Engines' title='Engines' bundleName='squadcore' assetPath='assets/kspedia/engines.prefab'/>
  <GameObject name='Title'><Component type='UnityEngine.UI.Text' text='Engines'/></GameObject>
  <GameObject name='Body'><Component type='UnityEngine.UI.Text' text='Engines push.'/></GameObject>
</GameObject>";

        public const string ExtraPrefab = @"<GameObject name='Extra'>
  <Component type='KSPAssets.KSPedia.DatabaseScreen' screenName='Extra' title='Extra' bundleName='kspedia_extra' assetPath='assets/kspedia/extra.prefab'/>
  <GameObject name='Title'><Component type='UnityEngine.UI.Text' text='A screen in a bundle of its own'/></GameObject>
</GameObject>";

        // The mod's text for the Rockets screen: no asset path, so a merge only replaces its text.
        public const string RocketsOverride = @"<GameObject name='Rockets'>
  <Component type='KSPAssets.KSPedia.DatabaseScreen' screenName='Rockets'/>
  <GameObject name='Title'><Component type='UnityEngine.UI.Text' text='Rockets (by MyMod)'/></GameObject>
</GameObject>";

        /// <summary>
        /// Writes the sample into gameFolder, replacing what was there, and returns the folder.
        /// </summary>
        public static string Write(string gameFolder)
        {
            // Recursive delete, so each run starts from an empty folder.
            if (Directory.Exists(gameFolder))
                Directory.Delete(gameFolder, true);
            string scratch = Path.Combine(gameFolder, "authoring");
            string gameData = Path.Combine(gameFolder, "GameData");

            // Screens are added first and placed with SetCategory after their categories exist.
            // GetScreen finds each one by the screenName in its prefab.
            KSPediaDatabase core = new KSPediaDatabase("squadcore");
            core.AddScreen(Screen(scratch, RocketsPrefab));
            core.AddScreen(Screen(scratch, EnginesPrefab));
            core.AddCategory("Vehicles");
            core.AddCategory("Vehicles", "Propulsion");
            core.SetCategory(core.GetScreen("Rockets"), 0, -1);
            core.SetCategory(core.GetScreen("Engines"), 0, 0);

            // The mod's Rockets entry carries only a screenName and a title text. Its Extra screen
            // points at a prefab in a separate bundle.
            KSPediaDatabase mod = new KSPediaDatabase("mymod");
            mod.AddScreen(Screen(scratch, RocketsOverride));
            mod.AddScreen(Screen(scratch, ExtraPrefab));
            mod.AddCategory("Mods");
            mod.SetCategory(mod.GetScreen("Extra"), 0, -1);

            // The entry order is the definition, the database XML, both prefabs, then one nested
            // effects bundle per platform, each stored as raw zip bytes.
            WriteBundle(Path.Combine(gameData, "Squad", "squadcore.ksp"),
                Definition(scratch, "squadcore", "squadcore.ksp", null,
                    new AssetDefinition("assets/kspedia/squadcore_kspedia.xml", "squadcore_kspedia", "TextAsset"),
                    new AssetDefinition("assets/kspedia/rockets.prefab", "Rockets", "GameObject"),
                    new AssetDefinition("assets/kspedia/engines.prefab", "Engines", "GameObject")),
                Entry("assets/kspedia/squadcore_kspedia.xml", Database(scratch, core)),
                Entry("assets/kspedia/rockets.prefab", Encoding.UTF8.GetBytes(RocketsPrefab)),
                Entry("assets/kspedia/engines.prefab", Encoding.UTF8.GetBytes(EnginesPrefab)),
                Entry("squadcorefx_linux_bundle.bytes", Effects(scratch, "linux")),
                Entry("squadcorefx_windows_bundle.bytes", Effects(scratch, "windows")));

            // Depends on the core bundle by its urlName. Its "dll" asset is the bytes of this
            // running assembly's own file.
            WriteBundle(Path.Combine(gameData, "MyMod", "mymod.ksp"),
                Definition(scratch, "mymod", "mymod.ksp", "squadcore.ksp",
                    new AssetDefinition("assets/mymod/plugin.bytes", "plugin", "dll"),
                    new AssetDefinition("assets/mymod/mymod_kspedia.xml", "mymod_kspedia", "TextAsset")),
                Entry("assets/mymod/plugin.bytes", File.ReadAllBytes(typeof(Sample).Assembly.Location)),
                Entry("assets/mymod/mymod_kspedia.xml", Database(scratch, mod)));

            // The definition's name differs from the file and urlName it is saved under.
            WriteBundle(Path.Combine(gameData, "KSPedia", "kspedia_extra.ksp"),
                Definition(scratch, "kspedia_core_extra", "kspedia_extra.ksp", null,
                    new AssetDefinition("assets/kspedia/extra.prefab", "Extra", "GameObject")),
                Entry("assets/kspedia/extra.prefab", Encoding.UTF8.GetBytes(ExtraPrefab)));

            // Safe to remove because every file saved here has already been read into bundle
            // bytes.
            Directory.Delete(scratch, true);
            return gameFolder;
        }

        /// <summary>
        /// A bundle: a zip file holding one entry an asset, named by its path.
        /// </summary>
        public static void WriteBundle(string file, params (string name, byte[] data)[] entries)
        {
            // Creates the missing GameData subfolders before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, Zip(entries));
        }

        public static (string, byte[]) Entry(string name, byte[] data) { return (name, data); }

        /// <summary>
        /// Saves the definition through BundleDefinition.Save, reads the file back and returns it
        /// as an entry named &lt;name&gt;_bundle.xml. Calls that share a name overwrite the same
        /// scratch file, which is harmless because the bytes are read right away.
        /// </summary>
        private static (string, byte[]) Definition(string scratch, string name, string urlName, string dependency, params AssetDefinition[] assets)
        {
            BundleDefinition definition = new BundleDefinition { name = name, urlName = urlName, author = "sample" };
            definition.assets.AddRange(assets);
            if (dependency != null)
                definition.dependencyNames.Add(dependency);
            string file = Path.Combine(scratch, name + "_bundle.xml");
            definition.Save(file);
            return (name + "_bundle.xml", File.ReadAllBytes(file));
        }

        /// <summary>
        /// Same round trip as Definition, but through the database's own Save, using the file name
        /// &lt;db name&gt;_kspedia.xml.
        /// </summary>
        private static byte[] Database(string scratch, KSPediaDatabase db)
        {
            string file = Path.Combine(scratch, db.name + "_kspedia.xml");
            db.Save(file);
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// Each platform gets its own zip with a squadcorefx definition and one text asset, e.g.
        /// "linux" gives assets/fx/linux_flame.txt containing "flame for linux".
        /// </summary>
        private static byte[] Effects(string scratch, string platform)
        {
            string asset = "assets/fx/" + platform + "_flame.txt";
            return Zip(Definition(scratch, "squadcorefx", "squadcorefx.ksp", null, new AssetDefinition(asset, platform + "_flame", "TextAsset")),
                Entry(asset, Encoding.UTF8.GetBytes("flame for " + platform)));
        }

        /// <summary>
        /// Loads prefab XML through a one-entry bundle, as the engine would, and returns its screen.
        /// </summary>
        private static DatabaseScreen Screen(string scratch, string prefab)
        {
            string file = Path.Combine(scratch, "screen.ksp");
            WriteBundle(file, Entry("screen.prefab", Encoding.UTF8.GetBytes(prefab)));
            using (UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle("file://" + file))
            {
                request.SendWebRequest();
                GameObject screen = (GameObject)DownloadHandlerAssetBundle.GetContent(request).LoadAsset("screen.prefab");
                return screen.GetComponent<DatabaseScreen>();
            }
        }

        private static byte[] Zip(params (string name, byte[] data)[] entries)
        {
            // The archive has to be disposed before ToArray, because ZipArchive writes the zip's
            // central directory on dispose; ToArray still works on the MemoryStream once it is
            // closed.
            MemoryStream bytes = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            {
                // Entry names are used exactly as given, so asset paths with slashes become nested
                // entry names.
                foreach ((string name, byte[] data) in entries)
                {
                    using (Stream s = zip.CreateEntry(name).Open())
                        s.Write(data, 0, data.Length);
                }
            }
            return bytes.ToArray();
        }
    }
}
