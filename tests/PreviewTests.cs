using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Brisatro.Tests;

// The preview runs once a process, so each mode runs the example as its own process, as a modder
// starts it, in a game folder of its own; each class runs beside the others.
internal sealed class ExampleRun : IDisposable
{
    public readonly string Game = Path.Combine(Path.GetTempPath(), "brisatro-" + Guid.NewGuid().ToString("N"));
    public readonly string Report;

    public ExampleRun(string mode)
    {
        var start = new ProcessStartInfo("dotnet", $"Example.dll {mode} --game \"{Game}\"")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start);
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // 0 only when the game quit by itself before the frame cap.
        Assert.Equal(0, process.ExitCode);
        Report = File.ReadAllText(Path.Combine(Game, "BepInEx", "BrisatroPreview.txt"));
        Assert.DoesNotContain("FAIL", Report);
        Assert.Contains("done; quitting", Report);
    }

    public string Picture(string name) => Path.Combine(Game, "Brisatro", "preview", name + ".png");

    public void Dispose() => Directory.Delete(Game, true);
}

public class PreviewRunTests
{
    [Fact]
    public void Preview_BuildsTheSiteRendersIconsClimbsAndQuits()
    {
        using var run = new ExampleRun("preview");
        foreach (var line in new[] { "built 5 ladders", "icons rendered for 5 ladders", "hover at the foot: Wood wall ladder (4 m)",
                     "Climb up", "Climb down", "PASS  climb up from the foot", "PASS  climb down from the top" })
            Assert.Contains(line, run.Report);
        foreach (var name in new[] { "overview", "ladder_2_Brisatro_Ladder_Darkwood", "seam_4_Brisatro_Ladder_Dvergr", "wear_worn_bottom_broken_top" })
            Assert.True(File.Exists(run.Picture(name)), name);
        var icons = Directory.GetFiles(Path.Combine(run.Game, "Brisatro", "preview", "icons"));
        Assert.Equal(20, icons.Length);
        // The icon is 256 pixels wide: a PNG keeps its width big-endian at byte 16.
        var head = File.ReadAllBytes(run.Picture("icons/Brisatro_Ladder_Dvergr_c_lean_tall"));
        Assert.Equal(256, head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19]);
        // The trigger is gone once read, so the next start plays normally.
        Assert.False(File.Exists(Path.Combine(run.Game, "BepInEx", "brisatro_preview.txt")));
    }
}

public class ShowcaseRunTests
{
    [Fact]
    public void Showcase_StagesTheSceneAndItsPictures()
    {
        using var run = new ExampleRun("showcase");
        Assert.Contains("showcase: built", run.Report);
        foreach (var name in new[] { "hero", "low", "climber", "close_0_Brisatro_Ladder", "close_4_Brisatro_Ladder_Dvergr", "high" })
            Assert.True(File.Exists(run.Picture("showcase_" + name)), name);
    }
}

public class TrailerRunTests
{
    [Fact]
    public void Trailer_CapturesSixShotsFrameByFrame()
    {
        using var run = new ExampleRun("trailer");
        Assert.Contains("showcase: built", run.Report);
        var dir = Path.Combine(run.Game, "Brisatro", "trailer");
        var shots = File.ReadAllLines(Path.Combine(dir, "shots.csv"));
        Assert.Equal(["name,from,to", "01_establish,0.00,5.33", "02_stack,5.33,13.33", "03_climb,13.33,20.00",
            "04_sets,20.00,29.33", "05_tall,29.33,36.00", "06_end,36.00,44.00"], shots);
        // 44 s at 30 frames a second, each numbered from the shot times, none missing.
        var frames = Directory.GetFiles(Path.Combine(dir, "frames")).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(Enumerable.Range(0, 1320).Select(f => $"f{f:D5}.jpg"), frames);
        Assert.Contains("trailer: 1320 frames", run.Report);
    }
}

// The preview in this process's world, with climbing broken: a climb that moved nobody is no PASS.
[Collection("world")]
public class PreviewClimbTests : Site
{
    private static bool Stuck(ref bool __result)
    {
        __result = false;
        return false;
    }

    [Fact]
    public void Preview_ClimbsThatMoveNobodyFail()
    {
        var harmony = new Harmony("brisatro.tests");
        harmony.Patch(AccessTools.Method(typeof(LadderSegment), nameof(LadderSegment.Interact)), new HarmonyMethod(typeof(PreviewClimbTests), nameof(Stuck)));
        var host = new GameObject("preview");
        try
        {
            // The site goes up round the player, far from the other tests' sites.
            Stand(1000f, 0f, 0f);
            host.AddComponent<Preview>();
            Assert.True(Application.Run(2_000_000));
        }
        finally
        {
            harmony.UnpatchAll("brisatro.tests");
            UnityEngine.Object.Destroy(host);
        }
        var report = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, Preview.ReportFile));
        Assert.Contains("FAIL  climb up from the foot", report);
        Assert.Contains("FAIL  climb down from the top", report);
    }
}
