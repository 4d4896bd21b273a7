/*
 * Holds one mesh triangle's three vertices and material; Vertices yields them as A, B, C.
 */
using System.Collections.Generic;

namespace HaldorWagonMod
{
    internal sealed class NomadTriangle
    {
        internal NomadVertex A, B, C;
        internal UnityEngine.Material Material;
        internal IEnumerable<NomadVertex> Vertices { get { return new[] { A, B, C }; } }
    }
}
