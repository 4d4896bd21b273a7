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
    public static GameObject Main;

    public static void Start()
    {
        StubEngine.Reset();
        WaterLevel = -10000f; GroundHeight = 0f; Biome = Heightmap.Biome.Meadows;
        ZNetView.m_forceDisableInit = false;
        ZNetScene.s_views.Clear();
        Runtime.Clear();
        Main = new GameObject("_GameMain");
        ground = new GameObject("_Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
        GroundHeight = 0f;
        Main.AddComponent<ZNet>();
        Main.AddComponent<MessageHud>();
        Main.AddComponent<InventoryGui>();
        Prefabs = GamePrefabs.Create();
        Main.AddComponent<ObjectDB>().m_items.AddRange(Prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        Main.AddComponent<EnvMan>();
        Main.AddComponent<ZoneSystem>().m_locations.AddRange(GamePrefabs.Locations);
        var prefab = Prefabs.FirstOrDefault(p => p.name == "Player");
        GameObject go;
        if (prefab != null) go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        else { go = new GameObject("Player"); go.AddComponent<Rigidbody>(); go.AddComponent<ZNetView>(); go.AddComponent<Player>(); }
        Player.m_localPlayer = go.GetComponent<Player>();
    }

    // The scene object is built inactive so its prefab list is in place when Awake runs.
    public static ZNetScene WakeScene()
    {
        var go = new GameObject("_ZNetScene");
        go.SetActive(false);
        var scene = go.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs);
        go.SetActive(true);
        return scene;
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
