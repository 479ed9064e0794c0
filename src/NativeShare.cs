/*
 * Offers static sharing entry points that here do nothing beyond logging that sharing is not set
 * up; this code never reads the static fields.
 */
using UnityEngine;

public class NativeShare : MonoBehaviour {

	///<Summary>
	///These are the setable values. 
	///</Summary>
	public static string subject, ShareMessage;
	public static string url;
	public static string ScreenshotName = "screenshot.png";

	public static void ShareScreenshotWithText(){
	}

	public static void Share(MonoBehaviour anyObj, string path = "", string text = "", string address = "", string subject = "") {
		Debug.Log("No sharing set up for this platform.");
	}
}
