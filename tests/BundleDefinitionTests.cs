/*
 * Round-trips a bundle definition through Save, LoadFromFile and CreateFromText. It checks that
 * bad text or a missing file gives null plus an error line. It also pins how an asset's url is
 * derived from its path.
 */
using System;
using System.IO;
using KSPAssets;
using Xunit;

namespace Tests
{
    public class BundleDefinitionTests
    {
        private static BundleDefinition Sample()
        {
            BundleDefinition definition = new BundleDefinition { name = "parts", urlName = "parts.ksp", autoLoad = true, author = "me" };
            definition.assets.Add(new AssetDefinition("assets/parts/tank.prefab", "tank", "GameObject"));
            definition.assets.Add(new AssetDefinition("assets/parts/Notes.txt", "notes", "TextAsset"));
            definition.dependencyNames.Add("squadcore.ksp");
            return definition;
        }

        private static void AssertSample(BundleDefinition loaded)
        {
            // Name, url name, autoload flag and author all come back; path reads back as an empty
            // string.
            Assert.Equal(("parts", "parts.ksp", true, "me"), (loaded.name, loaded.urlName, loaded.autoLoad, loaded.author));
            Assert.Equal(new[] { "tank", "notes" }, loaded.assets.ConvertAll(a => a.name));
            Assert.Equal("parts/tank", loaded.assets[0].url);
            Assert.Equal(new[] { "squadcore.ksp" }, loaded.dependencyNames);
            Assert.Equal("", loaded.path);
        }

        [Fact]
        public void SavedDefinitionLoadsBackFromFileAndFromText()
        {
            // The sub folder inside a new temp folder does not exist yet; loading afterwards shows
            // Save creates it.
            string file = Path.Combine(Helpers.TempFolder(), "sub", "parts_bundle.xml");
            Sample().Save(file);

            AssertSample(BundleDefinition.LoadFromFile(file));
            AssertSample(BundleDefinition.CreateFromText(File.ReadAllText(file)));
        }

        [Fact]
        public void BadInputGivesNullAndAnErrorLine()
        {
            BundleDefinition fromText = null, fromFile = null;
            string log = Helpers.Output(() =>
            {
                // Truncated xml and a missing file each return null and log their own error
                // wording.
                fromText = BundleDefinition.CreateFromText("<KSPBundleDefinition><Assets>");
                fromFile = BundleDefinition.LoadFromFile(Path.Combine(Helpers.TempFolder(), "missing.xml"));
            });

            Assert.Null(fromText);
            Assert.Null(fromFile);
            Assert.Contains("[Error] KSPBundleDefinition: Could not deserialise from text", log);
            Assert.Contains("[Error] KSPBundleDefinition: Could not deserialise from '", log);
        }

        [Fact]
        public void AssetUrlIsThePathWithoutExtensionAndAssetsFolder()
        {
            Assert.Equal("parts/fuel/tank", new AssetDefinition("assets/parts/fuel/tank.prefab", "tank", "GameObject").url);
            // Everything from the first dot of the file name is dropped: b.tar.gz gives a/b, not
            // a/b.tar.
            Assert.Equal("a/b", new AssetDefinition("assets/a/b.tar.gz", "b", "TextAsset").url);
            // A path with no dot, or one without the assets folder in front, throws an
            // ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => new AssetDefinition("no-extension", "x", "TextAsset"));
            Assert.ThrowsAny<ArgumentException>(() => new AssetDefinition("a.txt", "x", "TextAsset"));
        }
    }
}
