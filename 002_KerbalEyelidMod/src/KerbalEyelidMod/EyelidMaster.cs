/*
 * Gives Kerbals in the flight scene eyelids that close on random blinks, when the player puts a
 * Kerbal to sleep, or when the active vessel's g-force exceeds 7. Every 60 frames, EyelidMaster
 * adds an EyelidLogic component to each Kerbal that lacks one. It also shows a window, opened from
 * a launcher button, whose buttons flip each component's public sleeping flag. Each EyelidLogic
 * builds lid objects from the eyeball meshes in Start. Then, in each LateUpdate, it moves a blink
 * factor between 0 and 1 and scales the lids by it.
 */
using UnityEngine;
using System.Collections;

namespace KerbalEyelidMod {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class EyelidMaster : MonoBehaviour {
        /// <summary>
        /// Static, so it is shared by every instance of this class; the null check in SetupBtn
        /// keeps a repeated ready event from adding a second button.
        /// </summary>
        private static KSP.UI.Screens.ApplicationLauncherButton _btn = null;
        private bool _draw = false;
        private Rect _rect = new Rect(100, 100, 220, 350);

        void Start() {
            GameEvents.onGUIApplicationLauncherReady.Add(SetupBtn);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveBtn);
        }

        private void SetupBtn() {
            if (_btn == null && KSP.UI.Screens.ApplicationLauncher.Ready) {
                // The two callbacks switch _draw on and off, and the button is added for the
                // flight scene only.
                _btn = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                    () => { _draw = true; },
                    () => { _draw = false; },
                    null, null, null, null, 
                    KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, 
                    GameDatabase.Instance.GetTexture("KerbalEyelids/icon", false)
                );
            }
        }

        private void RemoveBtn() {
            if (_btn != null) {
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(_btn);
                _btn = null;
            }
        }

        void OnDestroy() {
            GameEvents.onGUIApplicationLauncherReady.Remove(SetupBtn);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveBtn);
            // Called directly because the handlers were just removed, so the destroyed event can
            // no longer clear the button.
            RemoveBtn();
        }

        void OnGUI() {
            if (_draw) {
                // GUILayout.Window returns the rect after any drag, and storing it back keeps the
                // window where the user left it.
                _rect = GUILayout.Window(12345, _rect, Win, "Kerbal Sleep Tool");
            }
        }

        void Win(int id) {
            GUILayout.BeginVertical();
            // Kerbals without an EyelidLogic yet are skipped; Update attaches one within 60
            // frames.
            Kerbal[] kerbals = FindObjectsOfType<Kerbal>();
            
            if (kerbals.Length == 0) GUILayout.Label("No Kerbals found.");

            foreach (var k in kerbals) {
                EyelidLogic logic = k.gameObject.GetComponent<EyelidLogic>();
                if (logic == null) continue; 
                
                GUILayout.BeginHorizontal();
                GUILayout.Label(k.name, GUILayout.Width(110));
                if (GUILayout.Button(logic.sleeping ? "WAKE" : "SLEEP")) {
                    // Only flips the flag; EyelidLogic.LateUpdate acts on it in its next run.
                    logic.sleeping = !logic.sleeping;
                }
                GUILayout.EndHorizontal();
            }
            
            if (GUILayout.Button("Close")) _draw = false;
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        void Update() {
            // Scans on every 60th frame only, e.g. frames 60, 120 and 180, to limit calls to
            // FindObjectsOfType.
            if (Time.frameCount % 60 == 0) {
                Kerbal[] kerbals = FindObjectsOfType<Kerbal>();
                foreach (var k in kerbals) {
                    if (k.gameObject.GetComponent<EyelidLogic>() == null)
                        k.gameObject.AddComponent<EyelidLogic>();
                }
            }
        }
    }

    public class EyelidLogic : MonoBehaviour {
        private GameObject _leftLid, _rightLid;
        private Transform _leftEye, _rightEye;
        private Animator _kerbalAnim; // Reference to Kerbal's native animator
        public bool sleeping = false;
        private float _blinkFactor = 0;
        private float _timer = 3f;

        void Start() {
            _kerbalAnim = GetComponentInChildren<Animator>();
            
            // The true argument includes inactive children, so eyeballs under hidden objects are
            // also found.
            SkinnedMeshRenderer[] meshes = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var m in meshes) {
                if (m.name.ToLower().Contains("eyeball")) {
                    GameObject g = new GameObject("Eyelid_" + m.name);
                    g.transform.SetParent(m.transform, false);
                    g.transform.localPosition = new Vector3(0, 0, 0.003f);
                    g.transform.localRotation = Quaternion.identity;
                    g.layer = 16;
                    
                    MeshFilter mf = g.AddComponent<MeshFilter>();
                    MeshRenderer mr = g.AddComponent<MeshRenderer>();
                    // The lid reuses the eyeball's own shared mesh, and its local offset of 0.003
                    // along z moves it forward so it covers the eye.
                    mf.mesh = m.sharedMesh;
                    mr.material = new Material(Shader.Find("KSP/Emissive/Diffuse"));
                    mr.material.mainTexture = GameDatabase.Instance.GetTexture("KerbalEyelids/bada55", false);
                    mr.material.color = new Color(0.82f, 0.96f, 0.38f);

                    // Any eyeball mesh whose name lacks "left" is taken as the right eye, and the
                    // last match found wins for each side.
                    if (m.name.ToLower().Contains("left")) { _leftLid = g; _leftEye = m.transform; }
                    else { _rightLid = g; _rightEye = m.transform; }
                    g.SetActive(false); // Initially hidden until blink triggers
                }
            }
        }

        void LateUpdate() {
            Vessel v = FlightGlobals.ActiveVessel;
            bool isScreaming = v != null && v.geeForce > 7.0;

            if (sleeping || isScreaming) {
                // At 5 per second, a fully open lid closes in 0.2 s; at 50 fps, each frame adds
                // 0.1.
                _blinkFactor = Mathf.MoveTowards(_blinkFactor, 1f, Time.deltaTime * 5f);
                // Disable native animations so they don't fight our sleep pose
                if (_kerbalAnim != null) _kerbalAnim.enabled = false;
            } else {
                _blinkFactor = Mathf.MoveTowards(_blinkFactor, 0f, Time.deltaTime * 5f);
                if (_kerbalAnim != null) _kerbalAnim.enabled = true;
                
                _timer -= Time.deltaTime;
                if (_timer <= 0) {
                    StartCoroutine(DoBlink());
                    // Blinks come 2 to 6 seconds apart; the first waits the initial 3 seconds.
                    _timer = Random.Range(2f, 6f);
                }
            }

            UpdateLid(_leftLid, _leftEye);
            UpdateLid(_rightLid, _rightEye);
        }

        void UpdateLid(GameObject lid, Transform target) {
            if (lid == null || target == null) return;
            
            // Sync position: match eyeball position/rotation but extrude by 0.003m
            lid.transform.position = target.position + (target.forward * 0.003f);
            lid.transform.rotation = target.rotation;
            
            // Overscale to prevent Z-fighting / clipping through the top
            float yScale = 1.015f * _blinkFactor;
            // The x scale stays fixed, while y and z follow the blink factor: 0.5 gives 0.5075,
            // and 1 gives 1.015, just larger than the eyeball.
            lid.transform.localScale = new Vector3(1.015f, yScale, yScale);
            
            // Hidden below 0.01, so an almost open lid is not drawn as a thin sliver.
            lid.SetActive(_blinkFactor > 0.01f);
        }

        IEnumerator DoBlink() {
            // At 25 per second, closing and reopening take about 0.04 s each, and setting sleeping
            // stops the blink, leaving LateUpdate to drive the factor toward 1.
            while (_blinkFactor < 1f && !sleeping) { _blinkFactor += Time.deltaTime * 25f; yield return null; }
            while (_blinkFactor > 0 && !sleeping) { _blinkFactor -= Time.deltaTime * 25f; yield return null; }
            if(!sleeping) _blinkFactor = 0;
        }
    }
}
