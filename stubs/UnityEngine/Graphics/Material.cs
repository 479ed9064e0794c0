// Stand-in for Unity's UnityEngine.Material, Shader and MaterialPropertyBlock (no GPU here): a real property
// store, so what is set reads back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        Shader(string name) { this.name = name; }

        // Every shader name is known here (there is no shader compiler to miss one).
        public static Shader Find(string name)
        {
            // Unity returns null for a name it cannot find, so code that checks the result of Find
            // for null never takes that branch here.
            if (name == null) return null;
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader(name);
                return s;
            }
        }
    }

    // Named values shared by Material and MaterialPropertyBlock.
    internal class PropertyStore
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public PropertyStore Copy()
        {
            var p = new PropertyStore();
            foreach (var kv in values) p.values[kv.Key] = kv.Value;
            return p;
        }

        public T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public void Set(string name, object value) => values[name] = value;
    }

    public class Material : Object
    {
        internal PropertyStore props = new PropertyStore();
        Shader shaderField;

        internal Material() { name = ""; }

        public Material(Shader shader)
        {
            shaderField = shader;
            name = "";
        }

        public Material(Material source)
        {
            shaderField = source.shaderField;
            props = source.props.Copy();
            name = source.name;
        }

        public Shader shader { get => shaderField; set => shaderField = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void SetColor(string name, Color value) => props.Set(name, value);
        Color GetColor(string name) => props.Get(name, name == "_Color" ? Color.white : Color.clear);
        public void SetFloat(string name, float value) => props.Set(name, value);
        public float GetFloat(string name) => props.Get(name, 0f);
        public void SetVector(string name, Vector4 value) => props.Set(name, value);
        public void SetTexture(string name, Texture value) => props.Set(name, value);
        Texture GetTexture(string name) => props.Get<Texture>(name, null);
        public void SetTextureOffset(string name, Vector2 value) => props.Set(name + "_ST.offset", value);
        Vector2 GetTextureOffset(string name) => props.Get(name + "_ST.offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => props.Set(name + "_ST.scale", value);
    }

    public class MaterialPropertyBlock
    {
        internal PropertyStore props = new PropertyStore();

        public void SetFloat(string name, float value) => props.Set(name, value);
    }
}
