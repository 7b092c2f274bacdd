/*
 * Starts the host against a sample game written to a fresh temporary folder, so each test gets a
 * started controller and the log printed during startup. Screens are requested by name and the
 * program loop is run until the controller reports that name as active. The tests then inspect the
 * instantiated screen, the loaded bundles and the asset loader's definition list.
 */
using System.IO;
using System.Linq;
using AssetsHost;
using KSPAssets.KSPedia;
using KSPAssets.Loaders;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class KSPediaControllerTests
    {
        private readonly HostController kspedia;
        private readonly string log;

        /// <summary>
        /// Xunit builds a new instance for each test, so every test starts from its own sample
        /// game. The startup log is kept so its warnings can be checked later.
        /// </summary>
        public KSPediaControllerTests()
        {
            string game = Sample.Write(Helpers.TempFolder());
            HostController started = null;
            log = Helpers.Output(() => started = Program.Start(game));
            kspedia = started;
        }

        /// <summary>
        /// Finds the one Text component under the active screen, inactive ones included, whose path
        /// below the screen root equals the given path, such as "Title". Single throws if none or
        /// several match.
        /// </summary>
        private string Text(string path)
        {
            return kspedia.Active.GetComponentsInChildren<Text>(true).Single(t => KSPediaDatabase.Screen.GetComponentURL(kspedia.Active.transform, t.transform) == path).text;
        }

        /// <summary>
        /// ShowScreen only tells whether the name is accepted. The loop has to run until loading
        /// finishes before ActiveName changes to the new screen.
        /// </summary>
        private void Show(string name)
        {
            Assert.True(kspedia.ShowScreen(name));
            Program.RunUntil(() => kspedia.ActiveName == name);
            Assert.Equal(name, kspedia.ActiveName);
        }

        [Fact]
        public void StartRepairsSquadcoreAndMergesEveryDatabaseInOrder()
        {
            Assert.True(kspedia.DatabaseReady);
            // Startup warns about broken dependencies, and afterwards squadcore depends on
            // squadcorefx alone.
            Assert.Contains("[Warning] KSPediaController: Fix broken dependencies!", log);
            Assert.Equal("Squad/squadcorefx", AssetLoader.GetBundleDefinition("Squad/squadcore").dependencyBundles.Single().name);
            KSPediaDatabase db = kspedia.Database;
            // Screens from every database in the sample appear in load order, and the Rockets
            // title carries the mod's text.
            Assert.Equal(new[] { "Rockets", "Engines", "Extra" }, db.screens.Select(s => s.name));
            Assert.Equal("Rockets (by MyMod)", db.GetScreen("Rockets").GetText("Title").text);
            Assert.Equal("assets/kspedia/rockets.prefab", db.GetScreen("Rockets").assetPath);
            Assert.Equal(new[] { "Vehicles", "Mods" }, db.GetRootCategoryNames());

            // With no databases and no code assets to load, both still report ready.
            string empty = Helpers.TempFolder();
            Directory.CreateDirectory(Path.Combine(empty, "GameData", "Squad"));
            HostController none = null;
            Helpers.Output(() => none = Program.Start(empty));
            Assert.True(none.DatabaseReady);
            Assert.True(CodeAssetLoader.Instance.Ready);
        }

        [Fact]
        public void ShownScreenTakesTheDatabaseTextsHidesThePreviousAndIsReactivated()
        {
            // The tooltip is changed before the screen is shown, so the assertion below proves
            // that the shown screen's tooltip is filled from the database.
            kspedia.Database.GetScreen("Rockets").GetTooltip("Body/Hint").text = "From the database";
            Show("Rockets");
            GameObject rockets = kspedia.Active;

            Assert.Same(kspedia.transform, rockets.transform.parent);
            Assert.Equal("Rockets (by MyMod)", Text("Title"));
            Assert.Equal("From the database", rockets.GetComponentsInChildren<DatabaseTooltip>(true).Single().text);
            // A dependency bundle is loaded along with the screen.
            Assert.Contains("squadcorefx.ksp", AssetLoader.LoadedBundles.Select(b => b.name));

            Show("Engines");
            Assert.False(rockets.activeSelf);
            // Rockets is already loaded, so showing it again switches back to the same object
            // without running the loop. Engines is then deactivated rather than destroyed.
            Assert.True(kspedia.ShowScreen("Rockets"));
            Assert.Same(rockets, kspedia.Active);
            Assert.True(rockets.activeSelf);
            Assert.False(kspedia.LoadedScreens["Engines"].activeSelf);
            Assert.False(kspedia.ShowScreen("Nope"));
        }

        [Fact]
        public void ScreenOnlyInItsOwnBundleIsFoundThroughTheFallback()
        {
            Show("Extra");

            Assert.Equal("A screen in a bundle of its own", Text("Title"));
            // The fallback appends Extra's own bundle definition as a fourth entry, after the
            // three definitions present at startup.
            Assert.Equal(4, AssetLoader.CoreAndAutoloadDefinitions.Count);
            Assert.Equal("KSPedia/kspedia_extra", AssetLoader.CoreAndAutoloadDefinitions[3].name);
        }

        [Fact]
        public void LinkButtonShowsItsScreen()
        {
            Show("Rockets");
            // A second controller removes itself and leaves the first one working.
            Helpers.Output(() => new GameObject("Second").AddComponent<HostController>());
            // The Rockets screen has exactly one Button, and invoking its click requests Engines.
            kspedia.Active.GetComponentsInChildren<Button>().Single().onClick.Invoke();
            Program.RunUntil(() => kspedia.ActiveName == "Engines");

            Assert.Equal("Engines push.", Text("Body"));
            Assert.False(kspedia.LoadedScreens["Rockets"].activeSelf);
        }

        [Fact]
        public void HideUnloadsBundlesAndReleaseTrimsDefinitionsAndFreesTheLoadingGuard()
        {
            Show("Extra");
            kspedia.HideScreen();
            Assert.Empty(AssetLoader.LoadedBundles);

            kspedia.Database.screens.Add(new KSPediaDatabase.Screen { name = "Ghost", assetPath = "assets/ghost.prefab" });
            string failed = Helpers.Output(() =>
            {
                Assert.True(kspedia.ShowScreen("Ghost"));
                // The condition never holds, so this only runs the loop for a bounded stretch to
                // let the failing load report its error.
                Program.RunUntil(() => false, 5);
            });
            Assert.Contains("[Error] [KSPediaController]: Cannot find asset definition with path 'assets/ghost.prefab'", failed);
            // After the failed load the loading guard is still held, so any further show is
            // refused.
            Assert.False(kspedia.ShowScreen("Engines"));

            // Releasing drops the Extra definition that the fallback added, leaving the three
            // startup ones, and frees the guard so Engines can be shown again.
            AssetLoader.Instance.ReleaseKSPediaAssets();
            Assert.Equal(new[] { "Squad/squadcore", "Squad/squadcorefx", "MyMod/mymod" }, AssetLoader.CoreAndAutoloadDefinitions.Select(b => b.name));
            Show("Engines");
        }
    }
}
