using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    // Finds how far a moving cargo piece can drop before it rests on the cart's interior floor or on the
    // top of other cargo boxes below it.
    internal static class CargoContact
    {
        // Each box is 8 corners; its local axes are taken from vertices 0, 1, 2 and 4 (origin, then the
        // edge vectors to vertices 1, 2 and 4).
        internal static float Drop(List<Vector3[]> moving, IEnumerable<List<Vector3[]>> supports)
        {
            // -- level floor: the lowest corner of the mover against the interior floor height ----------
            const float ClearOverFloor = 0.012f;          // clearance kept above the floor
            const float ClearOverPan = 0.003f;            // clearance kept above a supporting box
            float drop = 1.5f;                              // upper limit on how far anything can drop
            foreach (var o in moving)
                foreach (var v in o)
                    drop = Mathf.Min(drop, v.y - WagonCargo.InteriorFloor(v.x) - ClearOverFloor);
            drop = Mathf.Max(0f, drop);                     // already at or below the floor: no drop at all

            // -- the mover vs every support box, swept downward along separating axes -----------------
            foreach (var other in supports)
                foreach (var o in moving) foreach (var box in other)
                {
                    var aAxes = new[] { o[1] - o[0], o[2] - o[0], o[4] - o[0] };
                    var bAxes = new[] { box[1] - box[0], box[2] - box[0], box[4] - box[0] };
                    var axes = new List<Vector3>();
                    for (int i = 0; i < 3; i++)
                    {
                        // Face normals of both boxes come from crossing each pair of their edge
                        // vectors.
                        axes.Add(Vector3.Cross(aAxes[i], aAxes[(i + 1) % 3]));
                        axes.Add(Vector3.Cross(bAxes[i], bAxes[(i + 1) % 3]));
                    }
                    // Edge-against-edge axes catch contacts that the face normals miss.
                    foreach (var m in aAxes) foreach (var n in bAxes) axes.Add(Vector3.Cross(m, n));

                    // First starts at 0 so an overlap that already exists clamps the result to no
                    // drop, and last = drop keeps the window inside what the floor allows.
                    float first = 0f, last = drop;          // start where the floor found already stands
                    bool hit = true;
                    foreach (var axis in axes)
                    {
                        // Parallel edges give a near-zero cross product with no usable direction,
                        // so it is skipped.
                        if (axis.sqrMagnitude < 1e-10f) continue;
                        var u = axis.normalized;
                        float aMin = float.MaxValue, aMax = float.MinValue, bMin = float.MaxValue, bMax = float.MinValue;
                        foreach (var v in o)   { var d = Vector3.Dot(v, u); aMin = Mathf.Min(aMin, d); aMax = Mathf.Max(aMax, d); }
                        foreach (var v in box) { var d = Vector3.Dot(v, u); bMin = Mathf.Min(bMin, d); bMax = Mathf.Max(bMax, d); }
                        // Any one horizontal axis with a gap means the boxes never meet while
                        // dropping.
                        if (Mathf.Abs(u.y) < 1e-6f)         // horizontal axis: dropping never changes the overlap
                        {
                            if (aMax < bMin - 1e-4f || bMax < aMin - 1e-4f) { hit = false; break; }
                            continue;
                        }
                        // Shifting the mover down by t moves each projection by -t*u.y, so overlap
                        // needs aMin - t*u.y <= bMax and aMax - t*u.y >= bMin. Min and max handle
                        // either sign of u.y. Example: u.y = 1, mover 2..3, box 0..1 gives t0 = 1,
                        // t1 = 3, so contact begins after a drop of 1.
                        float t0 = (aMin - bMax) / u.y, t1 = (aMax - bMin) / u.y;   // drop distances bounding the overlap on this axis
                        first = Mathf.Max(first, Mathf.Min(t0, t1));
                        last  = Mathf.Min(last,  Mathf.Max(t0, t1));
                        // An empty window means the mover passes this box without touching it
                        // within the allowed drop.
                        if (first > last) { hit = false; break; }
                    }
                    if (hit && last >= 0f)
                        // Stop just above the first contact with this box.
                        drop = Mathf.Min(drop, Mathf.Max(0f, first - ClearOverPan));
                }
            return drop;
        }
    }
}
