/*
 * Checks the ladder rules through paths the job tests don't take: the vertical-loss clamp, where
 * ladders land in the hammer's table, the bounds and parts of each variant's mesh, how segments
 * link into one ladder, and which way the player climbs. Each test builds on a Site, so what it
 * spawns is destroyed and the hammer's table is restored when it ends. The "world" collection runs
 * the tests one at a time in the single loaded world.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Brisatro.Tests;

// The rules the jobs rest on, each by paths the job tests don't take.
[Collection("world")]
public class RuleTests : Site
{
    [Fact]
    public void VerticalLossFor_EightSegmentsAndFewerThanOneCountsAsOne()
    {
        // Any count below one gives the same loss as one, so 0 and -3 both match
        // VerticalLossFor(1).
        Assert.Equal(0.126f, LadderSegment.VerticalLossFor(8), 0.001f);
        Assert.Equal(LadderSegment.VerticalLossFor(1), LadderSegment.VerticalLossFor(0));
        Assert.Equal(LadderSegment.VerticalLossFor(1), LadderSegment.VerticalLossFor(-3));
    }

    [Fact]
    public void Hammer_MissingLaddersGoBetweenThoseThereOrAtTheEndWithoutStepladder()
    {
        Hammer.Remove(Prefabs.Ladders[1]);
        Hammer.Remove(Prefabs.Ladders[3]);
        // Waking ObjectDB again puts the two removed ladders back in their variant slots among the
        // three still there.
        Wake(ObjectDB.instance);
        AssertInHammer();

        // With no ladders and no stepladder left, a fresh wake must append all five at the very
        // end, in variant order.
        Hammer.RemoveAll(p => Prefabs.Ladders.Contains(p) || p.name == "wood_stepladder");
        Wake(ObjectDB.instance);
        Assert.Equal(Prefabs.Ladders, Hammer.TakeLast(5));
    }

    [Fact]
    public void LadderMesh_InsideTheColliderRungsEverySpacingBrokenDiffersCollarsApart()
    {
        foreach (var ladder in Prefabs.Ladders)
        {
            var style = Prefabs.VariantOf[ladder].Style;
            var wear = ladder.GetComponent<WearNTear>();
            Mesh whole = wear.m_new.GetComponent<MeshFilter>().sharedMesh, broken = wear.m_broken.GetComponent<MeshFilter>().sharedMesh;
            // Passing true also finds a collider on an inactive child.
            var box = ladder.GetComponentInChildren<BoxCollider>(true);
            // Across and deep, the rails' line may wander by the wobble; their ends keep to 0 and 2 m.
            var reach = box.size / 2f + new Vector3(style.RailWobble, 0f, style.RailWobble) + Vector3.one * 1e-4f;
            foreach (var v in whole.vertices.Concat(broken.vertices))
                for (var a = 0; a < 3; a++)
                    Assert.InRange(v[a], box.center[a] - reach[a], box.center[a] + reach[a]);

            // Each rung's cut ends are centred on the rails' lines, a spacing apart from half a spacing up.
            foreach (var y in new[] { 0.2f, 0.6f, 1f, 1.4f, 1.8f })
                foreach (var x in new[] { -Prefabs.RailSpan / 2f, Prefabs.RailSpan / 2f })
                    Assert.Contains(whole.vertices, v => (v - new Vector3(x, y, 0f)).magnitude < 1e-4f);

            Assert.False(whole.vertices.SequenceEqual(broken.vertices));
            // Collars add a second submesh; without them the ladder is one submesh.
            Assert.Equal(style.Collars ? 2 : 1, whole.subMeshCount);
        }
    }

    [Fact]
    public void Linking_WithinToleranceNearestEndUprightAndLiveOnly()
    {
        const string ladder = "Brisatro_Ladder";
        var foot = Spawn(ladder, 100f, 0f, 0f).GetComponent<LadderSegment>();
        // At 0.31 m off the foot's line A is too far to link, so the foot reads 2 m; at 0.29 m it
        // links and reads 4 m.
        var a = Spawn(ladder, 100.31f, 2f, 0f);
        Stand(100f, 0f, 1f);
        Assert.Contains("(2 m)", foot.GetHoverText());
        a.transform.position = new Vector3(100.29f, 2f, 0f);
        Assert.Contains("(4 m)", foot.GetHoverText());

        // B's foot is nearer than A's; on B a fourth reaches 6.1 m, while A's top stays 0.307 m from it.
        Spawn(ladder, 100f, 2.1f, 0f);
        var d = Spawn(ladder, 100f, 4.1f, 0f);
        Assert.Contains("(6 m)", foot.GetHoverText());
        // Tilting D 30° off upright unlinks it, so the reach drops back from 6 m to 4 m.
        d.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
        Assert.Contains("(4 m)", foot.GetHoverText());
        d.transform.rotation = Quaternion.identity;
        UnityEngine.Object.Destroy(d);
        // Although D is upright again, it no longer counts once destroyed.
        Assert.Contains("(4 m)", foot.GetHoverText());
    }

    [Fact]
    public void PartwayUp_TheCameraLookingDownClimbsDown()
    {
        var foot = Stack("Brisatro_Ladder", 4, 120f, 0f, 0f)[0];
        Stand(120f, 4f, 1f);
        // Standing at 4 m on the four-segment stack, a camera pitched 40° down picks Climb down,
        // and a level one picks Climb up.
        GameCamera.instance.transform.rotation = Quaternion.Euler(40f, 180f, 0f);
        Assert.Contains("Climb down", foot.GetHoverText());
        GameCamera.instance.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Assert.Contains("Climb up", foot.GetHoverText());
    }
}
