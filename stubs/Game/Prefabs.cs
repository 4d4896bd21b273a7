// Stand-in for the game's prefabs: placeholder art made of boxes.
using System;
using System.Collections.Generic;
using UnityEngine;

// The prefabs the plug-in borrows, built under one inactive holder; GameHost registers them.
public static partial class GamePrefabs
{
    public static List<ZoneSystem.ZoneLocation> Locations = new();
    static Transform s_holder;
    static List<GameObject> s_list;
    static Dictionary<string, Material> s_mats;

    public static List<GameObject> Create()
    {
        s_holder = new GameObject("_GamePrefabs").transform;
        s_holder.gameObject.SetActive(false);
        s_list = new();
        s_mats = new();
        Materials();
        Items();
        Pieces();
        Cart();
        Creatures();
        var table = Obj("_HammerPieceTable", s_holder).AddComponent<PieceTable>();
        foreach (var p in s_list) if (p.GetComponent<Piece>() != null) table.m_pieces.Add(p);
        Item("Hammer", "$item_hammer", 1, M("wood"), new Vector3(.1f, .5f, .2f)).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        Locations = new() { Location("Vendor_BlackForest", TraderCamp), Location("Hildir_camp", HildirCamp) };
        // As in the game, most art lives on the graphics device only: the plug-in reads it through the vertex and index buffers.
        // The trader's wagon, the rugs and the cart stay readable (the wheel split, the fur drape and the cargo read them).
        foreach (var p in s_list) if (!p.name.StartsWith("rug_") && p.name != "Cart") GpuOnly(p);
        return s_list;
    }

    static void GpuOnly(GameObject go)
    {
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) f.sharedMesh.UploadMeshData(true);
    }

    // ---- building blocks ----

    // Collects boxes into one mesh: 4 vertices a face, outward normals, each face's uv over the given rect.
    sealed class MeshBuilder
    {
        readonly List<Vector3> v = new(), n = new();
        readonly List<Vector2> uv = new();
        readonly List<List<int>> t = new();

        public MeshBuilder Box(Vector3 c, Vector3 size, int sub = 0, Rect? rect = null)
        {
            while (t.Count <= sub) t.Add(new());
            Rect r = rect ?? new Rect(0f, 0f, 1f, 1f);
            Vector3 h = size * .5f;
            for (int a = 0; a < 3; a++)
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 N = Axis(a) * s, U = Axis((a + 1) % 3), V = Axis((a + 2) % 3);
                    Vector3 f = c + N * h[a];
                    float hu = h[(a + 1) % 3], hv = h[(a + 2) % 3];
                    int i = v.Count;
                    v.Add(f - U * hu - V * hv); v.Add(f + U * hu - V * hv); v.Add(f + U * hu + V * hv); v.Add(f - U * hu + V * hv);
                    uv.Add(new Vector2(r.xMin, r.yMin)); uv.Add(new Vector2(r.xMax, r.yMin)); uv.Add(new Vector2(r.xMax, r.yMax)); uv.Add(new Vector2(r.xMin, r.yMax));
                    for (int k = 0; k < 4; k++) n.Add(N);
                    // Cross(B - A, C - A) points along N, as the plug-in's face tests expect.
                    t[sub].AddRange(s > 0 ? new[] { i, i + 1, i + 2, i, i + 2, i + 3 } : new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
                }
            return this;
        }

        public Mesh Build(string name)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetUVs(1, uv);
            var colors = new Color[v.Count]; Array.Fill(colors, Color.white); m.colors = colors;
            m.subMeshCount = t.Count;
            for (int i = 0; i < t.Count; i++) m.SetTriangles(t[i], i);
            m.RecalculateTangents(); m.RecalculateBounds();
            return m;
        }
    }

    static Vector3 Axis(int a) => a == 0 ? Vector3.right : a == 1 ? Vector3.up : Vector3.forward;
    static Mesh Box(string name, Vector3 c, Vector3 size, Rect? rect = null) => new MeshBuilder().Box(c, size, 0, rect).Build(name);

    static GameObject Obj(string name, Transform parent, Vector3 pos = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        return go;
    }

    static GameObject Render(Transform parent, string name, Mesh mesh, params Material[] mats)
    {
        var go = Obj(name, parent);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return go;
    }

    static GameObject Render(Transform parent, string name, Vector3 c, Vector3 size, Material mat, Rect? rect = null) =>
        Render(parent, name, Box(name, c, size, rect), mat);

    static GameObject Prefab(string name)
    {
        var go = Obj(name, s_holder);
        go.AddComponent<ZNetView>();
        s_list.Add(go);
        return go;
    }

    // A buildable piece: ZNetView, Piece and WearNTear with its intact model under "new".
    static GameObject Piece(string name, string title, out Transform model)
    {
        var go = Prefab(name);
        go.AddComponent<Piece>().m_name = title;
        model = Obj("new", go.transform).transform;
        go.AddComponent<WearNTear>().m_new = model.gameObject;
        return go;
    }

    // An item: ItemDrop, and its held model under "attach" (what the plug-in copies). Materials (they stack) weigh half.
    static GameObject Item(string name, string title, int stack, Material mat, Vector3 size)
    {
        var go = Prefab(name);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = title; shared.m_maxStackSize = stack; shared.m_weight = stack > 1 ? .5f : 1f;
        Render(Obj("attach", go.transform).transform, "model", Vector3.zero, size, mat);
        return go;
    }

    // ---- textures and materials ----

    static Texture2D Tex(string name, Func<int, int, Color> pixel, int size = 16, bool linear = false)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false, linear) { name = name };
        var px = new Color[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) px[y * size + x] = pixel(x, y);
        t.SetPixels(px); t.Apply();
        return t;
    }

    static Color Shade(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a);
    static Color Grain(Color c, int x, int y, float k = .08f) => Shade(c, 1f - k + k * Mathf.Sin(x * 1.9f + Mathf.Sin(y * .7f) * 2f));

    static Material Mat(string name, string shader, Color color, Texture2D main = null, Texture2D bump = null)
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        m.SetColor("_Color", color);
        m.SetTexture("_MainTex", main);
        if (bump != null) m.SetTexture("_BumpMap", bump);
        m.SetFloat("_Glossiness", .1f);
        return s_mats[name] = m;
    }

    static Material M(string name) => s_mats[name];

    // Native-looking materials: the wood ones bend in the vertex shader (_RippleDistance, _ValueNoise), the rug is a cut-out fur.
    static void Materials()
    {
        var flat = Tex("flat_normal", (x, y) => new Color(.5f, .5f, 1f, 1f), 8, true);
        foreach (var (name, c) in new[] { ("wood", new Color(.52f, .36f, .22f)), ("wood_log", new Color(.42f, .3f, .2f)), ("wood_floor", new Color(.55f, .4f, .26f)) })
        {
            // The floor atlas holds four boards, one per horizontal band.
            var m = Mat(name, "Custom/Piece", Color.white, Tex(name + "_d", (x, y) => Grain(Shade(c, name == "wood_floor" ? .85f + .05f * (y / 4) : 1f), x, y)), flat);
            m.SetFloat("_RippleDistance", .5f); m.SetFloat("_ValueNoise", .5f); m.SetFloat("_TriplanarLocalPos", 0f);
        }
        Mat("iron", "Standard", Color.white, Tex("iron_d", (x, y) => Grain(new Color(.3f, .3f, .32f), x, y, .03f))).SetFloat("_Metallic", .6f);
        Mat("leather", "Standard", Color.white, Tex("leather_d", (x, y) => Grain(new Color(.45f, .3f, .18f), y, x, .05f)));
        Mat("rope", "Custom/Lit", Color.white, Tex("rope_d", (x, y) => Shade(new Color(.6f, .48f, .3f), ((x + y) & 3) == 0 ? .8f : 1f)));
        Mat("herbs", "Standard", Color.white, Tex("herbs_d", (x, y) => new Color(.3f, .45f + .1f * ((x * 7 + y) % 3), .2f)));
        Mat("ink", "Standard", Color.white, Tex("ink_d", (x, y) => new Color(.6f, .08f, .06f)));
        Mat("map", "Standard", Color.white, Tex("map_d", (x, y) => Shade(new Color(.8f, .74f, .58f), ((x ^ y) & 4) == 0 ? .9f : 1f)));
        Mat("hide", "Standard", Color.white, Tex("hide_d", (x, y) => Grain(new Color(.62f, .52f, .4f), x, y, .1f)));
        Mat("canvas", "Standard", new Color(.9f, .88f, .8f), Tex("canvas_d", (x, y) => Shade(Color.white, ((x + y) & 1) == 0 ? .95f : 1f)));
        Mat("snow", "Custom/Snow", Color.white, Tex("snow_d", (x, y) => Color.white)).SetFloat("_AddSnow", 1f);
        var lamp = Mat("lantern", "Standard", new Color(.2f, .2f, .2f), Tex("lantern_d", (x, y) => new Color(.35f, .33f, .3f)));
        lamp.SetColor("_EmissionColor", new Color(1f, .7f, .35f)); lamp.EnableKeyword("_EMISSION");
        // Fur: opaque in the middle, transparent at the border; the tips layer is sparser.
        Func<int, int, bool> edge = (x, y) => x < 2 || y < 2 || x > 13 || y > 13;
        foreach (var (name, c) in new[] { ("rug_fur", new Color(.56f, .5f, .42f)), ("rug_fur_l2", new Color(.6f, .55f, .46f)), ("rug_wolf", new Color(.5f, .5f, .52f)), ("rug_deer", new Color(.6f, .42f, .28f)) })
        {
            var m = Mat(name, "Custom/Rug", Color.white, Tex(name + "_d", (x, y) => new Color(c.r, c.g, c.b, edge(x, y) || name.EndsWith("l2") && ((x + y) & 1) == 1 ? 0f : 1f)), flat);
            m.SetFloat("_Cutoff", .35f);
        }
    }

    // ---- items ----

    static void Items()
    {
        Item("Wood", "$item_wood", 50, M("wood"), new Vector3(.2f, .2f, .9f));
        Item("Iron", "$item_iron", 30, M("iron"), new Vector3(.3f, .1f, .12f));
        Item("IronNails", "$item_ironnails", 100, M("iron"), new Vector3(.02f, .12f, .02f));
        Item("LeatherScraps", "$item_leatherscraps", 50, M("leather"), new Vector3(.3f, .03f, .25f));
        Item("DeerHide", "$item_deerhide", 50, M("leather"), new Vector3(.6f, .04f, .5f));
        Item("LoxPelt", "$item_loxpelt", 50, M("hide"), new Vector3(.9f, .06f, .7f));
        Item("ShieldWood", "$item_shield_wood", 1, M("wood"), new Vector3(.7f, .9f, .08f));
        var lantern = Item("Lantern", "$item_lantern", 1, M("lantern"), new Vector3(.22f, .34f, .22f));
        var light = Obj("Point light", lantern.transform.Find("attach")).AddComponent<Light>();
        light.type = LightType.Point; light.range = 8f; light.intensity = 1.4f; light.color = new Color(1f, .8f, .55f); light.shadows = LightShadows.Soft;
        // A tankard: a cup on a wider foot, so its flat base is the largest face at one end.
        var tankard = Item("Tankard", "$item_tankard", 1, M("wood"), new Vector3(.1f, .16f, .1f));
        tankard.transform.Find("attach/model").GetComponent<MeshFilter>().sharedMesh =
            new MeshBuilder().Box(new Vector3(0, .09f, 0), new Vector3(.1f, .16f, .1f)).Box(new Vector3(0, .01f, 0), new Vector3(.14f, .02f, .14f)).Box(new Vector3(.075f, .1f, 0), new Vector3(.03f, .08f, .02f)).Build("tankard");
    }

    // ---- pieces ----

    static void Pieces()
    {
        Transform m;
        Piece("wood_pole_log", "$piece_woodpole", out m); Render(m, "log", new Vector3(0, 1f, 0), new Vector3(.2f, 2f, .2f), M("wood_log"));
        Piece("wood_pole_log_4", "$piece_woodpole2", out m); Render(m, "log", new Vector3(0, 2f, 0), new Vector3(.2f, 4f, .2f), M("wood_log"));
        Piece("wood_beam", "$piece_woodbeam", out m); Render(m, "beam", Vector3.zero, new Vector3(2f, .2f, .2f), M("wood"));
        Floor("wood_floor", 2f);
        Floor("wood_floor_1x1", 1f);
        var roof = Piece("wood_roof", "$piece_woodroof", out m);
        Render(m, "roof", Vector3.zero, new Vector3(2f, .1f, 2f), M("wood"));
        roof.GetComponent<WearNTear>().m_snow = Render(roof.transform, "snow", new Vector3(0, .06f, 0), new Vector3(2f, .02f, 2f), M("snow")).GetComponent<MeshRenderer>();

        var chest = Piece("piece_chest_wood", "$piece_chestwood", out m);
        Render(m, "body", new Vector3(0, .3f, 0), new Vector3(1f, .6f, .6f), M("wood"));
        var c = chest.AddComponent<Container>();
        c.m_name = "$piece_chestwood"; c.m_width = 5; c.m_height = 2;
        c.m_closed = Obj("closed", m); Render(c.m_closed.transform, "lid", new Vector3(0, .65f, 0), new Vector3(1f, .1f, .6f), M("wood"));
        c.m_open = Obj("open", m); Render(c.m_open.transform, "lid_open", new Vector3(0, .95f, .33f), new Vector3(1f, .6f, .1f), M("wood"));
        c.m_open.SetActive(false);

        Table("piece_workbench", "$piece_workbench", new Vector3(1.8f, .9f, .8f));
        var station = s_list[^1].AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench"; station.m_discoverRange = 4f; station.m_rangeBuild = 20f; station.m_craftRequireRoof = true; station.m_useDistance = 2f; station.m_canRepair = true; station.m_showBasicRecipies = true;
        var area = Obj("PlayerBase", s_list[^1].transform, new Vector3(0, .5f, 0));
        var sphere = area.AddComponent<SphereCollider>(); sphere.isTrigger = true; sphere.radius = 20f;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        station.m_effectAreaCollider = sphere;
        Table("piece_table", "$piece_table", new Vector3(1.6f, .8f, .8f));

        // The map table: read switch over the top, write switch on the ink bowl.
        var map = Table("piece_cartographytable", "$piece_cartographytable", new Vector3(1.4f, .95f, .9f));
        Render(map.transform.Find("new"), "inkbowl", new Vector3(.5f, 1f, .3f), new Vector3(.12f, .05f, .12f), M("ink"));
        var mt = map.AddComponent<MapTable>();
        mt.m_name = "$piece_cartographytable";
        mt.m_readSwitch = Switch(map.transform, "ReadMap", new Vector3(0, 1f, 0), new Vector3(1.4f, .1f, .9f), "$piece_cartographytable_read");
        mt.m_writeSwitch = Switch(map.transform, "WriteMap", new Vector3(.5f, 1.03f, .3f), new Vector3(.2f, .15f, .2f), "$piece_cartographytable_write");

        // The spice rack: a rail on two posts, four cords each ending in a bundle of herbs.
        Piece("cauldron_ext1_spice", "$piece_cauldron_ext1", out m);
        var rack = new MeshBuilder().Box(new Vector3(0, .975f, 0), new Vector3(1.2f, .05f, .06f));
        var cords = new MeshBuilder(); var herbs = new MeshBuilder();
        for (int i = 0; i < 4; i++)
        {
            float x = -.45f + .3f * i;
            cords.Box(new Vector3(x, .775f, 0), new Vector3(.02f, .35f, .02f));
            herbs.Box(new Vector3(x, .5f - .03f * (i & 1), 0), new Vector3(.12f, .2f, .1f));
        }
        Render(m, "rail", rack.Build("spice_rail"), M("wood"));
        Render(m, "cords", cords.Build("spice_cords"), M("rope"));
        Render(m, "herbs", herbs.Build("spice_herbs"), M("herbs"));

        // A fire pit: its heat area is what a bed needs nearby.
        var fire = Piece("fire_pit", "$piece_firepit", out m);
        Comfort(fire, global::Piece.ComfortGroup.Fire);
        Render(m, "stones", new Vector3(0, .1f, 0), new Vector3(1.2f, .2f, 1.2f), M("iron"));
        Render(m, "logs", new Vector3(0, .25f, 0), new Vector3(.6f, .15f, .6f), M("wood_log"));
        var heat = Obj("Heat", fire.transform, new Vector3(0, .5f, 0));
        var hs = heat.AddComponent<SphereCollider>(); hs.isTrigger = true; hs.radius = 3f;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.Burning;

        Rug("rug_fur", "$piece_rug_lox", "rug_fur", 2.4f, 1.8f);
        Rug("rug_wolf", "$piece_rug_wolf", "rug_wolf", 2f, 1.4f);
        Rug("rug_deer", "$piece_rug_deer", "rug_deer", 1.8f, 1.2f);

        // Banners: a pole and a cloth whose top rows are see-through, in three colours.
        Color[] tint = { new Color(.6f, .12f, .1f), new Color(.15f, .25f, .55f), new Color(.2f, .45f, .2f) };
        for (int i = 0; i < 3; i++)
        {
            string id = "banner0" + (i + 1);
            var cloth = Mat(id, "Custom/Cloth", Color.white, Tex(id + "_d", (x, y) => y >= 14 ? new Color(0, 0, 0, 0) : Shade(tint[i], x % 5 == 0 ? .7f : 1f)));
            cloth.SetFloat("_Cutoff", .5f);
            Piece("piece_" + id, "$piece_" + id, out m);
            Render(m, "pole", new Vector3(0, 1.1f, 0), new Vector3(.9f, .06f, .06f), M("wood"));
            Render(m, "cloth", new Vector3(0, .3f, 0), new Vector3(.8f, 1.6f, .02f), cloth);
            Comfort(s_list[^1], global::Piece.ComfortGroup.Banner);
        }
    }

    static void Comfort(GameObject go, Piece.ComfortGroup group)
    {
        var p = go.GetComponent<Piece>(); p.m_comfort = 1; p.m_comfortGroup = group;
    }

    static void Floor(string name, float size)
    {
        // Boards with gaps between them, each on its own band of the atlas; a worn copy hangs outside "new".
        var go = Piece(name, "$piece_woodfloor", out var m);
        int boards = (int)(size * 2);
        var mb = new MeshBuilder();
        for (int i = 0; i < boards; i++)
            mb.Box(new Vector3(0, -.05f, -size * .5f + .25f + .5f * i), new Vector3(size, .1f, .48f), 0, new Rect(0, (i % 4) * .25f, 1f, .25f));
        Render(m, "boards", mb.Build(name), M("wood_floor"));
        var wear = go.GetComponent<WearNTear>();
        wear.m_worn = Obj("worn", go.transform); Render(wear.m_worn.transform, "boards_worn", Vector3.zero, new Vector3(size, .1f, size), M("wood"));
        wear.m_snow = Render(go.transform, "snow", new Vector3(0, .01f, 0), new Vector3(size, .02f, size), M("snow")).GetComponent<MeshRenderer>();
    }

    static GameObject Table(string name, string title, Vector3 size)
    {
        var go = Piece(name, title, out var m);
        var mb = new MeshBuilder().Box(new Vector3(0, size.y - .04f, 0), new Vector3(size.x, .08f, size.z), 0, new Rect(0, 0, 1f, .5f));
        for (int i = 0; i < 4; i++) mb.Box(new Vector3((i & 1) == 0 ? -size.x * .42f : size.x * .42f, (size.y - .08f) * .5f, (i & 2) == 0 ? -size.z * .38f : size.z * .38f), new Vector3(.08f, size.y - .08f, .08f));
        Render(m, "table", mb.Build(name), M("wood"));
        return go;
    }

    static Switch Switch(Transform parent, string name, Vector3 pos, Vector3 size, string title)
    {
        var go = Obj(name, parent, pos);
        var box = go.AddComponent<BoxCollider>(); box.isTrigger = true; box.size = size;
        var sw = go.AddComponent<Switch>();
        sw.m_name = title; sw.m_hoverText = "$piece_use";
        return sw;
    }

    // A flat rug; the lox rug has a fur-tips layer and a low-detail copy behind an LODGroup.
    static void Rug(string name, string title, string mat, float x, float z)
    {
        var go = Piece(name, title, out var m);
        Comfort(go, global::Piece.ComfortGroup.Carpet);
        var main = Render(m, "rug", new Vector3(0, .02f, 0), new Vector3(x, .04f, z), M(mat)).GetComponent<Renderer>();
        if (name != "rug_fur") return;
        var tips = Render(m, "rug_tips", new Vector3(0, .05f, 0), new Vector3(x * .96f, .02f, z * .96f), M("rug_fur_l2")).GetComponent<Renderer>();
        var low = Render(m, "rug_lod1", new Vector3(0, .02f, 0), new Vector3(x, .04f, z), M(mat)).GetComponent<Renderer>();
        go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(.2f, new[] { main, tips }), new LOD(.01f, new[] { low }) });
    }
}
