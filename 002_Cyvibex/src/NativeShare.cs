using UnityEngine;

public class NativeShare : MonoBehaviour {

	///<Summary>
	///These are the setable values. 
	///</Summary>
	public static string subject, ShareMessage;
	public static string url;
	public static string ScreenshotName = "screenshot.png";

	/// <summary>
	/// Placeholder with no sharing behavior on this platform.
	/// </summary>
	public static void ShareScreenshotWithText(){
	}

	/// <summary>
	/// Shares the file at path (an image) or, without one, the text, through the platform's sharing.
	/// </summary>
	public static void Share(MonoBehaviour anyObj, string path = "", string text = "", string address = "", string subject = "") {
		PlatformAPIs.ShareFile(text, subject, path, address, string.IsNullOrEmpty(path) ? PlatformAPIs.ShareFileType.Text : PlatformAPIs.ShareFileType.Image);
	}
}
