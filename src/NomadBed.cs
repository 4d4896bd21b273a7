/*
 * Holds four float arrays: center, size, anchor and angles.
 */
namespace HaldorWagonMod;

internal sealed class NomadBed
{
    public float[] center;
    public float[] size;
    public float[] anchor;
    public float[] angles;
}
