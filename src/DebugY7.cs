/*
 * Holds inspector-editable scaling, blur and colour settings with no behaviour of its own.
 */
using UnityEngine;



public class DebugY7 : MonoBehaviour
{
	public bool isBilinear = true;
	public int SizeFactor = 4;

	public int BlurMode;

	public bool RedCorrect = true;
	public bool MoreBlur;
	public bool ColorCorrect;
	public Color MultiColor;
}
