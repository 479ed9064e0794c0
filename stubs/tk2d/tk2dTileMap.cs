// Stand-in for 2D Toolkit's tile map (no tiles are drawn here): the map's size and partition size as set.
using UnityEngine;

public class tk2dTileMap : MonoBehaviour
{
	public int width, height;
	public int partitionSizeX, partitionSizeY;
}
