/*
 * Carries one mesh vertex's attributes; Lerp blends each attribute between two vertices.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    internal struct NomadVertex
    {
        internal Vector3 Position, Normal;
        internal Vector2 UV, UV2;
        internal Color Color;
        internal Vector4 Tangent;

        /// <summary>
        /// Unity's Lerp clamps t to [0, 1]. The normal is renormalized because blending two unit
        /// vectors gives a shorter vector.
        /// </summary>
        internal static NomadVertex Lerp(NomadVertex a, NomadVertex b, float t)
        {
            var v = new NomadVertex { Position = Vector3.Lerp(a.Position, b.Position, t) };
            v.Normal = Vector3.Lerp(a.Normal, b.Normal, t).normalized;
            v.UV = Vector2.Lerp(a.UV, b.UV, t);
            v.UV2 = Vector2.Lerp(a.UV2, b.UV2, t);
            v.Color = Color.Lerp(a.Color, b.Color, t);
            v.Tangent = Vector4.Lerp(a.Tangent, b.Tangent, t);
            return v;
        }
    }
}
