/*
 * Turns the code assets of type dll listed by AssetLoader into loaded assemblies once AssetLoader
 * reports Ready. Start polls Ready each frame and then calls CompileAll, which queues every dll
 * asset through AssetLoader.LoadAssets. The callback stores the finished batch, the coroutine
 * waits for it and loads the bytes of each non-null TextAsset with Assembly.Load, and Ready turns
 * true at the end.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

namespace KSPAssets.Loaders
{
    public class CodeAssetLoader : MonoBehaviour
    {
        private List<Assembly> assemblies = new List<Assembly>();
        private bool ready = false;
        public bool Ready { get { return ready; } }

        public static CodeAssetLoader Instance { get; private set; }

        private AssetLoader.Loader loader;

        #region Monobehaviour
        private void Awake()
        {
            // Destroy if there is already an instance
            if (Instance != null)
            {
                Debug.Log("CodeAssetLoader: Instance already exists. Destroying potential usurper", gameObject);
                Destroy(this);
            }
            else
                Instance = this;
        }

        private IEnumerator Start()
        {
            ready = false;
            while (!AssetLoader.Ready)
                yield return null;

            CompileAll();
        }
        #endregion

        #region Code file loading
        /// <summary>
        /// Compiles all code assets
        /// </summary>
        public bool CompileAll()
        {
            Debug.Log("CodeAssetLoader: Compiling all code assets");
            ready = false;

            // Returns false and leaves Ready false when definitions are not loaded yet; otherwise
            // it returns before any assembly has loaded.
            if (!AssetLoader.Ready)
                return false;

            StartCoroutine(CompileAllAsync());
            return true;
        }
        private IEnumerator CompileAllAsync()
        {
            AssetDefinition[] assetDefinitions = AssetLoader.GetAssetDefinitionsWithType("dll");
            // LoadAssets returns false when there are no dll assets: there is nothing to load.
            if (!AssetLoader.LoadAssets(OnAsyncTextAssetLoaded, assetDefinitions))
            {
                ready = true;
                yield break;
            }

            loader = null;
            // The callback sets loader from inside AssetLoader's coroutine, and this waits for it
            // by polling once per frame.
            while (loader == null)
                yield return null;

            for (int i = 0; i < loader.definitions.Length; i++)
            {
                AssetDefinition assetDef = loader.definitions[i];
                // A null slot means the asset or its bundle failed to load, so it is skipped.
                if (loader.objects[i] == null)
                    continue;

                TextAsset textAsset = loader.objects[i] as TextAsset;
                LoadAssembly(assetDef, textAsset.bytes);

            }
            loader = null;
            ready = true;
        }
        private void OnAsyncTextAssetLoaded(AssetLoader.Loader loader)
        {
            this.loader = loader;
        }
        private void LoadAssembly(AssetDefinition assetDef, byte[] bytes)
        {
            Debug.Log("CodeAssetLoader: Loading code asset '" + assetDef.name + "'");
            // Loads the raw assembly image from the asset's bytes; each loaded assembly is kept in
            // assemblies.
            Assembly loadedAssembly = Assembly.Load(bytes);

            if (loadedAssembly != null)
                assemblies.Add(loadedAssembly);
        }
        #endregion
    }
}
