/*
 * Plain holder for a background image path and the scale, anchor and fit settings that layout code
 * reads. It has no JSON constructor.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class BackgroundImage : TaskPart
    {
        public string bgPath;
        public bool scaleHeight;
        public string anchor;
        public string fit;

        public BackgroundImage() { }
    }
}
