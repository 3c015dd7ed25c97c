/*
 * Runs the plugin inside the shared world fixture and checks its jobs: its patches are installed,
 * ladder prefabs are assembled from pole pieces and registered again after a scene load, the
 * hammer lists them, and climbing, hover text and support behave on built stacks. Each test puts
 * its pieces at its own x (40, 60, 80) so the sites stay apart in the one world. Results are read
 * from positions, components and the console text captured by Printed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Brisatro.Tests;

// One test a job (../shared/JOBS.md), each through the plugin's own code as the host joins it.
[Collection("world")]
public class JobTests : Site
{
    /// <summary>
    /// The wood variant, whose rail radius sets how far from the wall the climbing test stands its
    /// ladder.
    /// </summary>
    private static readonly Prefabs.Variant Wood = Prefabs.Variants[0];

    [Fact]
    public void PluginLoad_PatchesAppliedLoggerSetNoPreviewWithoutTrigger()
    {
        // Each pair names a game method, and a Harmony patch's Owners holds the IDs patching it,
        // so the plugin's GUID must be among them for all six.
        foreach (var (type, method) in new[] { (typeof(WearNTear), "GetMaterialProperties"), (typeof(ZNetScene), "Awake"),
                     (typeof(ObjectDB), "Awake"), (typeof(GameCamera), "LateUpdate"), (typeof(MessageHud), "ShowMessage"), (typeof(FejdStartup), "Start") })
            Assert.Contains(BrisatroPlugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        Assert.NotNull(BrisatroPlugin.Log);
        Assert.Null(WorldFixture.Plugin.GetComponent<Preview>());
    }

    [Fact]
    public void LadderPieces_BuiltFromThePolesSkippedWithoutOneRegisteredAgainLater()
    {
        var scene = ZNetScene.instance;
        foreach (var v in Prefabs.Variants)
        {
            var ladder = scene.GetPrefab(v.Prefab);
            // The vertical loss follows from how many segments the variant stacks, so a
            // five-segment ladder and a two-segment one differ.
            Assert.Equal(LadderSegment.VerticalLossFor(v.Segments), ladder.GetComponent<LadderSegment>().m_verticalLoss);
            Piece rail = scene.GetPrefab(v.Rail).GetComponent<Piece>(), rung = scene.GetPrefab(v.Rung).GetComponent<Piece>();
            // A ladder costs one resource: the rail's item, in the rail's amount plus the rung's.
            var cost = Assert.Single(ladder.GetComponent<Piece>().m_resources);
            Assert.Same(rail.m_resources[0].m_resItem, cost.m_resItem);
            Assert.Equal(rail.m_resources[0].m_amount + rung.m_resources[0].m_amount, cost.m_amount);
            var wear = ladder.GetComponent<WearNTear>();
            var looks = new[] { wear.m_new, wear.m_worn, wear.m_broken };
            Assert.All(looks, look => Assert.Same(ladder.transform, look.transform.parent));
            // The new, worn and broken looks must be three separate children of the ladder, so
            // switching wear state swaps which object shows.
            Assert.Equal(3, looks.Distinct().Count());
            var icon = ladder.GetComponent<Piece>().m_icon;
            // Only the Ashwood ladder gets its own 8-pixel-wide icon; the other ladders reuse
            // their rail's icon.
            if (v.Prefab == "Brisatro_Ladder_Ashwood") Assert.Equal(8, icon.texture.width);
            else Assert.Same(rail.m_icon, icon);
        }

        // Starts as a non-null string, so the Assert.Null below shows CreateLadder really returned
        // null, not that the call never ran.
        object made = "";
        var missing = new Prefabs.Variant { Prefab = "Brisatro_Ladder_Test", Rail = "no_such_pole", Rung = "wood_pole", Style = new() };
        // CreateLadder is private, so it is reached by reflection; a rail name with no prefab
        // makes it log a warning naming the ladder and return null.
        var log = Printed(() => made = AccessTools.Method(typeof(Prefabs), "CreateLadder").Invoke(null, [scene, missing]));
        Assert.Null(made);
        Assert.Contains("[Warning:Brisatro] Brisatro_Ladder_Test", log);

        // A later scene: a new ZNetScene, the same five ladders.
        var built = Prefabs.Ladders.ToArray();
        Assert.Equal(5, built.Length);
        SceneManager.LoadScene("main");
        // One step lets the new scene's objects wake before the checks.
        Application.Step();
        Assert.NotSame(scene, ZNetScene.instance);
        Assert.Equal(built, Prefabs.Ladders);
        // The same ladder objects, not fresh copies, must be found by name in the new scene.
        Assert.All(built, l => Assert.Same(l, ZNetScene.instance.GetPrefab(l.name)));
    }

    [Fact]
    public void Hammer_LaddersRightAfterTheStepladderWhicheverWakesSecond()
    {
        var db = ObjectDB.instance;
        AssertInHammer();
        // Each round strips the ladders from the hammer and wakes ObjectDB or ZNetScene again as
        // the one waking second; either way the ladders must come back right after the stepladder.
        foreach (var second in new Component[] { db, ZNetScene.instance })
        {
            Hammer.RemoveAll(Prefabs.Ladders.Contains);
            Assert.NotEmpty(db.GetBuildPieces());
            Wake(second);
            AssertInHammer();
            Assert.Empty((List<Piece>)AccessTools.Field(typeof(ObjectDB), "m_buildPieces").GetValue(db));
        }
    }

    [Fact]
    public void Climbing_UpOntoTheLandingDownInFrontRefusedWhenBlockedOrNoLanding()
    {
        // A 4 m wood wall (its front face at z 0.125), a landing on top behind it, the ladder against it.
        const float x = 40f;
        // The wall face at 0.125 plus the rail radius plus 1 cm keeps the rails just clear of the
        // wall.
        float z = 0.125f + Wood.Style.RailRadius + 0.01f;
        foreach (var y in new[] { 0f, 2f }) Spawn("woodwall", x, y, 0f);
        Spawn("wood_floor", x, 4f, -1f);
        // Two segments reach the 4 m top; the foot segment takes the interactions.
        var foot = Stack(Wood.Prefab, 2, x, 0f, z)[0];

        Stand(x, 0f, 1.2f);
        foot.Interact(Me, false, false);
        // Climbing up ends on the floor behind the wall (z below 0) at about 4.15 m; the second
        // use brings the player down in front of the ladder, past its z.
        Assert.Equal(4.15f, Me.transform.position.y, 0.05f);
        Assert.True(Me.transform.position.z < 0f);
        foot.Interact(Me, false, false);
        Assert.Equal(0.05f, Me.transform.position.y, 0.01f);
        Assert.True(Me.transform.position.z > z);

        // A pole lying across the column out over the rail, 2.5 m up.
        Spawn("wood_pole2", x + 1f, 2.5f, z + 0.3f, Quaternion.Euler(0f, 0f, 90f));
        Stand(x, 0f, 1.2f);
        Assert.Contains("MESSAGE: Something is in the way", Printed(() => foot.Interact(Me, false, false)));
        // A refused climb leaves the player where they stood.
        Assert.Equal(0f, Me.transform.position.y);
        // From the landing, with that way down blocked: refused too, not moved along the landing.
        Stand(x, 4.1f, -0.8f);
        Assert.Contains("MESSAGE: Something is in the way", Printed(() => foot.Interact(Me, false, false)));
        Assert.Equal(-0.8f, Me.transform.position.z);

        // Set 0.5 m up, the ladder reaches over a bare wall top: its own rails don't block the step onto it.
        foreach (var y in new[] { 0f, 2f }) Spawn("woodwall", x + 10f, y, 0f);
        // Raised 0.5 m, two segments top out at 4.5 m, above the 4 m wall, and the player lands at
        // about 4.05.
        var raised = Stack(Wood.Prefab, 2, x + 10f, 0.5f, z)[0];
        Stand(x + 10f, 0f, 1.2f);
        raised.Interact(Me, false, false);
        Assert.Equal(4.05f, Me.transform.position.y, 0.01f);

        // At z 0 with no wall or floor nearby, nothing at the top gives a place to step off.
        var alone = Stack(Wood.Prefab, 2, x + 20f, 0f, 0f)[0];
        Stand(x + 20f, 0f, 1f);
        Assert.Contains("MESSAGE: There's nowhere to step off at the top", Printed(() => alone.Interact(Me, false, false)));
    }

    [Fact]
    public void HoverText_NameHeightAndWhichWay()
    {
        var stack = Stack(Wood.Prefab, 2, 60f, 0f, 0f);
        Stand(60f, 0f, 1f);
        var text = stack[0].GetHoverText();
        Assert.Contains("Wood wall ladder (4 m)", text);
        Assert.Contains("Climb up", text);
        // At the top, over the upper segment: the whole stack's height still.
        Stand(60f, 4f, 1f);
        // Either segment's hover text reports the whole stack's height and flips the direction by
        // where the player stands.
        text = stack[1].GetHoverText();
        Assert.Contains("(4 m)", text);
        Assert.Contains("Climb down", text);
    }

    [Fact]
    public void Support_LadderValuesPoleKeepsItsOwnStackOfItsCountStands()
    {
        var dvergr = Prefabs.Variants.Single(v => v.Prefab == "Brisatro_Ladder_Dvergr");
        var stack = Stack(dvergr.Prefab, dvergr.Segments, 80f, 0f, 0f);
        Assert.True(stack[^1].GetComponent<WearNTear>().m_noSupportWear);
        stack[0].GetComponent<WearNTear>().GetMaterialProperties(out var max, out var min, out var horizontal, out var vertical);
        // Values as a tuple: maximum and minimum support, then horizontal and vertical loss, the
        // last taken from the segment count.
        Assert.Equal((100f, 10f, 0.2f, LadderSegment.VerticalLossFor(dvergr.Segments)), (max, min, horizontal, vertical));
        Spawn("wood_pole2", 85f, 0f, 0f).GetComponent<WearNTear>().GetMaterialProperties(out max, out min, out horizontal, out vertical);
        Assert.Equal((80f, 8f, 0.3f, 0.3f), (max, min, horizontal, vertical));

        // Three frames give support checks time to break anything unsupported; s != null uses
        // Unity's comparison, which counts a destroyed object as null, so every segment must
        // survive.
        for (var i = 0; i < 3; i++) Application.Step();
        Assert.All(stack, s => Assert.True(s != null));
    }
}
