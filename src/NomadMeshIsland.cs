/*
 * Holds a list of NomadTriangle values together with one Bounds value for them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    internal sealed class NomadMeshIsland { internal Bounds Bounds; internal List<NomadTriangle> Triangles = new List<NomadTriangle>(); }
}
