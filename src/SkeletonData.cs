using UnityEngine;
using Cyvibex.Models.TaskParts;

/// <summary>
/// What SpineLoader gathers to build one Spine skeleton at run time: the atlas pages and their
/// names, the atlas text, the skeleton JSON, and the scale and canvas found for it. A value type:
/// callers fill it through array elements.
/// </summary>
public struct SkeletonData
{
    public string name;
    /// <summary>Atlas page names, one per texture (file names without extension).</summary>
    public string[] names;
    public Texture2D[] atlasTextures;
    /// <summary>The .atlas text.</summary>
    public string AtlasMap;
    /// <summary>The skeleton's JSON.</summary>
    public string jsonSpine;
    public string[] anims_name;
    public bool AllInOne;
    public animBinding[] animBindings;
    /// <summary>World scale applied when the JSON is parsed.</summary>
    public float scale;
    /// <summary>Size of the skeleton's drawing canvas (its bounding box), and its centre with and without the root offset.</summary>
    public Vector2 canvasSize;
    public Vector2 canvasCentre;
    public Vector2 originCentre;
}
