// Stand-in for the game's prefabs: placeholder art made of boxes.
using System;
using UnityEngine;
using SoftReferenceableAssets;

// The cart, the creatures, and the two locations behind soft references (built on first load).
public static partial class GamePrefabs
{
    static void Cart()
    {
        var go = Piece("Cart", "$tool_cart", out var m);
        go.AddComponent<Rigidbody>().mass = 20f;
        var c = go.AddComponent<Container>();
        c.m_name = "$tool_cart"; c.m_width = 8; c.m_height = 4;
        // The hitch rope is drawn by a LineRenderer on the cart itself.
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = M("rope"); line.startWidth = line.endWidth = .04f; line.enabled = false;
        var body = new MeshBuilder().Box(new Vector3(0, .8f, 0), new Vector3(1.6f, .15f, 2.4f))
            .Box(new Vector3(-.85f, 1.05f, 0), new Vector3(.08f, .4f, 2.4f)).Box(new Vector3(.85f, 1.05f, 0), new Vector3(.08f, .4f, 2.4f))
            .Box(new Vector3(0, .5f, -1.9f), new Vector3(.08f, .08f, 1.4f), 1);
        for (int s = -1; s <= 1; s += 2) body.Box(new Vector3(s * .9f, .45f, .3f), new Vector3(.1f, .9f, .9f), 1);
        Render(m, "cart", body.Build("cart"), M("wood"), M("iron"));
        var box = Obj("Collider", go.transform).AddComponent<BoxCollider>();
        box.center = new Vector3(0, 1.5f, .4f); box.size = new Vector3(2.8f, .6f, 5f);
        // Load visuals: "default" holds two crates, "barrel" one barrel, each shown from a fill percentage.
        var load = Obj("Load", go.transform, new Vector3(0, .9f, 0)).transform;
        var crates = Obj("default", load);
        Render(crates.transform, "crate1", new Vector3(-.3f, .25f, 0), new Vector3(.5f, .5f, .5f), M("wood"));
        Render(crates.transform, "crate2", new Vector3(.3f, .2f, .1f), new Vector3(.4f, .4f, .4f), M("wood"));
        var barrel = Obj("barrel", load, new Vector3(0, 0, -.6f));
        Render(barrel.transform, "barrel", new Vector3(0, .3f, 0), new Vector3(.45f, .6f, .45f), M("wood"));
        var v = go.AddComponent<Vagon>();
        v.m_name = "$tool_cart"; v.m_container = c;
        v.m_attachPoint = Obj("AttachPoint", go.transform, new Vector3(0, 1.25f, -6.8f)).transform;
        v.m_attachOffset = new Vector3(0, .8f, 0); v.m_detachDistance = 2.5f; v.m_breakForce = 10000f;
        v.m_baseMass = 20f; v.m_itemWeightMassFactor = 1f;
        v.m_lineAttachPoints0 = Obj("LineAttach0", go.transform, new Vector3(-.6f, 1f, -6.5f)).transform;
        v.m_lineAttachPoints1 = Obj("LineAttach1", go.transform, new Vector3(.6f, 1f, -6.5f)).transform;
        v.m_lineAttachOffset = new Vector3(0, 1.3f, 0);
        v.m_loadVis = new() { new Vagon.LoadData { m_gameobject = crates, m_minPercentage = 10f }, new Vagon.LoadData { m_gameobject = barrel, m_minPercentage = 60f } };
    }

    static void Creatures()
    {
        var lox = Prefab("Lox");
        lox.AddComponent<Rigidbody>().mass = 200f;
        var cap = lox.AddComponent<CapsuleCollider>(); cap.center = new Vector3(0, 1.3f, 0); cap.radius = 1f; cap.height = 3.4f; cap.direction = 2;
        var ch = lox.AddComponent<Character>(); ch.m_health = 1000f; ch.m_runSpeed = 5f;
        Render(lox.transform, "body", new MeshBuilder().Box(new Vector3(0, 1.5f, 0), new Vector3(1.6f, 1.6f, 3f)).Box(new Vector3(0, 1.8f, -1.8f), new Vector3(.8f, .8f, .8f)).Build("lox"), M("hide"));

        var player = Prefab("Player");
        player.AddComponent<Rigidbody>().mass = 1f;
        var pc = player.AddComponent<CapsuleCollider>(); pc.center = new Vector3(0, .9f, 0); pc.radius = .4f; pc.height = 1.8f;
        player.AddComponent<Player>();
        Render(player.transform, "body", new Vector3(0, .9f, 0), new Vector3(.6f, 1.8f, .4f), M("leather"));
    }

    static ZoneSystem.ZoneLocation Location(string name, Func<GameObject> build) =>
        new() { m_name = name, m_prefabName = name, m_prefab = new SoftReference<GameObject>(Runtime.Register(() => build())) };

    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    // The trader's camp: a stall and the wagon, whose one mesh is laid out in the wagon's own frame.
    static GameObject TraderCamp()
    {
        var root = Root("Vendor_BlackForest");
        Render(root.transform, "haldor_wagon", WagonMesh(), M("wood"), M("iron"));
        Render(root.transform, "stall", new Vector3(5f, 1f, 0), new Vector3(2f, 2f, 1.5f), M("canvas"));
        return root;
    }

    // Parts the plug-in tells apart by position: four wheels at x = ±1.44284, y = 1, z = ±2, each a rim
    // disk and a hub; two shafts reaching past z = -6; a front axle across z = -2; the front platform
    // board (y 1.98..2.06, z -3..-2.15); the rest is body. Submesh 0 is wood, 1 iron.
    static Mesh WagonMesh()
    {
        var mb = new MeshBuilder();
        for (int w = 0; w < 4; w++)
        {
            var c = new Vector3((w & 1) == 0 ? -1.44284f : 1.44284f, 1f, w < 2 ? -2f : 2f);
            mb.Box(c, new Vector3(.12f, 1.9f, 1.9f)).Box(c, new Vector3(.3f, .3f, .3f), 1);
        }
        for (int s = -1; s <= 1; s += 2)
        {
            mb.Box(new Vector3(s * .5f, 1f, -4.55f), new Vector3(.1f, .1f, 3.9f));
            mb.Box(new Vector3(s * 1.65f, 2.5f, .4f), new Vector3(.1f, 1f, 5f));
            mb.Box(new Vector3(s * 1.72f, 2.957f, .4f), new Vector3(.08f, .08f, 5f));
        }
        mb.Box(new Vector3(0, 1f, -2f), new Vector3(2.8f, .15f, .15f), 1).Box(new Vector3(0, 1f, 2f), new Vector3(2.8f, .15f, .15f), 1);
        mb.Box(new Vector3(0, 1.8f, .4f), new Vector3(2.6f, .2f, 5f));
        mb.Box(new Vector3(0, 2.4f, -2.15f), new Vector3(3.3f, 1f, .1f)).Box(new Vector3(0, 2.2f, 2.95f), new Vector3(3.3f, .6f, .1f));
        mb.Box(new Vector3(0, 2.02f, -2.575f), new Vector3(2.4f, .08f, .85f));
        return mb.Build("haldor_wagon");
    }

    // Hildir's camp: a tent and her map table (a Vegvisir named as the map table, a red ink bowl on the top).
    static GameObject HildirCamp()
    {
        var root = Root("Hildir_camp");
        Render(root.transform, "tent", new Vector3(3f, 1.25f, 3f), new Vector3(3f, 2.5f, 3f), M("canvas"));
        var table = Obj("hildir_maptable", root.transform, new Vector3(-1.5f, 0, -1f)).transform;
        var mb = new MeshBuilder().Box(new Vector3(0, .9f, 0), new Vector3(1.4f, .06f, .9f));
        for (int i = 0; i < 4; i++) mb.Box(new Vector3((i & 1) == 0 ? -.6f : .6f, .435f, (i & 2) == 0 ? -.35f : .35f), new Vector3(.08f, .87f, .08f));
        Render(table, "table", mb.Build("hildir_table"), M("wood"));
        Render(table, "map", new Vector3(0, .935f, 0), new Vector3(1f, .01f, .6f), M("map"));
        Render(table, "inkbowl", new Vector3(.45f, .955f, .25f), new Vector3(.12f, .05f, .12f), M("ink"));
        Obj("vegvisir", table, new Vector3(0, .95f, 0)).AddComponent<Vegvisir>().m_name = "$piece_hildir_maptable";
        GpuOnly(root);
        return root;
    }
}
