using System.Collections.Generic;
using UnityEngine;

namespace Brisatro;

// The ladders' own look: two rails and their rungs in the segment's space (y 0 to
// LadderSegment.Height), every draw seeded so each build of a variant is the same.
internal static class LadderMesh
{
    internal sealed class Style
    {
        public int Seed;
        public bool Hewn = true;            // flat faces with hard edges; false for round poles
        public int RailSides = 6;
        public float RailRadius = 0.07f;    // Preview's fallback depth of 0.08 m is this plus 1 cm
        public float RailWobble = 0.004f;   // metres the line wanders; the rungs' too
        public float RailJitter = 0.08f;    // share of the radius a corner sinks in; the rungs' too
        public int RungSides = 6;
        public float RungRadius = 0.035f;
        public Rect RailUV = new(0f, 0f, 1f, 1f);
        public Rect RungUV = new(0f, 0f, 1f, 1f);
        public Rect EndUV;                  // empty: each part's own rectangle
        public bool NoRails;                // the variant stands its own poles there instead
        public bool Collars;                // metal collars round the rung ends, in a second submesh
    }

    private const int RailRings = 9;        // a ring every 25 cm lets the rail's line bend
    private const int RungRings = 5;
    private const int StubRings = 3;
    private const int CollarSides = 12;
    private const float CollarGrow = 1.35f; // collar radius over the rung's
    private const float CollarLength = 0.05f;

    private sealed class Parts
    {
        public readonly List<Vector3> Verts = [], Normals = [];
        public readonly List<Vector2> Uvs = [];
        public readonly List<int>[] Tris = [[], []];
    }

    public static Mesh Build(Style style, bool broken, string name)
    {
        var rng = new System.Random(style.Seed);
        var parts = new Parts();
        float half = Prefabs.RailSpan / 2f, height = LadderSegment.Height;
        bool ownEnds = style.EndUV.width <= 0f || style.EndUV.height <= 0f;
        Rect railEnd = ownEnds ? style.RailUV : style.EndUV, rungEnd = ownEnds ? style.RungUV : style.EndUV;

        if (!style.NoRails)
            foreach (float x in new[] { -half, half })
            {
                var (c, r) = Shape(rng, new Vector3(x, 0f, 0f), Vector3.up, height, Vector3.right, RailRings,
                    style.RailSides, style.RailRadius, style.RailWobble, style.RailJitter, style.Hewn);
                Tube(parts, c, r, style.Hewn, style.RailUV, 0f, 1f, railEnd, 0);
            }

        // Height is a whole number of spacings, so starting half a spacing up keeps the gap the
        // same across the joint between stacked segments.
        int count = Mathf.RoundToInt(height / Prefabs.RungSpacing);
        // Rungs reach from one rail's centre line to the other's, so their cut ends sit in the rails.
        float length = 2f * half, share = length / height;
        var rungs = new (Vector3[] c, Vector3[,] r, float v0)[count];
        for (int i = 0; i < count; i++)
        {
            var (c, r) = Shape(rng, new Vector3(-half, Prefabs.RungSpacing * (i + 0.5f), 0f), Vector3.right,
                length, Vector3.forward, RungRings, style.RungSides, style.RungRadius, style.RailWobble,
                style.RailJitter, style.Hewn);
            // The rung takes its own stretch of the texture, at the rail's grain scale.
            rungs[i] = (c, r, (float)rng.NextDouble() * (1f - share));
        }

        // Drawn whether broken or not, after every shared part, so the broken mesh keeps the new
        // one's rails and whole rungs.
        var fate = new int[count];  // 0 whole, 1 missing, 2 snapped
        bool any = false;
        for (int i = 0; i < count; i++)
        {
            double d = rng.NextDouble();
            fate[i] = d < 0.22 ? 1 : d < 0.5 ? 2 : 0;
            any |= fate[i] != 0;
        }
        int spare = rng.Next(count);
        if (!any) fate[spare] = 2;  // a broken ladder must look broken

        for (int i = 0; i < count; i++)
        {
            var (c, r, v0) = rungs[i];
            float y = c[0].y;
            if (!broken || fate[i] == 0)
                Tube(parts, c, r, style.Hewn, style.RungUV, v0, v0 + share, rungEnd, 0);
            else if (fate[i] == 2)
            {
                // Two stubs left on the rails, the snapped ends splintered along the rung.
                float left = length * (0.2f + 0.25f * (float)rng.NextDouble());
                float right = length * (0.15f + 0.25f * (float)rng.NextDouble());
                Stub(parts, rng, style, new Vector3(-half, y, 0f), Vector3.right, left, v0, share * left / length, rungEnd);
                Stub(parts, rng, style, new Vector3(half, y, 0f), Vector3.left, right, v0, share * right / length, rungEnd);
            }

            // The iron stays on the rail even where the wood is gone.
            if (style.Collars)
                foreach (float side in new[] { -1f, 1f })
                {
                    var start = new Vector3(side * (half - 0.7f * style.RailRadius), y, 0f);
                    var (cc, cr) = Shape(null, start, Vector3.right * -side, CollarLength, Vector3.forward, 2,
                        CollarSides, style.RungRadius * CollarGrow, 0f, 0f, false);
                    Tube(parts, cc, cr, false, style.RungUV, 0f, 0.05f, style.RungUV, 1);
                }
        }

        var mesh = new Mesh { name = name };
        mesh.vertices = parts.Verts.ToArray();
        mesh.normals = parts.Normals.ToArray();
        mesh.uv = parts.Uvs.ToArray();
        mesh.subMeshCount = style.Collars ? 2 : 1;
        mesh.SetTriangles(parts.Tris[0].ToArray(), 0);
        if (style.Collars) mesh.SetTriangles(parts.Tris[1].ToArray(), 1);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Stub(Parts parts, System.Random rng, Style style, Vector3 start, Vector3 axis,
        float length, float v0, float share, Rect end)
    {
        var (c, r) = Shape(rng, start, axis, length, Vector3.forward, StubRings, style.RungSides,
            style.RungRadius, style.RailWobble, style.RailJitter, style.Hewn);
        int last = c.Length - 1;
        // Corners pushed in or out along the rung: a torn end, not a sawn one.
        for (int k = 0; k < r.GetLength(1); k++)
            r[last, k] += axis * (style.RungRadius * 0.9f * Draw(rng));
        Tube(parts, c, r, style.Hewn, style.RungUV, v0, v0 + share, end, 0);
    }

    // Ring centres and corners of a straight part from start along axis. The wander is zero at both
    // ends so rungs still meet the rails and rails meet the next segment; jitter only sinks corners,
    // so nothing swells out of the collider. A null rng gives a true part (the metal collars).
    private static (Vector3[], Vector3[,]) Shape(System.Random rng, Vector3 start, Vector3 axis, float length,
        Vector3 a, int rings, int sides, float radius, float wobble, float jitter, bool hewn)
    {
        if (sides < 3) sides = 3;
        // b is chosen so a, b and the axis always wind the same way, whichever way the part runs.
        Vector3 b = Vector3.Cross(a, axis);
        Vector3 bend = (a * Draw(rng) + b * Draw(rng)) * (0.7f * wobble);
        Vector3 kink = (a * Draw(rng) + b * Draw(rng)) * (0.3f * wobble);
        float turn = (Draw(rng) + 1f) * Mathf.PI / sides;
        // Hewn corners keep one depth along the whole part, so its faces stay flat.
        var corner = new float[sides];
        for (int k = 0; k < sides; k++) corner[k] = Sink(rng, jitter);

        var c = new Vector3[rings];
        var r = new Vector3[rings, sides];
        for (int i = 0; i < rings; i++)
        {
            float t = i / (rings - 1f);
            c[i] = start + axis * (length * t);
            if (i > 0 && i < rings - 1)
                c[i] += bend * Mathf.Sin(Mathf.PI * t) + kink * Mathf.Sin(2f * Mathf.PI * t);
            for (int k = 0; k < sides; k++)
            {
                float th = turn + 2f * Mathf.PI * k / sides;
                float depth = hewn ? corner[k] : Sink(rng, jitter);
                r[i, k] = c[i] + (a * Mathf.Cos(th) + b * Mathf.Sin(th)) * (radius * depth);
            }
        }
        return (c, r);
    }

    private static float Draw(System.Random rng) => rng == null ? 0f : (float)rng.NextDouble() * 2f - 1f;

    private static float Sink(System.Random rng, float jitter) => rng == null ? 1f : 1f - jitter * (float)rng.NextDouble();

    // The sides (u round the part, v along it, inside the rect) and both cut ends closed.
    private static void Tube(Parts m, Vector3[] c, Vector3[,] r, bool flat, Rect uv, float v0, float v1, Rect end, int sub)
    {
        int rings = c.Length, sides = r.GetLength(1), last = rings - 1;
        var tris = m.Tris[sub];
        Vector3 axis = (c[last] - c[0]).normalized;
        if (flat)
            for (int k = 0; k < sides; k++)
            {
                int k1 = (k + 1) % sides, first = m.Verts.Count;
                // Each face has its own vertices and one normal, so the edges stay hard.
                Vector3 n = Vector3.Cross(r[last, k] - r[0, k], r[0, k1] - r[0, k]).normalized;
                for (int i = 0; i < rings; i++)
                {
                    float v = Mathf.Lerp(v0, v1, i / (float)last);
                    Add(m, r[i, k], n, uv, (float)k / sides, v);
                    Add(m, r[i, k1], n, uv, (k + 1f) / sides, v);
                }
                for (int i = 0; i < last; i++)
                    Quad(tris, first + 2 * i, first + 2 * i + 1, first + 2 * i + 2, first + 2 * i + 3);
            }
        else
        {
            // One more vertex per ring than sides: the seam needs u both 0 and 1.
            int first = m.Verts.Count, row = sides + 1;
            for (int i = 0; i < rings; i++)
                for (int k = 0; k <= sides; k++)
                {
                    Vector3 spoke = r[i, k % sides] - c[i];
                    Vector3 n = (spoke - axis * Vector3.Dot(spoke, axis)).normalized;
                    Add(m, r[i, k % sides], n, uv, (float)k / sides, Mathf.Lerp(v0, v1, i / (float)last));
                }
            for (int i = 0; i < last; i++)
                for (int k = 0; k < sides; k++)
                {
                    int p = first + i * row + k;
                    Quad(tris, p, p + 1, p + row, p + row + 1);
                }
        }
        Cap(m, c[0], r, 0, -axis, end, false, tris);
        Cap(m, c[last], r, last, axis, end, true, tris);
    }

    // A fan over the ring, the end grain laid out as a disc in the rect.
    private static void Cap(Parts m, Vector3 centre, Vector3[,] r, int i, Vector3 n, Rect uv, bool far, List<int> tris)
    {
        int sides = r.GetLength(1), first = m.Verts.Count;
        Add(m, centre, n, uv, 0.5f, 0.5f);
        for (int k = 0; k < sides; k++)
        {
            float th = 2f * Mathf.PI * k / sides;
            Add(m, r[i, k], n, uv, 0.5f + 0.5f * Mathf.Cos(th), 0.5f + 0.5f * Mathf.Sin(th));
        }
        for (int k = 0; k < sides; k++)
        {
            int p = first + 1 + k, q = first + 1 + (k + 1) % sides;
            // Unity draws clockwise faces; the far end faces the other way.
            tris.AddRange(far ? [first, q, p] : [first, p, q]);
        }
    }

    // p00, p01 on one ring and p10, p11 on the next, wound to face outward.
    private static void Quad(List<int> tris, int p00, int p01, int p10, int p11) =>
        tris.AddRange([p00, p10, p11, p00, p11, p01]);

    private static void Add(Parts m, Vector3 p, Vector3 n, Rect uv, float u, float v)
    {
        m.Verts.Add(p);
        m.Normals.Add(n);
        m.Uvs.Add(new Vector2(uv.x + uv.width * u, uv.y + uv.height * v));
    }
}
