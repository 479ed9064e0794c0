/*
 * Downloads a URL to a local file with WebClient, hosted on its own GameObject so a coroutine can
 * wait for the result. InstantiateDownload creates that object and calls Init, which hooks
 * progress reporting and starts the coroutine. The coroutine reports success through the callback
 * and then destroys the object. Progress percentages go to at most one subscriber.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using System;

namespace AssetBundleUtils{
  public class DownloaderNet : MonoBehaviour
  {

    private System.Net.WebClient _client;

    public static DownloaderNet InstantiateDownload(string url, string dstPath, Action<bool> callback)
    {
      GameObject newGo = new GameObject("DownloaderNet");
      newGo.transform.SetParent(CyvibexController.tempObj.transform);
      DownloaderNet downInit = newGo.AddComponent<DownloaderNet>();
      downInit.Init(url, dstPath, callback);
      return downInit;
    }

    private void Init(string url, string dstPath, Action<bool> callback)
    {
      _client = new System.Net.WebClient();
      _client.DownloadProgressChanged += Client_DownloadProgressChanged;
      StartCoroutine(DownLoadAsset(url, dstPath, callback));
    }

    public IEnumerator DownLoadAsset(string url, string dstPath, Action<bool> callback)
    {
      // Null, empty, or any URL without the substring "http" fails at once with false, and no
      // download is started.
      if (string.IsNullOrEmpty(url) || !url.Contains("http"))
      {
        Debug.LogWarning("DownLoadAsset: url not uri :" + url);
        callback?.Invoke(false);
        yield break;
      }

      Uri uri = new Uri(url);
      // res becomes false when the file download fails or is cancelled.
      bool res = true;
      bool done = false;
      // This handler is added on each call; an error or a cancellation makes res false.
      _client.DownloadFileCompleted += (s, e) => { res = e.Error == null && !e.Cancelled; done = true; };
      _client.DownloadFileAsync(uri, dstPath);
      // WebClient works on its own thread; polling the completion flag each frame keeps the callback on Unity's
      // main thread.
      while (!done)
      {
        yield return null;
      }

      callback?.Invoke(res);
      // Runs only after the callback, so the callback can still use this component.
      Destroy(this.gameObject);
    }

    private void Client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
    {
      OnProgress?.Invoke(e.ProgressPercentage);
    }

    private Action<int> OnProgress;
    public void SubscribOnProgress(Action<int> callback)
    {
      if(callback != null){
        // A null callback is ignored and keeps the current subscriber; a non-null one replaces it
        // rather than adding to it.
        OnProgress = callback;
      }
    }
  }
}
