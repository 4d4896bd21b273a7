// Stand-in for the game's environment: EnvMan (time of day), Cover (shelter raycasts), Heightmap biomes, Floating water level, Skills.SkillType.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    private float m_dayFraction = 0.5f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => m_dayFraction = (m_dayFraction + Time.deltaTime / m_dayLengthSec) % 1f;

    // Host surface: 0 is midnight, 0.5 noon.
    public void SetDayFraction(float fraction) => m_dayFraction = Mathf.Repeat(fraction, 1f);
    public bool IsNight() => m_dayFraction < 0.25f || m_dayFraction > 0.75f;
    public bool IsAfternoon() => m_dayFraction >= 0.5f && m_dayFraction <= 0.75f;
    public static bool CanSleep() => instance != null && (instance.IsAfternoon() || instance.IsNight());
}

public static class Cover
{
    // A straight-up ray plus three rings of eight rays at 15, 40 and 65 degrees above the horizon.
    private static readonly Vector3[] s_rays = new[] { Vector3.up }.Concat(new[] { 15f, 40f, 65f }.SelectMany(e => Enumerable.Range(0, 8).Select(i =>
    {
        float el = e * Mathf.Deg2Rad, az = (i * 45f + e) * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(el) * Mathf.Sin(az), Mathf.Sin(el), Mathf.Cos(el) * Mathf.Cos(az));
    }))).ToArray();

    // Fraction of rays from the point that meet a solid, non-creature collider within 30 m; under a roof when the upward ray does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 origin = startPos + Vector3.up * offset;
        underRoof = Blocked(origin, Vector3.up);
        coverPercentage = s_rays.Count(d => Blocked(origin, d)) / (float)s_rays.Length;
    }

    private static bool Blocked(Vector3 origin, Vector3 dir) =>
        Physics.RaycastAll(origin, dir, 30f, ~0, QueryTriggerInteraction.Ignore).Any(h => h.collider != null && h.collider.GetComponentInParent<Character>() == null);
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static Biome FindBiome(Vector3 point) => GameHost.Biome;
}

public enum LiquidType { Water }

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 point, float waveFactor, LiquidType type) => GameHost.WaterLevel;
}

public class Skills
{
    public enum SkillType { None = 0, Crafting = 107 }
}
