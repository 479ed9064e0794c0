// Stand-in for 2D Toolkit's sprites (no renderer here): the values set read back; sizes come from sprite definitions.
using UnityEngine;

/// <summary>What all 2D Toolkit sprites share: collection, current sprite, colour, scale and bounds.</summary>
public abstract class tk2dBaseSprite : MonoBehaviour
{
	public enum Anchor { LowerLeft, LowerCenter, LowerRight, MiddleLeft, MiddleCenter, MiddleRight, UpperLeft, UpperCenter, UpperRight }

	tk2dSpriteCollectionData collection;
	int spriteId;
	Color spriteColor = Color.white;
	Vector3 spriteScale = Vector3.one;

	/// <summary>The sprite's collection; a sprite never given one has an empty one of its own.</summary>
	public tk2dSpriteCollectionData Collection
	{
		get { if (collection == null) collection = new tk2dSpriteCollectionData(); return collection; }
		set { collection = value; Build(); }
	}
	public Color color { get { return spriteColor; } set { spriteColor = value; } }
	public Vector3 scale { get { return spriteScale; } set { spriteScale = value; Build(); } }

	public bool FlipX
	{
		get { return spriteScale.x < 0; }
		set { spriteScale.x = value ? -Mathf.Abs(spriteScale.x) : Mathf.Abs(spriteScale.x); Build(); }
	}
	public bool FlipY
	{
		get { return spriteScale.y < 0; }
		set { spriteScale.y = value ? -Mathf.Abs(spriteScale.y) : Mathf.Abs(spriteScale.y); Build(); }
	}

	/// <summary>The definition shown now; a sprite that was never given one shows a 1x1 unnamed one.</summary>
	public tk2dSpriteDefinition CurrentSprite
	{
		get
		{
			if (collection == null || spriteId < 0 || spriteId >= collection.spriteDefinitions.Length || collection.spriteDefinitions[spriteId] == null)
				return blank;
			return collection.spriteDefinitions[spriteId];
		}
	}
	static readonly tk2dSpriteDefinition blank = new tk2dSpriteDefinition { name = "" };

	public int GetSpriteIdByName(string name) { return Collection.GetSpriteIdByName(name); }

	/// <summary>Shows the named sprite; a name the collection lacks (no art here) gets a 1x1 definition of that name.</summary>
	public void SetSprite(string spriteName)
	{
		int id = Collection.GetSpriteIdByName(spriteName);
		if (id < 0) id = collection.AddDefinition(new tk2dSpriteDefinition { name = spriteName });
		SetSprite(id);
	}

	/// <summary>Shows the sprite with this index; an index past the collection's end gets 1x1 unnamed definitions.</summary>
	public void SetSprite(int newSpriteId)
	{
		while (Collection.spriteDefinitions.Length <= newSpriteId) collection.AddDefinition(new tk2dSpriteDefinition { name = "" });
		spriteId = newSpriteId;
		Build();
	}

	public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId) { collection = newCollection; SetSprite(newSpriteId); }

	/// <summary>Local bounds of what the sprite draws (scale applied).</summary>
	public Bounds GetBounds()
	{
		Vector3 c, s;
		LocalRect(out c, out s);
		return new Bounds(Vector3.Scale(c, spriteScale), Abs(Vector3.Scale(s, spriteScale)));
	}

	/// <summary>Center and size of the drawn area before scale; sliced and tiled sprites take theirs from dimensions.</summary>
	protected virtual void LocalRect(out Vector3 center, out Vector3 size)
	{
		var def = CurrentSprite;
		center = def.untrimmedBoundsData[0];
		size = def.untrimmedBoundsData[1];
	}

	/// <summary>Rebuilds after a change; with no mesh here only the box collider (if the sprite keeps one) follows.</summary>
	public virtual void Build() { }

	/// <summary>A definition's size in its texture's pixels.</summary>
	protected static Vector2 PixelSize(tk2dSpriteDefinition def)
	{
		Vector3 s = def.untrimmedBoundsData[1];
		return new Vector2(s.x / def.texelSize.x, s.y / def.texelSize.y);
	}

	protected static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

	/// <summary>Center of a w x h rectangle whose anchor point sits at the origin.</summary>
	protected static Vector3 AnchorCenter(Anchor anchor, float w, float h)
	{
		int col = (int)anchor % 3, row = (int)anchor / 3;   // col: 0 left, 1 center, 2 right; row: 0 lower, 1 middle, 2 upper
		return new Vector3((1 - col) * w / 2, (1 - row) * h / 2, 0);
	}
}

/// <summary>A plain sprite: its size is its definition's size times scale.</summary>
public class tk2dSprite : tk2dBaseSprite
{
}

/// <summary>A nine-sliced sprite stretched to dimensions (in pixels of its collection).</summary>
public class tk2dSlicedSprite : tk2dBaseSprite
{
	Vector2? dims;
	Anchor spriteAnchor = Anchor.MiddleCenter;
	bool createBoxCollider;

	public float borderLeft, borderRight, borderTop, borderBottom;

	/// <summary>Until set, the current sprite's own size in pixels.</summary>
	public Vector2 dimensions { get { return dims ?? PixelSize(CurrentSprite); } set { dims = value; Build(); } }
	public Anchor anchor { get { return spriteAnchor; } set { spriteAnchor = value; Build(); } }
	public bool CreateBoxCollider { get { return createBoxCollider; } set { createBoxCollider = value; Build(); } }

	public void SetBorder(float left, float bottom, float right, float top)
	{
		borderLeft = left; borderBottom = bottom; borderRight = right; borderTop = top;
		Build();
	}

	protected override void LocalRect(out Vector3 center, out Vector3 size)
	{
		Vector2 texel = CurrentSprite.texelSize, d = dimensions;
		size = new Vector3(d.x * texel.x, d.y * texel.y, 0);
		center = AnchorCenter(spriteAnchor, size.x, size.y);
	}

	public override void Build()
	{
		if (!createBoxCollider) return;
		var box = GetComponent<BoxCollider>();
		if (box == null) box = gameObject.AddComponent<BoxCollider>();
		Bounds b = GetBounds();
		box.center = new Vector3(b.center.x, b.center.y, box.center.z);
		box.size = new Vector3(b.size.x, b.size.y, box.size.z);
	}
}

/// <summary>A sprite repeated to fill dimensions (in pixels of its collection), centred on its origin.</summary>
public class tk2dTiledSprite : tk2dBaseSprite
{
	Vector2? dims;

	/// <summary>Until set, the current sprite's own size in pixels.</summary>
	public Vector2 dimensions { get { return dims ?? PixelSize(CurrentSprite); } set { dims = value; Build(); } }

	protected override void LocalRect(out Vector3 center, out Vector3 size)
	{
		Vector2 texel = CurrentSprite.texelSize, d = dimensions;
		size = new Vector3(d.x * texel.x, d.y * texel.y, 0);
		center = Vector3.zero;
	}
}
