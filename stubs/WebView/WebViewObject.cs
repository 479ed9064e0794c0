// Stand-in for the gree unity-webview plug-in's WebView.WebViewObject (a native browser view): no
// browser to show or run scripts here, but a page is fetched as the plug-in's view would fetch it
// (file:// from disk, http(s) over the network) and, on a later frame, reported as the plug-in does:
// started, then loaded with its URL, or an error (an HTTP error with its status code). A new URL
// replaces the one still loading. It keeps what is set (margins, visibility) so it reads back.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace WebView
{
	public class WebViewObject : MonoBehaviour
	{
		// Set by the app before Init (a flag of the app's copy of the plug-in).
		public bool isCyvibexMode;

		Action<string> onJS, onError, onHttpError, onLoaded, onStarted, onHooked, onCookies;
		bool visibility;
		bool interactionEnabled = true;
		int marginLeft, marginTop, marginRight, marginBottom;
		string url;
		WebExchange loading;
		int progress;

		public void Init(Action<string> cb = null, Action<string> err = null, Action<string> httpErr = null,
			Action<string> ld = null, Action<string> started = null, Action<string> hooked = null,
			Action<string> cookies = null, bool transparent = false, bool zoom = true, string ua = "",
			int radius = 0, bool separated = false, bool enableWKWebView = true, int androidForceDarkMode = 0,
			bool useCustomHeaders = false, bool disableUiOnCall = false, bool cached = false)
		{
			onJS = cb; onError = err; onHttpError = httpErr; onLoaded = ld;
			onStarted = started; onHooked = hooked; onCookies = cookies;
		}

		public void LoadURL(string url)
		{
			this.url = url;
			progress = 0;
			onStarted?.Invoke(url);
			loading = new WebExchange("GET", url, null, null, null, 30);
		}

		void Update()
		{
			if (loading == null || !loading.Finished) return;
			var done = loading;
			loading = null;
			if (done.IsProtocolError) onHttpError?.Invoke(done.StatusCode.ToString());
			else if (done.Error != null) onError?.Invoke(done.Error);
			else
			{
				progress = 100;
				onLoaded?.Invoke(url);
			}
		}

		// No page is shown, so scripts have nothing to run in.
		public void EvaluateJS(string js) { }

		public void SetMargins(int left, int top, int right, int bottom)
		{
			marginLeft = left; marginTop = top; marginRight = right; marginBottom = bottom;
		}

		public void SetVisibility(bool v) { visibility = v; }

		public void SetInteractionEnabled(bool enabled) { interactionEnabled = enabled; }

		public void GoBack() { }

		public void GoForward() { }

		public void Reload() { if (url != null) LoadURL(url); }

		public void ClearCookies() { }

		// Load progress in percent of the page that loads now.
		public int Progress()
		{
			if (loading == null) return progress;
			return loading.Expected > 0 ? (int)(100 * loading.Received / loading.Expected) : 0;
		}
	}
}
