/*
 * Named collider record holding centre, size and angle float arrays.
 */
namespace HaldorWagonMod;

internal sealed class NomadCollider
{
    public string name;
    public float[] center, size, angles;
}
