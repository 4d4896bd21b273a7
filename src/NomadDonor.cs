/*
 * Donor record: identifiers, stage, and centre, size and angle arrays.
 */
namespace HaldorWagonMod;

internal sealed class NomadDonor
{
    public string id, kind, assembly;
    public int stage;
    public float[] center, size, angles;
}
