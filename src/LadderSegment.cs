using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Brisatro;

public class LadderSegment : MonoBehaviour, Interactable, Hoverable
{
    private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

    private static readonly List<LadderSegment> All = [];

    public const float Height = 2f;
    private const float LinkTolerance = 0.3f;
    private const int MaxSegments = 200;
    private const float StepOff = 0.75f;
    private static readonly float[] StepOffs = [StepOff, 0.45f, 0.25f];   // off the rail
    private const float TopZone = 1f;    // within 1 m of the top of the ladder: go down
    private const float BottomZone = 1f;    // within 1 m of the bottom: go up
    private const float LookDownY = -0.31f; // looking below this counts as "down"

    private const float MaxStepUp = 0.35f;  // most you can step up onto, like any terrain
    private const float BodyRadius = 0.25f;

    private const string Blocked = "Something is in the way";
    private const string NoFootingAbove = "There's nowhere to step off at the top";
    private const string NoFootingBelow = "There's nowhere to step off at the bottom";

    // The narrow corridor you pass through getting on or off.
    private const float PathOffset = 0.3f;  // from the centre of the ladder, out over the rail
    private const float PathRadius = 0.15f;

    private static int _groundMask;
    private static int _blockMask;
    private static int _pathMask;

    /// <summary>
    /// Default tuned so a stack of 8 segments keeps its support; a Losses entry is taken from this
    /// in Awake, so later changes to this field are not picked up.
    /// </summary>
    public float m_verticalLoss = VerticalLossFor(8);

    private Vector3 Foot => transform.position;
    private Vector3 Top => transform.position + transform.up * Height;

    public static float VerticalLossFor(int segments)
    {
        // Per-segment keep ratio q chosen so q^(segments-0.5) = SupportMin/SupportMax: for 8
        // segments q = 0.1^(1/7.5) ≈ 0.736. Fewer than 1 segment is treated as 1.
        float q = Mathf.Pow(SupportMin / SupportMax, 1f / (Mathf.Max(1, segments) - 0.5f)); // what each segment keeps
        // The loss is spread so the top of a stack of that many segments still stays above
        // SupportMin; for 8 segments (1 - 0.736) / 2.1 ≈ 0.126.
        return (1f - q) / 2.1f;
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _wear = GetComponent<WearNTear>();
        // Registered here so the WearNTear patch only overrides support values for ladder
        // segments; removed in OnDestroy so destroyed pieces don't keep their key alive.
        if (_wear != null) Losses[_wear] = m_verticalLoss;
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        if (_wear != null) Losses.Remove(_wear);
    }

    // A destroyed, unloaded or tipped-over segment isn't part of a working ladder.
    private bool IsLive => this != null && _nview != null && _nview.IsValid() && transform.up.y > 0.9f;

    // The segment joined to this end, if one is there. Distance-based, not collider-based.
    private LadderSegment Next(bool up, HashSet<LadderSegment> seen)
    {
        Vector3 point = up ? Top : Foot;
        LadderSegment best = null;
        float nearest = LinkTolerance;
        foreach (LadderSegment other in All)
        {
            if (other == this || seen.Contains(other) || !other.IsLive) continue;
            float gap = Vector3.Distance(point, up ? other.Foot : other.Top);
            // Keeps the closest end within LinkTolerance, so two pieces near the same joint pick
            // one link rather than the first one found.
            if (gap < nearest) { nearest = gap; best = other; }
        }
        return best;
    }

    private LadderSegment End(bool up, out int count)
    {
        // The starting segment is seen from the start, so a loop of pieces can't lead back to it.
        var seen = new HashSet<LadderSegment> { this };
        LadderSegment end = this;
        count = 0;
        // MaxSegments caps the walk even if the seen set somehow fails to stop it; count is the
        // number of extra segments past this one.
        while (count < MaxSegments)
        {
            LadderSegment next = end.Next(up, seen);
            if (next == null) break;
            seen.Add(next);
            end = next;
            count++;
        }
        return end;
    }

    private bool WantsDown(Humanoid who, out LadderSegment top, out LadderSegment bottom, out int segments)
    {
        top = End(up: true, out int above);
        bottom = End(up: false, out int below);
        segments = above + below + 1;
        float level = who.transform.position.y;
        // Top check comes first, so on a very short ladder where both zones overlap the player
        // goes down.
        if (level >= top.Top.y - TopZone) return true;                        // at or near the top is always down
        // Compares against the ground under the ladder rather than the lowest segment's foot, so a
        // ladder sunk into the ground still counts its real bottom.
        if (level <= BottomLevel(top, bottom) + BottomZone) return false;     // at or near the bottom is always up
        // In between it's where the eye is.
        var look = who == Player.m_localPlayer && GameCamera.instance != null
            ? GameCamera.instance.transform.forward : who.GetLookDir();       // the local player uses the camera
        return look.y < LookDownY;
    }

    // The lowest thing under the ladder that isn't ladder - ground, floor, scaffolding underneath. Never more
    // than 1.5 m below the segment itself, so a hole in the ground can't send you a storey down.
    private static float BottomLevel(LadderSegment top, LadderSegment bottom)
    {
        InitMasks();
        float low = float.MaxValue;
        // Rays start 2 m above the lowest foot and reach 1.5 m below it.
        float start = bottom.Foot.y + 2f;
        foreach (Vector3 dir in new[] { Flat(top.transform.forward), -Flat(top.transform.forward) })
            foreach (RaycastHit hit in Physics.RaycastAll(bottom.Foot + dir * StepOff + Vector3.up * 2f,
                Vector3.down, start - (bottom.Foot.y - 1.5f), _groundMask, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<LadderSegment>() == null)
                    low = Mathf.Min(low, hit.point.y);
        // Without any hit the ladder's own foot is the bottom; the 1.5 m clamp matches the ray
        // length.
        return low == float.MaxValue ? bottom.Foot.y : Mathf.Max(low, bottom.Foot.y - 1.5f);
    }

    // The segment's forward or backward direction, whichever points towards the given position.
    private static Vector3 TowardClimber(LadderSegment seg, Vector3 pos)
    {
        var dir = Flat(seg.transform.forward);
        return Vector3.Dot(pos - seg.transform.position, dir) >= 0 ? dir : -dir;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || !IsLive) return false;
        if (character.IsAttached() || character.InCutscene() || character.IsTeleporting()) return false;

        bool down = WantsDown(character, out var top, out var bottom, out int segments);
        // Taken from the top segment, so a bent or rotated lower piece doesn't change which side
        // the climber is on.
        Vector3 ownSide = TowardClimber(top, character.transform.position);
        // The far side of the ladder from the climber is tried first, then the climber's own side.
        Vector3 farSide = -ownSide;

        bool good;
        Vector3 spot, look;
        bool ground;
        if (down)
        {
            good = FindLowest(top, bottom, new[] { farSide, ownSide },
                out spot, out look, out ground);
        }
        else
        {
            // Refused here, with a message, when the way up the ladder's column is blocked.
            Vector3 column = top.Foot + ownSide * PathOffset;
            // Checked from about waist height to just above the top, only when climbing up; going
            // down checks the column per candidate spot in FindLowest.
            if (PathBlocked(column, character.transform.position.y + 0.7f,
                top.Top.y + 1.2f))
            {
                character.Message(MessageHud.MessageType.Center, Blocked);
                return false;
            }
            // Footing may be up to a step higher than the top or 1 m lower.
            good = FindSpot(top.Top, new[] { farSide, ownSide }, below: -1f, above: MaxStepUp,
                out spot, out look, out ground);
        }

        if (!good)
        {
            character.Message(MessageHud.MessageType.Center,
                ground ? Blocked : down ? NoFootingBelow : NoFootingAbove);
            return false;
        }

        character.transform.position = spot;
        var body = character.GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.zero;
        // Resets the highest point reached in the air to the new height so the teleport doesn't
        // count as a fall for damage.
        MaxAirAltitude(character) = spot.y;
        character.transform.rotation = Quaternion.LookRotation(look);
        character.SetLookDir(look, 0);
        // Pushes the new transform into physics at once so the next queries don't see the
        // character at its old place.
        Physics.SyncTransforms();

        // Returns false even on success, as a move is made but nothing is held or used.
        return false;
    }

    private static bool FindSpot(Vector3 level, Vector3[] dirs, float below, float above,
        out Vector3 spot, out Vector3 look, out bool ground)
    {
        InitMasks();
        ground = false;
        foreach (var dir in dirs)
            foreach (float off in StepOffs)
                // Down from above the step height, so anything higher than a step up is rejected.
                if (Physics.Raycast(level + dir * off + Vector3.up * (above + 1f), Vector3.down,
                    out var hit, above + 1f - below, _groundMask, QueryTriggerInteraction.Ignore))
                {
                    ground = true;
                    // ground stays true even for too-high hits, so the caller reports blocked
                    // rather than no footing.
                    if (hit.point.y > level.y + above) continue;
                    // Raised 5 cm so the capsule and the character don't start inside the surface.
                    Vector3 at = hit.point + Vector3.up * 0.05f;
                    // Body check from 0.5 m to 1.55 m above the feet, leaving the lowest part of
                    // the body out so small bumps on the ground don't block the spot.
                    if (BodyBlocked(at)) continue;
                    spot = at;
                    look = dir;
                    return true;
                }
        spot = look = Vector3.zero;
        return false;
    }

    // Stepping off at the bottom lands on the lowest non-ladder surface beside the ladder that has room to stand.
    private static bool FindLowest(LadderSegment top, LadderSegment bottom, Vector3[] dirs,
        out Vector3 spot, out Vector3 look, out bool ground)
    {
        InitMasks();
        ground = false;
        // From just above the top of the ladder down to 1.5 m below its base.
        float start = top.Top.y + 0.5f, low = bottom.Foot.y - 1.5f;
        foreach (var dir in dirs)
            foreach (float off in StepOffs)
            {
                Vector3 from = top.Top + dir * off;
                from.y = start;
                var all = Physics.RaycastAll(from, Vector3.down, start - low, _groundMask, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no fixed order; sorting makes the lowest surface win.
                System.Array.Sort(all, (a, b) => a.point.y.CompareTo(b.point.y));  // lowest first
                foreach (var hit in all)
                {
                    if (hit.collider.GetComponentInParent<LadderSegment>() != null) continue;
                    // Footing within TopZone of the top is where a climber at the top already is,
                    // not a way down; all later hits are higher.
                    if (hit.point.y >= top.Top.y - TopZone) break;
                    ground = true;
                    Vector3 at = hit.point + Vector3.up * 0.05f;
                    if (BodyBlocked(at)) continue;
                    // The way along the ladder's column must be clear.
                    if (PathBlocked(top.Foot + dir * PathOffset, at.y + 0.7f, top.Top.y + 1.2f)) break;
                    spot = at;
                    look = dir;
                    return true;
                }
            }
        spot = look = Vector3.zero;
        return false;
    }

    // A slim capsule up the ladder's column, out over the rail. Ladder pieces themselves don't count as blocking.
    private static bool PathBlocked(Vector3 column, float fromY, float toY)
    {
        InitMasks();
        // With a span shorter than the capsule's diameter the ends would cross over, so it counts
        // as clear.
        if (toY - fromY < PathRadius * 2) return false;
        Vector3 a = new(column.x, fromY + PathRadius, column.z);
        Vector3 b = new(column.x, toY - PathRadius, column.z);
        foreach (var hit in Physics.OverlapCapsule(a, b, PathRadius, _pathMask, QueryTriggerInteraction.Ignore))
            if (hit.GetComponentInParent<LadderSegment>() == null) return true;
        return false;
    }

    // The body standing at a spot; the ladder itself doesn't count, as in PathBlocked.
    private static bool BodyBlocked(Vector3 at) =>
        System.Array.Exists(Physics.OverlapCapsule(at + Vector3.up * 0.45f, at + Vector3.up * 1.5f,
            BodyRadius, _blockMask, QueryTriggerInteraction.Ignore), c => c.GetComponentInParent<LadderSegment>() == null);

    private static void InitMasks()
    {
        // Masks are filled lazily because layer names are only looked up once the game is running;
        // a zero mask means not yet set.
        if (_groundMask != 0) return;
        _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        _blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        // Terrain is left out so the column check isn't tripped by the slope the ladder stands on.
        _pathMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        // A direction that is almost vertical has no usable flat part, so world forward is used
        // instead.
        return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !IsLive) return GetHoverName();

        bool down = WantsDown(player, out var top, out var bottom, out _);
        // Height from the ladder's lowest foot to its top, ignoring the ground found under it.
        float height = top.Top.y - bottom.Foot.y;
        string way = down ? "Climb down" : "Climb up";
        return Localization.instance.Localize($"{GetHoverName()} ({height:0} m)\n[<color=yellow><b>$KEY_Use</b></color>] {way}");
    }

    public string GetHoverName()
    {
        var piece = GetComponent<Piece>();
        return piece ? Localization.instance.Localize(piece.m_name) : "Ladder";
    }

    public float GetHoverOffset() => 0f;

    // --- Structural support ------------------------------------------------------
    //
    // Ladder segments report their own support values, with a vertical loss per segment, so a tall
    // stack of them keeps enough support not to collapse.

    private ZNetView _nview;
    private WearNTear _wear;

    private const float SupportMax = 100f;
    private const float SupportMin = 10f;
    private const float HorizontalLoss = 0.2f;

    // Each segment's vertical loss, looked up by its WearNTear when the material properties are read.
    private static readonly Dictionary<WearNTear, float> Losses = [];

    [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
    private static class SupportPatch
    {
        private static void Postfix(WearNTear __instance,
            ref float maxSupport, ref float minSupport, ref float horizontalLoss, ref float verticalLoss)
        {
            // Only pieces registered by a LadderSegment are changed; every other piece keeps the
            // game's own values.
            if (!Losses.TryGetValue(__instance, out var vertical)) return;
            maxSupport = SupportMax;
            minSupport = SupportMin;
            horizontalLoss = HorizontalLoss;
            verticalLoss = vertical;
        }
    }
}
