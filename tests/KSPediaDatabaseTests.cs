/*
 * Tests the KSPedia database on its own. Screens are authored as small object trees, added, saved
 * to XML and loaded back, merged from a second database, and navigated through a category tree
 * parsed from inline XML. The constructor clears the shared scene so objects from earlier tests do
 * not leak in. The Navigation fixture has one known shape: category A with a title screen and two
 * subcategories, B with a root screen and one subcategory, an empty C, D with one screen, and a
 * Loose screen outside every category.
 */
using System.IO;
using System.Linq;
using KSPAssets.KSPedia;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class KSPediaDatabaseTests
    {
        public KSPediaDatabaseTests() { Host.Clear(); }

        /// <summary>
        /// Builds a screen tree with a Title text, a Panel holding an inactive Body text, and an
        /// Icon with a tooltip. This lets the tests check how the database captures nested and
        /// inactive children.
        /// </summary>
        private static DatabaseScreen Authored(string name, string assetPath, string title, string body)
        {
            GameObject root = new GameObject(name);
            DatabaseScreen screen = root.AddComponent<DatabaseScreen>();
            screen.screenName = name;
            screen.assetPath = assetPath;
            screen.title = name;
            Helpers.Child(root, "Title", title);
            GameObject panel = Helpers.Child(root, "Panel");
            Helpers.Child(panel, "Body", body).SetActive(false);
            Helpers.Child(panel, "Icon").AddComponent<DatabaseTooltip>().text = "tip of " + name;
            return screen;
        }

        [Fact]
        public void AddScreenRecordsTextsAndTooltipsByPathAndRefusesADuplicateName()
        {
            KSPediaDatabase db = new KSPediaDatabase("test");
            Assert.True(db.AddScreen(Authored("Rockets", "assets/rockets.prefab", "Rockets", "Up they go")));

            KSPediaDatabase.Screen screen = db.GetScreen("Rockets");
            Assert.Equal("assets/rockets.prefab", screen.assetPath);
            // Texts are keyed by their path below the screen root and kept in tree order, and the
            // inactive Body is still captured.
            Assert.Equal(new[] { "Title=Rockets", "Panel/Body=Up they go" }, screen.text.Select(t => t.name + "=" + t.text));
            Assert.Equal("tip of Rockets", screen.GetTooltip("Panel/Icon").text);

            bool again = true;
            // A second screen with the same name is refused and logged, and the first screen keeps
            // its texts.
            string log = Helpers.Output(() => again = db.AddScreen(Authored("Rockets", "", "Other", "Other")));
            Assert.False(again);
            Assert.Contains("[Error] Database: Cannot AddScreen - Screen with name 'Rockets' already exists!", log);
            Assert.Equal("Rockets", db.GetScreen("Rockets").GetText("Title").text);
            db.ClearScreens();
            Assert.Empty(db.screens);
        }

        [Fact]
        public void SavedDatabaseLoadsBackWithScreensAndCategories()
        {
            KSPediaDatabase db = new KSPediaDatabase("saved");
            db.AddScreen(Authored("Rockets", "assets/rockets.prefab", "Rockets", "Up"));
            // AddCategory returns the new category the first time and null when the same root and
            // subcategory are added again.
            Assert.NotNull(db.AddCategory("Vehicles", "Engines"));
            Assert.Null(db.AddCategory("Vehicles", "Engines"));
            // Indices 0 and 0 select Vehicles and its Engines subcategory, which the loaded URL
            // below spells out as Vehicles/Engines/Rockets.
            db.SetCategory(db.GetScreen("Rockets"), 0, 0);
            string file = Path.Combine(Helpers.TempFolder(), "saved_kspedia.xml");
            db.Save(file);

            KSPediaDatabase loaded = KSPediaDatabase.LoadFromFile(file);
            Assert.Equal("saved", loaded.name);
            Assert.Equal("Up", loaded.GetScreen("Rockets").GetText("Panel/Body").text);
            Assert.Equal("tip of Rockets", loaded.GetScreen("Rockets").GetTooltip("Panel/Icon").text);
            Assert.Equal("Vehicles/Engines/Rockets", loaded.GetScreenUrl(loaded.GetScreen("Rockets")));
            // Parsing the saved text directly gives a database with the same name as loading the
            // file.
            Assert.Equal(loaded.name, KSPediaDatabase.CreateFromText(File.ReadAllText(file)).name);
        }

        [Fact]
        public void MergeReplacesMergesAndAddsScreensAndCategories()
        {
            KSPediaDatabase db = new KSPediaDatabase("core");
            db.AddScreen(Authored("Rockets", "assets/rockets.prefab", "Rockets", "Up"));
            db.AddScreen(Authored("Engines", "assets/engines.prefab", "Engines", "Push"));
            db.AddScreen(Authored("Fuel", "assets/fuel.prefab", "Fuel", "Burns"));
            db.AddCategory("Vehicles", "Engines");

            KSPediaDatabase mod = new KSPediaDatabase("mod");
            // The mod's Rockets has an empty asset path and title, its Engines has a full asset
            // path, and Wings is new, so each takes a different case in Merge.
            mod.AddScreen(Authored("Rockets", "", "", "Up and away"));
            mod.AddScreen(Authored("Engines", "assets/mod/engines.prefab", "Mod engines", "Mod push"));
            mod.AddScreen(Authored("Wings", "assets/wings.prefab", "Wings", "Lift"));
            mod.AddCategory("Vehicles", "Wings");
            mod.categories[0].title = "All vehicles";
            mod.AddCategory("Science");

            db.Merge(mod, true);

            // Fuel keeps its place while Engines moves to the end, because the replaced screen is
            // the mod's own object appended after the existing ones. The new Wings comes last.
            Assert.Equal(new[] { "Rockets", "Fuel", "Engines", "Wings" }, db.screens.Select(s => s.name));
            KSPediaDatabase.Screen rockets = db.GetScreen("Rockets");
            // Rockets is merged in place. The mod's empty asset path and empty title leave the
            // core values, while its non-empty body replaces "Up".
            Assert.Equal(("assets/rockets.prefab", "Rockets", "Up and away"), (rockets.assetPath, rockets.GetText("Title").text, rockets.GetText("Panel/Body").text));
            Assert.Same(mod.GetScreen("Engines"), db.GetScreen("Engines"));
            Assert.Equal(new[] { "Vehicles", "Science" }, db.GetRootCategoryNames());
            // Merging categories takes the mod's title for an existing root, joins the mod's
            // subcategories after the core ones, and appends the new Science root.
            Assert.Equal("All vehicles", db.GetCategory("Vehicles").title);
            Assert.Equal(new[] { "Engines", "Wings" }, db.GetSubcategoryNames(db.GetCategory("Vehicles")));
        }

        private const string Navigation = @"<KSPedia Name='nav'><Categories>
  <Category Name='A'><TitleScreen>A0</TitleScreen><Subcategories>
    <Subcategory Name='S1'><Screens><Screen>S1a</Screen></Screens></Subcategory>
    <Subcategory Name='S2'><Screens><Screen>S2a</Screen><Screen>S2b</Screen></Screens></Subcategory>
  </Subcategories></Category>
  <Category Name='B'><Screens><Screen>B1</Screen></Screens><Subcategories>
    <Subcategory Name='T'><Screens><Screen>Ta</Screen></Screens></Subcategory>
  </Subcategories></Category>
  <Category Name='C'/>
  <Category Name='D'><Screens><Screen>D1</Screen></Screens></Category>
</Categories><Screens>
  <Screen Name='A0'/><Screen Name='S1a'/><Screen Name='S2a'/><Screen Name='S2b'/><Screen Name='B1'/><Screen Name='Ta'/><Screen Name='D1'/><Screen Name='Loose'/>
</Screens></KSPedia>";

        [Fact]
        public void NextPreviousAndUpWalkCategoriesAndSubcategoriesInOrder()
        {
            KSPediaDatabase db = KSPediaDatabase.CreateFromText(Navigation);
            // Navigation order runs through all categories: a title screen first, then a
            // category's own screens before its subcategories (as B shows), with the empty C
            // skipped.
            string[] order = { "A0", "S1a", "S2a", "S2b", "B1", "Ta", "D1" };

            for (int i = 0; i < order.Length; i++)
            {
                KSPediaDatabase.Screen screen = db.GetScreen(order[i]);
                // The last screen has no next and the first has no previous, and the loop checks
                // both directions for each of the seven screens.
                Assert.Equal(i + 1 < order.Length ? order[i + 1] : null, db.GetScreenNext(screen)?.name);
                Assert.Equal(i > 0 ? order[i - 1] : null, db.GetScreenPrevious(screen)?.name);
            }

            // In these cases Up leads to the category's title screen if it has one: S1a and S2b go
            // to A0. In B, which has no title screen, Ta goes to B1, and B1, already at B's root,
            // has nothing above it.
            Assert.Equal(new[] { "A0", null, "B1", "A0" }, new[] { "S1a", "B1", "Ta", "S2b" }.Select(n => db.GetScreenUp(db.GetScreen(n))?.name));
            Assert.Null(db.GetScreenUp(db.GetScreen("A0")));
            // First and last include subcategory screens: A runs from its title screen A0 to S2b,
            // and B runs from B1 to Ta.
            Assert.Equal(("A0", "S2b", "B1", "Ta"), (db.GetScreenFirst(db.GetCategory("A")).name, db.GetScreenLast(db.GetCategory("A")).name,
                db.GetScreenFirst(db.GetCategory("B")).name, db.GetScreenLast(db.GetCategory("B")).name));
            // Category stepping moves from A's last subcategory straight to the next root B, and
            // back again, while A has nothing before it.
            Assert.Same(db.GetCategory("B"), db.GetCategoryNext(db.GetCategory("A", "S2")));
            Assert.Same(db.GetCategory("A", "S2"), db.GetCategoryPrevious(db.GetCategory("B")));
            Assert.Null(db.GetCategoryPrevious(db.GetCategory("A")));
        }

        [Fact]
        public void UrlsScreenListsAndIndices()
        {
            KSPediaDatabase db = KSPediaDatabase.CreateFromText(Navigation);

            // A title screen's URL is just its category name, while other screens add their
            // subcategory, if any, and their own name.
            Assert.Equal(new[] { "A", "A/S1/S1a", "B/T/Ta", "D/D1" }, new[] { "A0", "S1a", "Ta", "D1" }.Select(n => db.GetScreenUrl(db.GetScreen(n))));
            Assert.Equal("Undefined", db.GetCategoryURL(db.GetScreen("Loose")));
            Assert.Equal(new[] { "S2a", "S2b" }, db.GetScreens("A", "S2").Select(s => s.name));
            Assert.Equal(new[] { "S2a", "S2b" }, db.GetScreens(db.GetCategory("A", "S2")).Select(s => s.name));
            // A category's own list leaves out its title screen and the screens of its
            // subcategories. Passing true adds the subcategory screens but still not A0.
            Assert.Empty(db.GetScreens(db.GetCategory("A")));
            Assert.Equal(new[] { "S1a", "S2a", "S2b" }, db.GetScreens(db.GetCategory("A"), true).Select(s => s.name));
            // The two flags pick categorised screens in navigation order and uncategorised ones,
            // and both together give all eight.
            Assert.Equal(new[] { "A0", "S1a", "S2a", "S2b", "B1", "Ta", "D1" }, db.GetScreens(true, false).Select(s => s.name));
            Assert.Equal(new[] { "Loose" }, db.GetScreens(false, true).Select(s => s.name));
            Assert.Equal(8, db.GetScreens(true, true).Length);
            Assert.True(db.IsTitleScreen(db.GetScreen("A0")));
            Assert.False(db.IsTitleScreen(db.GetScreen("S1a")));
            // Ta is in root 1 (B) and subcategory 0 (T). B1 sits directly in B, so its subcategory
            // index is -1. D1 is seventh in the screen list, so its index is 6.
            Assert.Equal((1, 0, -1, 6), (db.GetRootCategoryIndex(db.GetScreen("Ta")), db.GetSubcategoryIndex(db.GetScreen("Ta")),
                db.GetSubcategoryIndex(db.GetScreen("B1")), db.GetScreenIndex("D1")));
            Assert.Equal(-1, db.GetRootCategoryIndex(db.GetScreen("Loose")));
            Assert.Same(db.GetCategory("B", "T"), db.GetCategory(1, 0));
            // A subcategory has no subcategories of its own, so its name list is null.
            Assert.Null(db.GetSubcategoryNames(db.GetCategory("A", "S1")));
        }
    }
}
