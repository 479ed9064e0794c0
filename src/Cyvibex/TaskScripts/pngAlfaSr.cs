using UnityEngine;

namespace Cyvibex.TaskScripts
{
    /// <summary>The painting state of one colouring picture: its painted colours, whether it was painted, and the texture's scale.</summary>
    public struct pngAlfaSr
    {
        public Color32[] colors;
        public bool isWasPaint;
        public float scaleTex;
    }
}
