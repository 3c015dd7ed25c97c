using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Brisatro;

// The ladders' icons: their own picture where one ships, and rendered ones for the preview.
internal static class Icons
{
    internal sealed class Pose
    {
        public string Suffix;
        public float Yaw, Pitch, Roll;    // degrees

        // How many segment heights of ladder the picture shows.
        public float Segments = 1f;
    }

    // Far above the world, so the icon camera sees nothing but the ladder.
    private static readonly Vector3 Stage = Vector3.up * 10000f;

    // icons/<prefab>.png beside the plugin's DLL, or null so the caller keeps its own icon.
    public static Sprite Load(string prefab)
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(Icons).Assembly.Location), "icons", prefab + ".png");
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2);
            // LoadImage sizes the texture to the picture, and is false when the file isn't one.
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
        catch (Exception e)
        {
            BrisatroPlugin.Log.LogWarning($"{prefab}: icon not loaded: {e.Message}");
            return null;
        }
    }

    // The ladder's whole look, stacked and turned by the pose, framed to fill a transparent square PNG.
    public static void Render(GameObject prefab, string path, int size, Pose pose)
    {
        // Only copies of the look are made, so no LadderSegment wakes.
        var wear = prefab.GetComponent<WearNTear>();
        var look = wear != null && wear.m_new != null ? wear.m_new : prefab;
        var stage = new GameObject("Brisatro_IconStage");
        stage.transform.position = Stage;
        GameObject shot = null;
        RenderTexture target = null, was = RenderTexture.active;
        Texture2D pic = null;
        try
        {
            for (var i = 0; i < Mathf.CeilToInt(pose.Segments); i++)
            {
                var copy = UnityEngine.Object.Instantiate(look, stage.transform, false);
                copy.SetActive(true);
                copy.transform.localPosition = Vector3.up * (i * LadderSegment.Height);
                copy.transform.localRotation = Quaternion.identity;
            }

            // The box of the whole stack, cut at the pose's height, then turned as the stage is.
            var parts = stage.GetComponentsInChildren<Renderer>().Select(r => r.bounds).ToArray();
            var all = parts[0];
            foreach (var b in parts) all.Encapsulate(b);
            var min = all.min - Stage;
            var max = all.max - Stage;
            max.y = Mathf.Min(max.y, pose.Segments * LadderSegment.Height);
            var turn = Quaternion.Euler(pose.Pitch, pose.Yaw, pose.Roll);
            stage.transform.rotation = turn;
            var box = new Bounds(Stage + turn * min, Vector3.zero);
            for (var c = 1; c < 8; c++)
                box.Encapsulate(Stage + turn * new Vector3((c & 1) != 0 ? max.x : min.x, (c & 2) != 0 ? max.y : min.y,
                    (c & 4) != 0 ? max.z : min.z));

            shot = new GameObject("Brisatro_IconCamera");
            var cam = shot.AddComponent<Camera>();
            cam.fieldOfView = 30f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.clear;
            // Looking along +z from just far enough back that the wider of the box's sides fills the view.
            var dist = box.extents.z + Mathf.Max(box.extents.x, box.extents.y) / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            cam.transform.SetPositionAndRotation(box.center - Vector3.forward * dist, Quaternion.identity);
            target = new RenderTexture(size, size, 24);
            cam.targetTexture = target;
            cam.Render();

            RenderTexture.active = target;
            pic = new Texture2D(size, size, TextureFormat.RGBA32, false);
            pic.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            pic.Apply();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, pic.EncodeToPNG());
        }
        finally
        {
            // Nothing stays behind: no objects, no render target, not even as the active one.
            RenderTexture.active = was;
            if (shot != null) shot.GetComponent<Camera>().targetTexture = null;
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.DestroyImmediate(target);
            }
            if (pic != null) UnityEngine.Object.DestroyImmediate(pic);
            if (shot != null) UnityEngine.Object.DestroyImmediate(shot);
            UnityEngine.Object.DestroyImmediate(stage);
        }
    }
}
