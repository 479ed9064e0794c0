using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The state and layout of an ISunText: what is set is kept here and handed to the renderer by
/// Apply. The layout estimates glyph widths from the font size (a space 0.28 em, narrow glyphs
/// such as i, l, t, r 0.3 em, a capital 0.65 em, other glyphs 0.52 em, bold 8% wider) and lines
/// 1.15 em times lineSpacing, wraps at spaces when the text wraps, and places the lines in the
/// container by alignment and pivot.
/// </summary>
public abstract class SunTextBase : MonoBehaviour, ISunText
{
	public enum TextFitMode { None, FitEachLine }

	static readonly Regex tagRx = new Regex("<[^<>]+>");

	// what is set is serialized, so a cloned text keeps it
	[SerializeField] string _text = "";
	[SerializeField] Color _color = Color.white;
	[SerializeField] int _fontSize = 30, _minSize = 30, _maxSize = 30;
	[SerializeField] bool _bestFit;
	[SerializeField] TextAnchor _alignment = TextAnchor.MiddleCenter;
	[SerializeField] FontStyle _fontStyle = FontStyle.Normal;
	[SerializeField] float _lineSpacing = 1f, _charSpacing;
	[SerializeField] bool _alignByGeometry, _visible = true;
	[SerializeField] HorizontalWrapMode _hOverflow = HorizontalWrapMode.Wrap;
	[SerializeField] VerticalWrapMode _vOverflow = VerticalWrapMode.Truncate;
	Tweener _colorTw;

	// layout of the shown characters: local centre and size of each, and the lines as index ranges
	string _shown = "";
	readonly List<Vector2> _charPos = new List<Vector2>(), _charSize = new List<Vector2>();
	readonly List<Vector2Int> _lines = new List<Vector2Int>();
	Vector2 _blockSize;
	bool _dirty = true;

	public string TextLinkColor { get; set; } = "#0000ffff";
	public bool NotBoxColliderForAllTextOnTextLink { get; set; }

	/// <summary>Hands the current state to whatever draws the text.</summary>
	protected abstract void Apply();
	public abstract RectTransform rectTransform { get; }
	public abstract void SetFont(string fontName);
	public abstract void SetShadow(Color color, Vector2 distance = default(Vector2));
	public abstract void SetOutline(Color color);
	public abstract bool canvasOverrideSorting { get; set; }
	public abstract bool EnableCanvas { get; set; }

	void Changed() { _dirty = true; Apply(); }

	public string text { get { return _text; } set { _text = value ?? ""; Changed(); } }
	public Color color { get { return _color; } set { _color = value; Apply(); } }
	public int fontSize { get { Layout(); return _fontSize; } }
	public void FontSize(float size) { _bestFit = false; _minSize = _maxSize = _fontSize = Mathf.Max(1, Mathf.RoundToInt(size)); Changed(); }
	public void FontSize(float minSize, float maxSize)
	{
		_bestFit = true;
		_minSize = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(minSize, maxSize)));
		_maxSize = Mathf.Max(_minSize, Mathf.RoundToInt(Mathf.Max(minSize, maxSize)));
		Changed();
	}

	public Vector2 TextContainerSize { get { return rectTransform.sizeDelta; } set { rectTransform.sizeDelta = value; Changed(); } }
	public Vector2 Pivot { get { return rectTransform.pivot; } set { rectTransform.pivot = value; Changed(); } }
	public Transform transf { get { return transform; } }
	public GameObject gameObj { get { return gameObject; } }
	public TextAnchor alignment { get { return _alignment; } set { _alignment = value; Changed(); } }
	public FontStyle fontStyle { get { return _fontStyle; } set { _fontStyle = value; Changed(); } }
	public float lineSpacing { get { return _lineSpacing; } set { _lineSpacing = value; Changed(); } }
	public float characterSpacing { get { return _charSpacing; } set { _charSpacing = value; Changed(); } }
	public bool alignByGeometry { get { return _alignByGeometry; } set { _alignByGeometry = value; Apply(); } }
	public HorizontalWrapMode horizontalOverflow { get { return _hOverflow; } set { _hOverflow = value; Changed(); } }
	public VerticalWrapMode verticalOverflow { get { return _vOverflow; } set { _vOverflow = value; Apply(); } }
	public bool Visible { get { return _visible; } set { _visible = value; Apply(); } }

	public void Init(Vector2 size, float fontSize, Color color, string text, TextAnchor alignment = TextAnchor.MiddleCenter, Vector2? pivot = null)
	{
		Init(size, fontSize, fontSize, color, text, alignment, pivot);
		FontSize(fontSize);
	}

	public void Init(Vector2 size, float minFontSize, float maxFontSize, Color color, string text, TextAnchor alignment = TextAnchor.MiddleCenter, Vector2? pivot = null)
	{
		rectTransform.sizeDelta = size;
		rectTransform.pivot = pivot ?? new Vector2(0.5f, 0.5f);
		_alignment = alignment;
		_color = color;
		_text = text ?? "";
		FontSize(minFontSize, maxFontSize);
	}

	public Tweener DoColor(Color color, float duration = 0.3f, Action onComplete = null)
	{
		DoColorKill();
		_colorTw = DOTween.To(() => this.color, x => this.color = x, color, duration).SetTarget(this).OnComplete(() =>
		{
			_colorTw = null;
			if (onComplete != null) onComplete();
		});
		return _colorTw;
	}

	public void DoColorKill()
	{
		if (_colorTw != null) _colorTw.Kill();
		_colorTw = null;
	}

	/// <summary>The text without rich-text tags.</summary>
	public string GetParsedText() { return tagRx.Replace(_text, ""); }
	/// <summary>The characters as shown: parsed text without soft hyphens.</summary>
	public string GetHyphenedText() { Layout(); return _shown; }

	public float preferredWidth { get { Layout(); return NaturalWidth(_shown, _fontSize); } }
	public float preferredHeight { get { Layout(); return _blockSize.y; } }
	public float renderedWidth { get { Layout(); return _blockSize.x; } }
	public float renderedHeight { get { Layout(); return _blockSize.y; } }

	public Vector2 GetPreferredValues(string text)
	{
		Layout();
		string s = tagRx.Replace(text ?? "", "").Replace("\u00AD", "");
		return new Vector2(NaturalWidth(s, _fontSize), WrapLines(s, _fontSize, null) * LineHeight(_fontSize));
	}

	public Vector3 GetCharPosition(int idx)
	{
		Layout();
		if (_charPos.Count == 0) return Vector3.zero;
		Vector2 p = _charPos[Mathf.Clamp(idx, 0, _charPos.Count - 1)];
		return new Vector3(p.x, p.y, 0f);
	}

	public Bounds GetPhraseBounds(int startIdx, int endIdx)
	{
		Layout();
		if (_charPos.Count == 0) return new Bounds();
		int s = Mathf.Clamp(Mathf.Min(startIdx, endIdx), 0, _charPos.Count - 1), e = Mathf.Clamp(Mathf.Max(startIdx, endIdx), 0, _charPos.Count - 1);
		var b = new Bounds(_charPos[s], _charSize[s]);
		for (int i = s + 1; i <= e; i++)
			b.Encapsulate(new Bounds(_charPos[i], _charSize[i]));
		return b;
	}

	public void ForceMeshUpdate() { _dirty = true; Layout(); }
	public void SetCharsInfo() { ForceMeshUpdate(); }

	/// <summary>A box collider over the container, so the text can take clicks.</summary>
	public void AddBoxCollider()
	{
		var box = GetComponent<BoxCollider>();
		if (box == null) box = gameObject.AddComponent<BoxCollider>();
		Vector2 size = TextContainerSize, pivot = Pivot;
		box.size = new Vector3(size.x, size.y, 1f);
		box.center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
	}

	// ---- layout ----

	float CharWidth(char c, int size)
	{
		float em = c == ' ' || c == '\u00A0' ? 0.28f : "iljtfrI.,:;'!|()".IndexOf(c) >= 0 ? 0.3f : char.IsUpper(c) ? 0.65f : 0.52f;
		if (_fontStyle == FontStyle.Bold || _fontStyle == FontStyle.BoldAndItalic) em *= 1.08f;
		return size * em + _charSpacing * size / 100f;
	}

	float LineHeight(int size) { return size * 1.15f * _lineSpacing; }

	float NaturalWidth(string s, int size)
	{
		float max = 0f, w = 0f;
		foreach (char c in s)
		{
			if (c == '\n') { max = Mathf.Max(max, w); w = 0f; }
			else w += CharWidth(c, size);
		}
		return Mathf.Max(max, w);
	}

	/// <summary>Breaks s into lines at the container width (spaces first, then anywhere) and
	/// returns their count; the start and end index of each goes into lines when given.</summary>
	int WrapLines(string s, int size, List<Vector2Int> lines)
	{
		float maxW = _hOverflow == HorizontalWrapMode.Wrap ? rectTransform.sizeDelta.x : 0f;
		int count = 0, start = 0, lastSpace = -1;
		float w = 0f;
		for (int i = 0; i <= s.Length; i++)
		{
			if (i == s.Length || s[i] == '\n')
			{
				lines?.Add(new Vector2Int(start, i));
				count++;
				start = i + 1; lastSpace = -1; w = 0f;
				continue;
			}
			float cw = CharWidth(s[i], size);
			if (maxW > 0f && w + cw > maxW && i > start && s[i] != ' ')
			{
				int brk = lastSpace > start ? lastSpace : i;
				lines?.Add(new Vector2Int(start, brk));
				count++;
				start = brk == lastSpace ? brk + 1 : brk;
				lastSpace = -1;
				w = 0f;
				for (int j = start; j < i; j++) w += CharWidth(s[j], size);
			}
			if (s[i] == ' ') lastSpace = i;
			w += cw;
		}
		return count;
	}

	void Layout()
	{
		if (!_dirty) return;
		_dirty = false;
		_shown = GetParsedText().Replace("\u00AD", "");
		Vector2 box = rectTransform.sizeDelta;
		_fontSize = _maxSize;
		if (_bestFit)
		{
			// the largest size whose wrapped lines fit the container
			while (_fontSize > _minSize && (WrapLines(_shown, _fontSize, null) * LineHeight(_fontSize) > box.y
				|| (_hOverflow == HorizontalWrapMode.Overflow && NaturalWidth(_shown, _fontSize) > box.x)
				|| MaxWordWidth(_fontSize) > box.x))
				_fontSize--;
		}
		_lines.Clear(); _charPos.Clear(); _charSize.Clear();
		WrapLines(_shown, _fontSize, _lines);
		float lh = LineHeight(_fontSize), blockW = 0f;
		var widths = new float[_lines.Count];
		for (int l = 0; l < _lines.Count; l++)
		{
			for (int i = _lines[l].x; i < _lines[l].y; i++) widths[l] += CharWidth(_shown[i], _fontSize);
			blockW = Mathf.Max(blockW, widths[l]);
		}
		_blockSize = new Vector2(blockW, _lines.Count * lh);
		int col = (int)_alignment % 3, row = (int)_alignment / 3;   // col: left, center, right; row: upper, middle, lower
		Vector2 pivot = rectTransform.pivot;
		float left = -pivot.x * box.x, bottom = -pivot.y * box.y;
		float top = row == 0 ? bottom + box.y : row == 1 ? bottom + box.y / 2f + _blockSize.y / 2f : bottom + _blockSize.y;
		for (int i = 0; i < _shown.Length; i++) { _charPos.Add(Vector2.zero); _charSize.Add(Vector2.zero); }
		for (int l = 0; l < _lines.Count; l++)
		{
			float x = left + col * (box.x - widths[l]) / 2f, y = top - (l + 0.5f) * lh;
			for (int i = _lines[l].x; i < _lines[l].y; i++)
			{
				float cw = CharWidth(_shown[i], _fontSize);
				_charPos[i] = new Vector2(x + cw / 2f, y);
				_charSize[i] = new Vector2(cw, lh);
				x += cw;
			}
			// a break character (newline or the space a line was broken at) sits just after its line
			if (_lines[l].y < _shown.Length)
			{
				_charPos[_lines[l].y] = new Vector2(x, y);
				_charSize[_lines[l].y] = new Vector2(0f, lh);
			}
		}
	}

	float MaxWordWidth(int size)
	{
		float max = 0f;
		foreach (var word in _shown.Split(' ', '\n')) max = Mathf.Max(max, NaturalWidth(word, size));
		return max;
	}

	/// <summary>The current font size after fitting.</summary>
	protected int LaidOutFontSize { get { Layout(); return _fontSize; } }

	protected virtual void OnDestroy() { DoColorKill(); }
}
