// The host for 002_KerbalEyelidMod: does the game's and the engine's part in flight. It builds one
// active vessel whose crew part holds a model per crew member, makes the toolbar launcher ready, starts
// every [KSPAddon(Flight)] class of the mod, runs frames and takes commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

namespace EyelidsHost
{
    /// <summary>
    /// Scene state shared by every method here and by Program: Start fills Ship, Cabin and Crew,
    /// Eva and Board move members in and out of OnEva, and Leave empties all of it.
    /// </summary>
    public static class Flight
    {
        public const float FrameTime = 0.02f;

        public static Vessel Ship { get; private set; }
        public static Part Cabin { get; private set; }
        /// <summary>
        /// Every member Start created, in order. Members stay listed while on EVA and after being
        /// killed, which is why Print walks this list rather than the cabin's crew.
        /// </summary>
        public static List<ProtoCrewMember> Crew { get; } = new List<ProtoCrewMember>();
        /// <summary>
        /// Each member currently on EVA, mapped to their EVA part. An entry exists only between Eva
        /// and Board; Model, Kill and the command guards test it.
        /// </summary>
        public static Dictionary<ProtoCrewMember, Part> OnEva { get; } = new Dictionary<ProtoCrewMember, Part>();

        /// <summary>
        /// Enters flight: the vessel and its crew, the launcher made ready, the add-ons started, one
        /// frame, then the launcher's ready event. The game folder holds the mod's GameData.
        /// </summary>
        public static void Start(IEnumerable<string> names, string gameFolder = null)
        {
            // Leaving first means a repeated Start drops the previous launcher, firing its
            // destroyed event if it was ready, and clears every scene object.
            Leave();
            // GameDatabase resolves files from dataPath/../GameData, so textures and models are
            // looked up in <gameFolder>/GameData. With no folder given, the executable's folder is
            // used.
            Application.dataPath = Path.Combine(gameFolder ?? AppContext.BaseDirectory, "Data");
            Ship = new Vessel { loaded = true };
            Cabin = new GameObject("crewCabin").AddComponent<Part>();
            Ship.parts.Add(Cabin);
            foreach (string name in names)
            {
                ProtoCrewMember crew = new ProtoCrewMember { name = name, rosterStatus = ProtoCrewMember.RosterStatus.Assigned };
                // Each member gets a head model under the cabin with an Animator and a Kerbal.
                // That Kerbal becomes KerbalRef, through which Eva and Board hide and show the
                // model.
                GameObject model = Head(name, Cabin.transform);
                model.AddComponent<Animator>();
                crew.KerbalRef = model.AddComponent<Kerbal>();
                Cabin.protoModuleCrew.Add(crew);
                Crew.Add(crew);
            }
            // The vessel is registered and made active before any add-on is created.
            FlightGlobals.Vessels.Add(Ship);
            FlightGlobals.ActiveVessel = Ship;
            // A fresh launcher with no buttons is ready before the add-ons exist. Its ready event
            // is fired only at the end, after one frame has run.
            ApplicationLauncher.SetReady(true);
            // Scans the assembly that holds KerbalEyelids for classes whose KSPAddon attribute has
            // startup Flight; each one is added as a component on its own GameObject named after
            // the class.
            foreach (Type addon in typeof(KerbalEyelids).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(KSPAddon), false)
                .Cast<KSPAddon>().Any(a => a.startup == KSPAddon.Startup.Flight)))
                new GameObject(addon.Name).AddComponent(addon);
            Frames(1);
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>
        /// Leaves flight: the launcher goes away, the scene is cleared.
        /// </summary>
        public static void Leave()
        {
            // The destroyed event fires only while the launcher is ready. After the "launcher off"
            // command, which already fired it, Leave does not fire it a second time.
            if (ApplicationLauncher.Ready)
            {
                ApplicationLauncher.SetReady(false);
                GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            }
            // Crew and OnEva are cleared with the scene, so Member returns null until the next
            // Start.
            Host.Clear();
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            Crew.Clear();
            OnEva.Clear();
        }

        /// <summary>
        /// A model named so under the parent, with a head holding the two eyeball skinned meshes.
        /// </summary>
        public static GameObject Head(string name, Transform parent)
        {
            // The tree is model → head → eyeball_left and eyeball_right, each with a
            // SkinnedMeshRenderer holding a mesh of the same name. With a null parent the model is
            // a root object, as Eva uses it.
            GameObject model = new GameObject(name);
            model.transform.SetParent(parent, false);
            GameObject head = new GameObject("head");
            head.transform.SetParent(model.transform, false);
            foreach (string side in new[] { "left", "right" })
            {
                GameObject eye = new GameObject("eyeball_" + side);
                eye.transform.SetParent(head.transform, false);
                eye.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "eyeball_" + side };
            }
            return model;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Host.Frame(FrameTime);
        }

        /// <summary>
        /// The first member with exactly that name, or null; Command's guards treat null as no
        /// match.
        /// </summary>
        public static ProtoCrewMember Member(string name) { return Crew.FirstOrDefault(c => c.name == name); }

        /// <summary>
        /// Acceleration is along y in m/s², e.g. gee 2 gives geeForce 2 and y = 19.62.
        /// </summary>
        public static void Gee(double g)
        {
            Ship.geeForce = g;
            Ship.acceleration = new Vector3d(0, g * 9.81, 0);
        }

        /// <summary>
        /// With on, a DeepFreezer module on the crew part; with off, none.
        /// </summary>
        public static void Freeze(bool on)
        {
            // Every cabin module is removed and destroyed whether freezing or thawing, so repeated
            // freezes leave exactly one DeepFreezer. The loop runs over a copy because Modules
            // changes inside it.
            foreach (PartModule module in Cabin.Modules.ToArray())
            {
                Cabin.Modules.Remove(module);
                UnityEngine.Object.Destroy(module);
            }
            if (on)
            {
                // A plain PartModule that differs from the others only by its moduleName.
                PartModule freezer = Cabin.gameObject.AddComponent<PartModule>();
                freezer.moduleName = "DeepFreezer";
                Cabin.Modules.Add(freezer);
            }
        }

        /// <summary>
        /// The crew member leaves the crew part for an EVA part of its own (KerbalEVA, eye meshes).
        /// </summary>
        public static Part Eva(ProtoCrewMember crew)
        {
            // The EVA part is a new root head model named "kerbalEVA (<name>)", with Part and
            // KerbalEVA, on a loaded vessel of its own in FlightGlobals.
            Part eva = Head("kerbalEVA (" + crew.name + ")", null).AddComponent<Part>();
            eva.gameObject.AddComponent<KerbalEVA>();
            Vessel vessel = new Vessel { loaded = true };
            vessel.parts.Add(eva);
            FlightGlobals.Vessels.Add(vessel);
            // The crew move, the hidden cabin model and the OnEva entry are all in place before
            // onCrewOnEva fires with from = Cabin and to = the EVA part, so handlers see the state
            // after the move.
            Cabin.protoModuleCrew.Remove(crew);
            eva.protoModuleCrew.Add(crew);
            crew.KerbalRef.gameObject.SetActive(false);
            OnEva[crew] = eva;
            GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(Cabin, eva));
            return eva;
        }

        /// <summary>
        /// The crew member boards the crew part again; its EVA part is destroyed once the event ran.
        /// Returns the eyelid objects its EVA model still had then.
        /// </summary>
        public static int Board(ProtoCrewMember crew)
        {
            // Requires an OnEva entry; Command only calls this for members on EVA. The event fires
            // while the EVA part still exists, and its eyelids are counted after the handlers ran
            // but before it is destroyed.
            Part eva = OnEva[crew];
            GameEvents.onCrewBoardVessel.Fire(new GameEvents.FromToAction<Part, Part>(eva, Cabin));
            int left = Eyelids(eva.gameObject).Count();
            // Removes the vessel holding the EVA part so FlightGlobals no longer lists it.
            FlightGlobals.Vessels.RemoveAll(v => v.parts.Contains(eva));
            UnityEngine.Object.Destroy(eva.gameObject);
            OnEva.Remove(crew);
            // The member returns to the cabin's crew and their cabin model is shown again.
            Cabin.protoModuleCrew.Add(crew);
            crew.KerbalRef.gameObject.SetActive(true);
            return left;
        }

        public static void Kill(ProtoCrewMember crew)
        {
            // The status is Dead before the event fires. Origin is the EVA part while on EVA and
            // the cabin otherwise. The member stays in Crew and in the cabin's crew list.
            crew.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
            GameEvents.onCrewKilled.Fire(new EventReport { origin = OnEva.ContainsKey(crew) ? OnEva[crew] : Cabin });
        }

        /// <summary>
        /// The crew member's model: its EVA model while on EVA.
        /// </summary>
        public static GameObject Model(ProtoCrewMember crew)
        {
            return OnEva.ContainsKey(crew) ? OnEva[crew].gameObject : crew.KerbalRef.gameObject;
        }

        public static IEnumerable<Transform> Eyelids(GameObject model)
        {
            // A case-insensitive match for "eyelid" anywhere in a name, over inactive objects too
            // and including the model's own transform.
            return model.GetComponentsInChildren<Transform>(true).Where(t => t.name.ToLower().Contains("eyelid"));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Crew names come from the arguments, or two default names when none are given.
            Flight.Start(args.Length > 0 ? args : new[] { "Jebediah", "Valentina" });
            Print();
            string line;
            // Each non-blank command is followed by a full Print. At end of input Leave fires the
            // launcher's destroyed event if it is still ready.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine("> " + line.Trim());
                Command(line.Trim());
                Print();
            }
            Flight.Leave();
            return 0;
        }

        private static void Command(string line)
        {
            // Member is looked up from arg for every command, so a non-crew argument only makes
            // the crew guards fail.
            string[] words = line.Split(new[] { ' ' }, 2);
            string arg = words.Length > 1 ? words[1].Trim() : "";
            ProtoCrewMember crew = Flight.Member(arg);
            int number;
            switch (words[0])
            {
                // Returns before the trailing frame, so exactly N frames run; the default case
                // also returns and runs none.
                case "frames" when int.TryParse(arg, out number):
                    Flight.Frames(number);
                    return;
                // The index is checked against the launcher's current buttons; an out-of-range
                // value falls to default and prints the usage.
                case "toolbar" when int.TryParse(arg, out number) && number >= 0 && number < ApplicationLauncher.Instance.buttons.Count:
                    ApplicationLauncher.Instance.buttons[number].Click();
                    break;
                case "click" when arg.Contains("|"):
                    string[] parts = arg.Split('|').Select(p => p.Trim()).ToArray();
                    // Parts are trimmed; a third part, when present, is parsed as the last
                    // argument, and 1 is used without one.
                    Host.Click(parts[0], parts[1], parts.Length > 2 ? int.Parse(parts[2]) : 1);
                    break;
                // Parsed with the invariant culture, so "1.5" reads the same under any system
                // locale.
                case "gee" when double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double g):
                    Flight.Gee(g);
                    break;
                case "freeze":
                case "thaw":
                    Flight.Freeze(words[0] == "freeze");
                    break;
                // eva only applies to a known member not on EVA and board only to one who is; any
                // other case prints the usage.
                case "eva" when crew != null && !Flight.OnEva.ContainsKey(crew):
                    Flight.Eva(crew);
                    break;
                case "board" when crew != null && Flight.OnEva.ContainsKey(crew):
                    Console.WriteLine("Eyelid objects left on " + crew.name + "'s EVA model when it boarded: " + Flight.Board(crew));
                    break;
                case "kill" when crew != null:
                    Flight.Kill(crew);
                    break;
                case "launcher" when arg == "off":
                    // The same steps Leave takes, without clearing the scene. Instance and its
                    // buttons remain, because SetReady(false) keeps the Instance.
                    ApplicationLauncher.SetReady(false);
                    GameEvents.onGUIApplicationLauncherDestroyed.Fire();
                    break;
                default:
                    Console.WriteLine("Commands: frames N, toolbar N, click WINDOW | LABEL [| N], gee G, freeze, thaw, eva NAME, board NAME, kill NAME, launcher off");
                    return;
            }
            // A click is taken in the next OnGUI pass and shows in the one after.
            Flight.Frames(words[0] == "click" ? 2 : 1);
        }

        private static void Print()
        {
            Console.WriteLine("Frame " + Time.frameCount + ", time " + Time.time.ToString("0.00") + " s");
            Console.WriteLine("Toolbar:" + (ApplicationLauncher.Instance.buttons.Count == 0 ? " no buttons" : ""));
            for (int i = 0; i < ApplicationLauncher.Instance.buttons.Count; i++)
            {
                ApplicationLauncherButton button = ApplicationLauncher.Instance.buttons[i];
                // Each button is named by the type of the object its onTrue callback is bound to,
                // followed by its on state and icon name.
                Console.WriteLine("  " + i + ": " + button.onTrue.Target.GetType().Name + (button.on ? " on" : " off") + ", icon " + (button.texture == null ? "none" : button.texture.name));
            }
            Console.WriteLine("GUI:" + (Host.GuiLines.Count == 0 ? " nothing drawn" : ""));
            foreach (string line in Host.GuiLines)
                Console.WriteLine("  " + line);
            foreach (ProtoCrewMember crew in Flight.Crew)
            {
                GameObject model = Flight.Model(crew);
                // Searches inactive children too; the cabin model has one Animator, while an EVA
                // model has none unless something added one.
                Animator[] animators = model.GetComponentsInChildren<Animator>(true);
                Console.WriteLine(crew.name + " (" + crew.rosterStatus + (Flight.OnEva.ContainsKey(crew) ? ", on EVA" : "") + "): "
                    + (animators.Length == 0 ? "no animator" : string.Join(", ", animators.Select(a => "animator ran " + a.ranLastFrame + ", enabled at frame end " + a.enabled))));
                // Each eyelid is shown by its path below the model, its active flag, its
                // renderer's enabled flag when it has a renderer, and its scale. Identical lines
                // are merged with a count, e.g. two eyelids with the same path and state print
                // once with "(x2)".
                IEnumerable<string> eyelids = Flight.Eyelids(model).Select(e => PathOf(e, model.transform) + ": active " + e.gameObject.activeSelf
                    + (e.GetComponent<Renderer>() == null ? "" : ", enabled " + e.GetComponent<Renderer>().enabled) + ", scale " + e.localScale);
                foreach (IGrouping<string, string> same in eyelids.GroupBy(e => e))
                    Console.WriteLine("  " + same.Key + (same.Count() > 1 ? " (x" + same.Count() + ")" : ""));
            }
        }

        private static string PathOf(Transform t, Transform root)
        {
            // The recursion stops at a direct child of root or at a parentless transform; e.g. an
            // eyelid under head under the model gives "head/<eyelid name>".
            return t.parent == root || t.parent == null ? t.name : PathOf(t.parent, root) + "/" + t.name;
        }
    }
}
