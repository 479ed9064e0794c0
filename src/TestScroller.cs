/*
 * Builds a horizontal scroller test. Start creates a collider area as wide as the screen and a
 * third of its height. It lines up seven flag quads in it from x 0 rightwards, then hands the area
 * to ScrollingHelper along with the distance between cell centres. Update then advances scrolling
 * each frame.
 */
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using UnityEngine.UI;

public class TestScroller : CyvibexController
{       
    private ScrollingHelper scrollingHelper; 

    private void Start () 
	{
        Debug.Log("TestScroller scene loaded.");
        float padd = ScreenHeight * 0.025f;
        GameObject scrollerViewArea = new GameObject("ScrollerViewArea");
        Vector2 scrollAreaSize = new Vector2(ScreenWidth, ScreenHeight / 3f);
        scrollerViewArea.AddComponent<BoxCollider>().size = scrollAreaSize;
        scrollerViewArea.transform.localPosition = new Vector3(0, 0);
        Vector2 cellSize = new Vector2(ScreenHeight / 4, ScreenHeight / 4);
        float distLocX = padd * 2;
        GameObject[] cellObj = new GameObject[7];
        for (int i = 0; i < cellObj.Length; i++)
        {
            cellObj[i] = TaskUtils.CreateSpriteQuad((Texture2D)Resources.Load("Textures/Flags/en"), cellSize);
            cellObj[i].AddComponent<BoxCollider>().size = cellSize;
            cellObj[i].transform.SetParent(scrollerViewArea.transform);
            cellObj[i].transform.localPosition = new Vector3(-scrollerViewArea.transform.localPosition.x + i * (cellSize.x + distLocX), 0, -1);
        }
        // The pitch between the first two cells. With ScreenHeight 800, padd is 20, cells are 200
        // wide and the gap is 40, so spac is 240; a single cell gives 0.
        float spac = cellObj.Length > 1 ? cellObj[1].transform.localPosition.x - cellObj[0].transform.localPosition.x : 0;
        scrollingHelper = scrollerViewArea.AddComponent<ScrollingHelper>();        
        scrollingHelper.SetScrollController(DirectionMode.Horizontal, scrollAreaSize, false, false, 0f, spac, null, false, false, default(Color));
    }

    void Update()
    {
        scrollingHelper.UpdateScrolling();

    }
}
