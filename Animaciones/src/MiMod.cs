/*
 * A BepInEx plugin that, on startup, loads a bundle named "Insta" from its own folder. From it, it
 * takes two EnemySetup assets and one prefab, and keeps the two setups in static fields so other
 * classes can read them. It also subscribes to scene loading, so that each scene that loads gets a
 * new copy of the prefab. All of the loading happens inside Awake.
 */
using BepInEx;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Animaciones
{
    [BepInPlugin("com.Shrek.Caltanex", "Shrek", "1.0.0")]
    public class MiMod : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake, so it stays null until the plugin has started.
        /// </summary>
        public static MiMod instance;
        /// <summary>
        /// Both setups stay null if the bundle or the asset at the given path cannot be loaded, so
        /// readers must check for null.
        /// </summary>
        public static EnemySetup enemySetupOrigin = null;
        public static EnemySetup enemySetupMod = null;
        private GameObject inst = null;

        void Awake()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            instance = this;
			LoadAssets();
		}

        /// <summary>
        /// Runs for every scene load, in both single and additive mode, so every load adds one more
        /// copy of the prefab.
        /// </summary>
        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Instancia el objeto cuando se carga una escena
            if (inst != null)
            {
                Instantiate(inst.gameObject);
            }
        }

        /// <summary>
        /// The name is taken relative to the directory of the running DLL; for example, "Insta"
        /// next to the plugin DLL. If the file is missing or cannot be loaded, the error is logged
        /// and null is returned.
        /// </summary>
        public AssetBundle LoadAssetBundle(string name)
        {
            // Construir la ruta completa al archivo del AssetBundle
            AssetBundle assetBundle = null;
            string assemblyLocation = Assembly.GetExecutingAssembly().Location;
            string directoryPath = Path.GetDirectoryName(assemblyLocation);
            string fullPath = Path.Combine(directoryPath, name);
            if (File.Exists(fullPath))
            {
                assetBundle = AssetBundle.LoadFromFile(fullPath);

                if (assetBundle == null)
                {
                    Logger.LogError($"No se pudo cargar el AssetBundle en {fullPath}");
                }
            }
            else
            {
                Logger.LogError($"No se encontró el AssetBundle en {fullPath}");
            }

            return assetBundle;
        }

        private void LoadAssets()
        {
            AssetBundle assetBundle = LoadAssetBundle("Insta");
            if (assetBundle != null)
            {
                // A bundle of scenes only triggers a warning; the asset loads below are still
                // attempted.
                if (assetBundle.isStreamedSceneAssetBundle)
                {
                    Logger.LogWarning("El AssetBundle contiene escenas, no objetos. Verifica el contenido.");
                }
                enemySetupOrigin = assetBundle.LoadAsset<EnemySetup>("Assets/REPO/Game/ScriptableObjects/EnemySetup/Enemy - Head.asset");
				enemySetupMod = assetBundle.LoadAsset<EnemySetup>("Assets/mod/Enemy - Shrek.asset");
				inst = assetBundle.LoadAsset<GameObject>("Assets/mod/Insta.prefab");
				

				// Each asset is checked on its own, so a missing asset is logged while the others
				// are still used.
				if (inst != null)
                {
                    Logger.LogInfo("GameObject inst cargado.");
                }
                else
                {
                    Logger.LogError("No se pudo cargar el GameObject inst. Verifica el nombre y la ruta del asset.");
                }
				if (enemySetupMod != null)
                {
                    Logger.LogInfo("enemySetupMod cargado.");
                }
                else
                {
                    Logger.LogError("No se pudo cargar el enemySetupMod. Verifica el nombre y la ruta del asset.");
                }
				if (enemySetupOrigin != null)
                {
                    Logger.LogInfo("enemySetupOrigin cargado.");
                }
                else
                {
                    Logger.LogError("No se pudo cargar el enemySetupOrigin. Verifica el nombre y la ruta del asset.");
                }
            }
            else
            {
                Logger.LogError("La carga del AssetBundle falló.");
            }
		}
    }
}
