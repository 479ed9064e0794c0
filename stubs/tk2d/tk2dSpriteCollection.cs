// Stand-in for 2D Toolkit's sprite collections (no atlas art here): named sprite definitions with sizes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One sprite of a collection: its name and its untrimmed local bounds (center, size) in world units.</summary>
public class tk2dSpriteDefinition
{
	public string name;
	public Vector3[] untrimmedBoundsData = { Vector3.zero, new Vector3(1, 1, 0) };
	/// <summary>World units per texture pixel; sliced and tiled sprites give their dimensions in pixels.</summary>
	public Vector2 texelSize = Vector2.one;
}

/// <summary>How many pixels of a texture make one world unit.</summary>
public class tk2dSpriteCollectionSize
{
	public float pixelsPerMeter = 1;

	/// <summary>One pixel per unit, as the 2D Toolkit camera draws.</summary>
	public static tk2dSpriteCollectionSize ForTk2dCamera() { return new tk2dSpriteCollectionSize(); }
}

/// <summary>A list of sprite definitions looked up by name or index.</summary>
public class tk2dSpriteCollectionData
{
	public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
	public Texture texture;

	/// <summary>Index of the sprite with this name, -1 when the collection has none.</summary>
	public int GetSpriteIdByName(string name)
	{
		for (int i = 0; i < spriteDefinitions.Length; i++)
			if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name) return i;
		return -1;
	}

	/// <summary>Adds a definition (1x1 unit unless the caller sizes it) and returns its index.</summary>
	internal int AddDefinition(tk2dSpriteDefinition def)
	{
		var list = new List<tk2dSpriteDefinition>(spriteDefinitions);
		list.Add(def);
		spriteDefinitions = list.ToArray();
		return spriteDefinitions.Length - 1;
	}

	/// <summary>
	/// A collection cut from one texture: regions are pixel rectangles, anchors the pixel point (from the
	/// region's top-left) that becomes each sprite's origin.
	/// </summary>
	public static tk2dSpriteCollectionData CreateFromTexture(Texture texture, tk2dSpriteCollectionSize size, string[] names, Rect[] regions, Vector2[] anchors)
	{
		float ppm = size != null && size.pixelsPerMeter > 0 ? size.pixelsPerMeter : 1;
		var data = new tk2dSpriteCollectionData { texture = texture, spriteDefinitions = new tk2dSpriteDefinition[names.Length] };
		for (int i = 0; i < names.Length; i++)
		{
			float w = regions[i].width, h = regions[i].height;
			Vector2 a = anchors != null && i < anchors.Length ? anchors[i] : new Vector2(w / 2, h / 2);
			data.spriteDefinitions[i] = new tk2dSpriteDefinition
			{
				name = names[i],
				untrimmedBoundsData = new[] { new Vector3((w / 2 - a.x) / ppm, (a.y - h / 2) / ppm, 0), new Vector3(w / ppm, h / ppm, 0) },
				texelSize = new Vector2(1 / ppm, 1 / ppm),
			};
		}
		return data;
	}
}
