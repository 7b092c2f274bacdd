/*
 * Adds closing eyelid models to the heads of the active vessel's crew in flight and shows them
 * when the kerbals sleep, pass out, are frozen or blink. Each frame, Update attaches missing
 * eyelid models, picks one state for the whole vessel, advances the blink timer, toggles the crew
 * Animators and then shows or hides every stored eyelid. The toolbar button sets the sleeping
 * flag, and the blink coroutine sets the eyes-closed flag read by the visibility step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Flight, false)]
public class KerbalEyelidsController : MonoBehaviour
{
    private KSP.UI.Screens.ApplicationLauncherButton button;
    private Texture2D iconTexture;
    private EyelidState currentState = EyelidState.Awake;
    /// <summary>
    /// Set only by the toolbar button's on and off callbacks.
    /// </summary>
    private bool isSleeping = false;
    private float blinkTimer = 0f;
    /// <summary>
    /// Seconds that blinkTimer must pass before the next blink.
    /// </summary>
    private float nextBlinkTime = 3f;
    private bool eyesClosed = false;
    /// <summary>
    /// Entries are added once per kerbal and never removed, so the visibility step skips values
    /// that have been destroyed.
    /// </summary>
    private Dictionary<Kerbal, GameObject> eyelidInstances = new Dictionary<Kerbal, GameObject>();

    private enum EyelidState { Awake, Sleeping, Unconscious, Frozen }

    void Start()
    {
        Debug.Log("[KerbalEyelids] Loaded");
        // The first blink is spread randomly between 2 and 6 seconds, like every later one.
        nextBlinkTime = Random.Range(2f, 6f);
        LoadIcon();
        SetupToolbar();
        // The handler is removed again in OnDestroy.
        GameEvents.onGUIApplicationLauncherReady.Add(SetupToolbar);
    }

    void Update()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        AttachEyelidsToCrew(vessel);  // Ensure each crew has their own eyelid instance

        float gForce = (float)vessel.geeForce;
        bool isFrozen = CheckDeepFreeze(vessel);

        // Priority is frozen, then sleeping, then high g-force, so a vessel sleeping at 6 g stays
        // Sleeping rather than Unconscious.
        if (isFrozen) currentState = EyelidState.Frozen;
        else if (isSleeping) currentState = EyelidState.Sleeping;
        else if (gForce > 5f) currentState = EyelidState.Unconscious;
        else currentState = EyelidState.Awake;

        // Blinking runs before the visibility step, so a blink started this frame shows at once.
        HandleBlinking();
        HandleAnimations();
        UpdateEyelidVisibility();
    }

    private void AttachEyelidsToCrew(Vessel vessel)
    {
        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
        {
            if (crew == null || crew.KerbalRef == null) continue;

            if (eyelidInstances.ContainsKey(crew.KerbalRef))
            {
                // Skip if already has an instance
                continue;
            }

            GameObject kerbalObj = crew.KerbalRef?.gameObject;
            if (kerbalObj == null)
            {
                continue;
            }

            Transform head = FindHeadTransform(kerbalObj.transform);
            if (head == null)
            {
                continue;
            }

            // If the model is missing, the method returns and leaves the rest of the crew
            // unprocessed, and it retries on the next frame.
            GameObject modelPrefab = GameDatabase.Instance.GetModel("KerbalEyelids/Models/eyelids");
            if (modelPrefab == null)
            {
                Debug.Log("[KerbalEyelids] Failed to load eyelids.mu");
                return;
            }

            // Parented to the head and reset to its local origin, so the model follows head
            // movement.
            GameObject eyelid = Instantiate(modelPrefab, head);
            eyelid.transform.localPosition = Vector3.zero;
            eyelid.transform.localRotation = Quaternion.identity;
            eyelid.transform.localScale = Vector3.one;

            // Kept hidden until UpdateEyelidVisibility decides to show it.
            eyelid.SetActive(false);
            eyelidInstances.Add(crew.KerbalRef, eyelid);
        }
    }



    private Transform FindHeadTransform(Transform root)
    {
        // The search includes root itself and returns the first transform whose lowercased name
        // contains "head", or null.
        foreach (Transform t in root.GetComponentsInChildren<Transform>())
        {
            if (t.name.ToLower().Contains("head"))
                return t;
        }
        return null;
    }

    private void HandleBlinking()
    {
        // Outside Awake the state itself shows the eyelids and no blink is left closed, so on
        // waking they hide until the next blink.
        if (currentState != EyelidState.Awake)
        {
            eyesClosed = false;
        }
        else
        {
            blinkTimer += Time.deltaTime;
            // With nextBlinkTime at 3.2 and 60 frames a second, a blink starts after about 192
            // frames.
            if (blinkTimer > nextBlinkTime)
            {
                StartCoroutine(Blink());
                blinkTimer = 0f;
                nextBlinkTime = Random.Range(2f, 6f);
            }
        }
    }

    private IEnumerator Blink()
    {
        eyesClosed = true;
        yield return new WaitForSeconds(0.15f);
        eyesClosed = false;
    }

    private void UpdateEyelidVisibility()
    {
        // Any non-Awake state keeps the eyelids shown, while in Awake they show only during a
        // blink.
        bool shouldShow = currentState == EyelidState.Sleeping ||
                          currentState == EyelidState.Unconscious ||
                          currentState == EyelidState.Frozen ||
                          eyesClosed;

        foreach (var pair in eyelidInstances)
        {
            if (pair.Value != null)
                pair.Value.SetActive(shouldShow);
        }
    }

    private bool CheckDeepFreeze(Vessel vessel)
    {
        foreach (Part part in vessel.parts)
        {
            foreach (PartModule module in part.Modules)
            {
                // One matching module on any part marks the whole vessel as frozen.
                if (module.moduleName.Contains("DeepFreeze"))
                    return true;
            }
        }
        return false;
    }

    private void HandleAnimations()
    {
        bool shouldStop = currentState == EyelidState.Sleeping ||
                          currentState == EyelidState.Unconscious ||
                          currentState == EyelidState.Frozen;

        // Runs every frame, so the Animators are enabled again as soon as the state returns to
        // Awake.
        SetKerbalAnimations(!shouldStop);
    }

    private void SetKerbalAnimations(bool enabled)
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) return;

        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
        {
            GameObject kerbalObj = crew.KerbalRef?.gameObject;
            if (kerbalObj == null)
            {
                continue;
            }

            Animator[] animators = kerbalObj.GetComponentsInChildren<Animator>();
            foreach (Animator a in animators)
                a.enabled = enabled;
        }
    }

    private void SetupToolbar()
    {
        // If the launcher is not ready at Start, the button is added when its ready event fires.
        if (KSP.UI.Screens.ApplicationLauncher.Ready && button == null)
        {
            // Toggling the button on sets the sleeping flag, and toggling it off clears it.
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                () => isSleeping = true,
                () => isSleeping = false,
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT,
                iconTexture
            );
        }
    }

    private void LoadIcon()
    {
        iconTexture = GameDatabase.Instance.GetTexture("KerbalEyelids/Icons/Icon", false);
    }

    private Texture2D GetFallbackTexture()
    {
        return GameDatabase.Instance.GetTexture("KerbalEyelids/Textures/bada55", false);
    }

    void OnDestroy()
    {
        // Removes the button so it doesn't remain after this controller is destroyed.
        GameEvents.onGUIApplicationLauncherReady.Remove(SetupToolbar);
        if (button != null)
            KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
    }
}
