using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brisatro.Tests;

// The engine stand-in is one world a process: the plugin is loaded once, as the example host does.
[CollectionDefinition("world", DisableParallelization = true)]
public sealed class WorldCollection : ICollectionFixture<WorldFixture>;

public sealed class WorldFixture : IDisposable
{
    public static BaseUnityPlugin Plugin;
    private readonly string _game = Path.Combine(Path.GetTempPath(), "brisatro-world-" + Guid.NewGuid().ToString("N"));

    public WorldFixture()
    {
        Paths.GameRootPath = _game;
        Paths.BepInExRootPath = Path.Combine(_game, "BepInEx");
        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));
        // An icon of its own for one ladder only, shipped beside the plugin's DLL.
        var icons = Path.Combine(Path.GetDirectoryName(typeof(BrisatroPlugin).Assembly.Location), "icons");
        var icon = Path.Combine(icons, "Brisatro_Ladder_Ashwood.png");
        Directory.CreateDirectory(icons);
        File.WriteAllBytes(icon, new Texture2D(8, 8).EncodeToPNG());
        try
        {
            Plugin = Chainloader.LoadPlugins(typeof(BrisatroPlugin).Assembly)[0];
            SceneManager.LoadScene("start");
            Application.Step();
            FejdStartup.instance.OnStartGame();
            Application.Step();
        }
        finally
        {
            File.Delete(icon);
        }
    }

    public void Dispose() => Directory.Delete(_game, true);
}

// A test's building site: whatever it spawns goes when the test ends, as segments link to any live one.
public abstract class Site : IDisposable
{
    private readonly List<GameObject> _spawned = [];
    // The hammer's table as the test found it, put back after.
    private readonly List<GameObject> _hammer = [.. Hammer];

    protected static Player Me => Player.m_localPlayer;

    protected static List<GameObject> Hammer =>
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    // The five right after the stepladder, in variant order, and nowhere else.
    protected static void AssertInHammer()
    {
        var after = Hammer.FindIndex(p => p.name == "wood_stepladder");
        Assert.Equal(Prefabs.Ladders, Hammer.GetRange(after + 1, 5));
        Assert.Equal(5, Hammer.Count(Prefabs.Ladders.Contains));
    }

    // Wakes a scene object again, as a scene load would.
    protected static void Wake(Component c) => AccessTools.Method(c.GetType(), "Awake").Invoke(c, null);

    protected GameObject Spawn(string prefab, float x, float y, float z, Quaternion? rot = null)
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, y, z), rot ?? Quaternion.identity);
        _spawned.Add(go);
        return go;
    }

    // Segments of the ladder stacked from its foot, bottom first.
    protected LadderSegment[] Stack(string prefab, int count, float x, float y, float z)
    {
        var stack = new LadderSegment[count];
        for (var i = 0; i < count; i++) stack[i] = Spawn(prefab, x, y + i * LadderSegment.Height, z).GetComponent<LadderSegment>();
        return stack;
    }

    protected static void Stand(float x, float y, float z) => Me.transform.position = new Vector3(x, y, z);

    // What the game and the plugin print meanwhile: the HUD's "MESSAGE: ..." lines and the log.
    protected static string Printed(Action act)
    {
        var was = Console.Out;
        var into = new StringWriter();
        Console.SetOut(into);
        try { act(); }
        finally { Console.SetOut(was); }
        return into.ToString();
    }

    public void Dispose()
    {
        foreach (var go in _spawned) UnityEngine.Object.Destroy(go);
        Hammer.Clear();
        Hammer.AddRange(_hammer);
    }
}
