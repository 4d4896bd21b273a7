using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // The freight load: where each prop rests in the bed and in which load stage it appears (stages are
    // cumulative: 1, 10, 20, 40, 60, 80 and 95 %). Large crates run down the middle of the trough
    // floor, barrels lie lengthwise on its sloped sides (tilted 26.6° to the slope), and the upper
    // stages stack smaller crates and kegs on top. Heights are the settled ones (CargoContact.Drop).
    internal static class CargoLayout
    {
        internal sealed record Item(string Kind, int Stage, Vector3 Position, Vector3 Angles);

        // Lying along z and rolled onto the right (R) or left (L) side slope.
        private static readonly Vector3 R = new(63.43f, 90f, 90f), L = new(63.43f, -90f, -90f), O = Vector3.zero;

        internal static readonly Item[] Items =
        {
            new("CrateLarge", 0, new Vector3(0f, 2.303f, -1.02f), O),
            new("CrateLarge", 1, new Vector3(0f, 2.303f, -0.08f), O),
            new("Barrel", 1, new Vector3(-0.8f, 2.491f, -1.05f), L),
            new("CrateLarge", 2, new Vector3(0f, 2.303f, 0.86f), O),
            new("Barrel", 2, new Vector3(0.8f, 2.491f, -1.05f), R),
            new("Barrel", 2, new Vector3(-0.8f, 2.491f, -0.17f), L),
            new("CrateLarge", 3, new Vector3(0f, 2.303f, 1.8f), O),
            new("Barrel", 3, new Vector3(0.8f, 2.491f, -0.17f), R),
            new("Barrel", 3, new Vector3(-0.8f, 2.491f, 0.71f), L),
            new("Barrel", 3, new Vector3(0.8f, 2.491f, 0.71f), R),
            new("Barrel", 4, new Vector3(-0.8f, 2.491f, 1.59f), L),
            new("Barrel", 4, new Vector3(0.8f, 2.491f, 1.59f), R),
            new("CrateSmall", 4, new Vector3(0.02f, 2.837f, -1f), new Vector3(0f, 8f, 0f)),
            new("Keg", 4, new Vector3(-0.2f, 2.897f, -0.1f), O),
            new("Keg", 4, new Vector3(0.22f, 2.897f, -0.04f), O),
            new("CrateSmall", 5, new Vector3(-0.03f, 2.837f, 0.86f), new Vector3(0f, -6f, 0f)),
            new("CrateSmall", 5, new Vector3(0.01f, 2.837f, 1.8f), new Vector3(0f, 5f, 0f)),
            new("Keg", 5, new Vector3(0f, 2.236f, 2.56f), O),
            new("Barrel", 6, new Vector3(-0.8f, 2.491f, 2.43f), L),
            new("Barrel", 6, new Vector3(0.8f, 2.491f, 2.43f), R),
            new("CrateSmall", 6, new Vector3(0.02f, 3.281f, 0.9f), new Vector3(0f, 14f, 0f)),
            new("Keg", 6, new Vector3(0.2f, 3.341f, -1.05f), O),
        };

        // Box of each kind in metres, in the prop's own axes (y is a barrel's length).
        internal static Vector3 Size(string kind) => kind switch
        {
            "CrateLarge" => new Vector3(0.84f, 0.62f, 0.9f),
            "CrateSmall" => new Vector3(0.6f, 0.44f, 0.6f),
            "Barrel" => new Vector3(0.5f, 0.8f, 0.5f),
            _ => new Vector3(0.4f, 0.56f, 0.4f),
        };

        // The 8 corners of an item's box in wagon space; corner i sits on the +side of axis b when bit b
        // of i is set, so 0 is the origin corner and 1, 2, 4 end its x, y and z edges (CargoContact).
        internal static Vector3[] Corners(Item item)
        {
            Vector3 half = Size(item.Kind) * 0.5f; Quaternion rotation = Quaternion.Euler(item.Angles);
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = item.Position + rotation * new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
            return corners;
        }

        // Canvas heights over the full load, 49 strips along z (-1.73..2.86) of 25 points across x
        // (-1.62..1.62), strip-major. The border is lashed at rail height; inside, the canvas lies 4 cm
        // over each box top, flat for 12 cm past its edges (one grid cell, so no corner pokes through
        // between points) and falling 1.3 per metre beyond, never below the rails.
        internal static readonly float[] CoverHeights = Cover();

        private static float[] Cover()
        {
            const float rail = 2.967f;
            var boxes = Items.Select(item =>
            {
                Vector3[] c = Corners(item);
                return (minX: c.Min(p => p.x) - 0.12f, maxX: c.Max(p => p.x) + 0.12f, minZ: c.Min(p => p.z) - 0.12f, maxZ: c.Max(p => p.z) + 0.12f, top: c.Max(p => p.y) + 0.04f);
            }).ToArray();
            var heights = new float[49 * 25];
            for (int strip = 0; strip < 49; strip++)
                for (int point = 0; point < 25; point++)
                {
                    float x = Mathf.Lerp(-1.62f, 1.62f, point / 24f), z = Mathf.Lerp(-1.73f, 2.86f, strip / 48f), y = rail;
                    if (strip > 0 && strip < 48 && point > 0 && point < 24)
                        foreach (var b in boxes)
                        {
                            float dx = Mathf.Max(b.minX - x, 0f, x - b.maxX), dz = Mathf.Max(b.minZ - z, 0f, z - b.maxZ);
                            y = Mathf.Max(y, b.top - 1.3f * Mathf.Sqrt(dx * dx + dz * dz));
                        }
                    heights[strip * 25 + point] = y;
                }
            return heights;
        }
    }
}
