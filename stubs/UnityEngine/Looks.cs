// Stand-in for the Unity engine: meshes, renderers, materials, LODs, lights, cameras, textures, sprites.
// Written from what the plugin calls, not from Unity's code. Rendering is not rebuilt: pictures are blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using Load = StbImageSharp.ColorComponents;
using Save = StbImageWriteSharp.ColorComponents;

namespace UnityEngine;

public class Mesh : Object
{
    private List<int[]> _subMeshes = [[]];
    public Vector3[] vertices { get; set; } = [];
    public Vector3[] normals { get; set; } = [];
    public Vector2[] uv { get; set; } = [];
    public int vertexCount => vertices.Length;
    public Bounds bounds { get; private set; }

    public int subMeshCount
    {
        get => _subMeshes.Count;
        set { while (_subMeshes.Count > value) _subMeshes.RemoveAt(value); while (_subMeshes.Count < value) _subMeshes.Add([]); }
    }

    public void SetTriangles(int[] triangles, int submesh) { _subMeshes[submesh] = (int[])triangles.Clone(); RecalculateBounds(); }

    public void RecalculateBounds()
    {
        var b = vertices.Length > 0 ? new Bounds(vertices[0], Vector3.zero) : default;
        foreach (var v in vertices) b.Encapsulate(v);
        bounds = b;
    }

    // Each triangle adds its face normal, as long as twice its area, to its three corners.
    public void RecalculateNormals()
    {
        var n = new Vector3[vertices.Length];
        foreach (var t in _subMeshes)
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
        normals = n.Select(v => v.normalized).ToArray();
    }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private Material[] _materials = [];
    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = [value]; }

    // The world box around the eight corners of the sibling mesh's box.
    public Bounds bounds
    {
        get
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            Matrix4x4 m = transform.localToWorldMatrix;
            Bounds b = mesh.bounds, world = new(m.MultiplyPoint3x4(b.min), Vector3.zero);
            for (int c = 1; c < 8; c++)
                world.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((c & 1) * 2 - 1, (c & 2) - 1, (c & 4) / 2 - 1))));
            return world;
        }
    }
}

public class MeshRenderer : Renderer { }

public class Material : Object
{
    // Floats and textures by property name; a texture's tiling under "<name> scale" and "<name> offset".
    private readonly Dictionary<string, object> _props = [];

    // Stand-in constructor: the game's stand-in names its materials instead of giving them a shader.
    public Material(string name) { this.name = name; }
    public Material(Material source) { name = source.name; _props = new(source._props); }

    // A property exists once it holds a float or a texture.
    public bool HasProperty(string name) => _props.ContainsKey(name);
    public float GetFloat(string name) => _props.GetValueOrDefault(name) is float f ? f : 0;
    public void SetFloat(string name, float value) => _props[name] = value;
    public void SetTexture(string name, Texture value) => _props[name] = value;
    public void SetTextureScale(string name, Vector2 value) => _props[name + " scale"] = value;
    public void SetTextureOffset(string name, Vector2 value) => _props[name + " offset"] = value;
}

public struct LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
{
    public float screenRelativeTransitionHeight = screenRelativeTransitionHeight;
    public Renderer[] renderers = renderers;
}

public class LODGroup : Component
{
    private LOD[] _lods = [];
    public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    public LOD[] GetLODs() => (LOD[])_lods.Clone();
    // The group's box only steers culling, which is not rebuilt here.
    public void RecalculateBounds() { }
}

public class Light : Behaviour { }

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = Color.black;
    public RenderTexture targetTexture { get; set; }

    // Rendering is not rebuilt: nothing of the scene is drawn, only a solid-colour clear reaches the target.
    public void Render()
    {
        if (clearFlags == CameraClearFlags.SolidColor && targetTexture != null) targetTexture.Fill(backgroundColor);
    }
}

public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

// Pixels are RGBA bytes, bottom row first as Unity counts rows; image files have the top row first.
public class Texture : Object
{
    internal byte[] pixels = [];
    public int width { get; private set; }
    public int height { get; private set; }

    internal void Resize(int w, int h) { width = w; height = h; pixels = new byte[w * h * 4]; }
    internal void Fill(Color c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)MathF.Round(Mathf.Clamp01((i % 4) switch { 0 => c.r, 1 => c.g, 2 => c.b, _ => c.a }) * 255); }
}

public class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }
    public RenderTexture(int width, int height, int depth) { Resize(width, height); }
    // Its memory is let go; used again, it comes back blank.
    public void Release() => Array.Clear(pixels);
}

public class Texture2D : Texture
{
    public TextureFormat format { get; private set; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Resize(width, height); }

    // From the active render texture, or else the screen, which nothing draws on: opaque black.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        RenderTexture from = RenderTexture.active;
        int sw = from?.width ?? Screen.width, sh = from?.height ?? Screen.height;
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y, d = (dy * width + dx) * 4;
                if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                if (from != null) Array.Copy(from.pixels, (sy * sw + sx) * 4, pixels, d, 4);
                else pixels[d] = pixels[d + 1] = pixels[d + 2] = 0;
                if (from == null || format == TextureFormat.RGB24) pixels[d + 3] = 255;
            }
    }

    // Pixels live in memory here; there is no GPU copy to update.
    public void Apply() { }

    public byte[] EncodeToPNG() => Encode(4, (w, data, s) => w.WritePng(data, width, height, Save.RedGreenBlueAlpha, s));
    public byte[] EncodeToJPG(int quality = 75) => Encode(3, (w, data, s) => w.WriteJpg(data, width, height, Save.RedGreenBlue, s, quality));

    private byte[] Encode(int channels, Action<ImageWriter, byte[], Stream> write)
    {
        var data = new byte[width * height * channels];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Array.Copy(pixels, ((height - 1 - y) * width + x) * 4, data, (y * width + x) * channels, channels);
        using var stream = new MemoryStream();
        write(new ImageWriter(), data, stream);
        return stream.ToArray();
    }

    // Takes the image's size; false, with the texture unchanged, when the bytes are not an image.
    public bool LoadImage(byte[] data)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, Load.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (image == null) return false;
        Resize(image.Width, image.Height);
        for (int y = 0; y < height; y++) Array.Copy(image.Data, (height - 1 - y) * width * 4, pixels, y * width * 4, width * 4);
        return true;
    }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}
