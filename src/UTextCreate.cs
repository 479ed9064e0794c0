using UnityEngine;
using UnityEngine.UI;

/// <summary>Makes the app's text objects.</summary>
public static class UTextCreate
{
	/// <summary>Texts are UI Texts here, not Super Text Mesh ones.</summary>
	public static readonly bool isSTM = false;

	/// <summary>Rich-text colour tags: ColorOpenTag + "#rrggbb>" ... ColorCloseTag.</summary>
	public const string ColorOpenTag = "<color=";
	public const string ColorCloseTag = "</color>";

	/// <summary>
	/// A child text object of the parent at its local origin, centred, white on a 100x100 box.
	/// visible keeps the object shown in the editor's hierarchy; a scrolling text stays maskable
	/// so a scroll area's mask clips it.
	/// </summary>
	public static ISunText CreateUiTextGO(GameObject parent, string name, bool visible = false, bool isScrollingText = false)
	{
		var go = new GameObject(name, typeof(RectTransform));
		go.hideFlags = visible ? HideFlags.None : HideFlags.HideInHierarchy;
		go.transform.SetParent(parent.transform, false);
		go.transform.localPosition = Vector3.zero;
		go.transform.localScale = Vector3.one;
		var sunText = go.AddComponent<SunTextUI>();
		(go.GetComponent<Text>() ?? go.AddComponent<Text>()).maskable = isScrollingText;
		return sunText;
	}
}
