// Stand-in for the gree unity-webview plug-in's WebView.WebViewObject (a native browser view): no
// browser here, so nothing loads and no callback fires; it keeps what is set (URL, margins,
// visibility) so it reads back, and the app's own load timeout handles the page never arriving.
using System;
using UnityEngine;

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

		public void Init(Action<string> cb = null, Action<string> err = null, Action<string> httpErr = null,
			Action<string> ld = null, Action<string> started = null, Action<string> hooked = null,
			Action<string> cookies = null, bool transparent = false, bool zoom = true, string ua = "",
			int radius = 0, bool separated = false, bool enableWKWebView = true, int androidForceDarkMode = 0,
			bool useCustomHeaders = false, bool disableUiOnCall = false, bool cached = false)
		{
			onJS = cb; onError = err; onHttpError = httpErr; onLoaded = ld;
			onStarted = started; onHooked = hooked; onCookies = cookies;
		}

		public void LoadURL(string url) { this.url = url; }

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

		public void Reload() { }

		public void ClearCookies() { }

		// Load progress in percent: nothing ever loads here.
		public int Progress() { return 0; }
	}
}
