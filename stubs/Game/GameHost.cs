// Stand-in for the game's start-up: the host's handle to start the stand-in world and place prefabs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SoftReferenceableAssets;

public static class GameHost
{
    public static float WaterLevel = -10000f;
    private static float groundHeight;
    private static GameObject ground;
    // The flat static ground: a wide box whose top is at GroundHeight.
    public static float GroundHeight
    {
        get => groundHeight;
        set { groundHeight = value; if (ground != null) ground.transform.position = new Vector3(0f, value - 0.5f, 0f); }
    }
    public static Heightmap.Biome Biome = Heightmap.Biome.Meadows;
    public static List<GameObject> Prefabs = new();

    public static void Start()
    {
        StubEngine.Reset();
        WaterLevel = -10000f; Biome = Heightmap.Biome.Meadows;
        ZNetView.m_forceDisableInit = false;
        ZNetScene.s_views.Clear();
        Runtime.Clear();
        var main = new GameObject("_GameMain");
        ground = new GameObject("_Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
        GroundHeight = 0f;
        main.AddComponent<InventoryGui>();
        Prefabs = GamePrefabs.Create();
        main.AddComponent<ObjectDB>().m_items.AddRange(Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>().m_locations.AddRange(GamePrefabs.Locations);
        Player.m_localPlayer = Object.Instantiate(Prefabs.First(p => p.name == "Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
    }

    // The scene object is built inactive so its prefab list is in place when Awake runs.
    public static void WakeScene()
    {
        var go = new GameObject("_ZNetScene");
        go.SetActive(false);
        go.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
        go.SetActive(true);
    }

    public static GameObject Place(string prefab, Vector3 pos, Quaternion rot)
    {
        var p = (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null) ?? Prefabs.FirstOrDefault(x => x.name == prefab);
        if (p == null) throw new KeyNotFoundException("No prefab " + prefab);
        return Object.Instantiate(p, pos, rot);
    }

    public static GameObject PlaceGhost(string prefab, Vector3 pos)
    {
        ZNetView.m_forceDisableInit = true;
        try { return Place(prefab, pos, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
    }
}
