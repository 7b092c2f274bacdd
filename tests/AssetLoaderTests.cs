/*
 * Tests of the asset loader against a sample game folder written to disk. Each test scans the
 * folder's GameData through a new AssetLoader component and drives the host's frame loop until the
 * loader reports ready. It then checks which bundle definitions were kept, how the lookups
 * resolve, how LoadAssets opens and releases bundles, and how CodeAssetLoader loads code assets.
 * Log text is captured with Helpers.Output so the tests can assert on error lines. The loader's
 * lookups are static, so Scan calls Host.Clear before every scan instead of building on the
 * previous test's state.
 */
using System;
using System.IO;
using System.Linq;
using AssetsHost;
using KSPAssets;
using KSPAssets.Loaders;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AssetLoaderTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes and scans its own copy
        /// of the sample; the returned root holds both Data and GameData.
        /// </summary>
        private readonly string game = Sample.Write(Helpers.TempFolder());

        /// <summary>
        /// Returns everything logged during one full scan. Application.dataPath must point at this
        /// test's Data folder before LoadDefinitions runs. RunUntil keeps the host looping until
        /// Ready is true, because callers read the results straight after.
        /// </summary>
        private string Scan()
        {
            return Helpers.Output(() =>
            {
                Host.Clear();
                Application.dataPath = Path.Combine(game, "Data");
                new GameObject("AssetLoader").AddComponent<AssetLoader>().LoadDefinitions();
                Program.RunUntil(() => AssetLoader.Ready);
            });
        }

        /// <summary>
        /// Packs a definition into a bundle file under GameData. The xml is saved to a separate
        /// temp folder first, so no stray file lands in the scanned tree. Its bytes become the
        /// bundle's only entry, named after the definition: "lost" gives "lost_bundle.xml".
        /// </summary>
        private void AddBundle(string file, BundleDefinition definition)
        {
            string saved = Path.Combine(Helpers.TempFolder(), "definition.xml");
            definition.Save(saved);
            Sample.WriteBundle(Path.Combine(game, "GameData", file), Sample.Entry(definition.name + "_bundle.xml", File.ReadAllBytes(saved)));
        }

        [Fact]
        public void ScanKeepsCoreAndModBundlesWritesThePlatformDependencyAndLinksByUrlName()
        {
            string log = Scan();

            Assert.True(AssetLoader.Ready);
            // Core bundles come first, then the autoload mod; each key is the folder under
            // GameData plus the definition name.
            Assert.Equal(new[] { "Squad/squadcore", "Squad/squadcorefx", "MyMod/mymod" }, AssetLoader.CoreAndAutoloadDefinitions.Select(b => b.name));
            // After the scan squadcorefx.ksp exists on disk, and that bundle holds a single asset,
            // linux_flame.
            Assert.True(File.Exists(Path.Combine(game, "GameData", "Squad", "squadcorefx.ksp")));
            Assert.Equal("linux_flame", AssetLoader.GetBundleDefinition("Squad/squadcorefx").assets.Single().name);
            BundleDefinition mod = AssetLoader.GetBundleDefinition("MyMod/mymod");
            Assert.True(mod.dependenciesFound);
            // The mod's dependency resolves to the very definition object the lookup returns, and
            // its assets link back to their own bundle.
            Assert.Same(AssetLoader.GetBundleDefinition("Squad/squadcore"), mod.dependencyBundles.Single());
            Assert.Same(mod, mod.assets[0].bundle);
            // Six asset definitions in all, matching three in squadcore, one in squadcorefx and
            // the two mymod assets the load tests use.
            Assert.Equal(6, AssetLoader.AssetDefinitions.Count);
            // The sample's kspedia_extra bundle is neither kept nor mentioned in the log.
            Assert.DoesNotContain("kspedia_extra", log);
        }

        [Fact]
        public void ScanRulesForAutoloadUnmatchedDependenciesAndFilesThatAreNoBundles()
        {
            // An autoload bundle in a folder of its own, found later under the key
            // Auto/kspedia_core_auto.
            AddBundle(Path.Combine("Auto", "kspedia_core_auto.ksp"), new BundleDefinition { name = "kspedia_core_auto", urlName = "auto.ksp", autoLoad = true });
            BundleDefinition lost = new BundleDefinition { name = "lost", urlName = "lost.ksp" };
            // A dependency url that no bundle has, so dependenciesFound stays false while the scan
            // itself goes on.
            lost.dependencyNames.Add("nowhere.ksp");
            AddBundle(Path.Combine("Lost", "lost.ksp"), lost);
            File.WriteAllText(Path.Combine(game, "GameData", "broken.ksp"), "not a zip");
            // A core file that cannot be read: the scan goes on to the files after it.
            File.CreateSymbolicLink(Path.Combine(game, "GameData", "Squad", "gone.ksp"), Path.Combine(game, "gone"));

            string log = Scan();

            // The unreadable file and the non-zip file each log an error, yet the scan completes.
            Assert.Contains("[Error] AssetLoader - WWW error: Cannot connect to destination host", log);
            Assert.Contains("[Error] AssetLoader: Bundle is null", log);
            // Five definitions: the sample's three plus the autoload and lost bundles; the broken
            // and unreadable files add none.
            Assert.Contains("5 bundle definitions loaded", log);
            Assert.NotNull(AssetLoader.GetBundleDefinition("Auto/kspedia_core_auto"));
            Assert.False(AssetLoader.GetBundleDefinition("Lost/lost").dependenciesFound);
            Assert.Null(AssetLoader.GetBundleDefinition("KSPedia/kspedia_extra"));
        }

        [Fact]
        public void LookUpsFindDefinitionsByNamePathUrlAndType()
        {
            Scan();
            BundleDefinition core = AssetLoader.GetBundleDefinition("Squad/squadcore");

            Assert.Equal("Rockets", AssetLoader.GetAssetDefinitionWithName("Squad/squadcore", "Rockets").name);
            // Path lookups ignore case: both the lowercase and the mixed-case path find Rockets.
            Assert.Equal("Rockets", AssetLoader.GetAssetDefinitionWithPath("assets/kspedia/rockets.prefab").name);
            Assert.Equal("Rockets", AssetLoader.GetAssetDefinitionWithPath("Squad/squadcore", "Assets/KSPedia/Rockets.prefab").name);
            // A url is the asset path without the assets folder and extension, searched across all
            // bundles or within one.
            Assert.Equal("plugin", AssetLoader.GetAssetDefinitionWithUrl("mymod/plugin").name);
            Assert.Equal("plugin", AssetLoader.GetAssetDefinitionWithUrl("MyMod/mymod", "mymod/plugin").name);
            // The typed overload also filters by type: engines is a GameObject, so asking for a
            // TextAsset at the same url gives null.
            Assert.Equal("Engines", AssetLoader.GetAssetDefinitionWithUrl<GameObject>("kspedia/engines").name);
            Assert.Null(AssetLoader.GetAssetDefinitionWithUrl<TextAsset>("kspedia/engines"));
            Assert.Equal(3, AssetLoader.GetAssetDefinitionsWithType(typeof(TextAsset)).Length);
            Assert.Equal(2, AssetLoader.GetAssetDefinitionsWithType("Squad/squadcore", typeof(GameObject)).Length);
            // An unknown bundle key gives an empty array, not null.
            Assert.Empty(AssetLoader.GetAssetDefinitionsWithType("No/bundle", "dll"));

            // Given the definition itself, a missing name returns null and logs both the asset and
            // the bundle searched.
            string log = Helpers.Output(() => Assert.Null(AssetLoader.GetAssetDefinitionWithName(core, "Nope")));
            Assert.Contains("[Error] AssetLoader: Cannot find asset with name 'Nope' in bundle 'Squad/squadcore'", log);
            // A null bundle yields null rather than an exception.
            Assert.Null(AssetLoader.GetAssetDefinitionWithPath((BundleDefinition)null, "x"));

            // The first GameObject is the second asset, so the lookup walks the asset list in
            // order past an asset of another type.
            Assert.Same(core.assets[1], core.GetAssetWithType(typeof(GameObject)));
            Assert.Equal(new[] { "Rockets", "Engines" }, core.GetAssetsWithType(typeof(GameObject)).Select(a => a.name));
            Assert.Equal("Rockets", core.GetAssetWithNameOfType("Rockets", typeof(GameObject)).name);
            // A type given as a string must match as well: Rockets is no TextAsset.
            Assert.Null(core.GetAssetWithNameOfType("Rockets", "TextAsset"));
            Assert.Single(core.GetAssetsWithName("Engines"));
            // All three squadcore assets carry the bundle key as their bundle name.
            Assert.Equal(3, core.GetAssetsWithBundleName("Squad/squadcore").Length);
            Assert.Same(core.assets[0], core.GetAssetWithBundleName("Squad/squadcore"));
            // An asset added by hand has no bundle link, and this lookup throws
            // NullReferenceException on it.
            Assert.Throws<NullReferenceException>(() => new BundleDefinition { assets = { new AssetDefinition() } }.GetAssetWithBundleName("x"));
        }

        [Fact]
        public void LoadAssetsOpensDependenciesFirstCallsBackAndUnloads()
        {
            Scan();
            AssetDefinition plugin = AssetLoader.GetAssetDefinitionWithUrl("mymod/plugin");
            AssetDefinition database = AssetLoader.GetAssetDefinitionWithUrl("mymod/mymod_kspedia");
            string[] openInCallback = null;
            AssetLoader.Loader first = null, second = null;

            // The first batch records the bundle files open while its callback runs; the
            // squadcore.ksp dependency is opened before mymod.ksp.
            Assert.True(AssetLoader.LoadAssets(l => { first = l; openInCallback = AssetLoader.LoadedBundles.Select(b => b.name).ToArray(); }, plugin, database));
            Assert.True(AssetLoader.LoadAssets(l => second = l, false, plugin));
            // With no assets given, LoadAssets returns false.
            Assert.False(AssetLoader.LoadAssets(l => { }));
            Program.RunUntil(() => second != null);

            Assert.Equal(new[] { "squadcore.ksp", "mymod.ksp" }, openInCallback);
            // The plugin asset holds the test assembly's own bytes, read back as a TextAsset; the
            // second object is the KSPedia xml text.
            Assert.Equal(File.ReadAllBytes(typeof(Sample).Assembly.Location), ((TextAsset)first.objects[0]).bytes);
            Assert.Contains("<KSPedia", ((TextAsset)first.objects[1]).text);
            Assert.NotNull(second.objects[0]);
            // Once both batches have called back, no bundle or definition is left loaded.
            Assert.Empty(AssetLoader.LoadedBundles);
            Assert.Empty(AssetLoader.LoadedBundleDefinitions);

            AssetLoader.Loader kept = null;
            AssetLoader.LoadAssets(l => kept = l, false, plugin);
            Program.RunUntil(() => kept != null);
            Program.RunUntil(() => false, 2);
            // After this single batch squadcore.ksp is still listed and mymod.ksp is not, until
            // UnloadBundles empties the list.
            Assert.Equal(new[] { "squadcore.ksp" }, AssetLoader.LoadedBundles.Select(b => b.name));
            AssetLoader.UnloadBundles();
            Assert.Empty(AssetLoader.LoadedBundles);

            // A bundle unloaded after its own batch is opened again as a later batch's dependency.
            AssetLoader.Loader rockets = null;
            string[] open = null;
            AssetLoader.LoadAssets(l => rockets = l, false, AssetLoader.GetAssetDefinitionWithUrl("kspedia/rockets"));
            Program.RunUntil(() => rockets != null);
            AssetLoader.LoadAssets(l => open = AssetLoader.LoadedBundles.Select(b => b.name).ToArray(), false, plugin);
            Program.RunUntil(() => open != null);
            // Dependency order holds again: squadcore.ksp is opened first, though it was released
            // after the rockets batch.
            Assert.Equal(new[] { "squadcore.ksp", "mymod.ksp" }, open);
        }

        [Fact]
        public void DependencyThatIsNoBundleIsReportedAndTheAssetStillLoads()
        {
            Scan();
            // The definitions were read before this overwrite, so only the later opening of the
            // dependency fails.
            File.WriteAllText(Path.Combine(game, "GameData", "Squad", "squadcore.ksp"), "not a zip");
            AssetLoader.Loader loaded = null;

            string log = Helpers.Output(() =>
            {
                AssetLoader.LoadAssets(l => loaded = l, AssetLoader.GetAssetDefinitionWithUrl("mymod/plugin"));
                Program.RunUntil(() => loaded != null);
            });

            Assert.Contains("[Error] AssetLoader: Dependency bundle is null", log);
            Assert.Contains("[Error] AssetLoader: Dependency bundles were not loaded correctly", log);
            // Both errors are logged, yet the plugin asset still loads from mymod.
            Assert.NotNull(loaded.objects[0]);
        }

        [Fact]
        public void CodeAssetLoaderLoadsEachDllAssetAsAnAssembly()
        {
            Scan();
            // The count of assemblies named AssetsHost should rise by exactly one once the plugin
            // asset, holding the bytes of the assembly that contains Sample, is loaded as code.
            int before = AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "AssetsHost");

            string log = Helpers.Output(() =>
            {
                new GameObject("CodeAssetLoader").AddComponent<CodeAssetLoader>();
                Program.RunUntil(() => CodeAssetLoader.Instance.Ready);
            });

            Assert.True(CodeAssetLoader.Instance.Ready);
            Assert.Contains("CodeAssetLoader: Loading code asset 'plugin'", log);
            Assert.Equal(before + 1, AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "AssetsHost"));
        }
    }
}
