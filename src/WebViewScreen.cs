/*
 * Shows a native web view inside a Unity scene, fitted to the screen minus top and bottom margins,
 * and loads either local files unpacked from a short URL or an http address. CreateInstance builds
 * a GameObject and stores the settings, then InitScene adds colliders covering the view area and
 * starts InitIe, which initializes the web view with callbacks, applies margins and starts
 * loading. The static instance is the one the static members act on. While the page is not loaded,
 * Update counts down and, after loadTimeMax seconds, destroys the instance and reports failure
 * through OnLoaded and response. JavaScript sent through SendJScommand is queued until a page
 * reports loaded.
 */
using UnityEngine;
using System.IO;
using Cyvibex.Utils;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.IO;
using DG.Tweening;

public class WebViewScreen : MonoBehaviour
  {
    /// <summary>
    /// Native view component on this GameObject; Restart and DestroyInstance set it to null, after
    /// which the pass-through methods below have nothing to call.
    /// </summary>
    private WebView.WebViewObject webViewObject;
    private string _shortUrl;

    /// <summary>
    /// Holds the most recently created screen; CreateInstance overwrites it without destroying an
    /// earlier one.
    /// </summary>
    private static WebViewScreen instance;

    /// <summary>
    /// Left, top, right and bottom margins as fractions of screen height; x and z are already
    /// multiplied by safeAspect.
    /// </summary>
    private Vector4 marginCoef;
    private bool isTransparent;
    private bool isZoom;
    private int andrForceDarkMode;
    /// <summary>
    /// Scene-space screen height, top and bottom insets and the remaining view height, filled in by
    /// InitScene.
    /// </summary>
    private float scrH, topSh, bottomSh, heigthW;
    private BoxCollider boxColl;
    private BoxCollider2D bc2D;

    private bool isLoaded;

    private float startLoading;
    /// <summary>
    /// Seconds Update waits for a loaded page before giving up.
    /// </summary>
    private readonly float loadTimeMax = 17;

    private System.Action<string> response;
    private System.Action<bool> OnLoaded;

    private Coroutine SendJScommandCo;

    private bool blockShowErrorMessage;
    private System.Action<string> progress;

    private bool isShownCheckNetworkMessage;
    private float loadTime;
    private string loadTimeStrLast;
    public bool IsLoaded => isLoaded;

    public static WebViewScreen CreateInstance(string webviewID, string shortUrl,
      Transform parentTrf, Vector4 margins = new Vector4(), 
      bool isTransparent = true, bool isZoom = false, int andrForceDarkMode = 1, bool isHidden = false)
    {
      GameObject go = new GameObject("WebViewScreen");
      go.transform.SetParent(parentTrf != null ? parentTrf : CyvibexController.objectsTrf);
      go.transform.localPosition = new Vector3(0, 0, -CyvibexController.padding * 10);
      instance = go.AddComponent<WebViewScreen>();
      instance._shortUrl = shortUrl;
      // Only the horizontal margins go through ConvertMargin; with safeAspect 0.5, margins.x = 0.1
      // becomes 0.05 while y and w stay raw.
      instance.marginCoef = new Vector4(ConvertMargin(margins.x), margins.y, ConvertMargin(margins.z), margins.w);
      instance.isTransparent = isTransparent;
      instance.isZoom = isZoom;
      instance.andrForceDarkMode = andrForceDarkMode;
      instance.InitScene(webviewID, isHidden);

      return instance;
    }

    public static void DestroyInstance()
    {
      // The transform check also catches a Unity object that has been destroyed but whose
      // reference is still held.
      if (instance != null && instance.transform != null)
      {
        if (instance.webViewObject != null)
        {
          Destroy(instance.webViewObject);
          instance.webViewObject = null;
        }

        Destroy(instance.gameObject);
      }
      instance = null;
    }

    private void OnDestroy()
    {
      // Runs on every destruction path, so a timeout or a normal close both clear the waiting
      // indicator.
      CyvibexController.HideWaitingIndicator();
    }

    public static bool IsInstance => instance != null && instance.transform != null;
    public static bool IsSupported => (Application.platform == RuntimePlatform.Android
                                     || Application.platform == RuntimePlatform.IPhonePlayer
                                     || Application.platform == RuntimePlatform.OSXEditor
                                     || Application.platform == RuntimePlatform.OSXPlayer);      

    /// <summary>
    /// A null callback is ignored and keeps the previous one; a new one replaces it, so only one
    /// listener exists.
    /// </summary>
    public void SubscribeOnResponse(System.Action<string> callback)
    {
      if (callback != null)
        response = callback;
    }

    public void SubscribeOnLoaded(System.Action<bool> callback)
    {
      if (callback != null)
        OnLoaded = callback;
    }

    private void InitScene(string webviewID, bool hidden)
    {
      isLoaded = false;

      InitLoadWaitTimer();
      isShownCheckNetworkMessage = false;

      CyvibexController.ShowWaitingIndicator();

      scrH = CyvibexController.ScreenHeight;
      // With scrH = 1000, y = 0.1 and w = 0.05: topSh = 100, bottomSh = 50, heigthW = 850, and the
      // collider center y = 500 - 100 - 425 = -25.
      topSh = scrH * marginCoef.y;
      bottomSh = scrH * marginCoef.w;
      heigthW = scrH - topSh - bottomSh;
      Vector2 sizeBoxCollider = new Vector2(CyvibexController.ScreenWidth, heigthW);

      boxColl = instance.gameObject.AddComponent<BoxCollider>();
      boxColl.size = sizeBoxCollider;
      boxColl.center = new Vector3(0, scrH * .5f - topSh - heigthW * .5f, 0);

      // A 2D collider with the same size and offset on a child object, so both 3D and 2D raycasts
      // hit the view area.
      GameObject collider2D = new GameObject("prot2D");
      collider2D.transform.SetParent(transform);
      collider2D.transform.localPosition = Vector3.zero;
      bc2D = collider2D.AddComponent<BoxCollider2D>();
      bc2D.size = sizeBoxCollider;
      bc2D.offset = boxColl.center;

      if (webViewObject == null)
       {
        webViewObject = gameObject.AddComponent<WebView.WebViewObject>();
      }
      webViewObject.isCyvibexMode = true;

      // Loading continues in a coroutine; colliders and the web view component must exist before
      // it runs.
      StartCoroutine(InitIe(webviewID, hidden));
    }

    IEnumerator InitIe(string webviewID, bool hidden)
    {
      webViewObject.Init(
          cb: (msg) => 
          {
            Debug.Log($"CallFromJS[{msg}]");
            response?.Invoke(msg);
          },
          err: (msg) =>
          {
            Debug.Log($"CallOnError[{msg}]");
            // Load and HTTP errors reach the listener as an empty string, the same value used for
            // the timeout.
            response?.Invoke(string.Empty);
          },
          httpErr: (msg) =>
          {
            Debug.Log($"CallOnHttpError[{msg}]");
            response?.Invoke(string.Empty);
          },
          ld: (msg) =>
          {
            Debug.Log($"CallOnLoaded[{msg}]");
            // Defines window.Unity.call on every load, posting through the WebKit message handler
            // when present and otherwise by navigating to a unity: address.
            webViewObject.EvaluateJS(@"
                  if (window && window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.unityControl) {
                    window.Unity = {
                      call: function(msg) {
                        window.webkit.messageHandlers.unityControl.postMessage(msg);
                      }
                    }
                  } else {
                    window.Unity = {
                      call: function(msg) {
                        window.location = 'unity:' + msg;
                      }
                    }
                  }
                ");
            // Only a finished .html load counts as loaded; loads of css, js or image files leave
            // the countdown running.
            if (msg.EndsWith(".html"))
            {
              isLoaded = true;
              OnLoaded?.Invoke(true);
              CyvibexController.HideWaitingIndicator();
            }
          },
          started: (msg) =>
          {
            Debug.Log($"CallOnStarted[{msg}]");
          },
          hooked: (msg) =>
          {
            Debug.Log($"CallOnHooked[{msg}]");
          }
        , transparent: isTransparent, zoom: isZoom, enableWKWebView: true,
        androidForceDarkMode: andrForceDarkMode, useCustomHeaders: true,
        disableUiOnCall: true);

      // In landscape, shifts the view by half the width left over beyond the safe aspect: width
      // 2000, height 1000, safeAspect 1.5 gives (2000 - 1500) * 0.5 = 250.
      int modAddLandscape = CyvibexController.isLandscape ? (int)((Screen.width - Screen.height * CyvibexController.safeAspect) * 0.5f) : 0;
      // The right margin normally subtracts that shift; with z = 0.1 and height 1000 it is 100 -
      // 250 = -150, while on iPhone with auto-rotation it is 250 + 100 = 350.
      int rightMarginMod = (int)(Screen.height * marginCoef.z - modAddLandscape);
      if (Application.platform == RuntimePlatform.IPhonePlayer && CyvibexController.isAutoRotationAllowedForAll)
      {
        rightMarginMod = (int)(modAddLandscape + Screen.height * marginCoef.z);
      }
      webViewObject.SetMargins(modAddLandscape + (int)(Screen.height * marginCoef.x), (int)(Screen.height * marginCoef.y), rightMarginMod, (int)(Screen.height * marginCoef.w));
      webViewObject.SetVisibility(!hidden);

      // Local files are used only when no address is set yet and a short URL was given.
      if (string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(_shortUrl))
      {
        webviewID = string.IsNullOrEmpty(webviewID) ? "WebViewFiles" : webviewID;
        // An empty webviewID falls back to a shared folder name, so screens without an ID unpack
        // into the same directory.
        string destDir = Storage.directory + "/" + "WebView" + "/" + webviewID;
        if (!Directory.Exists(destDir))
          Directory.CreateDirectory(destDir);

        Storage.UnpackWebViewFiles(_shortUrl, destDir,
          (sucs) =>
          {
            if (sucs)
            {
              var files = Directory.GetFiles(destDir);
              foreach (var file in files)
              {
                // Spaces are encoded as %20 so the file address stays valid.
                string fileUrl = ("file://" + file).Replace(" ", "%20");
                // Supporting files are loaded one by one before the page; the .html path is kept,
                // and if several exist, the last one listed wins.
                if ((file.EndsWith(".css")) || (file.EndsWith(".js")) || (file.EndsWith(".jpg")) || (file.EndsWith(".png")))
                {
                  if (webViewObject != null)
                    webViewObject.LoadURL(fileUrl);
                }
                else if (file.EndsWith(".html"))
                {
                  url = fileUrl;
                }
              }

              // The page itself is loaded only after the loop, and only if the view still exists
              // when unpacking finishes.
              if ((url != null) && (webViewObject != null))
                webViewObject.LoadURL(url);
            }
          });
      }
      else if (url.StartsWith("http"))
        webViewObject.LoadURL(url.Replace(" ", "%20"));

      yield return null;
    }

    private List<string> commandListForSend = new List<string>();
    public void SendJScommand(string jScriptCommand)
    {
      // An identical command already waiting is not queued twice.
      if (!commandListForSend.Contains(jScriptCommand))
        commandListForSend.Add(jScriptCommand);

      // At most one sending coroutine runs; later calls only add to the queue it drains.
      if (SendJScommandCo == null)
        SendJScommandCo = StartCoroutine(SendJScommandIe());
    }

    public IEnumerator SendJScommandIe()
    {
      int countWait = 0;
      if (commandListForSend.Count == 0)
      {
        SendJScommandCo = null;
        yield break;
      }
      // Waits up to 1000 frames for the loaded flag.
      while (!isLoaded && countWait++ < 1000)
        yield return null;

      // One more frame before evaluating commands once loading is reported.
      yield return null;
      if (isLoaded)
      {
        for (int i = 0; i < commandListForSend.Count; i++)
        {
          string cmd = commandListForSend[i];
          webViewObject.EvaluateJS(cmd);
          Dbg.Log("EvaluateJS: " + cmd, Color.magenta);
        }
        // The queue is cleared only after a successful send; otherwise the commands wait for the
        // next SendJScommand call.
        commandListForSend.Clear();
      }
        else Dbg.Log("WebViewScreen: The page has not loaded yet!");
      SendJScommandCo = null;
    }

    public void SetVisible(bool value)
    {
      webViewObject.SetVisibility(value);
    }

    public void OnBack()
    {
      webViewObject.GoBack();
    }

    public void OnForward()
    {
      webViewObject.GoForward();
    }

    public void OnReload()
    {
      webViewObject.Reload();
    }

    /// <summary>
    /// Only removes the native view; nothing here creates a new one.
    /// </summary>
    public void Restart()
    {
      if (webViewObject != null)
      {
        Destroy(webViewObject);
        webViewObject = null;
      }
    }

    public void ClearCookies()
    {
      webViewObject.ClearCookies();
    }

    public void SetInteractionEnabled()
    {
      webViewObject.SetInteractionEnabled(true);
    }

    public void SetInteractionDisabled()
    {
      webViewObject.SetInteractionEnabled(false);
    }

    private static float ConvertMargin(float baseR, bool isFrom_0_to_baseR = true)
    {
      // The result is always safeAspect times baseR.
      return CyvibexController.safeAspect * baseR;
    }

    public void InitLoadWaitTimer()
    {
      // Real time is used so the countdown ignores Time.timeScale.
      startLoading = Time.realtimeSinceStartup;
    }

    public bool BlockShowErrorMessage
    {
      set { blockShowErrorMessage = value; }
    }

    public void SubscribeOnProgress(System.Action<string> callback)
    {
      progress = callback;
    }

    string url = "";

    void Update()
    {
      if (!isLoaded)
      {
        loadTime = Time.realtimeSinceStartup - startLoading;
        // With loadTime = 3.4 the remaining 13.6 is formatted as "14".
        string loadTimeStr = (loadTimeMax - loadTime).ToString("00");
        // Reports start only after the first 2 seconds and fire once per change of the displayed
        // seconds, not every frame.
        if ((loadTimeMax - loadTime < loadTimeMax - 2) && (loadTimeStrLast != loadTimeStr))
        {
          Dbg.Log("Restarting connection via: " + loadTimeStr, Color.green);
          loadTimeStrLast = loadTimeStr;
          progress?.Invoke(loadTimeStr);
        }
        
        if (loadTime > loadTimeMax && !isShownCheckNetworkMessage)
        {
          // The flag keeps the failure path from running a second time before the object is
          // actually gone.
          isShownCheckNetworkMessage = true;

          InitLoadWaitTimer();
          CyvibexController.HideWaitingIndicator();
          // Unity destroys objects at the end of the frame, so the lines after this still run on
          // this instance.
          DestroyInstance();
          OnLoaded?.Invoke(false);
          if (!blockShowErrorMessage)
            DownloadScript.DownloadFailedCheckNetworkMessage("WebView load", false);
          response?.Invoke(string.Empty);
          Dbg.LogShowOnScreen($"Webview loading longer than {loadTimeMax} sec, interrupted, progress = " 
            + (webViewObject != null ? webViewObject.Progress().ToString() + "%" : string.Empty));
        }
      }
    }
  }
