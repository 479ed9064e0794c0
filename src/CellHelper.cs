using System.Collections.Generic;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cell helper.
/// </summary>
public class CellHelper : MonoBehaviour
{
    private Vector2 cellSize;
 
    private List<GameObject> sprObjsList = new List<GameObject>();


    /// <summary>
    /// Sets the size of the cell.
    /// </summary>
    /// <value>The size of the cell.</value>
    public Vector2 CellSize
    {
        // Write-only; set it before adding sprites, since positions are worked out as each sprite
        // is added.
        set
        {
            cellSize = value;
        }
    }

    /// <summary>
    /// Adds the new spr.
    /// </summary>
    /// <param name="sprObj">Spr object.</param>
    public void AddNewSpr(GameObject sprObj)
    {
    
        // The scale is reset after parenting so that inherited scale does not change the sprite
        // size.
        sprObj.transform.SetParent(transform);
        sprObj.transform.localScale = Vector3.one;
        
        sprObjsList.Add(sprObj);
        SetLocPos();
    }

   
    /// <summary>
    /// Sets the local position.
    /// </summary>
    private void SetLocPos()
    {
        // Every sprite is placed again on each add, using world-space renderer bounds.
        for (int i = 0; i < sprObjsList.Count; i++)
        {
            Vector2 thisSprBounds = sprObjsList[i].GetComponent<Renderer>().bounds.size;
            // The first sprite's top lines up with the cell top; e.g. a 100-high cell and a
            // 40-high sprite give y = 30.
            float newYlocPos = cellSize.y / 2f - thisSprBounds.y / 2f;
            if (i > 0)
            {
                Vector2 prevSprBounds = sprObjsList[i - 1].GetComponent<Renderer>().bounds.size;
                // Each later sprite's top meets the previous sprite's bottom.
                newYlocPos = sprObjsList[i - 1].transform.localPosition.y - prevSprBounds.y / 2f - thisSprBounds.y / 2f;
            }
            sprObjsList[i].transform.localPosition = new Vector3(0, newYlocPos, -1);
        }
    }
}
