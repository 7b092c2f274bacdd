// The host for 001_KSPAssets: does the engine's and the game's part. It points the engine at a game
// folder, creates the asset loaders and a KSPedia controller, runs frames, prints what they found and
// takes commands from standard input, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSPAssets;
using KSPAssets.KSPedia;
using KSPAssets.Loaders;
using UnityEngine;
using UnityEngine.UI;

namespace AssetsHost
{
    /// <summary>
    /// The game's KSPedia: the controller, printing its contents once its database is ready.
    /// </summary>
    public class HostController : KSPediaController
    {
        /// <summary>
        /// Set only by OnDatabaseReady; Start and RunUntil poll it, and the show and click commands
        /// are refused while it is false.
        /// </summary>
        public bool DatabaseReady { get; private set; }
        public KSPediaDatabase Database { get { return db; } }
        public Dictionary<string, GameObject> LoadedScreens { get { return loadedSlides; } }
        public string ActiveName { get { return currentActiveSlideName; } }
        /// <summary>
        /// The GameObject loaded under the current slide name, or null when no slides are loaded or
        /// that name has no entry; PrintActive and the click command rely on the null to report
        /// that nothing is shown.
        /// </summary>
        public GameObject Active { get { return loadedSlides != null && loadedSlides.ContainsKey(currentActiveSlideName) ? loadedSlides[currentActiveSlideName] : null; } }

        /// <summary>
        /// Override of the controller's hook. The flag is set before the contents are printed, so a
        /// RunUntil check after this frame sees the database ready.
        /// </summary>
        protected override void OnDatabaseReady()
        {
            DatabaseReady = true;
            Program.PrintContents(db);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Seconds passed to Host.Frame for each frame; with RunUntil's default cap of 200 frames,
        /// a wait spans at most 4 seconds of game time.
        /// </summary>
        public const float FrameTime = 0.02f;

        public static int Main(string[] args)
        {
            // With an argument, that folder is made absolute and used as it is. Without one,
            // Sample.Write rebuilds a folder under the temp directory, deleting any earlier one,
            // and only then is its path printed.
            string game = args.Length > 0 ? Path.GetFullPath(args[0]) : Sample.Write(Path.Combine(Path.GetTempPath(), "assets-sample"));
            if (args.Length == 0)
                Console.WriteLine("Sample game folder written to " + game);
            // Start also returns when its wait reaches the frame cap, so commands read below can
            // still find the database not ready.
            HostController kspedia = Start(game);
            string line;
            // Reads until end of input; blank lines are skipped, and the others are echoed trimmed
            // before Command handles them.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine("> " + line.Trim());
                    Command(kspedia, line);
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets the game folder; scans it with AssetLoader and prints the definitions kept; then
        /// starts CodeAssetLoader and the KSPedia and runs frames until they are ready.
        /// </summary>
        public static HostController Start(string gameFolder)
        {
            // Clearing first keeps a second Start from inheriting objects from an earlier run.
            // dataPath is pointed at <game>/Data before any loader exists.
            Host.Clear();
            Application.dataPath = Path.Combine(gameFolder, "Data");
            new GameObject("AssetLoader").AddComponent<AssetLoader>().LoadDefinitions();
            // If Ready never turns true, RunUntil stops after 200 frames and the definitions are
            // printed anyway.
            RunUntil(() => AssetLoader.Ready);
            foreach (BundleDefinition bundle in AssetLoader.CoreAndAutoloadDefinitions)
                PrintBundle(bundle);

            // The code loader and the KSPedia are created only after the definitions are printed.
            // Both are polled together, so the wait ends when both are ready or at the cap; the
            // line after reports the code loader's state only.
            new GameObject("CodeAssetLoader").AddComponent<CodeAssetLoader>();
            HostController kspedia = new GameObject("KSPedia").AddComponent<HostController>();
            RunUntil(() => CodeAssetLoader.Instance.Ready && kspedia.DatabaseReady);
            Console.WriteLine("Code assets ready: " + CodeAssetLoader.Instance.Ready);
            return kspedia;
        }

        /// <summary>
        /// The condition is checked before each frame, so one that is already true runs no frame.
        /// Example: a condition that turns true during the 3rd frame stops the loop at the 4th
        /// check, after 3 frames. The method returns the same way whether or not the cap was
        /// reached.
        /// </summary>
        public static void RunUntil(Func<bool> done, int maxFrames = 200)
        {
            for (int i = 0; i < maxFrames && !done(); i++)
                Host.Frame(FrameTime);
        }

        private static void Command(HostController kspedia, string line)
        {
            // Splits into the command word and the rest; arg is "" when there is no rest. find
            // splits arg once more, so "find path assets/x.prefab" gives ["path",
            // "assets/x.prefab"].
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            string[] find = arg.Split(new[] { ' ' }, 2);
            if ((words[0] == "show" || words[0] == "click") && !kspedia.DatabaseReady)
            {
                Console.WriteLine("The KSPedia database is not ready");
                return;
            }
            switch (words[0])
            {
                case "show":
                    // Frames run only when ShowScreen accepts. If the active name never becomes
                    // exactly arg, the wait runs the full 200 frames.
                    bool accepted = kspedia.ShowScreen(arg);
                    Console.WriteLine("ShowScreen(" + arg + ") returned " + accepted);
                    if (accepted)
                    {
                        RunUntil(() => kspedia.ActiveName == arg);
                        PrintActive(kspedia);
                    }
                    break;
                case "click":
                    string before = kspedia.ActiveName;
                    GameObject active = kspedia.Active;
                    // The button is matched by its component URL relative to the active screen's
                    // root, searching inactive children too, and the first match wins. With no
                    // active screen the button stays null and the same message is printed.
                    Button button = active == null ? null : active.GetComponentsInChildren<Button>(true)
                        .FirstOrDefault(b => KSPediaDatabase.Screen.GetComponentURL(active.transform, b.transform) == arg);
                    if (button == null)
                    {
                        Console.WriteLine("No button at '" + arg + "' in the active screen");
                        break;
                    }
                    // The button's listeners are invoked directly, then frames run until the
                    // active slide name changes. A click that keeps the same screen waits out the
                    // cap.
                    button.onClick.Invoke();
                    RunUntil(() => kspedia.ActiveName != before);
                    PrintActive(kspedia);
                    break;
                case "hide":
                    kspedia.HideScreen();
                    Console.WriteLine("Bundles loaded: " + AssetLoader.LoadedBundles.Count);
                    break;
                case "release":
                    AssetLoader.Instance.ReleaseKSPediaAssets();
                    Console.WriteLine("Definitions kept: " + string.Join(", ", AssetLoader.CoreAndAutoloadDefinitions.Select(b => b.name)));
                    break;
                // These guarded cases need both a known kind and a value. A find with an unknown
                // kind, or with no value, falls to default and prints the usage.
                case "find" when find[0] == "path" && find.Length > 1:
                    PrintAsset(AssetLoader.GetAssetDefinitionWithPath(find[1]));
                    break;
                case "find" when find[0] == "url" && find.Length > 1:
                    PrintAsset(AssetLoader.GetAssetDefinitionWithUrl(find[1]));
                    break;
                case "find" when find[0] == "type" && find.Length > 1:
                    AssetDefinition[] ofType = AssetLoader.GetAssetDefinitionsWithType(find[1]);
                    Console.WriteLine(ofType.Length + " asset(s) of type " + find[1]);
                    foreach (AssetDefinition asset in ofType)
                        PrintAsset(asset);
                    break;
                case "bundle":
                    BundleDefinition bundle = AssetLoader.GetBundleDefinition(arg);
                    if (bundle == null)
                        Console.WriteLine("No bundle definition named '" + arg + "'");
                    else
                        PrintBundle(bundle);
                    break;
                default:
                    Console.WriteLine("Commands: show NAME, click PATH, hide, release, find path|url|type VALUE, bundle NAME");
                    break;
            }
        }

        /// <summary>
        /// Dependencies are printed twice: first the names wanted, then the names of the bundles
        /// found. "(some missing)" is added when dependenciesFound is false.
        /// </summary>
        private static void PrintBundle(BundleDefinition bundle)
        {
            Console.WriteLine("Bundle " + bundle.name + " (urlName '" + bundle.urlName + "'" + (bundle.autoLoad ? ", autoload" : "") + ") at " + bundle.path);
            foreach (AssetDefinition asset in bundle.assets)
                Console.WriteLine("  asset " + asset + " path '" + asset.path + "'");
            Console.WriteLine("  dependencies [" + string.Join(", ", bundle.dependencyNames) + "] found: ["
                + string.Join(", ", bundle.dependencyBundles.Select(d => d.name)) + "]" + (bundle.dependenciesFound ? "" : " (some missing)"));
        }

        private static void PrintAsset(AssetDefinition asset)
        {
            Console.WriteLine(asset == null ? "No asset definition found" : "  " + asset + " path '" + asset.path + "' in " + asset.bundle.name);
        }

        public static void PrintContents(KSPediaDatabase db)
        {
            Console.WriteLine("KSPedia contents:");
            foreach (KSPediaDatabase.Category root in db.categories)
            {
                // Each root category is followed by its direct subcategories only; subcategories
                // of those are not walked.
                foreach (KSPediaDatabase.Category category in new[] { root }.Concat(root.subcategories))
                {
                    Console.WriteLine("  category " + db.GetCategoryURL(category) + " \"" + category.title + "\"");
                    // The category's title screen, when GetScreen finds one, comes first; a null
                    // result is dropped before GetScreens(category) is appended.
                    IEnumerable<KSPediaDatabase.Screen> screens = new[] { db.GetScreen(category.titleScreen) }.Where(s => s != null).Concat(db.GetScreens(category));
                    foreach (KSPediaDatabase.Screen screen in screens)
                    {
                        Console.WriteLine("    " + db.GetScreenUrl(screen) + "  next: " + Url(db, db.GetScreenNext(screen))
                            + "  previous: " + Url(db, db.GetScreenPrevious(screen)) + "  up: " + Url(db, db.GetScreenUp(screen)));
                    }
                }
            }
            Console.WriteLine("  unassigned: " + string.Join(", ", db.GetScreens(false, true).Select(s => s.name)));
        }

        private static string Url(KSPediaDatabase db, KSPediaDatabase.Screen screen)
        {
            // "-" stands for a screen that has no neighbour in that direction.
            return screen == null ? "-" : db.GetScreenUrl(screen);
        }

        private static void PrintActive(HostController kspedia)
        {
            GameObject active = kspedia.Active;
            if (active == null)
            {
                Console.WriteLine("No screen shown");
                return;
            }
            // Every loaded slide is listed with whether its GameObject is active, so screens still
            // loaded but hidden show up as "(hidden)".
            Console.WriteLine("Screen " + kspedia.ActiveName + " shown; loaded: "
                + string.Join(", ", kspedia.LoadedScreens.Select(s => s.Key + (s.Value.activeSelf ? " (active)" : " (hidden)"))));
            // Texts and tooltips are searched including inactive children, and each is printed
            // with its component URL relative to the screen's root.
            foreach (Text text in active.GetComponentsInChildren<Text>(true))
                Console.WriteLine("  text " + KSPediaDatabase.Screen.GetComponentURL(active.transform, text.transform) + ": " + text.text);
            foreach (DatabaseTooltip tooltip in active.GetComponentsInChildren<DatabaseTooltip>(true))
                Console.WriteLine("  tooltip " + KSPediaDatabase.Screen.GetComponentURL(active.transform, tooltip.transform) + ": " + tooltip.text);
        }
    }
}
