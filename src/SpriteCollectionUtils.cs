using UnityEngine;

/// <summary>
/// Builds a 2D Toolkit sprite collection at run time from loaded textures: the textures are packed
/// side by side into one atlas, each becomes a sprite named by its name, and a sliced sprite of the
/// collection is returned as the template object that callers copy, resize and drag.
/// </summary>
public static class SpriteCollectionUtils
{
	/// <summary>Holds a created collection and frees its atlas with its owner.</summary>
	class CreatedCollection : MonoBehaviour
	{
		public tk2dSpriteCollectionData data;

		void OnDestroy()
		{
			if (data != null && data.texture != null) Object.Destroy(data.texture);
		}
	}

	static GameObject lastCollectionObj;

	/// <summary>
	/// Null when there is nothing to pack or, with requireAll, when a texture is missing. readWrite keeps
	/// the atlas pixels readable.
	/// </summary>
	public static GameObject CreateCollection(Texture2D[] textures, string[] names, bool readWrite = false, bool requireAll = false)
	{
		if (textures == null || names == null || textures.Length == 0) return null;
		int width = 0, height = 1;
		for (int i = 0; i < textures.Length; i++)
		{
			if (textures[i] == null)
			{
				if (requireAll) return null;
				continue;
			}
			width += textures[i].width;
			height = Mathf.Max(height, textures[i].height);
		}
		if (width == 0) return null;

		var atlas = new Texture2D(width, height, TextureFormat.ARGB32, false);
		atlas.SetPixels(new Color[width * height]);
		var regions = new Rect[textures.Length];
		int x = 0;
		for (int i = 0; i < textures.Length; i++)
		{
			var t = textures[i];
			if (t == null) { regions[i] = new Rect(x, 0, 1, 1); continue; }
			var px = t.GetPixels(0, 0, t.width, t.height);
			for (int j = 0; j < t.height; j++)
				for (int k = 0; k < t.width; k++)
					atlas.SetPixel(x + k, j, px[j * t.width + k]);
			// Regions count from the atlas' top-left, as 2D Toolkit's do.
			regions[i] = new Rect(x, height - t.height, t.width, t.height);
			x += t.width;
		}
		atlas.Apply(false, !readWrite);
		atlas.name = "RuntimeCollection";

		var data = tk2dSpriteCollectionData.CreateFromTexture(atlas, tk2dSpriteCollectionSize.ForTk2dCamera(), names, regions, null);
		lastCollectionObj = new GameObject("SpriteCollection");
		lastCollectionObj.AddComponent<CreatedCollection>().data = data;

		var go = new GameObject("SpriteCollectionPrefab");
		var spr = go.AddComponent<tk2dSlicedSprite>();
		go.AddComponent<MeshRenderer>(); // 2D Toolkit draws its sprites as meshes
		go.AddComponent<MeshFilter>();
		spr.SetSprite(data, 0);
		// A box of the sprite's size for callers that read it; it takes no tap: callers whose copies are tapped add their own.
		var box = go.AddComponent<BoxCollider>();
		box.size = spr.dimensions;
		box.enabled = false;
		// Kinematic, as the text tiles' template gets it: copies dragged over a trigger are reported to it.
		var rb = go.AddComponent<Rigidbody>();
		rb.useGravity = false;
		rb.isKinematic = true;
		return go;
	}

	/// <summary>Gives the last created collection to the owner, so it lives and is freed with it.</summary>
	public static void SetCreatedCollection(GameObject owner, string name = "")
	{
		if (lastCollectionObj == null || owner == null) return;
		if (!string.IsNullOrEmpty(name)) lastCollectionObj.name = name;
		lastCollectionObj.transform.SetParent(owner.transform, false);
		lastCollectionObj = null;
	}
}
