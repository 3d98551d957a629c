// Stand-in for Unity's rendering objects (Renderer, Material, Shader, Light, Texture2D): plain data,
// nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4 }

    public class Renderer : Component { public Material material { get; set; } }

    public class Shader : Object
    {
        /// <summary>
        /// Only these two names are found, and each Find makes a new Shader, whereas Unity returns
        /// the same loaded shader every time.
        /// </summary>
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        { { "Standard", new[] { "_Color", "_EmissionColor" } }, { "Unlit/Color", new[] { "_Color" } } };
        internal string[] properties;
        /// <summary>A built-in shader by name, or null.</summary>
        public static Shader Find(string name)
        { string[] properties; return builtIn.TryGetValue(name, out properties) ? new Shader { name = name, properties = properties } : null; }
    }

    public class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Color color { get { return colors.TryGetValue("_Color", out var c) ? c : new Color(1, 1, 1); } set { SetColor("_Color", value); } }
        public bool HasProperty(string property) { return System.Array.IndexOf(shader.properties, property) >= 0; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void SetColor(string property, Color value) { colors[property] = value; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Texture2D : Object
    {
        readonly int width;
        readonly Color[] pixels;
        /// <summary>
        /// format and mipChain are ignored; pixels are kept as Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>Uploads to the GPU in Unity; the pixels are already all there is here.</summary>
        public void Apply() { }
    }
}
