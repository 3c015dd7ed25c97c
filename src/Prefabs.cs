/*
 * Builds wall-ladder build pieces by cloning vanilla pole prefabs, swapping their looks for
 * generated meshes, and registering the results with the scene and the hammer. The ZNetScene.Awake
 * postfix fills Ladders and VariantOf from Variants once, using CreateLadder under an inactive
 * holder that survives scene loads. On every scene it then registers each built ladder and adds
 * them to the hammer. The ObjectDB.Awake postfix also adds them to the hammer, so the ladders are
 * added whichever object wakes first. CreateLadder draws materials and parts from the pole through
 * StateOf, LookParts and LadderMaterial, and adds wear states, a collider, snap points, an LOD
 * group and a LadderSegment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Brisatro;

internal static class Prefabs
{
  public const float RungSpacing = .4f;
  /// <summary>
  /// Distance between rail centres: rails stand at x = ±0.31, and the collider is this wide plus
  /// one rail diameter.
  /// </summary>
  public const float RailSpan = 0.62f;
  /// <summary>
  /// Ladders go into the hammer table right after this piece, or at the end if it is absent.
  /// </summary>
  const string AfterPiece = "wood_stepladder";
  const string HammerPrefab = "Hammer";
  /// <summary>
  /// Appended after each variant's own description.
  /// </summary>
  const string Usage =
    "\n\nStack them as high as the wood allows. From the bottom, use any segment to climb to the top of the stack; from the top, to climb back down. Partway up, look down to climb down.";

  /// <summary>
  /// One ladder kind: the prefab name it gets, its display text, the vanilla rail and rung prefabs
  /// looked up in the scene, and the mesh style.
  /// </summary>
  internal sealed class Variant
  {
    public string Prefab, Name, Description;
    public string Rail, Rung;
    public LadderMesh.Style Style;

    // rails made from copies of the rail pole's own look
    public bool PoleRails;

    /// <summary>
    /// LadderMaterial clamps the shader's _RippleDistance between MinRipple and MaxRipple. Segments
    /// feeds LadderSegment.VerticalLossFor.
    /// </summary>
    public float MinRipple = .015f;
    public int Segments = 8;
    public float MaxRipple = .022f;
  }

  /// <summary>
  /// Built in this order, and AddToHammer inserts each after the previous one, so this is also the
  /// menu order. Register keys each prefab by its name hash, so prefab names must differ.
  /// </summary>
  internal static readonly Variant[] Variants =
  [
    // Classic: hewn wood
    new()
    {
      Prefab = "Brisatro_Ladder",
      Name = "Wood wall ladder", Rail = "wood_pole2", Rung = "wood_pole",
      Description = "A 2 m ladder of hewn wood.",
      Style = new LadderMesh.Style
      {
        Seed = 11,
        RailUV = new Rect(.02f, 0f, .46f, 1f), RungUV = new Rect(.52f, 0f, .44f, 1f)
      }
    },
    // Core wood: round poles of their own
    new()
    {
      Prefab = "Brisatro_Ladder_CoreWood",
      Segments = 9,
      Name = "Core wood wall ladder", Rail = "wood_pole_log", Rung = "wood_pole_log",
      Description = "A 2 m ladder of round core wood poles, bark still on.",
      Style = new LadderMesh.Style
      {
        Seed = 23, Hewn = false, RailSides = 10, RailRadius = .078f, RailWobble = .007f, RailJitter = .06f,
        RungSides = 8, RungRadius = .038f,
        RailUV = new Rect(.01f, 0f, .46f, 1f), RungUV = new Rect(.01f, 0f, .46f, 1f),
        EndUV = new Rect(.56f, .84f, .16f, .15f)
      }
    },
    // Darkwood: the pole's own look as rails
    new()
    {
      Prefab = "Brisatro_Ladder_Darkwood",
      Name = "Darkwood wall ladder", Rail = "darkwood_pole", Rung = "darkwood_pole",
      Description = "A 2 m ladder of darkwood poles, bound in black.",
      PoleRails = true,
      Style = new LadderMesh.Style
      {
        Seed = 37, NoRails = true, RailRadius = .085f, RungUV = new Rect(.5f, 0f, .45f, 1f)
      }
    },
    // Ashwood
    new()
    {
      Prefab = "Brisatro_Ladder_Ashwood",
      Name = "Ashwood wall ladder", Rail = "ashwood_pole_2m", Rung = "ashwood_pole_1m",
      Description = "A 2 m ladder of ashwood.",
      Style = new LadderMesh.Style
      {
        Seed = 41, RailRadius = .074f,
        RailUV = new Rect(.50f, 0f, .48f, 1f), RungUV = new Rect(.02f, 0f, .36f, 1f)
      }
    },
    // Dvergr: straight poles, rungs set in metal collars
    new()
    {
      Segments = 10,
      Prefab = "Brisatro_Ladder_Dvergr",
      Name = "Dvergr wall ladder", Rail = "piece_dvergr_pole", Rung = "piece_dvergr_pole",
      Description = "A 2 m ladder in the dvergr way, its rungs set in metal collars.",
      Style = new LadderMesh.Style
      {
        Seed = 53, RailRadius = .07f, RailWobble = 0, RailJitter = .03f,
        RailUV = new Rect(.02f, 0f, .4f, 1f), RungUV = new Rect(.02f, 0f, .4f, 1f), Collars = true
      }
    }
  ];

  /// <summary>
  /// Built prefabs in Variants order, minus skipped ones. They are filled on the first scene only
  /// and reused for later scenes.
  /// </summary>
  internal static readonly List<GameObject> Ladders = [];
  internal static readonly Dictionary<GameObject, Variant> VariantOf = [];

  /// <summary>
  /// Inactive parent kept across scene loads, so the templates and their children never run as live
  /// objects.
  /// </summary>
  static GameObject _holder;

  /// <summary>
  /// ZNetScene's private name-hash lookup, which Register writes to directly.
  /// </summary>
  static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>>
    NamedPrefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

  static readonly AccessTools.FieldRef<ObjectDB, List<Piece>>
    BuildPiecesCache = AccessTools.FieldRefAccess<ObjectDB, List<Piece>>("m_buildPieces");

  // adds the prefab to the scene's list and its lookup by stable name hash
  static void Register(ZNetScene scene, GameObject prefab)
  {
    // The Contains check keeps repeat registrations on later scenes from duplicating the list
    // entry. The dictionary write simply overwrites.
    if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
    NamedPrefabs.Invoke(scene)[prefab.name.GetStableHashCode()] = prefab;
  }

  static GameObject CreateLadder(ZNetScene scene, Variant v)
  {
    // The rail supplies the cloned prefab, its materials, layer and icon. The rung supplies only
    // its cost.
    var rail = scene.GetPrefab(v.Rail);
    var rung = scene.GetPrefab(v.Rung);
    if (rail == null || rung == null)
    {
      BrisatroPlugin.Log.LogWarning($"{v.Prefab}: vanilla '{v.Rail}' or '{v.Rung}' not found; skipped");
      return null;
    }

    // May be null; StateOf then returns null, and LookParts searches the whole rail.
    var wear = rail.GetComponent<WearNTear>();
    var railPiece = rail.GetComponent<Piece>();
    var rungPiece = rung.GetComponent<Piece>();

    // their looks, per state; the copied one's own shader on every part
    var woodMats = new Material[3];
    // For state s (0 new, 1 worn, 2 broken), this takes the first non-metal renderer's material in
    // that state's object and copies it. The result is null if none is found.
    for (var s = 0; s < 3; s++)
      woodMats[s] = LookParts(rail, StateOf(wear, s), "metal").Select(r => r.sharedMaterial).FirstOrDefault() is
          { } pieceMat
        ? LadderMaterial(pieceMat, v)
        : null;
    // Only the new look is required, because the later states can fall back to it.
    if (woodMats[0] == null)
    {
      BrisatroPlugin.Log.LogWarning($"{v.Prefab}: no material on '{v.Rail}'; skipped");
      return null;
    }

    // Missing states reuse the previous one. [A, null, C] becomes [A, A, C], and [A, null, null]
    // becomes [A, A, A].
    for (var s = 1; s < 3; s++)
      woodMats[s] ??= woodMats[s - 1];

    // the collars take the pole's metal material, falling back to the wood
    Material collarMat = null;
    // Searches every material on all renderers, inactive ones included, for the first whose name
    // contains "metal".
    if (v.Style.Collars)
      collarMat = rail.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials)
          .FirstOrDefault(m => m != null && m.name.ToLowerInvariant().Contains("metal")) ?? woodMats[0];
    // When the pole has no metal material, collarMat is the wood material itself. It then stays as it is
    // and covers the second submesh too.
    if (collarMat != null && collarMat != woodMats[0])
    {
      // Copied so the vanilla material is left unchanged. The wood's ripple values are carried
      // over so the collars' vertex ripple matches the rails and rungs.
      collarMat = new Material(collarMat) { name = $"{collarMat.name}_brisatro" };
      foreach (var p in new[] { "_RippleDistance", "_RippleFreq", "_ValueNoiseVertex" })
        if (collarMat.HasProperty(p) && woodMats[0].HasProperty(p))
          collarMat.SetFloat(p, woodMats[0].GetFloat(p));
    }

    // Parented to the inactive holder so the clone stays inactive while it keeps the rail's root
    // components.
    var ladder = UnityEngine.Object.Instantiate(rail, _holder.transform, false);
    ladder.name = v.Prefab;
    ladder.transform.localPosition = Vector3.zero;
    ladder.transform.localRotation = Quaternion.identity;
    // Read from the source pole before stripping, because the clone's colliders are removed next.
    // Falls back to the "piece" layer.
    var pole = rail.GetComponentInChildren<Collider>(true);
    int layer = pole != null ? pole.gameObject.layer : LayerMask.NameToLayer("piece");

    // strip the copied pole's looks and colliders
    for (var i = ladder.transform.childCount - 1; i >= 0; i--)
      UnityEngine.Object.DestroyImmediate(ladder.transform.GetChild(i).gameObject);
    // DestroyImmediate is used because Destroy is deferred. Otherwise the GetComponentsInChildren
    // call for the LOD group would still find the stripped renderers.
    foreach (var g in ladder.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(g);
    foreach (var r in ladder.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
    foreach (var f in ladder.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(f);
    foreach (var c in ladder.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);

    // Two meshes: the broken one is used only by the third state.
    var mesh = LadderMesh.Build(v.Style, false, v.Prefab + "_mesh");
    var meshBroken = LadderMesh.Build(v.Style, true, v.Prefab + "_broken_mesh");
    var stateNames = new[] { "new", "worn", "broken" };
    var stateObjs = new GameObject[3];
    for (var s = 0; s < 3; s++)
    {
      var look = new GameObject(stateNames[s]);
      look.transform.SetParent(ladder.transform, false);
      look.layer = layer;
      look.AddComponent<MeshFilter>().sharedMesh = s == 2 ? meshBroken : mesh;
      look.AddComponent<MeshRenderer>().sharedMaterials =
        collarMat != null ? [woodMats[s], collarMat] : [woodMats[s]];
      if (v.PoleRails)
        AddPoleRails(look.transform, rail, StateOf(wear, s), v, layer);
      // Only the new state starts active; WearNTear switches between the three.
      look.SetActive(s == 0);
      stateObjs[s] = look;
    }

    // one box around both rails
    var col = new GameObject("collider");
    col.transform.SetParent(ladder.transform, false);
    col.layer = layer;
    var box = col.AddComponent<BoxCollider>();
    // A RailRadius of .078 gives a box .156 deep and .62 + .156 = .776 wide.
    var colliderWidth = v.Style.RailRadius * 2f;
    box.center = new Vector3(0, 1, 0);
    box.size = new Vector3(RailSpan + colliderWidth, LadderSegment.Height, colliderWidth);

    // snap points at bottom and top, two metres apart
    AddSnapPoint(ladder.transform, "Bottom", Vector3.zero);
    AddSnapPoint(ladder.transform, "Top", Vector3.up * LadderSegment.Height);

    // one LOD over all the state renderers
    var lodGroup = ladder.AddComponent<LODGroup>();
    // The true flag includes the inactive worn and broken looks, and any pole-rail parts, in the
    // single LOD. The LOD culls below 1% of screen height.
    lodGroup.SetLODs([new LOD(.01f, ladder.GetComponentsInChildren<Renderer>(true))]);
    lodGroup.RecalculateBounds();

    // point WearNTear at the ladder's own state objects
    var w = ladder.GetComponent<WearNTear>();
    if (w != null)
    {
      // Points the wear states at the new objects. Wet and fragment roots are cleared because the
      // ladder has none of its own.
      w.m_new = stateObjs[0]; w.m_worn = stateObjs[1]; w.m_broken = stateObjs[2];
      w.m_wet = null;
      w.m_fragmentRoots = null;
      w.m_comOffset = Vector3.up;
    }

    var piece = ladder.GetComponent<Piece>();
    piece.m_name = v.Name;
    piece.m_description = v.Description + Usage;
    // Costs the rail plus the rung, merged per resource.
    piece.m_resources = CombineCost(railPiece, rungPiece);
    // Uses the rail's icon when Icons.Load returns nothing.
    piece.m_icon = Icons.Load(v.Prefab) ?? railPiece.m_icon;
    var segment = ladder.AddComponent<LadderSegment>();
    segment.m_verticalLoss = LadderSegment.VerticalLossFor(v.Segments);

    BrisatroPlugin.Log.LogInfo(
      $"Created {v.Prefab} ({mesh.vertexCount} verts) in {woodMats[0].name}" +
      (collarMat != null ? " + " + collarMat.name : ""));
    return ladder;
  }

  // two copies of the pole's look as rails, scaled to the rail radius and a 2 m height,
  // standing on the ground at either side of the ladder
  static void AddPoleRails(Transform look, GameObject pole, GameObject state, Variant v, int layer)
  {
    // Passes no skip filter, so metal parts of the pole are kept here.
    var parts = LookParts(pole, state, null);
    if (parts.Count == 0)
      return;

    var poleT = pole.transform;
    var hasBox = false;
    // Holds the bounds of every part in the pole root's space.
    var box = new Bounds();
    foreach (var source in parts)
    {
      // This maps each part's local space into the pole root's space, so the box gathers every part
      // in one frame whatever its own transform.
      var toPole = poleT.worldToLocalMatrix * source.transform.localToWorldMatrix;
      var b = source.GetComponent<MeshFilter>().sharedMesh.bounds;
      for (var c = 0; c < 8; c++)
      {
        // The bits of c pick each corner's signs. c = 5 gives x = +1, y = (0) − 1 = −1 and z = (4
        // >> 1) − 1 = +1.
        var corner = b.center + Vector3.Scale(b.extents,
          new Vector3((c & 1) * 2 - 1, (c & 2) - 1, ((c & 4) >> 1) - 1));
        var p = toPole.MultiplyPoint3x4(corner);
        if (!hasBox)
        {
          box = new Bounds(p, Vector3.zero);
          hasBox = true;
        }
        else
          box.Encapsulate(p);
      }
    }

    // Scales the wider horizontal side to the rail diameter and the height to
    // LadderSegment.Height. A pole 0.2 wide with RailRadius .085 gets an xz scale of .17 / .2 =
    // .85.
    var span = Mathf.Max(box.size.x, box.size.z);
    var fit = new Vector3(2 * v.Style.RailRadius / span, LadderSegment.Height / box.size.y,
      2 * v.Style.RailRadius / span);
    var mats = new Dictionary<Material, Material>();
    // One rail on each side, at ±RailSpan / 2.
    foreach (var x in new[] { -RailSpan / 2, RailSpan / 2 })
    {
      var rail = new GameObject("rail");
      rail.transform.SetParent(look, false);
      rail.transform.localPosition = new Vector3(x, 0, 0);
      rail.transform.localScale = fit;
      var fitter = new GameObject("fit");
      fitter.transform.SetParent(rail.transform, false);
      // Shifts the box's horizontal centre onto the rail axis and its bottom to y = 0. The rail's
      // scale then applies around that point, so the pole stands on the ground.
      fitter.transform.localPosition = -new Vector3(box.center.x, box.min.y, box.center.z);
      foreach (var source in parts)
      {
        var part = new GameObject(source.name) { layer = layer };
        part.transform.SetParent(fitter.transform, false);
        // Rebuilds each part's pose relative to the pole root: position, rotation and per-axis
        // scale ratio.
        part.transform.localPosition = poleT.InverseTransformPoint(source.transform.position);
        part.transform.localRotation = Quaternion.Inverse(poleT.rotation) * source.transform.rotation;
        var ss = source.transform.lossyScale;
        var ps = poleT.lossyScale;
        part.transform.localScale = new Vector3(ss.x / ps.x, ss.y / ps.y, ss.z / ps.z);
        part.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
        part.AddComponent<MeshRenderer>().sharedMaterials =
          source.sharedMaterials.Select(src =>
          {
            if (src == null)
              return null;
            // One copy per source material is shared by both rails and all parts, so each wear
            // state creates only as many materials as the pole uses.
            if (!mats.TryGetValue(src, out var copy))
              mats[src] = copy = LadderMaterial(src, v, ownUVs: false);
            return copy;
          }).ToArray();
      }
    }
  }

  // a copy of the pole's material with its texture tiling reset and the vertex ripple kept small
  static Material LadderMaterial(Material src, Variant v, bool ownUVs = true)
  {
    if (src == null)
      return null;

    // Copies the material so the source is left unchanged.
    var m = new Material(src) { name = $"{src.name}_brisatro" };
    if (ownUVs)
      foreach (var prop in new[] { "_MainTex", "_BumpMap", "_MetallicTex", "_MetallicGlossMap" })
        if (m.HasProperty(prop))
        {
          m.SetTextureScale(prop, Vector2.one); // our own UVs cover the texture
          m.SetTextureOffset(prop, Vector2.zero);
        }

    // With the default limits, .03 becomes .022 and .005 becomes .015.
    if (m.HasProperty("_RippleDistance"))
      m.SetFloat("_RippleDistance", Mathf.Clamp(m.GetFloat("_RippleDistance"), v.MinRipple, v.MaxRipple));
    // Caps the ripple frequency at 2.
    if (m.HasProperty("_RippleFreq"))
      m.SetFloat("_RippleFreq", Mathf.Min(m.GetFloat("_RippleFreq"), 2));
    return m;
  }

  // the given wear state's object, or the nearest less worn one the piece has
  static GameObject StateOf(WearNTear wear, int state)
  {
    if (wear == null)
      return null;

    // Walks from the requested state back toward new. Asking for broken (2) when m_broken is null
    // but m_worn is set returns the worn object.
    var states = new[] { wear.m_new, wear.m_worn, wear.m_broken };
    for (var i = state; i >= 0; i--)
      if (states[i] != null)
        return states[i];
    return null;
  }

  static List<MeshRenderer> LookParts(GameObject piece, GameObject state, string skipMaterial)
  {
    // Keeps renderers with a mesh, inactive ones included, under the state object if one is given
    // and otherwise under the whole piece. LOD groups are still read from the whole piece.
    var all = (state != null ? state.transform : piece.transform).GetComponentsInChildren<MeshRenderer>(true)
      .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null).ToList();

    // renderers in LOD groups count only from the closest LOD
    var lod0 = new HashSet<Renderer>();
    var inLods = new HashSet<Renderer>();
    foreach (var lg in piece.GetComponentsInChildren<LODGroup>(true))
    {
      var lods = lg.GetLODs();
      for (var i = 0; i < lods.Length; i++)
        foreach (var r in lods[i].renderers)
          if (r != null)
          {
            inLods.Add(r);
            if (i == 0)
              lod0.Add(r);
          }
    }

    return all.Where(r =>
    {
      var n = r.name.ToLowerInvariant();
      if (n.Contains("snow"))
        return false;
      // snow materials too
      if (r.sharedMaterials.Any(m => m != null && m.name.ToLowerInvariant().Contains("snow")))
        return false;
      if (!string.IsNullOrEmpty(skipMaterial)
        && r.sharedMaterials.Any(m => m != null && m.name.ToLowerInvariant().Contains(skipMaterial)))
        return false;
      // Renderers in an LOD group count only if they are in LOD0. Any others are dropped when
      // their names mark low-detail, destruction or "cube." parts.
      if (inLods.Contains(r))
        return lod0.Contains(r);
      return !n.Contains("lod") && !n.Contains("low") && !n.StartsWith("med") && !n.Contains("destruction") &&
        !n.StartsWith("cube.");
    }).ToList();
  }

  // an empty object tagged as a snap point
  static void AddSnapPoint(Transform parent, string name, Vector3 localPos)
  {
    // The tag marks this empty object as a snap point.
    var p = new GameObject(name) { tag = "snappoint" };
    p.transform.SetParent(parent, false);
    p.transform.localPosition = localPos;
  }

  static void AddToHammer(ObjectDB db)
  {
    // Nothing is built until the first scene has woken.
    if (Ladders.Count == 0)
      return;

    // Null when ObjectDB does not have the hammer item or its piece table yet.
    var hammer = db.GetItemPrefab(HammerPrefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
    if (hammer == null)
    {
      BrisatroPlugin.Log.LogWarning("Hammer piece table not found (yet)");
      return;
    }

    var added = false;
    // With the step ladder at index 10 and no ladders present, the ladders land at 11 through 15.
    // A ladder that is already present moves the insertion point to just after itself, so missing
    // ones follow it.
    var after = hammer.m_pieces.FindIndex(p => p != null && p.name == AfterPiece);
    foreach (var ladder in Ladders)
      if (hammer.m_pieces.Contains(ladder))
        after = hammer.m_pieces.IndexOf(ladder);
      else
      {
        if (after >= 0) hammer.m_pieces.Insert(++after, ladder);
        else hammer.m_pieces.Add(ladder);
        added = true;
      }

    // When nothing was added, the cache is left alone.
    if (!added)
      return;

    // the piece menu builds from a cache, which wouldn't pick up the change
    BuildPiecesCache.Invoke(db)?.Clear();
    BrisatroPlugin.Log.LogInfo($"Added {Ladders.Count} ladders to the hammer");
  }

  /// <summary>
  /// A rail needing 4 wood and a rung needing 2 wood give a single requirement of 6 wood. New
  /// Requirement objects are made so the vanilla ones are not changed, and each is marked
  /// recoverable.
  /// </summary>
  static Piece.Requirement[] CombineCost(Piece rail, Piece rung)
  {
    var merged = new List<Piece.Requirement>();
    var all = (rail?.m_resources ?? Array.Empty<Piece.Requirement>()).Concat(rung?.m_resources ??
      Array.Empty<Piece.Requirement>());
    foreach (var req in all)
    {
      if (req?.m_resItem == null)
        continue;
      var existing = merged.FirstOrDefault(t => t.m_resItem == req.m_resItem);
      if (existing != null)
        existing.m_amount += req.m_amount;
      else
        merged.Add(new Piece.Requirement
        {
          m_resItem = req.m_resItem, m_amount = req.m_amount, m_recover = true
        });
    }

    return merged.ToArray();
  }

  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  static class ZNetSceneAwake
  {
    /// <summary>
    /// Runs after other postfixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ZNetScene __instance)
    {
      try
      {
        // Created once and reused by every later scene.
        if (_holder == null)
        {
          _holder = new GameObject("Brisatro_Prefabs");
          _holder.SetActive(false);
          UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        // built once; later scenes only register them again
        if (Ladders.Count == 0)
          foreach (var v in Variants)
          {
            try
            {
              // A failing variant is logged and skipped, and the others still build.
              var ladder = CreateLadder(__instance, v);
              if (ladder == null) continue;
              Ladders.Add(ladder);
              VariantOf[ladder] = v;
            }
            catch (Exception e)
            {
              BrisatroPlugin.Log.LogError($"{v.Prefab} failed: {e}");
            }
          }

        // each new ZNetScene needs them registered
        foreach (var ladder in Ladders)
          Register(__instance, ladder);
        // If ObjectDB has not woken yet, its own postfix adds the ladders later.
        if (ObjectDB.instance != null)
          AddToHammer(ObjectDB.instance);
      }
      catch (Exception e)
      {
        BrisatroPlugin.Log.LogError($"Prefab registration failed: {e}");
      }
    }
  }

  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  static class ObjectDBAwake
  {
    [HarmonyPriority(Priority.Last)]
    static void Postfix(ObjectDB __instance)
    {
      try
      {
        // Ladders are built only by the scene postfix, so nothing can be added without a scene.
        if (ZNetScene.instance != null)
          AddToHammer(__instance);
      }
      catch (Exception e)
      {
        BrisatroPlugin.Log.LogError($"Hammer registration failed: {e}");
      }
    }
  }
}
