using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The app's text object, whatever draws it. Sizes and positions are in the parent's local units;
/// character indices count the parsed text (rich-text tags removed).
/// </summary>
public interface ISunText
{
	string text { get; set; }
	Color color { get; set; }
	int fontSize { get; }
	/// <summary>A fixed font size.</summary>
	void FontSize(float size);
	/// <summary>The largest size from min to max at which the text fits its container.</summary>
	void FontSize(float minSize, float maxSize);
	Vector2 TextContainerSize { get; set; }
	Vector2 Pivot { get; set; }
	Transform transf { get; }
	GameObject gameObj { get; }
	RectTransform rectTransform { get; }
	float preferredWidth { get; }
	float preferredHeight { get; }
	float renderedWidth { get; }
	float renderedHeight { get; }
	TextAnchor alignment { get; set; }
	FontStyle fontStyle { get; set; }
	float lineSpacing { get; set; }
	float characterSpacing { get; set; }
	bool alignByGeometry { get; set; }
	HorizontalWrapMode horizontalOverflow { get; set; }
	VerticalWrapMode verticalOverflow { get; set; }
	bool canvasOverrideSorting { get; set; }
	bool EnableCanvas { get; set; }
	bool Visible { get; set; }
	string TextLinkColor { get; set; }
	bool NotBoxColliderForAllTextOnTextLink { get; set; }

	void Init(Vector2 size, float fontSize, Color color, string text, TextAnchor alignment = TextAnchor.MiddleCenter, Vector2? pivot = null);
	void Init(Vector2 size, float minFontSize, float maxFontSize, Color color, string text, TextAnchor alignment = TextAnchor.MiddleCenter, Vector2? pivot = null);
	void SetFont(string fontName);
	void SetShadow(Color color, Vector2 distance = default(Vector2));
	void SetOutline(Color color);
	Tweener DoColor(Color color, float duration = 0.3f, Action onComplete = null);
	void DoColorKill();
	Bounds GetPhraseBounds(int startIdx, int endIdx);
	Vector3 GetCharPosition(int idx);
	string GetParsedText();
	string GetHyphenedText();
	Vector2 GetPreferredValues(string text);
	void ForceMeshUpdate();
	void SetCharsInfo();
	void AddBoxCollider();
}
