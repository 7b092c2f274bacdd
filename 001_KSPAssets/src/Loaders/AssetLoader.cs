/*
 * Finds packed asset files under the game data folder, reads the bundle definition each one
 * carries, and later loads requested assets out of those bundles. LoadDefinitionsAsync must
 * finish, with Ready true, before the lookups or LoadAssets are used. It scans the core, expansion
 * and other folders in that order, writes platform dependency bundles out next to their parent
 * files, links definitions to each other, and flattens their assets into one list. The static
 * getters all search the definition list held by the single Instance. LoadAssets queues batches
 * for one coroutine, which opens each needed bundle after its dependencies, hands the objects to a
 * callback and then unloads bundles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using System.Linq;
using UnityEngine.Networking;
using System.IO;
using KSPAssets.KSPedia;

namespace KSPAssets.Loaders
{
	/// <summary>
	/// Only one instance is kept, and every static member reads through Instance, so they throw a
	/// NullReferenceException until Awake has run on some component.
	/// </summary>
	public class AssetLoader : MonoBehaviour
	{
		public static AssetLoader Instance { get; private set; }
		public static List<BundleDefinition> CoreAndAutoloadDefinitions { get { return Instance.coreAndAutoloadDefinitions; } }
		public static List<AssetDefinition> AssetDefinitions { get { return Instance.assetDefinitions; } }
		public static bool Ready { get { return Instance.ready; } }

		public static List<AssetBundle> LoadedBundles { get { return Instance.loadedBundles; } }
		public static List<BundleDefinition> LoadedBundleDefinitions { get { return Instance.loadedBundleDefinitions; } }

		/// <summary>
		/// Holds file names, not paths; a scanned file whose name is in this list is left out of
		/// the scan.
		/// </summary>
		public static List<string> AssetBlacklist { get { return Instance.assetBlacklist; } }

		[SerializeField]
		protected string assetDirectory = "GameData";
		/// <summary>
		/// Searched first, relative to the asset directory, so core definitions come first in the
		/// definition list.
		/// </summary>
		protected string coreDirectory = "Squad";
		protected string coreExpansionsDirectory = "SquadExpansion";

		[SerializeField]
		protected string assetExtension = "ksp";
		[SerializeField]
		protected string assetDefinitionSuffix = "_bundle.xml";

		[SerializeField]
		protected bool loadAtStart = false;

		/// <summary>
		/// Embedded entries ending in this suffix hold platform-specific dependency bundles, which
		/// the scan writes out as separate files.
		/// </summary>
		protected string bundleDependencySuffix = "_bundle.bytes";

		[SerializeField]
		private List<BundleDefinition> coreAndAutoloadDefinitions = new List<BundleDefinition>();
		private List<AssetDefinition> assetDefinitions = new List<AssetDefinition>();

		protected bool ready = false;

		[SerializeField]
		private List<AssetBundle> loadedBundles = new List<AssetBundle>();
		[SerializeField]
		private List<BundleDefinition> loadedBundleDefinitions = new List<BundleDefinition>();

		private List<string> assetBlacklist = new List<string>();

		/// <summary>
		/// Scan list built by LoadDefinitionsAsync and grown while it runs;
		/// LoadDefinitionByNameAsync looks files up here, so it finds nothing before a scan has
		/// run.
		/// </summary>
		private List<FileInfo> allFilesList = new List<FileInfo>();

		[SerializeField]
		protected int amountAutoLoadBundles = 0;

		#region Monobehaviour
		private void Awake()
		{
			// Destroy if there is already an instance
			if (Instance != null)
			{
				Debug.Log("AssetLoader: Instance already exists. Destroying potential usurper", gameObject);
				// Destroy(this) removes only this component and leaves its GameObject in place.
				Destroy(this);
			}
			else
				Instance = this;
		}

		private void Start()
		{
			if (loadAtStart)
				LoadDefinitions();
		}
		#endregion

		#region Definition file loading
		/// <summary>
		/// Loads bundle definitions from core and mod files
		/// </summary>
		public void LoadDefinitions()
		{
			Debug.Log("AssetLoader: Loading bundle definitions");
			StartCoroutine(LoadDefinitionsAsync());
		}

		public IEnumerator LoadDefinitionsAsync()
		{
			Debug.Log("AssetLoader: Loading bundle definitions");

			// The list is replaced rather than cleared, and Ready stays false until the scan ends,
			// so callers polling Ready wait for a full rebuild.
			coreAndAutoloadDefinitions = new List<BundleDefinition>();
			amountAutoLoadBundles = 0;
			ready = false;

			DirectoryInfo coreDir = new DirectoryInfo(Path.Combine(CreateApplicationPath(assetDirectory), coreDirectory));
			FileInfo[] coreFiles = coreDir.GetFiles("*." + assetExtension, SearchOption.AllDirectories);
			DirectoryInfo coreExpDir = new DirectoryInfo(Path.Combine(CreateApplicationPath(assetDirectory), coreExpansionsDirectory));
			// The expansions folder may be absent; its files come after the core files.
			FileInfo[] coreExpFiles = coreExpDir.Exists ? coreExpDir.GetFiles("*." + assetExtension, SearchOption.AllDirectories) : new FileInfo[0];
			// The scan of the whole asset directory finds the core and expansion files again;
			// AddAssetFiles drops those duplicates by full path, so core files keep their earlier
			// position.
			DirectoryInfo assetDir = new DirectoryInfo(CreateApplicationPath(assetDirectory));
			FileInfo[] assetFiles = assetDir.GetFiles("*." + assetExtension, SearchOption.AllDirectories);
			List<FileInfo> files = new List<FileInfo>(coreFiles.Where(f => !assetBlacklist.Contains(Path.GetFileName(f.FullName))));
			AddAssetFiles(coreExpFiles, files);
			AddAssetFiles(assetFiles, files);
			allFilesList = files;

			for (int i = 0; i < allFilesList.Count; i++)
			{
				FileInfo assetFile = allFilesList[i];
				BundleDefinition bundleDefinition = null;

				using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle("file://" + assetFile.FullName))
				{
					yield return uwr.SendWebRequest();
					while (!uwr.isDone)
					{
						yield return null;
					}

					if (uwr.isNetworkError || uwr.isHttpError || !string.IsNullOrEmpty(uwr.error))
					{
						Debug.LogError("AssetLoader - WWW error: " + uwr.error);
						// A failed request skips this file only; the scan goes on with the next.
						continue;
					}

					AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(uwr);
					if (bundle == null)
					{
						Debug.LogError("AssetLoader: Bundle is null");
						continue;
					}

					string[] assetNames = bundle.GetAllAssetNames();
					// If a bundle holds several definition entries, the last one that parses is
					// kept; text that parses to null leaves the previous one in place.
					foreach (string name in assetNames)
					{

						if (name.EndsWith(assetDefinitionSuffix))
						{
							AssetBundleRequest dbRequest = bundle.LoadAssetAsync<TextAsset>(name);
							yield return dbRequest;

							TextAsset dbAsset = dbRequest.asset as TextAsset;
							BundleDefinition bundleDef = BundleDefinition.CreateFromText(dbAsset.text);

							if (bundleDef != null)
							{
								bundleDefinition = bundleDef;
							}
						}
						else if (name.EndsWith(bundleDependencySuffix))
						{
							// Any platform other than the Linux player takes the windows entries.
							string platform = "windows";
							if (Application.platform == RuntimePlatform.LinuxPlayer)
								platform = "linux";

							if (name.Contains(platform))
							{
								AssetBundleRequest dbRequest = bundle.LoadAssetAsync<TextAsset>(name);
								yield return dbRequest;

								TextAsset dbAsset = dbRequest.asset as TextAsset;
								string bundleName = Path.GetFileNameWithoutExtension(name);
								// The saved name is the entry's file name up to its first
								// underscore, plus .ksp: assets/foo_windows_bundle.bytes gives
								// foo_windows_bundle, then foo.ksp, in the parent file's folder.
								// The suffix guarantees an underscore, so IndexOf never returns -1
								// here.
								string savePath = Path.Combine(Path.GetDirectoryName(assetFile.FullName), bundleName.Remove(bundleName.IndexOf('_')) + ".ksp");


								// OpenOrCreate followed by SetLength(0) overwrites an existing
								// file in full, so a shorter payload leaves no stale tail.
								FileStream fs = File.Open(savePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
								fs.SetLength(0);

								fs.Write(dbAsset.bytes, 0, dbAsset.bytes.Length);
								fs.Close();


								FileInfo depBundleFile = new FileInfo(savePath);
								// Inserting right after the current index makes the loop, whose
								// bound is read again on each pass, open the extracted bundle
								// next. A path that is already listed is rewritten on disk but not
								// queued again.
								if (!allFilesList.Contains(depBundleFile, new FileComparer()))
								{
									allFilesList.Insert(i + 1, depBundleFile);
								}
							}
						}
					}

					// Unload(true) also destroys the objects loaded from the bundle, including the
					// text assets read above; only the parsed definition is kept.
					bundle.Unload(true);
				}

				if (bundleDefinition != null)
				{
					// A definition is added as core when autoLoad is set, or when its lowercased
					// name contains core and does not start with kspedia_. Otherwise it is added
					// as a mod bundle when autoLoad is off and the name has no core in it. What
					// remains, such as kspedia_core_x without autoLoad, is skipped.
					if (bundleDefinition.autoLoad || (!bundleDefinition.name.ToLower().StartsWith("kspedia_") && bundleDefinition.name.ToLower().Contains("core")))
					{
						bundleDefinition.path = assetFile.FullName;
						coreAndAutoloadDefinitions.Add(bundleDefinition);
						amountAutoLoadBundles++;
						Debug.Log("AssetLoader: Loaded bundle '" + bundleDefinition.name + "'");
					}
					else if (!bundleDefinition.autoLoad && !bundleDefinition.name.ToLower().Contains("core"))
					{
						bundleDefinition.path = assetFile.FullName;
						coreAndAutoloadDefinitions.Add(bundleDefinition);
						amountAutoLoadBundles++;
						Debug.Log("AssetLoader: Loaded mod bundle '" + bundleDefinition.name + "'");
					}
					else
						continue;
				}
				else
				{
					bundleDefinition = new BundleDefinition();
					bundleDefinition.name = assetFile.Name;
					bundleDefinition.path = assetFile.FullName;
				}

				bundleDefinition = null;
			}

			// Order matters: CompileBundleDefinitions sets each asset's bundle link and each
			// dependency list before the flat asset list is built, and Ready is raised last.
			CompileBundleDefinitions();
			CreateAssetDefinitionList();

			Debug.Log("AssetLoader: Finished loading. " + coreAndAutoloadDefinitions.Count + " bundle definitions loaded.");

			ready = true;
		}
		/// <summary>
		/// Opens one scanned file by its file name (for example foo.ksp, not a path) and appends
		/// each definition parsed from it to the shared list. If several folders hold a file of
		/// that name, the last one in scan order is used. bdAction receives the last parsed
		/// definition or null. It is not called when the file is unknown, the request fails or the
		/// bundle is null. Names and asset links of the appended definitions are set later by
		/// CompileBundleDefinitions, which LoaderRoutine runs.
		/// </summary>
		public IEnumerator LoadDefinitionByNameAsync(string defName, Action<BundleDefinition> bdAction)
		{


			FileInfo assetFile = null;
			for (int i = 0, c = allFilesList.Count; i < c; i++)
			{
				if (allFilesList[i].Name == defName)
				{
					assetFile = allFilesList[i];
				}
			}

			if (assetFile != null)
			{
				BundleDefinition bundleDefinition = null;

				using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle("file://" + assetFile.FullName))
				{
					yield return uwr.SendWebRequest();
					while (!uwr.isDone)
					{
						yield return null;
					}

					if (uwr.isNetworkError || uwr.isHttpError || !string.IsNullOrEmpty(uwr.error))
					{
						Debug.LogError("AssetLoader - WWW error: " + uwr.error);
						yield break;
					}

					AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(uwr);
					if (bundle == null)
					{
						Debug.LogError("[AssetLoader]: Bundle" + assetFile.Name + " is null");
						yield break;
					}

					Debug.Log("[AssetLoader]: Loaded bundle '" + assetFile.FullName + "'");

					string[] assetNames = bundle.GetAllAssetNames();

					foreach (string name in assetNames)
					{
						if (name.EndsWith(assetDefinitionSuffix))
						{
							AssetBundleRequest dbRequest = bundle.LoadAssetAsync<TextAsset>(name);
							yield return dbRequest;

							TextAsset dbAsset = dbRequest.asset as TextAsset;
							BundleDefinition bundleDef = BundleDefinition.CreateFromText(dbAsset.text);

							if (bundleDef != null)
							{
								bundleDefinition = bundleDef;
								bundleDefinition.path = assetFile.FullName;
								coreAndAutoloadDefinitions.Add(bundleDefinition);
							}
						}
					}

					bdAction(bundleDefinition);

					bundle.Unload(true);
				}
			}
		}

		/// <summary>
		/// Appends files in their given order, skipping blacklisted file names and any full path
		/// already present; the duplicate check is a linear scan over files.
		/// </summary>
		private void AddAssetFiles(FileInfo[] assetFiles, List<FileInfo> files)
		{
			for (int i = 0; i < assetFiles.Length; i++)
			{
				bool dupe = false;
				string currFile = assetFiles[i].FullName;
				if (assetBlacklist.Contains(Path.GetFileName(currFile)))
					continue;
				for (int j = 0; j < files.Count; j++)
				{
					if (files[j].FullName == currFile)
					{
						dupe = true;
						break;
					}
				}
				if (!dupe) files.Add(assetFiles[i]);
			} 
		} 

		/// <summary>
		/// Compiles asset bundle definitions with the data found in the files
		/// </summary>
		private void CompileBundleDefinitions()
		{
			DirectoryInfo assetDir = new DirectoryInfo(CreateApplicationPath(assetDirectory));
			// Worked example: with GameData at C:\Game\GameData and a path of
			// C:\Game\GameData\Squad\Props\a.ksp, nameStart skips the root and its separator and
			// extensionLength drops .ksp, which gives Squad/Props/a. Paths must lie under the
			// asset directory for these Substring bounds to hold.
			int nameStart = assetDir.FullName.Length + 1;
			int extensionLength = assetExtension.Length + 1;

			for (int i = 0; i < coreAndAutoloadDefinitions.Count; i++)
			{
				BundleDefinition currBundle = coreAndAutoloadDefinitions[i];
				// This overwrites the name read from the definition text, so GetBundleDefinition
				// matches against this relative path.
				currBundle.name = currBundle.path.Substring(nameStart, currBundle.path.Length - extensionLength - nameStart).Replace('\\', '/');

				for (int j = 0; j < currBundle.assets.Count; j++)
				{
					AssetDefinition currAsset = currBundle.assets[j];
					currAsset.bundle = currBundle;
				}

				// dependenciesFound starts true and turns false when any named dependency has no
				// other definition with that urlName; matches are appended to dependencyBundles.
				currBundle.dependenciesFound = true;
				for (int j = 0; j < currBundle.dependencyNames.Count; j++)
				{
					string currDep = currBundle.dependencyNames[j];
					BundleDefinition match = null;

					for (int k = 0; k < coreAndAutoloadDefinitions.Count; k++)
					{
						if (i == k) // Prevent circular reference
							continue;

						if (coreAndAutoloadDefinitions[k].urlName == currDep)
						{
							match = coreAndAutoloadDefinitions[k];
							break;
						}
					}

					if (match == null)
						currBundle.dependenciesFound = false;
					else
					{
						currBundle.dependencyBundles.Add(match);
					}
				}
			}
		}

		private void OrderBundleDependencies()
		{
			coreAndAutoloadDefinitions.Sort((a, b) =>
			{
				if (b.dependencyBundles.Contains(a))
					return -1;
				else if (a.dependencyBundles.Contains(b))
					return 1;
				else
					return 0;
			});
		}

		private void CreateAssetDefinitionList()
		{
			// Rebuilt from scratch in bundle order; definitions appended later by
			// LoadDefinitionByNameAsync are not added to it.
			assetDefinitions = new List<AssetDefinition>();
			for (int i = 0; i < coreAndAutoloadDefinitions.Count; i++)
			{
				BundleDefinition currBundle = coreAndAutoloadDefinitions[i];
				for (int j = 0; j < currBundle.assets.Count; j++)
				{
					assetDefinitions.Add(coreAndAutoloadDefinitions[i].assets[j]);
				}
			}
		}

		// Call this after completing the KSPedia!
		public void ReleaseKSPediaAssets()
		{
			// Definitions beyond amountAutoLoadBundles were appended after the scan and are
			// dropped here.
			int keep = Mathf.Max(amountAutoLoadBundles, 0);
			if (coreAndAutoloadDefinitions.Count > keep)
				coreAndAutoloadDefinitions.RemoveRange(keep, coreAndAutoloadDefinitions.Count - keep);

			int k = loadedBundleDefinitions.Count;
			// Walks backwards so that RemoveAt does not shift entries still to be checked. Only
			// the definition records are dropped; their AssetBundles stay in loadedBundles.
			while (k-- > 0)
			{
				if (loadedBundleDefinitions[k].name.ToLower().Contains("kspedia_") && !loadedBundleDefinitions[k].name.ToLower().Contains("core"))
				{
					loadedBundleDefinitions.RemoveAt(k);
				}
			}
			KSPediaController.Instance.ReleaseLoadingCoroutine();
		}
		#endregion

		#region Get Definitions
		/// <summary>
		/// Returns the first bundle definition where name equals bundleName
		/// </summary>
		public static BundleDefinition GetBundleDefinition(string bundleName)
		{
			// Linear search by the path-derived name set in CompileBundleDefinitions, such as
			// Squad/Props/a; returns null when nothing matches.
			for (int i = 0; i < Instance.coreAndAutoloadDefinitions.Count; i++)
			{
				if (Instance.coreAndAutoloadDefinitions[i].name == bundleName)
				{
					return Instance.coreAndAutoloadDefinitions[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the first asset definition where name equals assetName in the first bundle definition where name equals bundleName
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithName(string bundleName, string assetName)
		{
			return GetAssetDefinitionWithName(GetBundleDefinition(bundleName), assetName);
		}
		/// <summary>
		/// Returns the first asset definition where name equals assetName in the given bundle definition
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithName(BundleDefinition bundleDefinition, string assetName)
		{
			// A missing bundle returns null without logging, while a missing asset also logs an
			// error.
			if (bundleDefinition == null)
				return null;

			AssetDefinition assetDefinition = bundleDefinition.GetAssetWithName(assetName);
			if (assetDefinition == null)
			{
				Debug.LogError("AssetLoader: Cannot find asset with name '" + assetName + "' in bundle '" + bundleDefinition.name + "'");
				return null;
			}
			return assetDefinition;
		}

		/// <summary>
		/// Returns the first asset definition where path equals assetPath
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithPath(string assetPath)
		{
			BundleDefinition bundleDefinition = null;
			// Searches from the last definition back to the first, so a later-scanned bundle wins
			// over an earlier one, for example a mod file over a core file with the same asset
			// path.
			for (int i = Instance.coreAndAutoloadDefinitions.Count - 1; i >= 0; i--)
			{
				bundleDefinition = Instance.coreAndAutoloadDefinitions[i];
				for (int j = 0; j < bundleDefinition.assets.Count; j++)
				{
					if (bundleDefinition.assets[j].path == assetPath)
					{
						return bundleDefinition.assets[j];
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the first asset definition where path equals assetPath in the first bundle definition where name equals bundleName
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithPath(string bundleName, string assetPath)
		{
			return GetAssetDefinitionWithPath(GetBundleDefinition(bundleName), assetPath);
		}
		/// <summary>
		/// Returns the first asset definition where path equals assetPath in the given bundle definition
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithPath(BundleDefinition bundleDefinition, string assetPath)
		{
			if (bundleDefinition == null)
				return null;

			AssetDefinition assetDefinition = bundleDefinition.GetAssetWithPath(assetPath);
			if (assetDefinition == null)
			{
				Debug.LogError("AssetLoader: Cannot find asset with path '" + assetPath + "' in bundle '" + bundleDefinition.name + "'");
				return null;
			}
			return assetDefinition;
		}

		/// <summary>
		/// Returns the first asset definition where url equals assetUrl
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithUrl(string assetUrl)
		{
			BundleDefinition bundleDefinition = null;
			for (int i = Instance.coreAndAutoloadDefinitions.Count - 1; i >= 0; i--)
			{
				bundleDefinition = Instance.coreAndAutoloadDefinitions[i];
				for (int j = 0; j < bundleDefinition.assets.Count; j++)
				{
					if (bundleDefinition.assets[j].url == assetUrl)
					{
						return bundleDefinition.assets[j];
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the first asset definition of type T where url equals assetUrl
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithUrl<T>(string assetUrl)
		{
			// The type field is compared with the simple type name, for example Texture2D for
			// UnityEngine.Texture2D, so no namespace is checked; the search runs backwards as in
			// the path lookup.
			string typename = typeof(T).Name;

			BundleDefinition bundleDefinition = null;
			for (int i = Instance.coreAndAutoloadDefinitions.Count - 1; i >= 0; i--)
			{
				bundleDefinition = Instance.coreAndAutoloadDefinitions[i];
				for (int j = 0; j < bundleDefinition.assets.Count; j++)
				{
					if (bundleDefinition.assets[j].url == assetUrl && bundleDefinition.assets[j].type == typename)
					{
						return bundleDefinition.assets[j];
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the first asset definition where path equals assetPath in the first bundle definition where name equals bundleName
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithUrl(string bundleName, string assetUrl)
		{
			return GetAssetDefinitionWithUrl(GetBundleDefinition(bundleName), assetUrl);
		}
		/// <summary>
		/// Returns the first asset definition where path equals assetPath in the given bundle definition
		/// </summary>
		public static AssetDefinition GetAssetDefinitionWithUrl(BundleDefinition bundleDefinition, string assetUrl)
		{
			if (bundleDefinition == null)
				return null;

			AssetDefinition assetDefinition = bundleDefinition.GetAssetWithUrl(assetUrl);
			if (assetDefinition == null)
			{
				Debug.LogError("AssetLoader: Cannot find asset with path '" + assetUrl + "' in bundle '" + bundleDefinition.name + "'");
				return null;
			}
			return assetDefinition;
		}

		public static AssetDefinition[] GetAssetDefinitionsWithType(BundleDefinition bundle, string typeName)
		{
			List<AssetDefinition> assetDefList = new List<AssetDefinition>();

			// A null bundle yields an empty array, so the overload that covers every bundle can
			// add results without checks.
			if (bundle != null)
			{
				for (int i = 0; i < bundle.assets.Count; i++)
				{
					AssetDefinition currAsset = bundle.assets[i];
					if (currAsset.type == typeName)
						assetDefList.Add(currAsset);
				}
			}

			return assetDefList.ToArray();
		}
		public static AssetDefinition[] GetAssetDefinitionsWithType(string bundleName, string typeName)
		{
			return GetAssetDefinitionsWithType(GetBundleDefinition(bundleName), typeName);
		}
		public static AssetDefinition[] GetAssetDefinitionsWithType(string typeName)
		{
			List<AssetDefinition> assetDefList = new List<AssetDefinition>();
			for (int i = 0; i < Instance.coreAndAutoloadDefinitions.Count; i++)
			{
				assetDefList.AddRange(GetAssetDefinitionsWithType(Instance.coreAndAutoloadDefinitions[i], typeName));
			}

			return assetDefList.ToArray();
		}

		/// <summary>
		/// Type.Name is used, so the namespace is dropped.
		/// </summary>
		public static AssetDefinition[] GetAssetDefinitionsWithType(string bundleName, Type type)
		{
			return GetAssetDefinitionsWithType(bundleName, type.Name);
		}
		public static AssetDefinition[] GetAssetDefinitionsWithType(Type type)
		{
			return GetAssetDefinitionsWithType(type.Name);
		}
		#endregion

		#region Asset loading
		/// <summary>
		/// One queued batch. objects runs parallel to definitions, slot i getting the asset for
		/// definitions[i], and it stays null where loading failed or the definition has no bundle.
		/// </summary>
		public class Loader
		{
			public AssetDefinition[] definitions;
			public UnityEngine.Object[] objects;

			public Action<Loader> onFinished;

			public Loader(Action<Loader> onFinished, params AssetDefinition[] assetDefinitions)
			{
				this.onFinished = onFinished;

				definitions = assetDefinitions;
				objects = new UnityEngine.Object[assetDefinitions.Length];
			}
		}

		private List<Loader> loaderQueue = new List<Loader>();
		private Coroutine loaderRoutine = null;

		/// <summary>
		/// Returns false without queuing when the callback is null or there are no definitions. The
		/// coroutine is started only when none is running, and this overload asks it to unload
		/// every tracked bundle at the end.
		/// </summary>
		public static bool LoadAssets(Action<Loader> onFinished, params AssetDefinition[] assetDefinitions)
		{
			if (onFinished == null || assetDefinitions == null || assetDefinitions.Length == 0)
				return false;

			Instance.loaderQueue.Add(new Loader(onFinished, assetDefinitions));

			if (Instance.loaderRoutine == null)
			{
				Instance.loaderRoutine = Instance.StartCoroutine(Instance.LoaderRoutine(true));
			}

			return true;
		}
		/// <summary>
		/// unloadBundles counts only when this call starts the coroutine; a batch added while one
		/// is running takes that routine's setting.
		/// </summary>
		public static bool LoadAssets(Action<Loader> onFinished, bool unloadBundles, params AssetDefinition[] assetDefinitions)
		{
			if (onFinished == null || assetDefinitions == null || assetDefinitions.Length == 0)
				return false;

			Instance.loaderQueue.Add(new Loader(onFinished, assetDefinitions));

			if (Instance.loaderRoutine == null)
			{
				Instance.loaderRoutine = Instance.StartCoroutine(Instance.LoaderRoutine(unloadBundles));
			}

			return true;
		}

		private IEnumerator LoaderRoutine(bool unload)
		{
			List<AssetBundle> mainAssets = new List<AssetBundle>();
			// Batches are taken first in, first out, and batches queued during the yields below
			// are handled by this same loop.
			while (loaderQueue.Count > 0)
			{
				Loader loader = loaderQueue[0];
				loaderQueue.RemoveAt(0);
				for (int i = 0; i < loader.definitions.Length; i++)
				{
					AssetDefinition asset = loader.definitions[i];
					// Runs for each asset so that asset.bundle and the dependency links are set,
					// including for definitions appended after the scan.
					CompileBundleDefinitions();

					BundleDefinition bundleDef = asset.bundle;
					if (bundleDef == null)
					{
						Debug.Log("[AssetLoader]: Bundle is null");
						continue;
					}

					// Dependency bundles are opened before the asset is loaded from this bundle.
					yield return StartCoroutine(LoadDependencies(bundleDef));

					// A bundle left open by an earlier batch is reused, matched by its AssetBundle
					// name against urlName, and is read synchronously in the else branch.
					AssetBundle bundle = loadedBundles.FirstOrDefault(t => t.name == bundleDef.urlName);					

					if (bundle == null)
					{
						using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle("file://" + bundleDef.path))
						{
							yield return uwr.SendWebRequest();
							while (!uwr.isDone)
							{
								yield return null;
							}

							if (uwr.isNetworkError || uwr.isHttpError || !string.IsNullOrEmpty(uwr.error))
							{
								Debug.LogError("AssetLoader - WWW error: " + uwr.error);
								// On failure this entry stays null and the batch goes on;
								// onFinished still fires.
								continue;
							}

							bundle = DownloadHandlerAssetBundle.GetContent(uwr);

							if (bundle == null)
							{
								Debug.LogError("AssetLoader: Bundle is null");
								continue;
							}

							loadedBundles.Add(bundle);
							// mainAssets records only the bundles this routine opened itself,
							// which the non-unloading path below closes.
							mainAssets.Add(bundle);
							if (!loadedBundleDefinitions.Contains(bundleDef))
							{
								loadedBundleDefinitions.Add(bundleDef);
							}

							AssetBundleRequest dbRequest = bundle.LoadAssetAsync(asset.path);
							yield return dbRequest;

							loader.objects[i] = dbRequest.asset;
						}
					}
					else
					{
						loader.objects[i] = bundle.LoadAsset(asset.path);
					}
				}

				if (loader.onFinished != null)
					loader.onFinished(loader);
			}

			// Cleared before unloading, so a LoadAssets call made from here on starts a new
			// routine.
			loaderRoutine = null;

			// true unloads every tracked bundle, dependencies included. false closes only the main
			// bundles opened here and leaves dependency bundles loaded and listed. Unload(false)
			// keeps objects already handed to callbacks alive.
			if (unload)
				UnloadBundles();
			else
			{
				for (int i = 0; i < mainAssets.Count; i++)
				{
					if (mainAssets[i] != null)
					{
						LoadedBundles.Remove(mainAssets[i]);
						loadedBundleDefinitions.RemoveAll(d => d.urlName == mainAssets[i].name);
						mainAssets[i].Unload(false);
					}
				}
				mainAssets.Clear();
			}
		}

		/// <summary>
		/// Depth-first: a dependency's own dependencies are loaded before it. A definition already
		/// in loadedBundleDefinitions, compared by name, is not requested again. depsToLoad counts
		/// down for each dependency that is present or newly opened, so anything left means at
		/// least one failed; that is logged without stopping the caller.
		/// </summary>
		private IEnumerator LoadDependencies(BundleDefinition bundleDef)
		{
			if (bundleDef.dependencyBundles.Count > 0)
			{
				int depsToLoad = bundleDef.dependencyBundles.Count;
				for (int j = 0; j < bundleDef.dependencyBundles.Count; j++)
				{
					BundleDefinition depDef = bundleDef.dependencyBundles[j];

					if (depDef.dependencyBundles.Count > 0)
						yield return StartCoroutine(LoadDependencies(depDef));

					BundleDefinition loadedDef = loadedBundleDefinitions.FirstOrDefault(b =>
					{
						return b.name == depDef.name;
					});

					if (loadedDef == null)
					{
						using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle("file://" + depDef.path))
						{
							yield return uwr.SendWebRequest();
							while (!uwr.isDone)
							{
								yield return null;
							}

							if (uwr.isNetworkError || uwr.isHttpError || !string.IsNullOrEmpty(uwr.error))
							{
								Debug.LogError("AssetLoader - WWW error: " + uwr.error);
								continue;
							}

							AssetBundle depBundle = DownloadHandlerAssetBundle.GetContent(uwr);


							if (depBundle == null)
							{
								Debug.LogError("AssetLoader: Dependency bundle is null");
								continue;
							}

							loadedBundles.Add(depBundle);
							if (!loadedBundleDefinitions.Contains(depDef))
							{
								loadedBundleDefinitions.Add(depDef);
							}

							depsToLoad -= 1;
						}
					}
					else
					{
						depsToLoad -= 1;
					}
				}

				if (depsToLoad != 0)
				{
					Debug.LogError("AssetLoader: Dependency bundles were not loaded correctly");
				}

			}
		}

		/// <summary>
		/// Unload(false) releases the bundle data but keeps objects already loaded from it, and the
		/// null check skips bundles Unity has already destroyed. Both tracking lists are emptied,
		/// so the next load requests every bundle again.
		/// </summary>
		public static void UnloadBundles()
		{
			for (int i = 0; i < Instance.loadedBundles.Count; i++)
			{
				if (Instance.loadedBundles[i] != null)
					Instance.loadedBundles[i].Unload(false);
			}
			Instance.loadedBundles.Clear();
			Instance.loadedBundleDefinitions.Clear();
		}
		#endregion


		#region Path helper methods
		/// <summary>
		/// Application.dataPath is the game's data folder, or the Contents folder inside the app
		/// bundle on macOS, so stepping up one or two levels reaches the game's root folder.
		/// </summary>
		public static string ApplicationRootPath
		{
			get
			{
				if (Application.platform == RuntimePlatform.OSXPlayer)
					return Application.dataPath + "/../../";

				return Application.dataPath + "/../";
			}
		}

		/// <summary>
		/// Returns a combined path of the current root and the given relativePath
		/// </summary>
		/// <param name="relativePath"></param>
		/// <returns></returns>
		public static string CreateApplicationPath(string relativePath)
		{
			return Path.Combine(ApplicationRootPath, relativePath);
		}

		/// <summary>
		/// Compares full paths ordinally and case-sensitively; used to keep extracted dependency
		/// files from being queued twice.
		/// </summary>
		private class FileComparer : IEqualityComparer<FileInfo>
		{
			public bool Equals(FileInfo x, FileInfo y)
			{
				return x.FullName.Equals(y.FullName);
			}

			public int GetHashCode(FileInfo obj)
			{
				return obj.FullName.GetHashCode();
			}
		}

		#endregion		
	}

}
