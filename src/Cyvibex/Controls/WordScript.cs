using System.Collections.Generic;
using UnityEngine;

namespace Cyvibex.Controls
{
    /// <summary>
    /// A word tile of the unjumble-words task (the word counterpart of LetterScript). It keeps its index
    /// and mark group, collects the tiles its collider touches while dragged, turns on request
    /// (bStartRotate) and is tipped over when done.
    /// </summary>
    public class WordScript : MonoBehaviour
    {
        public int inxWord;
        public int iMarkGroup;
        public bool Dragged;
        public bool bStartRotate;
        public List<GameObject> listCollisionObjs = new List<GameObject>();

        /// <summary>A tile fixed in place from the start (marked done); it cannot be dragged.</summary>
        public bool isMarkDef { get; private set; }

        float rotated;

        public void ClearListColl()
        {
            listCollisionObjs.Clear();
        }

        /// <summary>Fixes the tile in place and tips it 270 degrees about X, like a done letter.</summary>
        public void MarkDone()
        {
            isMarkDef = true;
            transform.Rotate(270f, 0f, 0f);
        }

        void Update()
        {
            // A started turn spins the tile once round its Y axis in half a second.
            if (!bStartRotate) return;
            float step = Mathf.Min(720f * Time.deltaTime, 360f - rotated);
            transform.Rotate(0f, step, 0f);
            rotated += step;
            if (rotated >= 360f) { bStartRotate = false; rotated = 0f; }
        }

        void OnTriggerEnter(Collider other)
        {
            if (Dragged && other.name.IndexOf("word_") > -1 && !listCollisionObjs.Contains(other.gameObject)) listCollisionObjs.Add(other.gameObject);
        }

        void OnTriggerExit(Collider other)
        {
            listCollisionObjs.Remove(other.gameObject);
        }
    }
}
