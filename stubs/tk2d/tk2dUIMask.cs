// Stand-in for 2D Toolkit's tk2dUIMask (no depth buffer here): a sized, anchored rectangle with an optional box collider.
using UnityEngine;

public class tk2dUIMask : MonoBehaviour
{
	public Vector2 size = Vector2.one;
	public float depth = 1;
	public tk2dBaseSprite.Anchor anchor = tk2dBaseSprite.Anchor.MiddleCenter;
	public bool createBoxCollider = true;

	/// <summary>With no mesh to draw, only the collider (when asked for) takes the mask's rectangle.</summary>
	public void Build()
	{
		if (!createBoxCollider) return;
		int col = (int)anchor % 3, row = (int)anchor / 3;
		var box = GetComponent<BoxCollider>();
		if (box == null) box = gameObject.AddComponent<BoxCollider>();
		box.center = new Vector3((1 - col) * size.x / 2, (1 - row) * size.y / 2, 0);
		box.size = new Vector3(size.x, size.y, depth);
	}
}
