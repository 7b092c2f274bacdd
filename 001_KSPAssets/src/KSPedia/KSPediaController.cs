/*
 * Runs a KSPedia screen controller as a single Unity component. Once the asset loader reports
 * ready, it gathers every text asset whose name ends in "_kspedia" and merges them into one
 * database, then loads screen prefabs on request. ShowScreen either reactivates an instance kept
 * in loadedSlides or starts LoadScreen. LoadScreen finds the asset definition, falling back to a
 * per-screen bundle, waits for the loader callback, instantiates the prefab and fills its texts
 * and tooltips from the database. Both loading coroutines share the loader field, which the
 * callbacks set and the coroutines poll each frame, and subclasses hook in through the protected
 * virtual On* methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;
using KSPAssets.Loaders;

namespace KSPAssets.KSPedia
{
	/// <summary>
	/// Main script of KSPedia unity prefab
	/// </summary>
	public class KSPediaController : MonoBehaviour
	{
		/// <summary>
		/// Set by the first controller to wake and cleared only by that controller's OnDestroy.
		/// </summary>
		public static KSPediaController Instance { get; private set; }

		/// <summary>
		/// Pairs a bundle name and url with an AssetBundle; the constructor sets only name and url.
		/// </summary>
		[Serializable]
		protected class BundleWrapper
		{
			public string name;
			public string url;
			public AssetBundle bundle;

			public BundleWrapper(string name, string url)
			{
				this.name = name;
				this.url = url;
			}
		}

		protected List<BundleWrapper> bundles;
		protected KSPediaDatabase db;
		/// <summary>
		/// Instantiated screens keyed by database screen name; entries are never removed here, so
		/// later ShowScreen calls for a name reuse the instance instead of loading again.
		/// </summary>
		protected Dictionary<string, GameObject> loadedSlides;
		/// <summary>
		/// Empty until the first screen is instantiated, which is why InstantiateScreen checks
		/// ContainsKey before hiding the previous screen.
		/// </summary>
		protected string currentActiveSlideName;

		/// <summary>
		/// Handed over by OnAssetsLoaded or OnScreenLoaded; a waiting coroutine treats a non-null
		/// value as its load being finished.
		/// </summary>
		private AssetLoader.Loader loader = null;
		/// <summary>
		/// Non-null while a LoadScreen coroutine runs; ShowScreen refuses to start another load
		/// while it is set.
		/// </summary>
		private Coroutine loadScreenRoutine = null;

		private void Awake()
		{
			if (Instance != null)
			{
				Debug.LogError("KSPediaController: Instance already exists - destroying second", gameObject);
				// Removes only this component, not its game object.
				Destroy(this);
				return;
            }
			
			Instance = this;
		}


		/// <summary>
		/// The collections below stay null until the loader is ready, so ShowScreen must not be
		/// called before Start gets past the wait.
		/// </summary>
		private IEnumerator Start()
		{
			OnStart();

			while (!AssetLoader.Ready)
				yield return null;

			db = new KSPediaDatabase();
			bundles = new List<BundleWrapper>();
			loadedSlides = new Dictionary<string, GameObject>();
			currentActiveSlideName = string.Empty;

            // Runs before compiling so the core bundle definition lists the fx bundle as a
            // dependency before any asset loads.
            VerifyDependencies();

			yield return StartCoroutine(CompileDatabase());
			// Also reached right away when no database assets exist, leaving db empty.
			OnDatabaseReady();
		}

		private void OnDestroy()
		{
			// A second controller that removed itself in Awake leaves the first one alone.
			if (Instance != this)
				return;

			HideScreen();

            Instance = null;
		}

		private void VerifyDependencies()
		{
			BundleDefinition bundle = AssetLoader.GetBundleDefinition("Squad/squadcore");
			if (bundle != null)
			{
				// Patches only an empty dependency list; an existing list is left untouched.
				if (bundle.dependencyBundles.Count == 0)
				{
					BundleDefinition dependency = AssetLoader.GetBundleDefinition("Squad/squadcorefx");
					if (dependency != null)
					{
                        bundle.dependencyBundles.Add(dependency);
						Debug.LogWarning("KSPediaController: Fix broken dependencies!");
					}
					else
					{
						Debug.LogWarning("KSPediaController: SquadCoreFx bundle is not found!");
					}
				}
			}
			else
			{
				Debug.LogWarning("KSPediaController: SquadCore bundle is not found!");
			}
		}

		private IEnumerator CompileDatabase()
		{
			Debug.Log("KSPediaController: Compiling KSPedia databases");

			List<AssetDefinition> assets = new List<AssetDefinition>();
			for (int i = 0; i < AssetLoader.AssetDefinitions.Count; i++)
			{
				AssetDefinition def = AssetLoader.AssetDefinitions[i];
				// For example, a TextAsset named "parts_kspedia" matches, while a prefab with the
				// same name does not.
				if ((def.type == "TextAsset") && (def.name.EndsWith("_kspedia")))
				{
					assets.Add(def);
				}
			}

			Debug.Log("KSPediaController: Compiling " + assets.Count + " KSPedia databases");

			if (assets.Count > 0)
			{
				AssetLoader.LoadAssets(OnAssetsLoaded, assets.ToArray());
			}
			else
				yield break;

			loader = null;

			// CompileDatabase resets loader and then waits for the callback of its LoadAssets call
			// to fill it.
			while (loader == null)
				yield return null;

			for (int i = 0; i < loader.definitions.Length; i++)
			{
				AssetDefinition assetDef = loader.definitions[i];

				// objects is indexed in step with definitions; null or non-text entries are
				// skipped.
				if (loader.objects[i] != null)
				{
					TextAsset textAsset = loader.objects[i] as TextAsset;
					if (textAsset != null)
					{
						Debug.Log("KSPediaController: Merging " + assetDef.name + " database");
						KSPediaDatabase newDB = KSPediaDatabase.CreateFromText(textAsset.text);
						// Each found database is merged into db in the order of
						// loader.definitions.
						db.Merge(newDB, false);
					}
				}
			}

			Debug.Log("KSPediaController: Completed compiling databases");

			// Cleared so the finished result does not linger in the shared field.
			loader = null;
		}

		private void OnAssetsLoaded(AssetLoader.Loader loader)
		{
			this.loader = loader;
		}

		/// <summary>
		/// Load new or activate loaded KSPedia screen
		/// </summary>
		/// <param name="name">Name of screen</param>
		/// <returns>True if database is exists and request is valid</returns>
		public bool ShowScreen(string name)
		{
            bool screenLoaded = false;
		
			if (loadedSlides.ContainsKey(name))
			{
                screenLoaded = true;
			}

			if (screenLoaded == false)
			{
				KSPediaDatabase.Screen dbScreen = db.GetScreen(name);
				if (dbScreen == null)
				{
					// Database doesn't contains screen with specified name
					return false;
				}

				if (loadScreenRoutine == null)
				{
					// True here only means the load started; the screen appears later, when
					// LoadScreen finishes successfully.
					loadScreenRoutine = StartCoroutine(LoadScreen(dbScreen));
					return true;
				}
				else
				{
					// Slide is loading
					return false;
				}
			}
			else ActivateScreen(name);

			return true;
		}
		
		/// <summary>
		/// Loads asset from AssetBundle
		/// </summary>
		/// <param name="dbScreen"></param>
		/// <returns></returns>
		private IEnumerator LoadScreen(KSPediaDatabase.Screen dbScreen)
		{
			Debug.Log("KSPediaController: Loading screen " + dbScreen.name);

            AssetDefinition assetDefinition = AssetLoader.GetAssetDefinitionWithPath(dbScreen.assetPath);

            if (assetDefinition == null)
            {
                // Try to load asset from separate AssetBundle which hold only one screen definition

                string bundleName = "kspedia_" + dbScreen.name.ToLower() + ".ksp";

                BundleDefinition bundleDef = null;
                // Waits for the asynchronous lookup; the callback may leave bundleDef null.
                yield return StartCoroutine(KSPAssets.Loaders.AssetLoader.Instance.LoadDefinitionByNameAsync(bundleName,
                    delegate (BundleDefinition value)
                    {
                        bundleDef = value;
                    }));

                if (bundleDef != null)
                {
                    assetDefinition = AssetLoader.GetAssetDefinitionWithPath(bundleDef, dbScreen.assetPath);
                }

                if (assetDefinition == null)
                {
                    Debug.LogError("[KSPediaController]: Cannot find asset definition with path '" + dbScreen.assetPath + "' for screen '" + dbScreen.name);
                    yield break;
                }
            }

			loader = null;
			// Only one definition is requested, so objects[0] below holds its result.
			bool success = AssetLoader.LoadAssets(OnScreenLoaded, false, assetDefinition);
			if (success == false)
			{
				Debug.LogError("KSPediaController: Asset load request invalid");
                yield break;
            }

			while (loader == null)
				yield return null;

			if (loader.objects[0] == null)
			{
				Debug.LogError("KSPediaController: Asset load failed");
				yield break;
            }

			GameObject screenObject = loader.objects[0] as GameObject;
			if (screenObject == null)
			{
                Debug.LogError("KSPediaController: GameObject cast failed");
                yield break;
            }

			InstantiateScreen(screenObject, dbScreen);

            // The loading guard is cleared here, after a successful instantiation.
            loadScreenRoutine = null;
        }

		/// <summary>
		/// Clears the loading guard so ShowScreen can start another load.
		/// </summary>
		public void ReleaseLoadingCoroutine()
        {
            loadScreenRoutine = null;
        }

		private void OnScreenLoaded(AssetLoader.Loader loader)
		{
			this.loader = loader;
		}

		private void ActivateScreen(string name)
		{
			// When name is already current, this is the only effect.
			loadedSlides[name].SetActive(true);

			if (currentActiveSlideName != name)
			{
				// For example, showing "B" while "A" is current hides A's instance and makes B
				// current.
				loadedSlides[currentActiveSlideName].SetActive(false);
				currentActiveSlideName = name;
			}
		}

		private GameObject InstantiateScreen(GameObject prefab, KSPediaDatabase.Screen dbScreen)
		{
			// Parenting, text filling and the show hook all run before the instance is registered
			// and the previous screen is hidden.
			GameObject go = Instantiate(prefab);
			OnInstantiateScreenPrefab(go);
			OnCompileScreen(go, dbScreen);
			OnShowScreen(dbScreen);

			// Dictionary.Add throws on a duplicate name; ShowScreen only starts loads for names
			// not yet in loadedSlides.
			loadedSlides.Add(dbScreen.name, go);

			if (currentActiveSlideName != dbScreen.name)
			{
                if (loadedSlides.ContainsKey(currentActiveSlideName))
                {
                    loadedSlides[currentActiveSlideName].SetActive(false);
                }

				currentActiveSlideName = dbScreen.name;
			}

			return go;
		}

        protected virtual void OnStart() { }
		protected virtual void OnDatabaseReady() { }
		protected virtual void OnShowScreen(KSPediaDatabase.Screen dbScreen) { }

		protected virtual void OnInstantiateScreenPrefab(GameObject go)
		{
            // Passing false keeps the prefab's local transform values instead of preserving its
            // world position.
            go.transform.SetParent(transform, false);
        }

		protected virtual void OnCompileScreen(GameObject go, KSPediaDatabase.Screen dbScreen)
		{
			// Texts are filled before tooltips.
			OnCompileText(go, dbScreen);
            OnCompileTooltips(go, dbScreen);
		}

		protected virtual void OnCompileText(GameObject go, KSPediaDatabase.Screen dbScreen)
		{
			Text[] allTexts = go.GetComponentsInChildren<Text>(true);
			for (int i = 0; i < allTexts.Length; i++)
			{
				// The path of the Text relative to the screen root is the lookup key; components
				// without a database entry keep their prefab text.
				string textURL = KSPediaDatabase.Screen.GetComponentURL(go.transform, allTexts[i].transform);

				KSPediaDatabase.ScreenText dbScreenText = dbScreen.GetText(textURL);
				if (dbScreenText != null)
					allTexts[i].text = dbScreenText.text;
			}
		}

		protected virtual void OnCompileTooltips(GameObject go, KSPediaDatabase.Screen dbScreen)
		{
			DatabaseTooltip[] tooltips = go.GetComponentsInChildren<DatabaseTooltip>(true);
			for (int i = 0; i < tooltips.Length; i++)
			{
				// Same lookup as for texts, but against the screen's tooltip entries.
				string textURL = KSPediaDatabase.Screen.GetComponentURL(go.transform, tooltips[i].transform);

				KSPediaDatabase.ScreenText dbScreenText = dbScreen.GetTooltip(textURL);
				if (dbScreenText != null)
					tooltips[i].text = dbScreenText.text;
			}
		}

		/// <summary>
		/// Hides all screens and free resources used by them
		/// </summary>
		public void HideScreen()
		{
			// Instances in loadedSlides are neither destroyed nor deactivated here.
			OnHideScreen();
		}

		protected virtual void OnHideScreen()
		{
			// Also reached from OnDestroy of the registered instance.
			AssetLoader.UnloadBundles();
		}
	}
}
