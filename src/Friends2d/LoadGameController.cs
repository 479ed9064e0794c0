/*
 * Loads a mini-game level from a downloaded asset bundle, a Resources prefab or an object already
 * in the scene. LoadGame then parents it under the mini-game room, initialises localisation and
 * starts the main controller. The network path saves the bundle to assetBundleLocalPath while
 * scaling download progress by 0.8, and then loads the file asynchronously with the remaining
 * share. GetAssetsFromBundle expects the level prefab first and a translation text asset second.
 * On failure the callback receives false, and in the bundle paths the cached file is deleted.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace Friends2d
{
    public class LoadGameController : MCtrl
    {
        /// <summary>
        /// Static, so listeners get progress from whichever instance is loading; it is raised only
        /// when something has subscribed.
        /// </summary>
        public delegate void ProgressEventDelegate(float progress);
        public static event ProgressEventDelegate ProgressEvent;

        [HideInInspector] public GameObject gameLevelObj;

        /// <summary>
        /// A null or empty url fails at once through the callback, which may itself be null.
        /// </summary>
        public void LoadFromUrl(string url, System.Action<bool> callback)   //функция вызывает метод загрузки игры (ассет бандла) по ссылке
        {
            if (string.IsNullOrEmpty(url))
            {
                callback?.Invoke(false);
                return;
            }

            DownloadByNet(url, callback);
        }

        /// <summary>
        /// Platform code for the cache file name; unlisted platforms such as Linux fall back to
        /// win, and subPlatform is always empty.
        /// </summary>
        public static string PlatformOSPrefix
        {
            get
            {
                string subPlatform = string.Empty;
                string platformOs = "win";
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.OSXPlayer:
                        platformOs = "osx";
                        break;

                    case RuntimePlatform.WindowsEditor:
                    case RuntimePlatform.WindowsPlayer:
                        platformOs = "win";
                        break;

                    case RuntimePlatform.IPhonePlayer:
                        platformOs = "ios";
                        break;

                    case RuntimePlatform.Android:
                        platformOs = "and";
                        break;

                    case RuntimePlatform.WebGLPlayer:
                        platformOs = "wgl";
                        break;
                }


                return platformOs + subPlatform;
            }
        }

        /// <summary>
        /// Cache path persistentDataPath/media/&lt;prefix&gt;_&lt;game name in lower case&gt;, for
        /// example and_forest on Android for a game named Forest.
        /// </summary>
        public static string assetBundleLocalPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath + "/media/", PlatformOSPrefix + "_" + miniGameName.ToLower());
            }
        }

        /// <summary>
        /// Share of the progress range given to the download; loading the file covers the remaining
        /// 0.2.
        /// </summary>
        private float dnldProgressRate = 0.8f;

        /// <summary>
        /// After a successful download the file is loaded asynchronously with progressRate 0.2, so
        /// the load phase reports 80 to 100.
        /// </summary>
        private void DownloadByNet(string url, System.Action<bool> callback)   //загрузка игры (ассет бандла) с сервера в Application.persistentDataPath file
        {
            var dstPath = assetBundleLocalPath;
            AssetBundleUtils.DownloaderNet.InstantiateDownload(url, dstPath, (success) =>
            {
                if (success)
                {
                    LoadFromAssetBundleLocaly(dstPath, true, 1 - dnldProgressRate, callback);
                }
                else
                {
                    callback?.Invoke(false);
                }
            })
            .SubscribOnProgress((pCent) =>
            {
                var progress = pCent * dnldProgressRate;
                ProgressEvent?.Invoke(progress);
            });
        }

        /// <summary>
        /// Takes the first asset as the level prefab and the second as the translations TextAsset;
        /// a bundle with no assets throws at assets[0]. If either asset is missing, the bundle is
        /// unloaded together with its loaded objects and the callback gets false. On success the
        /// level is instantiated before Unload(false), which keeps the loaded assets alive.
        /// </summary>
        private bool GetAssetsFromBundle(AssetBundle assetBundle, bool isLoadLocal, System.Action<bool> callback)   //Загрузка Ассетов в игру
        {
            var assets = assetBundle.GetAllAssetNames();
            GameObject assetGameObj = assetBundle.LoadAsset<GameObject>(assets[0]);
            var textsAsset = assets.Length > 1 ? assetBundle.LoadAsset<TextAsset>(assets[1]) : null;
            if (textsAsset == null)
            {
                Debug.LogWarning("Not get Translate texts from AssetBundle! name = " + (assets.Length > 1 ? assets[1] : string.Empty));
            }

            if (assetGameObj == null || textsAsset == null)
            {
                assetBundle.Unload(true);
                callback?.Invoke(false);

                if (isLoadLocal && File.Exists(assetBundleLocalPath))
                {
                    File.Delete(assetBundleLocalPath);
                }

                return false;
            }

            gameLevelObj = Instantiate(assetGameObj) as GameObject; //прогружаем мини-карту из ассет бандла
            gameLevelObj.name = assetGameObj.name;
            LoadGame(miniGameName, useMainMenu, textsAsset);
            assetBundle.Unload(false);

            callback?.Invoke(true);
            return true;
        }

        /// <summary>
        /// A missing file fails through the callback. With isAsync false the coroutine never
        /// yields, so the whole load finishes before this method returns.
        /// </summary>
        public void LoadFromAssetBundleLocaly(string path, bool isAsync, float progressRate, System.Action<bool> callback)  //этот метод вызывает LoadFromAssetBundleLocalyIe
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning("AssetBundle not exist by path:" + path);

                callback?.Invoke(false);
                return;
            }

            StartCoroutine(LoadFromAssetBundleLocalyIe(path, isAsync, progressRate, callback));
        }

        /// <summary>
        /// Async loads poll every frame and report progress*progressRate + (1 - progressRate) as a
        /// percentage; progressRate 0.2 at bundle progress 0.5 gives 90.
        /// </summary>
        private IEnumerator LoadFromAssetBundleLocalyIe(string path, bool isAsync, float progressRate, System.Action<bool> callback)  //корутина
        {
            AssetBundle assetBundle = null;
            if (isAsync)
            {
                var bundle = AssetBundle.LoadFromFileAsync(path);
                bundle.priority = 0;
                while (!bundle.isDone)
                {
                    yield return null;
                    var progress = bundle.progress;
                    progress = progress * progressRate + (1 - progressRate);
                    progress *= 100;
                    ProgressEvent?.Invoke(progress);
                }
                yield return null;

                assetBundle = bundle.assetBundle;
            }
            else
            {
                assetBundle = AssetBundle.LoadFromFile(path);
            }


            // A null bundle means the file could not be opened as a bundle; the file at
            // assetBundleLocalPath is deleted even when path points elsewhere.
            if (assetBundle == null)
            {
                Debug.LogWarning("Wrong AssetBundle path:" + path);

                if (File.Exists(assetBundleLocalPath))
                {
                    File.Delete(assetBundleLocalPath);
                }

                callback?.Invoke(false);
            }
            else
            {
                // isLoadLocal is always true here, so a bundle without the expected assets also
                // deletes the cached file.
                GetAssetsFromBundle(assetBundle, true, callback);
            }
        }

        /// <summary>
        /// Loads the level prefab by name from Resources; a missing prefab only logs a warning,
        /// since there is no callback.
        /// </summary>
        public void LoadGameFromPrefab(string miniGameName, bool useMainMenu)  //загрузка игры из префаба
        {
            var prefabObj = Resources.Load<GameObject>(miniGameName);
            if (prefabObj == null)
            {
                Debug.LogWarning("Theris no prefab in Resources :" + miniGameName);

                return;
            }

            gameLevelObj = Instantiate(prefabObj);  //прогружаем мини-карту из префаба
            gameLevelObj.name = prefabObj.name;

            LoadGame(miniGameName, useMainMenu);
        }

        /// <summary>
        /// Uses a level object already in the scene, found by name; if it is absent, only a warning
        /// is logged.
        /// </summary>
        public void LoadGameFromHierarchy(string miniGameName, bool useMainMenu)

        {
            gameLevelObj = GameObject.Find(miniGameName);
            if (gameLevelObj == null)
            {
                Debug.LogWarning("Theris no  LevelObjExistInHierarchy!");
                return;
            }

            LoadGame(miniGameName, useMainMenu);
        }

        /// <summary>
        /// Sets the static useMainMenu flag and parents the level under miniGameObj when that
        /// exists, leaving it at the scene root otherwise. Localisation gets the bundle's texts, or
        /// null for prefab and hierarchy loads, and the main controller is initialised last, after
        /// the level is in place.
        /// </summary>
        private void LoadGame(string miniGameName, bool useMainMenu, TextAsset textsAsset = null)  //игра переносится в мини-игровую комнату, запускается мини-игровой контроллер
        {
            MCtrl.useMainMenu = useMainMenu;
            if (miniGameObj != null)
            {
                gameLevelObj.transform.SetParent(MCtrl.miniGameObj.transform);
            }

            LocalizationM.Init(miniGameName, textsAsset);  //инит локализации
            mainController.InitControl();          //инит мини-игрового контроллера
        }
    }
}
