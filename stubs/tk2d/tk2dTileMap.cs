// Stand-in for 2D Toolkit's tile map (no tiles are drawn here): the map's size and partition size as set.
using UnityEngine;

public class tk2dTileMap : MonoBehaviour
{
	public int width, height;
	public int partitionSizeX, partitionSizeY;
}

// The app's files name these namespaces in using directives but use nothing from them.
namespace tk2dRuntime.TileMap { }
namespace tk2dUI { }
