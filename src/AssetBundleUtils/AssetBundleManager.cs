using UnityEngine;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace AssetBundleUtils{
  /// <summary>
  /// AssetBundle manager.
  /// </summary>
  public static class AssetBundleManager
  {
    /// <summary>
    /// Keyed by bundle name, so two paths with the same bundle name share one entry.
    /// </summary>
    private static readonly Dictionary<string, AssetConfig> m_configs = new Dictionary<string, AssetConfig>();
    private static int m_done;
    /// <summary>
    /// m_total counts the manifest bundle itself plus every listed bundle; m_done counts both
    /// successes and failures.
    /// </summary>
    private static int m_total;

    /// <summary>
    /// Gets progress of bundles being downloaded
    /// using bundles already cached returns -1
    /// </summary>
    public static float Progress {
      get {
        // Example: manifest done and 3 of 4 listed bundles finished gives m_done 4 and m_total 5,
        // so 0.8.
        return (m_total == 0) ? -1 : (float) m_done / m_total;
      }
    }

    /// <summary>
    /// Determines whether this instance is done.
    /// using bundles already cached returns false
    /// </summary>
    /// <returns><c>true</c> if this all bundles are finished; otherwise, <c>false</c>.</returns>
    public static bool IsDone {
      get {
        return m_total > 0 && m_done == m_total;
      }
    }
    
    private static MonoBehaviour Tool {
      get {
        // Coroutines run on the main controller's MonoBehaviour, so downloads stop if that object
        // is disabled or destroyed.
        return CyvibexController.mainScript;
      }
    }
    
    /// <summary>
    /// return bundle if loaded or null
    /// </summary>
    /// <returns>The bundle.</returns>
    /// <param name="bundleName">Name of the bundle.</param>
    public static AssetBundle GetBundle(string bundleName) {
      // Checks run in order: unknown, failed, still loading, unloaded; null is returned in each
      // case.
      if (!m_configs.ContainsKey (bundleName)) {
        Debug.LogWarningFormat ("Bundle {0} not loading", bundleName);
        return null;
      }
      AssetConfig config = m_configs [bundleName];
      if (config.failed) {
        Debug.LogWarningFormat ("Bundle {0} Failed to load", bundleName);
        return null;
      }
      if (!config.succeeded) {
        Debug.LogWarningFormat ("Bundle {0} is still loading", bundleName);
        return null;
      }
      if (!config.isLoaded) {
        Debug.LogWarningFormat ("Bundle {0} has been unloaded", bundleName);
        return null;
      }
      return config.bundle; // return loaded bundle
    }

    /// <summary>
    /// Gets the asset from bundle.
    /// </summary>
    /// <returns>The asset.</returns>
    /// <param name="bundle">Bundle.</param>
    /// <param name="assetName">Asset name.</param>
    /// <typeparam name="T">loaded content type</typeparam>
    public static T GetAsset<T> (this AssetBundle bundle, string assetName) where T : UnityEngine.Object {
      if (bundle == null) {
        Debug.LogWarning ("Bundle is null");
        return null;
      }
      if (!bundle.Contains (assetName)) {
        Debug.LogWarningFormat ("Bundle {0} does not contain asset {1}", bundle.name, assetName);
        return null;
      }
      return bundle.LoadAsset<T> (assetName);
    }
    
    public static T GetAsset<T> (string bundleName, string assetName) where T : UnityEngine.Object {
      return GetAsset<T> (GetBundle (bundleName), assetName);
    }
    
    /// <summary>
    /// Unloads the asset bundle and all it's loaded objects
    /// </summary>
    /// <param name="bundleName">Bundle name.</param>
    /// <param name="unloadAllLoadedObjects">If set to <c>true</c> unload all loaded objects.</param>
    public static void UnloadAssetBundle (string bundleName, bool unloadAllLoadedObjects = true) {
      AssetBundle bundle = GetBundle (bundleName);
      if (bundle == null)
        return;
      // isLoaded is cleared before unloading, so GetBundle reports "unloaded" while succeeded
      // stays true.
      m_configs [bundleName].isLoaded = false;
      bundle.Unload (unloadAllLoadedObjects);
    }
    
    /// <summary>
    /// Gets the bundle activity.
    /// </summary>
    /// <returns>The bundle activity.</returns>
    public static Dictionary<string, bool> GetBundleActivity () {
      Dictionary<string, bool> retVal = new Dictionary<string, bool> ();
      foreach (AssetConfig config in m_configs.Values) {
        retVal [config.name] = config.isLoaded;
      }
      return retVal;
    }
    
    /// <summary>
    /// Reloads the asset bundle. Does NOT work with bundles loaded using the internal caching system
    /// (e.g. Bundles loaded with DownloadAllWithManifest(string url) or using StartCoroutine(LoadAssetBundle(string path, string bundleName)))
    /// </summary>
    /// <returns>The asset bundle.</returns>
    /// <param name="bundleName">Bundle name.</param>
    /// <param name="onComplete">On complete.</param>
    /// <param name="onFailure">On failure.</param>
    public static void ReloadAssetBundle (string bundleName, Action<AssetBundle> onComplete = null, Action onFailure = null) {
      if (!m_configs.ContainsKey (bundleName)) {
        onFailure?.Invoke();
        return;
      }
      AssetConfig config = m_configs [bundleName];
      // Already loaded: fire onComplete at once and leave the stored callbacks alone.
      if (config.isLoaded) {
        Debug.LogFormat ("Bundle {0} Already Loaded", bundleName);
        onComplete?.Invoke (config.bundle);
        return;
      }
      config.onComplete += onComplete;
      config.onFailure += onFailure;
      // Resetting both flags lets GetBundle report "still loading" during the retry.
      config.failed = false;
      config.succeeded = false;
      // A local file takes priority over a download from the same path.
      if (File.Exists (Path.Combine (config.path, bundleName))) {
        Debug.LogFormat ("Bundle {0} is local", bundleName);
        LoadFromFile (config);
        return;
      }
      Debug.LogFormat ("Downloading bundle {0}", bundleName);
      Tool.StartCoroutine (Download (config));
    }

    /// <summary>
    /// Loads the asset bundle. URL and post data are optional
    /// If bundle has already been downloaded or is already downloading then
    /// the callbacks will just be added to it
    /// Use onFailure to determine if bundle failed to load
    /// </summary>
    /// <returns>The asset bundle.</returns>
    /// <param name="path">Path. <example>"file://" + Application.dataPath (+ "Platform")</example>
    /// should be root library of all bundles.</param>
    /// <param name="bundleName">Bundle name.</param>
    /// <param name="onComplete">On complete.</param>
    /// <param name="onFailure">On failure.</param>
    /// <param name="restartIfFailed">Load again a bundle that already failed.</param>

    public static void LoadAssetBundle (string path,
                                        string bundleName, 
                                        Action<AssetBundle> onComplete = null, 
                                        Action onFailure = null,
                                        bool restartIfFailed = false) {
      if (m_configs.ContainsKey (bundleName)) {
        // For a known bundle, a call without onComplete is ignored completely, onFailure included.
        if (onComplete == null)
          return;
        if (m_configs [bundleName].isLoaded) {
          Debug.LogFormat ("Bundle {0} Already Loaded", bundleName);
          onComplete (m_configs [bundleName].bundle);
          return;
        }
        if (m_configs[bundleName].failed && !restartIfFailed) {
          Debug.LogFormat("Bundle {0} Already Failed", bundleName);
          onFailure?.Invoke();
          return;
        }
        // A failed bundle reaching this point has restartIfFailed set and falls through to create
        // a fresh config that replaces the old one.
        if(!m_configs[bundleName].failed){
          Debug.LogFormat("Bundle {0} Still Loading", bundleName);
          m_configs [bundleName].onComplete += onComplete;
          m_configs [bundleName].onFailure += onFailure;
          return;
        }
      }

      AssetConfig config = new AssetConfig {
        path = path,
        name = bundleName,
        onComplete = onComplete,
        onFailure = onFailure
      };
      // The config is registered before loading starts, so duplicate calls made during the
      // download attach to it.
      m_configs [bundleName] = config;
      if (File.Exists (Path.Combine (path, bundleName))) {
        Debug.LogFormat ("Bundle {0} is local", bundleName);
        LoadFromFile (config);
        return;
      }
      Debug.LogFormat ("Downloading bundle {0}", bundleName);
      Tool.StartCoroutine (Download (config));
    }

    /// <summary>
    /// variation of LoadAssetBundle to download the manifest file
    /// this manifest enable caching of bundles
    /// URL and post data are optional
    /// If bundle has already been downloaded or is already downloading then
    /// the callbacks will just be added to it
    /// Use onFailure to determine if bundle failed to load
    /// </summary>
    /// <returns>The asset bundle.</returns>
    /// <param name="url">URL.</param>

    public static void DownloadAllWithManifest(string url, string streamingAssetsSubFolder = null) {
      // Counts start at one for the "AssetBundles" manifest bundle; listed bundles are added when
      // it completes.
      m_total = 1;
      m_done = 0;
      Action failureAction = OnFailureEach;
      // With a StreamingAssets subfolder, a failed or empty URL restarts from the local copy
      // instead of counting as done.
      if(!string.IsNullOrEmpty(streamingAssetsSubFolder)) failureAction = () => CheckStreamingAssets(streamingAssetsSubFolder);
      if (string.IsNullOrEmpty (url)) { failureAction(); return;}
      LoadAssetBundle (url, "AssetBundles", OnCompleteManifest, failureAction, false);
    }
    private static void CheckStreamingAssets(string url) {
      // Clearing drops the failed "AssetBundles" entry; otherwise LoadAssetBundle would find it
      // failed and never retry.
      m_configs.Clear();
      m_total = 1;
      m_done = 0;
      string path = Path.Combine(Application.streamingAssetsPath, url);
      LoadAssetBundle(path, "AssetBundles", OnCompleteManifest, OnFailureEach, false);
    }

    private static void OnCompleteManifest (AssetBundle bundle) {
      var manifest = bundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
      string[] allAssetBundles = manifest.GetAllAssetBundles ();
      // m_done is raised for the manifest in the same step as the total grows, so IsDone cannot
      // turn true between the two.
      m_total += allAssetBundles.Length;
      m_done ++;
      // Listed bundles are loaded from the same root as the manifest bundle.
      string path = m_configs ["AssetBundles"].path;
      string msg = "bundles :";
      foreach (string name in allAssetBundles) {
        LoadAssetBundle (path, name, OnCompleteEach, OnFailureEach, false);
        msg+= " '" + name + "'";
      }
      Debug.LogFormat (msg);
    }

    private static void OnCompleteEach (AssetBundle bundle) {
      m_done ++;
    }

    private static void OnFailureEach () {
      m_done ++;
    }
    
    private static IEnumerator Download (AssetConfig config) {
      // The text .manifest beside each bundle supplies the CRC and hash that drive caching.
      string urlBundleManifest = Path.Combine (config.path, config.name) + ".manifest";
      UnityWebRequest manifest = UnityWebRequest.Get (urlBundleManifest);
      yield return manifest.SendWebRequest ();
      if (!string.IsNullOrEmpty (manifest.error)) {
        Debug.LogWarningFormat ("Failed to download manifest file for {0} from URL '{2}' :\n\t{1}", config.name, manifest.error, manifest.url);
      }else{
        string[] manifestRow = manifest.downloadHandler.text.Split ('\n');
        // Fixed row positions are assumed: row 1 holds "CRC: <n>" and row 5 holds "Hash: <h>". A
        // shorter file throws at the index.
        if (manifestRow [1].Contains ("CRC:")) {
          Debug.LogFormat ("Bundle {1} CRC: {0}", manifestRow [1].Substring (5, manifestRow [1].Length - 5), config.name);
          uint.TryParse (manifestRow [1].Substring (5, manifestRow [1].Length - 5), out config.crc);
        }
        // The hash is reset so a value left from an earlier attempt cannot be reused.
        config.hash = new Hash128 (); // reset
        if (manifestRow [5].Contains ("Hash:")) {
          Debug.LogFormat ("Bundle {1} Hash: {0}", manifestRow [5].Split (':')[1].Trim(), config.name);
          config.hash = Hash128.Parse (manifestRow [5].Split (':')[1].Trim());
        } else if (config.crc != 0) {
          // A CRC without a hash cannot select a cached version, so old cached copies are dropped.
          Caching.ClearAllCachedVersions (config.name);
        }
      }

      UnityWebRequest download;
      // No hash and no CRC: use the newest cached version if one exists, otherwise request without
      // caching.
      if (config.hash == new Hash128 ()) {
        if (config.crc == 0) {
          List<Hash128> hashes = new List<Hash128> ();
          Caching.GetCachedVersions (config.name, hashes);
          if (hashes.Count > 0) {
            download = UnityWebRequestAssetBundle.GetAssetBundle (Path.Combine (config.path, config.name), hashes [hashes.Count - 1], config.crc);
            Debug.LogFormat ("{0} did not have a hash key, attempting to use most recent version {1}", config.name, hashes [hashes.Count - 1]);
          } else {
            download = UnityWebRequestAssetBundle.GetAssetBundle (Path.Combine (config.path, config.name));
            Debug.LogFormat ("{0} did not have a hash key and no previous versions found", config.name);
          }
        } else {
          download = UnityWebRequestAssetBundle.GetAssetBundle (Path.Combine (config.path, config.name), 0, config.crc);
        }
      } else {
        download = UnityWebRequestAssetBundle.GetAssetBundle (Path.Combine (config.path, config.name), config.hash, config.crc);
        Debug.LogFormat ("{0} is cached : {1}", config.name, Caching.IsVersionCached(download.url, config.hash));
      }
      // The request is not yielded on, so downloadProgress can be polled every frame.
      download.SendWebRequest ();
      while(!download.isDone){
        config.progress = download.downloadProgress;
        Debug.LogFormat ("Bundle {0} progress {1}", config.name, config.progress);
        yield return null;
      }
      if (!string.IsNullOrEmpty (download.error)) {
        Debug.LogError ("Failed to download bundle " + config.name + " from URL '" + download.url + "' :\n\t" + download.error);
        config.failed = true;
        config.onFailure?.Invoke ();
        // Callbacks fire once, and then both lists are cleared so a later reload starts with no
        // subscribers.
        config.onComplete = null;
        config.onFailure = null;
        yield break;
      }
      Debug.LogFormat ("Bundle {0} downloaded", config.name);
      config.bundle = DownloadHandlerAssetBundle.GetContent (download);
      config.succeeded = true;
      config.isLoaded = true;
      Debug.LogFormat ("Bundle {0} loaded", config.name);
      config.onComplete?.Invoke(config.bundle);
      config.onComplete = null;
      config.onFailure = null;
      List<Hash128> oldHashes = new List<Hash128> ();
      Caching.GetCachedVersions (config.name, oldHashes);
      // Only the oldest cached version is removed after a success, so at most one stale copy is
      // trimmed per load.
      if (oldHashes.Count > 1) {
        Caching.ClearCachedVersion (config.name, oldHashes[0]);
      }
    }
    
    private static void LoadFromFile (AssetConfig config) {
      // This is reached when the file has gone missing since the check made by the caller.
      if (!File.Exists (Path.Combine (config.path, config.name))) {
        Debug.LogError ("Bundle " + config.name + " was not local or failed to download");
        config.failed = true;
        config.onFailure?.Invoke ();
        config.onComplete = null;
        config.onFailure = null;
        return;
      }
      config.bundle = AssetBundle.LoadFromFile (Path.Combine (config.path, config.name));
      config.succeeded = true;
      config.isLoaded = true;
      Debug.Log ("Bundle " + config.name + " loaded");
      config.onComplete?.Invoke (config.bundle);
      config.onComplete = null;
      config.onFailure = null;
    }
  }
}
