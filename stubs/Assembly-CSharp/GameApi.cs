// Stand-in for the game's API (Assembly-CSharp): only the members the eyelid add-ons call, plus the
// host calls marked as such. Nothing is simulated: values the game would compute (crew, parts,
// g-force) are set by the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Flight = 7 }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    /// <summary>
    /// Host call: calls every handler added.
    /// </summary>
    public void Fire()
    {
        foreach (OnEvent handler in handlers.ToArray())
            handler();
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    /// <summary>
    /// Host call: calls every handler added with the data.
    /// </summary>
    public void Fire(T data)
    {
        foreach (OnEvent handler in handlers.ToArray())
            handler(data);
    }
}

public static class GameEvents
{
    public class FromToAction<A, B>
    {
        public A from;
        public B to;

        public FromToAction(A from, B to)
        {
            this.from = from;
            this.to = to;
        }
    }

    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<EventReport> onCrewKilled = new EventData<EventReport>();
}

public class EventReport
{
    public Part origin;
}

/// <summary>
/// The game's loaded textures and models: GameData/URL.png and GameData/URL.mu under the game
/// folder (the parent of Application.dataPath).
/// </summary>
public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();

    private static string FilePath(string url, string extension)
    {
        return Path.Combine(Application.dataPath, "..", "GameData", url + extension);
    }

    /// <summary>
    /// A texture named by its url; null when there is no such file.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        return File.Exists(FilePath(url, ".png")) ? new Texture2D { name = url } : null;
    }

    /// <summary>
    /// A model asset named after the file; null when there is no such file.
    /// </summary>
    public GameObject GetModel(string url)
    {
        return File.Exists(FilePath(url, ".mu")) ? new GameObject(Path.GetFileName(url), false) : null;
    }
}

public static class FlightGlobals
{
    /// <summary>
    /// Set by the host, as the game does in flight.
    /// </summary>
    public static Vessel ActiveVessel { get; set; }

    public static readonly List<Vessel> Vessels = new List<Vessel>();
}

public class Vessel
{
    public readonly List<Part> parts = new List<Part>();
    public bool loaded;
    public double geeForce;
    public Vector3d acceleration;

    public List<Part> Parts { get { return parts; } }

    public List<ProtoCrewMember> GetVesselCrew() { return parts.SelectMany(p => p.protoModuleCrew).ToList(); }
}

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
}

public class Part : MonoBehaviour
{
    public readonly List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public readonly List<PartModule> Modules = new List<PartModule>();

    /// <summary>
    /// The first T in this part's hierarchy.
    /// </summary>
    public T FindModelComponent<T>() where T : Component { return GetComponentInChildren<T>(); }

    /// <summary>
    /// The first transform of that name in this part's hierarchy; the part's own for "".
    /// </summary>
    public Transform FindModelTransform(string childName)
    {
        return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => childName == "" || t.name == childName);
    }
}

public class PartModule : MonoBehaviour
{
    public string moduleName = "";
}

public class KerbalEVA : PartModule { }

public class Kerbal : MonoBehaviour { }

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead }

    public string name = "";
    public RosterStatus rosterStatus;
    public Kerbal KerbalRef;
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 4 }

        public static bool Ready { get; private set; }
        public static ApplicationLauncher Instance { get; private set; }

        /// <summary>
        /// Host call: the buttons added, in order.
        /// </summary>
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Host call: a new launcher with no buttons, ready; or, with false, the launcher going away
        /// (its Instance stays for the removals that follow).
        /// </summary>
        public static void SetReady(bool ready)
        {
            if (ready)
                Instance = new ApplicationLauncher();
            Ready = ready;
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse, texture);
            buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        public readonly Callback onTrue, onFalse;
        public readonly Texture texture;
        public bool on;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, Texture texture)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
            this.texture = texture;
        }

        /// <summary>
        /// Host call: a click turns the button on (onTrue) or back off (onFalse).
        /// </summary>
        public void Click()
        {
            on = !on;
            (on ? onTrue : onFalse)?.Invoke();
        }
    }
}
