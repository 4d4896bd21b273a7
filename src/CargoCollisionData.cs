using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // Each load stage gets one convex hull per prop box, in the stage's space (the wagon's). Stages are
    // cumulative, so every box is settled with CargoContact.Drop onto the floor or onto the boxes of
    // the same and lower stages below it; the prop shown for it is lowered by the same amount.
    internal static class CargoCollisionData
    {
        private static readonly int[] BoxTriangles =
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };

        internal static void Build(Transform[] stages)
        {
            var below = new List<List<Vector3[]>>();
            for (int stage = 0; stage < stages.Length; stage++)
            {
                // WagonCargo.PlaceFixed made one holder per item of this stage, in item order.
                int shown = stages[stage].childCount, n = 0;
                foreach (CargoLayout.Item item in CargoLayout.Items.Where(i => i.Stage == stage))
                {
                    Vector3[] box = CargoLayout.Corners(item);
                    float drop = CargoContact.Drop(new List<Vector3[]> { box }, below);
                    for (int i = 0; i < 8; i++) box[i].y -= drop;
                    if (n < shown && stages[stage].GetChild(n).name == item.Kind + "_Cargo") stages[stage].GetChild(n).localPosition -= new Vector3(0f, drop, 0f);
                    WagonCollision.Hull(stages[stage], item.Kind + "Collision" + n++, box, BoxTriangles);
                    below.Add(new List<Vector3[]> { box });
                }
            }
        }
    }
}
