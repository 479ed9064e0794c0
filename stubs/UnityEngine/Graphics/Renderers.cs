// Stand-in for Unity's UnityEngine.Renderer, MeshRenderer, SpriteRenderer, LineRenderer, Mesh and MeshFilter
// (no renderer here): plain components that keep what is set; bounds come from the mesh or sprite and the transform.
using System;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only two of Unity's values are here. Unity also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Camera = 0 and Object = 1, so the property's default of 0 has no name here.
    /// </summary>
    public enum MotionVectorGenerationMode { ForceNoMotion = 2 }
    /// <summary>
    /// Unity also has Tiled = 2.
    /// </summary>
    public enum SpriteDrawMode { Simple = 0, Sliced = 1 }
    public enum LineTextureMode { Tile = 1 }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { shared = new[] { value }; instanced = false; }
        }

        // Like Unity: the first read gives this renderer its own copies of the shared materials; a renderer
        // without one gets an instance of the default material.
        public Material material
        {
            get
            {
                Instance();
                if (shared.Length == 0 || shared[0] == null) material = new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" };
                return shared[0];
            }
            set { shared = new[] { value }; instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return (Material[])shared.Clone(); }
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instanced = true; }
        }

        void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null)
                {
                    var copy = new Material(shared[i]);
                    copy.name = shared[i].name + " (Instance)";
                    shared[i] = copy;
                }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties == null ? null : new MaterialPropertyBlock { props = properties.props.Copy() };
        }

        // World-space box around what is drawn.
        public Bounds bounds
        {
            get
            {
                var t = transform;
                Bounds local = LocalBounds();
                if (t == null) return local;
                return ToWorld(t, local);
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                var w = t.TransformPoint(corner);
                lo = new Vector3(Math.Min(lo.x, w.x), Math.Min(lo.y, w.y), Math.Min(lo.z, w.z));
                hi = new Vector3(Math.Max(hi.x, w.x), Math.Max(hi.y, w.y), Math.Max(hi.z, w.z));
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var mf = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            var mesh = mf != null ? mf.sharedMesh : null;
            return mesh != null ? mesh.bounds : base.LocalBounds();
        }
    }

    public class SpriteRenderer : Renderer
    {
        Vector2 sizeField;
        bool sizeSet;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }

        // Simple mode: the sprite's size; sliced or tiled: the size that was set.
        public Vector2 size
        {
            get
            {
                if (drawMode != SpriteDrawMode.Simple && sizeSet) return sizeField;
                return sprite != null ? (Vector2)sprite.bounds.size : Vector2.zero;
            }
            set { sizeField = value; sizeSet = true; }
        }

        internal override Bounds LocalBounds()
        {
            if (sprite == null) return base.LocalBounds();
            if (drawMode == SpriteDrawMode.Simple || !sizeSet) return sprite.bounds;
            var sb = sprite.bounds;
            var pivotShift = new Vector3(sb.center.x / Math.Max(sb.size.x, 1e-6f) * sizeField.x, sb.center.y / Math.Max(sb.size.y, 1e-6f) * sizeField.y, 0f);
            return new Bounds(pivotShift, new Vector3(sizeField.x, sizeField.y, 0f));
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPositions(Vector3[] newPositions)
        {
            int n = Math.Min(newPositions.Length, positions.Length);
            Array.Copy(newPositions, positions, n);
        }

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;

        /// <summary>
        /// Unity's line bounds cover the drawn line, widths included, and take positions as world
        /// points when useWorldSpace is set. Here the box is built from the bare positions and
        /// always passed through the transform, and width is not added.
        /// </summary>
        internal override Bounds LocalBounds()
        {
            if (positions.Length == 0) return base.LocalBounds();
            Vector3 lo = positions[0], hi = positions[0];
            foreach (var p in positions)
            {
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            return b;
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Unity returns and stores copies of these arrays and logs an error for triangle indices
        /// outside the vertex list. These auto-properties hand out and keep the caller's own array,
        /// so editing a returned array changes the mesh.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var p in verts)
            {
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        Mesh meshField;
        bool instanced;

        internal Mesh sharedMesh { get => meshField; set { meshField = value; instanced = false; } }

        // Like Unity: the first read gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!instanced && meshField != null)
                {
                    var copy = new Mesh
                    {
                        name = meshField.name + " Instance",
                        vertices = meshField.vertices,
                        uv = (Vector2[])meshField.uv.Clone(),
                        triangles = (int[])meshField.triangles.Clone(),
                        colors = (Color[])meshField.colors.Clone(),
                    };
                    copy.bounds = meshField.bounds;
                    meshField = copy;
                }
                instanced = true;
                if (meshField == null) meshField = new Mesh();
                return meshField;
            }
            set { meshField = value; instanced = true; }
        }
    }
}
