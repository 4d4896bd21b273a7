/*
 * Field-only containers holding layout data, with points, sizes and angles stored as float arrays
 * rather than vectors.
 */
namespace HaldorWagonMod
{
    internal sealed class NomadLayout
    {
        public NomadBed bed; public NomadWorkbenchData workbench; public NomadDonor[] donors; public NomadLight[] lights; public NomadStage[] stages;
        public float[] coverRopeZ, boarding; public NomadCollider[] colliders; public NomadChestData chest;
        public float[] bannerAnchor, bannerTop, bannerSize;
        public float[] rollAnchor, rollCenter, rollSize, rollPivot, rollBeamAttachment;
        public float[][] rollSupports; public NomadHerbs[] herbs; public NomadHull[] hulls;
    }

    /// <summary>
    /// A named collision hull given as per-point float arrays plus a flat triangle index list.
    /// </summary>
    internal sealed class NomadHull { public string name; public float[][] vertices; public int[] triangles; }
    /// <summary>
    /// An herb anchor point tied to a stage number.
    /// </summary>
    internal sealed class NomadHerbs { public float[] anchor; public int stage; }

    /// <summary>
    /// A light with an id, its placement arrays and a flag for whether it swings.
    /// </summary>
    internal sealed class NomadLight
    {
        public string id;
        public float[] center, anchor, size, angles;
        public bool swing;
    }
}
