// Stand-in for Unity: rendering types that only keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Stores what is set on textures, materials, sprites, meshes and renderers; nothing is drawn.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Shader : Object
    {
        internal Shader() { }
        public bool isSupported => true;
        /// <summary>
        /// Gives a new shader for any name, where Unity gives null when no shader by that name
        /// exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public void Clear() { vertices = Array.Empty<Vector3>(); colors = Array.Empty<Color>(); uv = Array.Empty<Vector2>(); triangles = Array.Empty<int>(); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        /// <summary>
        /// Does nothing here, where Unity recomputes the mesh bounds from its vertices.
        /// </summary>
        public void RecalculateBounds() { }
        public void MarkDynamic() { }
    }

    public sealed class MeshFilter : Component
    {
        MeshFilter() { }
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        internal Renderer() { }
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { MeshRenderer() { } }

    public sealed class SpriteRenderer : Renderer
    {
        SpriteRenderer() { }
        public Sprite sprite { get; set; }
    }
}
