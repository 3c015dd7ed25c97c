// Stand-in for the game's content that the plugin reads: the build pieces (the poles the ladders are
// made from, walls, floors, a torch, the stepladder), the items, and the two scenes: the title screen
// ("start") and the main scene ("main") with flat terrain, a few rocks and trees, and the player.
// Made up from what the plugin looks for; not the game's assets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Content
{
    // Under one inactive root kept across scenes: the templates never wake, and a copy of one is live.
    private static GameObject _root;
    private static readonly List<GameObject> Pieces = [], Items = [];
    private static Texture2D _blank;

    // Where the main scene puts the player, facing +z.
    public static readonly Vector3 PlayerStart = Vector3.zero;

    // The sun's light, turned so that the preview's site frame (the sun to the nearest quarter turn) is a quarter turn.
    public static readonly Quaternion Sun = Quaternion.Euler(50f, 240f, 0f);

#pragma warning disable CA2255 // the scenes must be known before the host loads the first one
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void RegisterScenes()
    {
        SceneManager.Builders["start"] = () => Make<FejdStartup>("FejdStartup");
        SceneManager.Builders["main"] = MainScene;
    }

    private static void MainScene()
    {
        if (_root == null) BuildPrefabs();

        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        Box(terrain, new Vector3(0f, -5f, 0f), new Vector3(2000f, 10f, 2000f));  // its top at y = 0
        // Near the preview's site (which lies about 25 m to the -x side for this sun), so clearing it has work to do.
        foreach (var (name, at, size) in new[]
        {
            ("rock1", new Vector3(-14f, 0f, 2f), new Vector3(2f, 1.5f, 2f)),
            ("rock2", new Vector3(-18f, 0f, 14f), new Vector3(3f, 2f, 2.5f)),
            ("tree1", new Vector3(-8f, 0f, 10f), new Vector3(0.6f, 8f, 0.6f)),
            ("tree2", new Vector3(10f, 0f, 12f), new Vector3(0.7f, 9f, 0.7f)),
        })
        {
            var thing = new GameObject(name) { layer = LayerMask.NameToLayer("static_solid") };
            thing.transform.position = at;
            thing.AddComponent<ZNetView>();
            Box(thing, Vector3.up * (size.y / 2f), size);
        }

        Make<ZNetScene>("_NetScene", scene => scene.m_prefabs = [.. Pieces]);
        Make<ObjectDB>("_ObjectDB", db => db.m_items = [.. Items]);
        Make<Player>("Player", player =>
        {
            player.gameObject.layer = LayerMask.NameToLayer("character");
            player.transform.position = PlayerStart;
            player.gameObject.AddComponent<Rigidbody>();
            Box(player.gameObject, new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f));
        });
        Make<Camera>("_GameCamera", camera => camera.gameObject.AddComponent<GameCamera>());
        Make<EnvMan>("_EnvMan", env =>
        {
            var sun = Under(env.transform, "Sun", 0);
            sun.transform.localRotation = Sun;
            env.m_dirLight = sun.AddComponent<Light>();
        });
        Make<Hud>("_Hud");
        Make<ZoneSystem>("_ZoneSystem");
        Make<MessageHud>("_MessageHud");
        Make<CameraEffects>("_CameraEffects");
    }

    // A scene object is set up before it wakes, as a loaded scene's objects are.
    private static T Make<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    private static GameObject Under(Transform parent, string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static void BuildPrefabs()
    {
        _root = new GameObject("_GamePrefabs");
        _root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _blank = new Texture2D(64, 64);

        var wood = Item("Wood").GetComponent<ItemDrop>();
        var hammer = new PieceTable();
        Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;
        foreach (var name in new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "AxeIron" })
            Item(name);

        // Sizes in metres; every piece stands on its pivot. The stepladder sits mid-table, not last.
        Piece("woodwall", "Wood wall", wood, 2, new Vector3(2f, 2f, 0.25f), "wood_wall");
        Piece("wood_floor", "Wood floor", wood, 2, new Vector3(2f, 0.1f, 2f), "wood_floor");
        Piece("wood_pole2", "Wood pole 2m", wood, 1, new Vector3(0.2f, 2f, 0.2f), "wood_pole");
        Piece("wood_pole", "Wood pole 1m", wood, 1, new Vector3(0.2f, 1f, 0.2f), "wood_pole");
        Piece("wood_stepladder", "Wood ladder", wood, 3, new Vector3(1f, 2f, 1.2f), "wood_ladder");
        Piece("wood_pole_log", "Core wood pole", wood, 2, new Vector3(0.3f, 2f, 0.3f), "corewood_bark");
        Piece("darkwood_pole", "Darkwood pole", wood, 2, new Vector3(0.2f, 2f, 0.2f), "darkwood");
        Piece("ashwood_pole_2m", "Ashwood pole 2m", wood, 2, new Vector3(0.2f, 2f, 0.2f), "ashwood");
        Piece("ashwood_pole_1m", "Ashwood pole 1m", wood, 1, new Vector3(0.2f, 1f, 0.2f), "ashwood");
        Piece("piece_dvergr_pole", "Dvergr pole", wood, 2, new Vector3(0.2f, 2f, 0.2f), "dvergr_wood", metal: true);
        Piece("piece_groundtorch_wood", "Standing wood torch", wood, 2, new Vector3(0.2f, 1.5f, 0.2f), "torch_wood");
        hammer.m_pieces.AddRange(Pieces);
    }

    private static GameObject Item(string name)
    {
        var go = Under(_root.transform, name, 0);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        Items.Add(go);
        return go;
    }

    // A piece: network view, menu entry, wear with new/worn/broken looks (a box each), and a box collider.
    private static void Piece(string name, string title, ItemDrop wood, int amount, Vector3 size, string material, bool metal = false)
    {
        int layer = LayerMask.NameToLayer("piece");
        var go = Under(_root.transform, name, layer);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = title;
        piece.m_description = $"{title}, {size.x:0.##} x {size.y:0.##} x {size.z:0.##} m.";
        piece.m_icon = Sprite.Create(_blank, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        piece.m_resources = [new Piece.Requirement { m_resItem = wood, m_amount = amount, m_recover = true }];

        var wear = go.AddComponent<WearNTear>();
        var mesh = BoxMesh(name, size);
        var looks = new GameObject[3];
        string[] states = ["new", "worn", "broken"];
        for (int i = 0; i < 3; i++)
        {
            looks[i] = Under(go.transform, states[i], layer);
            looks[i].AddComponent<MeshFilter>().sharedMesh = mesh;
            looks[i].AddComponent<MeshRenderer>().sharedMaterial = Surface(i == 0 ? material : $"{material}_{states[i]}");
            if (metal)
            {
                // A metal band near the top, a look of its own with its own material.
                var band = Under(looks[i].transform, "band", layer);
                band.transform.localPosition = Vector3.up * (size.y - 0.2f);
                band.AddComponent<MeshFilter>().sharedMesh = BoxMesh(name + "_band", new Vector3(size.x * 1.3f, 0.1f, size.z * 1.3f));
                band.AddComponent<MeshRenderer>().sharedMaterial = Surface(i == 0 ? "dvergr_metal" : $"dvergr_metal_{states[i]}");
            }
            looks[i].SetActive(i == 0);
        }
        (wear.m_new, wear.m_worn, wear.m_broken) = (looks[0], looks[1], looks[2]);
        Box(Under(go.transform, "collider", layer), Vector3.up * (size.y / 2f), size);
        Pieces.Add(go);
    }

    private static Material Surface(string name)
    {
        var m = new Material(name);
        m.SetTexture("_MainTex", _blank);
        m.SetFloat("_RippleDistance", 0.05f);
        m.SetFloat("_RippleFreq", 3f);
        return m;
    }

    // A box standing on the origin; corner i has x, y, z from its bits 1, 2, 4.
    private static Mesh BoxMesh(string name, Vector3 s)
    {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3(((i & 1) - 0.5f) * s.x, (i >> 1 & 1) * s.y, ((i >> 2 & 1) - 0.5f) * s.z);
        var tris = new List<int>();
        foreach (var (a, b, c, d) in new[] { (0, 2, 3, 1), (5, 7, 6, 4), (4, 6, 2, 0), (1, 3, 7, 5), (2, 6, 7, 3), (4, 0, 1, 5) })
            tris.AddRange([a, b, c, a, c, d]);
        var mesh = new Mesh { name = name + "_box", vertices = corners };
        mesh.SetTriangles([.. tris], 0);
        mesh.RecalculateNormals();
        return mesh;
    }
}
