/*
 * Serializable result part holding one painted image's id, colour data, SVG, base64 PNG, paint
 * flags and imgTs.
 */
using System;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class ColorizedImageData : TaskResultPart
    {
        public int imageId;
        public string colors;
        public string svg;
        public string base64EncodedPng;
        public bool isPainted;
		public ulong imgTs;
        public bool isNewPainted;
    }
}
