/*
 * Draws what SunTextBase keeps through a UI Text on the same object, found or added on first use;
 * the base's setters end in Apply, which copies the whole state onto that Text.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An ISunText drawn by a UI Text on the same object (with its own Canvas when EnableCanvas or
/// canvasOverrideSorting is set). The Text shows the laid-out font size and the current state.
/// </summary>
public class SunTextUI : SunTextBase
{
	Text _ui;

	Text UI
	{
		get
		{
			if (_ui == null) _ui = GetComponent<Text>();
			if (_ui == null) _ui = gameObject.AddComponent<Text>();
			return _ui;
		}
	}

	/// <summary>
	/// Reading or setting either canvas property below adds a Canvas to the object when it has
	/// none.
	/// </summary>
	Canvas Canvas
	{
		get
		{
			var c = GetComponent<Canvas>();
			return c != null ? c : gameObject.AddComponent<Canvas>();
		}
	}

	public override RectTransform rectTransform
	{
		get
		{
			var rt = transform as RectTransform;
			return rt != null ? rt : gameObject.AddComponent<RectTransform>();
		}
	}

	/// <summary>
	/// LaidOutFontSize first reruns the layout when a setter marked it dirty, so the Text gets the
	/// fitted size rather than the configured maximum.
	/// </summary>
	protected override void Apply()
	{
		var ui = UI;
		ui.text = text;
		ui.color = color;
		ui.fontSize = LaidOutFontSize;
		ui.alignment = alignment;
		ui.fontStyle = fontStyle;
		ui.lineSpacing = lineSpacing;
		ui.alignByGeometry = alignByGeometry;
		ui.horizontalOverflow = horizontalOverflow;
		ui.verticalOverflow = verticalOverflow;
		ui.enabled = Visible;
	}

	public override void SetFont(string fontName)
	{
		Font font = Resources.Load<Font>(fontName);
		// A font not found under Resources gives a new Font that carries only the name.
		if (font == null) font = new Font();
		font.name = fontName;
		UI.font = font;
	}

	public override void SetShadow(Color color, Vector2 distance = default(Vector2))
	{
		var shadow = GetComponent<Shadow>();
		// Outline derives from Shadow, so a found Outline is kept and a separate Shadow is added;
		// a zero distance gives the offset (1, -1).
		if (shadow == null || shadow is Outline) shadow = gameObject.AddComponent<Shadow>();
		shadow.effectColor = color;
		shadow.effectDistance = distance == default(Vector2) ? new Vector2(1f, -1f) : distance;
	}

	public override void SetOutline(Color color)
	{
		var outline = GetComponent<Outline>();
		if (outline == null) outline = gameObject.AddComponent<Outline>();
		outline.effectColor = color;
	}

	public override bool canvasOverrideSorting { get { return Canvas.overrideSorting; } set { Canvas.overrideSorting = value; } }
	public override bool EnableCanvas { get { return Canvas.enabled; } set { Canvas.enabled = value; } }
}
