/*
 * Adds eyelid overlays to kerbal eye meshes during flight: each eyelid is a child
 * SkinnedMeshRenderer that reuses an eye's mesh and bones and is registered in blinkTimers, so
 * Update briefly shows it at random intervals. Crew marked sleeping, through the toolbar window
 * toggles or by acceleration above a threshold on the active vessel, get eyelids on their part,
 * and a blink ends with the eyelid left visible only if IsAsleep finds a sleeping crew member
 * whose part contains it. Crew whose part can't be found yet wait in queuedForEyelids and are
 * retried every Update. Game event handlers add eyelids on EVA, remove them on boarding and drop
 * killed crew from the sleeping set; Awake subscribes them and OnDestroy unsubscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;
using static KSP.UI.Screens.ApplicationLauncher;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public class KerbalEyelids : MonoBehaviour
{
    /// <summary>
    /// Compared each frame with the magnitude of the active vessel's acceleration; above it every
    /// crew member of that vessel is put to sleep.
    /// </summary>
    private const float G_FORCE_THRESHOLD = 29.43f;
    /// <summary>
    /// Bounds in seconds for Random.Range when picking the next blink time.
    /// </summary>
    private const float BLINK_MIN = 3f;
    private const float BLINK_MAX = 8f;
    /// <summary>
    /// Seconds an eyelid stays shown during one blink.
    /// </summary>
    private const float BLINK_DURATION = 0.2f;

    /// <summary>
    /// Read by IsAsleep to keep eyelids shown after a blink; entries leave only through WakeKerbal
    /// and OnCrewKilled.
    /// </summary>
    private HashSet<ProtoCrewMember> sleeping = new HashSet<ProtoCrewMember>();
    /// <summary>
    /// Maps each eyelid object to the Time.time of its next blink; destroyed eyelids are pruned
    /// lazily in Update.
    /// </summary>
    private Dictionary<GameObject, float> blinkTimers = new Dictionary<GameObject, float>();
    private Material eyelidMat;
    /// <summary>
    /// Crew waiting for FindPartForCrew to return a part; no duplicates, see
    /// QueueEyelidApplication.
    /// </summary>
    private List<ProtoCrewMember> queuedForEyelids = new List<ProtoCrewMember>();

    public void Awake()
    {
        // If the texture is absent the material keeps only its green colour.
        Texture2D eyelidTexture = GameDatabase.Instance.GetTexture("KerbalEyelids/bada55", false);
        eyelidMat = new Material(Shader.Find("Diffuse"));
        if (eyelidTexture != null)
            eyelidMat.mainTexture = eyelidTexture;
        eyelidMat.color = Color.green;

        GameEvents.onCrewOnEva.Add(OnEVAStart);
        GameEvents.onCrewBoardVessel.Add(OnCrewBoard);
        GameEvents.onCrewKilled.Add(OnCrewKilled);
        GameEvents.onGUIApplicationLauncherReady.Add(OnToolbarReady);
        GameEvents.onGUIApplicationLauncherDestroyed.Add(OnToolbarDestroyed);

        // Crew already in flight when the scene starts are queued, so Update applies their eyelids
        // once their parts are found.
        foreach (Vessel vessel in FlightGlobals.Vessels)
        {
            foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            {
                QueueEyelidApplication(crew);
            }
        }
    }

    public void OnDestroy()
    {
        GameEvents.onCrewOnEva.Remove(OnEVAStart);
        GameEvents.onCrewBoardVessel.Remove(OnCrewBoard);
        GameEvents.onCrewKilled.Remove(OnCrewKilled);
        GameEvents.onGUIApplicationLauncherReady.Remove(OnToolbarReady);
        GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnToolbarDestroyed);
        // Also removes the toolbar button, if one exists, when this addon is destroyed.
        OnToolbarDestroyed();
    }

    private void OnToolbarReady()
    {
        Texture2D icon = GameDatabase.Instance.GetTexture("KerbalEyelids/icon", false);
        // The two callbacks only flip showUI, which OnGUI checks; the remaining callbacks are left
        // null.
        toolbarButton = ApplicationLauncher.Instance.AddModApplication(
            () => showUI = true, () => showUI = false,
            null, null, null, null,
            ApplicationLauncher.AppScenes.FLIGHT, icon);
    }

    private void OnToolbarDestroyed()
    {
        if (toolbarButton != null)
        {
            ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
            toolbarButton = null;
        }
    }

    private bool showUI = false;
    private ApplicationLauncherButton toolbarButton;

    public void OnGUI()
    {
        if (!showUI) return;

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        GUILayout.BeginArea(new Rect(10, 100, 230, 400), "Kerbal Eyelids", GUI.skin.window);

        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
        {
            // A null crew entry yields null here, which is not Assigned, so it is skipped as well.
            if (crew?.rosterStatus != ProtoCrewMember.RosterStatus.Assigned)
                continue;

            bool isSleeping = sleeping.Contains(crew);
            bool newSleepState = GUILayout.Toggle(isSleeping, crew.name);

            // Acts only on a change; if SleepKerbal finds no part, the kerbal is queued but not
            // added to sleeping, so the toggle shows unchecked again next frame.
            if (newSleepState != isSleeping)
            {
                if (newSleepState)
                    SleepKerbal(crew);
                else
                    WakeKerbal(crew);
            }
        }

        if (GUILayout.Button("Close"))
            showUI = false;

        GUILayout.EndArea();
    }

    public void Update()
    {
        // Delayed eyelid application
        for (int i = queuedForEyelids.Count - 1; i >= 0; i--)
        {
            // Walking from the end lets RemoveAt(i) drop an entry without skipping the next one;
            // crew still without a part stay queued. Eyelids applied here do not mark anyone
            // sleeping.
            ProtoCrewMember crew = queuedForEyelids[i];
            Part part = FindPartForCrew(crew);
            if (part != null)
            {
                ApplyEyelidsToAnyModelInPart(part);
                queuedForEyelids.RemoveAt(i);
            }
        }

        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel != null && vessel.loaded)
        {
            float g = (float)vessel.acceleration.magnitude;
            if (g > G_FORCE_THRESHOLD)
            {
                foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
                {
                    if (!sleeping.Contains(crew))
                        SleepKerbal(crew);
                }
            }
        }

        // The keys are copied because the loop removes and reassigns entries, which would
        // invalidate an enumeration over blinkTimers.Keys.
        List<GameObject> eyelids = new List<GameObject>(blinkTimers.Keys);
        foreach (GameObject eyelid in eyelids)
        {
            // A destroyed eyelid compares equal to null under Unity's equality; its key is removed.
            if (eyelid == null) { blinkTimers.Remove(eyelid); continue; }
            if (Time.time >= blinkTimers[eyelid])
            {
                StartCoroutine(BlinkOnce(eyelid));
                // For example at Time.time 10 the next blink falls between 13 and 18.
                blinkTimers[eyelid] = Time.time + UnityEngine.Random.Range(BLINK_MIN, BLINK_MAX);
            }
        }
    }

    /// <summary>
    /// Shows the eyelid renderer for BLINK_DURATION seconds and then hides it, unless a crew member
    /// of its part sleeps. The null checks on smr also handle an eyelid destroyed during the wait.
    /// </summary>
    private IEnumerator BlinkOnce(GameObject eyelid)
    {
        SkinnedMeshRenderer smr = eyelid.GetComponent<SkinnedMeshRenderer>();
        if (smr != null) smr.enabled = true;
        yield return new WaitForSeconds(BLINK_DURATION);
        if (smr != null) smr.enabled = IsAsleep(eyelid);
    }

    /// <summary>
    /// True when some sleeping crew member's part is the eyelid's transform or an ancestor of it;
    /// each check scans all vessels and parts once per sleeping crew member.
    /// </summary>
    private bool IsAsleep(GameObject eyelid)
    {
        foreach (ProtoCrewMember crew in sleeping)
        {
            Part part = FindPartForCrew(crew);
            if (part != null && eyelid.transform.IsChildOf(part.transform))
                return true;
        }
        return false;
    }

    private void OnEVAStart(GameEvents.FromToAction<Part, Part> data)
    {
        // data.to is the EVA part, whose model holds the kerbal's eyes.
        KerbalEVA kerbalEVA = data.to.FindModelComponent<KerbalEVA>();
        if (kerbalEVA != null)
            ApplyEyelidsToModel(kerbalEVA.gameObject);
    }

    private void OnCrewBoard(GameEvents.FromToAction<Part, Part> data)
    {
        // data.from is the EVA part being left, so its eyelids are destroyed.
        KerbalEVA kerbalEVA = data.from.FindModelComponent<KerbalEVA>();
        if (kerbalEVA != null)
            RemoveEyelidsFromModel(kerbalEVA.gameObject);
    }

    private void OnCrewKilled(EventReport report)
    {
        // Only crew still listed in the origin part are removed from sleeping.
        Part part = report.origin;
        if (part != null)
        {
            foreach (ProtoCrewMember crew in part.protoModuleCrew)
                sleeping.Remove(crew);
        }
    }

    /// <summary>
    /// Sleep is recorded only once a part is found; otherwise the crew member is queued, which
    /// later applies eyelids without marking sleep.
    /// </summary>
    private void SleepKerbal(ProtoCrewMember crew)
    {
        Part part = FindPartForCrew(crew);
        if (part != null)
        {
            ApplyEyelidsToAnyModelInPart(part);
            sleeping.Add(crew);
        }
        else
        {
            QueueEyelidApplication(crew);
        }
    }

    private void WakeKerbal(ProtoCrewMember crew)
    {
        Part part = FindPartForCrew(crew);
        if (part != null)
        {
            RemoveEyelidsFromAnyModelInPart(part);
            sleeping.Remove(crew);
        }
        else
        {
            // With no part, any pending eyelid application is cancelled instead.
            queuedForEyelids.Remove(crew);
        }
    }

    private void QueueEyelidApplication(ProtoCrewMember crew)
    {
        if (!queuedForEyelids.Contains(crew))
            queuedForEyelids.Add(crew);
    }

    /// <summary>
    /// Linear scan over every part of every vessel; the first part listing the crew member wins,
    /// and null means no part lists them.
    /// </summary>
    private Part FindPartForCrew(ProtoCrewMember crew)
    {
        foreach (Vessel v in FlightGlobals.Vessels)
        {
            foreach (Part p in v.Parts)
            {
                if (p.protoModuleCrew.Contains(crew))
                    return p;
            }
        }
        return null;
    }

    private void ApplyEyelidsToAnyModelInPart(Part part)
    {
        if (part == null) return;

        // An EVA model is preferred; the name scan below runs only when the part has none.
        KerbalEVA kerbalEVA = part.FindModelComponent<KerbalEVA>();
        if (kerbalEVA != null)
        {
            ApplyEyelidsToModel(kerbalEVA.gameObject);
            return;
        }

        // Fallback manual eye detection
        Transform[] transforms = part.FindModelTransform("")?.GetComponentsInChildren<Transform>();
        if (transforms == null) return;

        foreach (Transform t in transforms)
        {
            if (t == null) continue;
            // The match on "eye" ignores case and skips eyelids created earlier, so eyelids never
            // get eyelids of their own.
            if (t.name.ToLower().Contains("eye") && t.name != "KerbalEyelid")
                ApplyEyelidsToTransform(t);
        }
    }

    private void RemoveEyelidsFromAnyModelInPart(Part part)
    {
        if (part == null) return;

        Transform[] transforms = part.FindModelTransform("")?.GetComponentsInChildren<Transform>();
        if (transforms == null) return;

        foreach (Transform t in transforms)
        {
            if (t == null) continue;
            SkinnedMeshRenderer smr = t.GetComponent<SkinnedMeshRenderer>();
            // Only objects named KerbalEyelid are destroyed; their blinkTimers entries stay until
            // Update sees them compare equal to null.
            if (smr != null && smr.gameObject.name == "KerbalEyelid")
                UnityEngine.Object.Destroy(smr.gameObject);
        }
    }

    private void ApplyEyelidsToModel(GameObject model)
    {
        if (model == null) return;
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>();

        foreach (SkinnedMeshRenderer smr in renderers)
        {
            // Same filter as the transform scan: eye renderers only, never an existing eyelid.
            if (!smr.name.ToLower().Contains("eye") || smr.name == "KerbalEyelid") continue;
            CreateEyelid(smr);
        }
    }

    private void RemoveEyelidsFromModel(GameObject model)
    {
        if (model == null) return;
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>();

        foreach (SkinnedMeshRenderer smr in renderers)
        {
            if (smr.gameObject.name == "KerbalEyelid")
                UnityEngine.Object.Destroy(smr.gameObject);
        }
    }

    private void ApplyEyelidsToTransform(Transform eye)
    {
        SkinnedMeshRenderer smr = eye.GetComponent<SkinnedMeshRenderer>();
        if (smr == null) return;
        CreateEyelid(smr);
    }

    private void CreateEyelid(SkinnedMeshRenderer baseEye)
    {
        // An eye keeps one eyelid: applying again shows the one it has.
        Transform made = baseEye.transform.Find("KerbalEyelid");
        if (made != null)
        {
            made.GetComponent<SkinnedMeshRenderer>().enabled = true;
            return;
        }

        GameObject eyelid = new GameObject("KerbalEyelid");
        // Parented to the eye so it follows it; zero offset and identity rotation align it, and
        // the scale makes it 5% larger on each axis.
        eyelid.transform.parent = baseEye.transform;
        eyelid.transform.localPosition = Vector3.zero;
        eyelid.transform.localRotation = Quaternion.identity;
        eyelid.transform.localScale = Vector3.one * 1.05f;

        SkinnedMeshRenderer eyelidSMR = eyelid.AddComponent<SkinnedMeshRenderer>();
        // Sharing the mesh, bones and root bone makes the eyelid deform with the same skeleton as
        // the eye.
        eyelidSMR.sharedMesh = baseEye.sharedMesh;
        eyelidSMR.material = eyelidMat;
        eyelidSMR.bones = baseEye.bones;
        eyelidSMR.rootBone = baseEye.rootBone;

        // The new renderer starts enabled; the end of its first blink hides it unless IsAsleep
        // says otherwise.
        blinkTimers[eyelid] = Time.time + UnityEngine.Random.Range(BLINK_MIN, BLINK_MAX);

        Debug.Log("[KerbalEyelids] Applied eyelid to " + baseEye.name);
    }
}
