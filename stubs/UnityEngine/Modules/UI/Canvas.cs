// Stand-in for Unity's UnityEngine.Canvas and CanvasRenderer (no UI renderer here): plain components
// that keep what is set.
using System;

namespace UnityEngine
{
    public enum RenderMode { WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { TexCoord1 = 1, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    /// <summary>Added with every UI Graphic (its RequireComponent); draws nothing here.</summary>
    public sealed class CanvasRenderer : Component { }
}
