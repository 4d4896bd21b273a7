// Writes NomadGeometry.bin, the Nomad cabin data read by NomadResource.ReadLayout and ExpeditionStructure.Build:
// signature, version 4, the length-prefixed layout block, then the mesh records (plain boxes), nothing after.
// Scalar float math only, so every run writes the same bytes.
// Usage: dotnet run --project src/Resources/NomadGeometryWriter -- src/Resources/NomadGeometry.bin
using System;
using System.Collections.Generic;
using System.IO;

readonly record struct V(float X, float Y, float Z)
{
    public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V operator *(V a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public V Unit => this * (1f / Length);
    public static float Dot(V a, V b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V Cross(V a, V b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

// A box: centre and three half axes forming a right-handed frame.
readonly record struct B(V C, V A0, V A1, V A2) { public V A(int i) => i == 0 ? A0 : i == 1 ? A1 : A2; }
record D(string Id, string Kind, string Asm, int Stage, V C, V S, int Yaw, string Fallback);
record M(string Name, string Kind, string Asm, int Stage, int Donor, B[] Boxes);

static class Program
{
    static BinaryWriter L;
    static readonly List<M> Meshes = new();
    static readonly float[] Xs = { -1.61f, -1.48f, -1.17f, -0.54f, 0f, 0.54f, 1.17f, 1.48f, 1.61f };

    // ExpeditionStructure.Roof: the canvas height at lateral offset x.
    static float R(float x)
    {
        x = MathF.Abs(x);
        float[] o = { 0f, 0.54f, 1.17f, 1.48f, 1.61f }, h = { 5.1f, 5.03f, 4.66f, 4.12f, 3.1f };
        for (int i = 1; i < o.Length; i++) if (x <= o[i]) return h[i - 1] + (h[i] - h[i - 1]) * ((x - o[i - 1]) / (o[i] - o[i - 1]));
        return 3f;
    }
    static V P3(float x, float y, float z) => new(x, y, z);
    // Axis-aligned box turned by yaw (a multiple of 90 degrees, as Unity's Euler(0, yaw, 0)).
    static B Box(float x, float y, float z, float sx, float sy, float sz, int yaw = 0)
    {
        int k = (yaw / 90 % 4 + 4) % 4; float c = k == 0 ? 1 : k == 2 ? -1 : 0, s = k == 1 ? 1 : k == 3 ? -1 : 0;
        return new B(P3(x, y, z), P3(c, 0, -s) * (sx / 2), P3(0, sy / 2, 0), P3(s, 0, c) * (sz / 2));
    }
    static B Box(V c, V size, int yaw = 0) => Box(c.X, c.Y, c.Z, size.X, size.Y, size.Z, yaw);
    // Beam from p to q; its width lies along side (made perpendicular), its thickness across both.
    static B Seg(V p, V q, float thick, float width, V side)
    {
        V d = q - p, u = d.Unit, w = (side - u * V.Dot(side, u)).Unit;
        return new B((p + q) * 0.5f, d * 0.5f, V.Cross(w, u) * (thick / 2), w * (width / 2));
    }
    // Roof panel i (between Xs[i] and Xs[i + 1]) raised by off, centred at z.
    static B Panel(int i, float off, float thick, float z, float width) =>
        Seg(P3(Xs[i], R(Xs[i]) + off, z), P3(Xs[i + 1], R(Xs[i + 1]) + off, z), thick, width, P3(0, 0, 1));
    static B[] Panels(int from, int to, float off, float thick, float z, float width)
    { var r = new List<B>(); for (int i = from; i < to; i++) r.Add(Panel(i, off, thick, z, width)); return r.ToArray(); }
    static void Mesh(string name, string kind, string asm, int stage, params B[] boxes) => Meshes.Add(new M(name, kind, asm, stage, -1, boxes));

    // Calls f(i, s, corners) per face: i is the normal axis, s its sign, each corner holds the three axis coefficients,
    // listed so that the order 0-1-2, 0-2-3 faces outward (Unity: the front side is Cross(b - a, c - a)).
    static void Faces(Action<int, int, float[][]> f)
    {
        for (int i = 0; i < 3; i++) for (int s = -1; s <= 1; s += 2)
        {
            int j = (i + 1) % 3, k = (i + 2) % 3;
            float[][] q = new float[4][];
            int[][] ab = s > 0 ? new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } } : new[] { new[] { -1, -1 }, new[] { -1, 1 }, new[] { 1, 1 }, new[] { 1, -1 } };
            for (int n = 0; n < 4; n++) { q[n] = new float[3]; q[n][i] = s; q[n][j] = ab[n][0]; q[n][k] = ab[n][1]; }
            f(i, s, q);
        }
    }
    static V Corner(B b, float[] cf) => b.C + b.A0 * cf[0] + b.A1 * cf[1] + b.A2 * cf[2];
    static void Vec(BinaryWriter w, V v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }

    // Box faces carry 0..1 uvs; the grain (v) runs along the longest in-plane axis, in metres for wood kinds.
    // Tie meshes (cargoReturn, wheelReturn) put u along their length, 0 at the moving end and 1 at the fixed end.
    static void WriteMesh(BinaryWriter w, M m)
    {
        bool metric = m.Kind.Contains("ood"), tie = m.Asm.EndsWith("Return");
        var verts = new List<(V p, V n, float u, float v)>(); var tris = new List<int>();
        foreach (B b in m.Boxes)
        {
            float[] h = { b.A0.Length, b.A1.Length, b.A2.Length };
            int longAxis = h[0] >= h[1] && h[0] >= h[2] ? 0 : h[1] >= h[2] ? 1 : 2;
            Faces((i, s, q) =>
            {
                int j = (i + 1) % 3, uAxis = longAxis == j ? (i + 2) % 3 : j;
                if (tie && longAxis != i) uAxis = longAxis;
                int vAxis = 3 - i - uAxis, o = verts.Count;
                foreach (float[] cf in q)
                    verts.Add((Corner(b, cf), b.A(i).Unit * s, (cf[uAxis] + 1) * (metric ? h[uAxis] : 0.5f), (cf[vAxis] + 1) * (metric ? h[vAxis] : 0.5f)));
                tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
            });
        }
        w.Write(m.Name); w.Write(m.Kind); w.Write(m.Asm); w.Write(m.Stage); w.Write(m.Donor); w.Write(verts.Count); w.Write(tris.Count);
        foreach (var x in verts) { Vec(w, x.p); Vec(w, x.n); w.Write(x.u); w.Write(x.v); }
        foreach (int t in tris) w.Write(t);
    }

    static void Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : "NomadGeometry.bin";
        var layout = new MemoryStream(); L = new BinaryWriter(layout);
        void Put(V v) => Vec(L, v);
        void Puts(params float[] f) { foreach (float x in f) L.Write(x); }

        // Bed along the port (-x) side: trigger centre, size, sleep anchor, anchor angles.
        Puts(-0.72f, 2.62f, -0.7f, 0.9f, 0.5f, 2.1f, -0.72f, 2.86f, -0.7f, 0f, 0f, 0f);
        // Workbench front starboard: centre (its root sits 0.86 lower, on the floor), size, roof check, connection, use point.
        Puts(0.72f, 3.24f, -1.3f, 0.8f, 1f, 1.2f, 0.72f, 4.3f, -1.3f, 0.72f, 3.6f, -1.85f, 0.1f, 2.38f, -1.3f);

        // Cargo stages; slots equal NomadCargoProgression.Slots.
        string[] ids = { "floorCrates", "floorBarrels", "rearCrates", "railShield", "leftShelf", "rightShelf", "tankards", "pelts", "hides", "leather", "rightStack", "leftStack" };
        string[] labels = { "Floor crates", "Barrels", "Rear crates", "Shield on the rail", "Left shelf", "Right shelf", "Tankards", "Pelts", "Hides and books", "Leather", "Right stack", "Left stack" };
        string[] supports = { "floor", "floor", "floor", "rail", "shelf", "shelf", "shelf", "shelf", "shelf", "floor", "rightShelf", "leftShelf" };
        int[] slots = { 1, 3, 5, 7, 9, 11, 13, 15, 17, 19, 22, 24 };
        L.Write(ids.Length);
        for (int i = 0; i < ids.Length; i++) { L.Write(ids[i]); L.Write(labels[i]); L.Write(supports[i]); L.Write(slots[i]); }

        // Borrowed props: the first donor of each stage 4-9 sets that stage's swing pivot.
        D[] donors =
        {
            new("CrateFloorRear", "crate", "", 0, P3(-0.78f, 2.66f, 1.25f), P3(0.62f, 0.56f, 0.58f), 0, "woodPlank"),
            new("BarrelFloorRear", "barrel", "", 1, P3(-0.82f, 2.75f, 1.95f), P3(0.52f, 0.74f, 0.52f), 0, "woodPlank"),
            new("CrateFloorDoor", "crate", "", 2, P3(-0.8f, 2.62f, 2.72f), P3(0.56f, 0.48f, 0.5f), 90, "woodPlank"),
            new("RailShield", "shield", "", 3, P3(1.68f, 2.95f, -0.59f), P3(0.7f, 0.7f, 0.08f), 90, "woodPlank"),
            new("ShelfCrateLeft", "crate", "", 4, P3(-1f, 3.55f, 1.5f), P3(0.5f, 0.4f, 0.5f), 0, "woodPlank"),
            new("ShelfCrateRight", "crate", "", 5, P3(1f, 3.55f, 2.5f), P3(0.5f, 0.4f, 0.5f), 0, "woodPlank"),
            new("TankardLeft", "item:Tankard", "", 6, P3(-0.5f, 3.2f, -1.76f), P3(0.14f, 0.2f, 0.14f), 0, "woodPlank"),
            new("TankardRight", "item:Tankard", "", 6, P3(-0.32f, 3.2f, -1.76f), P3(0.14f, 0.2f, 0.14f), 90, "woodPlank"),
            new("PeltRoll", "item:LoxPelt", "", 7, P3(-1.05f, 3.6f, -0.75f), P3(0.28f, 0.3f, 0.9f), 0, "loxFur"),
            new("HideBundle", "item:DeerHide", "", 8, P3(1.05f, 3.55f, 0.15f), P3(0.3f, 0.22f, 0.45f), 0, "leather"),
            new("LeatherBundle", "item:LeatherScraps", "", 9, P3(0f, 2.5f, -1.6f), P3(0.3f, 0.24f, 0.4f), 0, "leather"),
            new("ShelfCrateRightTop", "crate", "", 10, P3(1f, 3.93f, 2.5f), P3(0.42f, 0.36f, 0.42f), 90, "woodPlank"),
            new("ShelfBarrelLeftTop", "barrel", "", 11, P3(-1f, 3.98f, 1.5f), P3(0.36f, 0.46f, 0.36f), 0, "woodPlank"),
            new("NomadChest", "chest", "", -1, P3(0.8f, 2.68f, 2.45f), P3(0.95f, 0.6f, 0.55f), 90, "fineWood"),
            new("NomadMapTable", "cartography", "", -1, P3(0.75f, 2.83f, 0.4f), P3(0.7f, 0.9f, 0.95f), 0, "fineWood"),
            new("SpareWheel", "sparewheel", "sparewheel", -1, P3(-1.86f, 2.6f, 1.7f), P3(0.16f, 1.15f, 1.15f), 0, "woodLog"),
        };
        L.Write(donors.Length);
        for (int i = 0; i < donors.Length; i++)
        {
            D d = donors[i];
            L.Write(d.Id); L.Write(d.Kind); L.Write(d.Asm); L.Write(d.Stage); Put(d.C); Put(d.S); Puts(0f, d.Yaw, 0f);
            // The fitted fallback, drawn only when the donor can't be copied.
            Meshes.Add(new M(d.Id + "Fitted", d.Fallback, d.Asm, d.Stage, i, new[] { Box(d.C, d.S, d.Yaw) }));
        }
        Meshes.Add(new M("NomadMapTableSheet", "paper", "", -1, 14, new[] { Box(0.75f, 3.285f, 0.4f, 0.5f, 0.01f, 0.6f) }));

        // Lanterns: rear swings from the rear crossbeam by the steps, interior stands on the front shelf.
        // Each: id, swing, centre, anchor, size, angles.
        L.Write(2);
        L.Write("rear"); L.Write(true); Puts(1.08f, 3.87f, 3.34f, 1.08f, 4.44f, 3.34f, 0.28f, 0.5f, 0.28f, 0f, 0f, 0f);
        L.Write("interior"); L.Write(false); Puts(0.2f, 3.33f, -1.76f, 0.2f, 3.33f, -1.76f, 0.26f, 0.46f, 0.26f, 0f, 0f, 0f);

        float[] ropes = { -1.7f, -0.45f, 0.8f, 2.05f, 3.2f };
        L.Write(ropes.Length); Puts(ropes);
        Puts(0f, 2.4f, 2.95f); // boarding: inside the rear opening, facing forward (-z)
        // Banner on the starboard (-x) side: selector, cloth top (its width runs along z from here, centred on the pole), size.
        Puts(-1.8f, 3.8f, -1.55f, -1.86f, 3.99f, -1.95f, 0.8f, 1.3f, 0.05f);
        // Rear roll: anchor, centre, size, pivot (on the crossbeam), beam attachment, two supports.
        Puts(0f, 4.44f, 3.34f, 0f, 4.24f, 3.46f, 1.7f, 0.26f, 0.26f, 0f, 4.5f, 3.34f, 0f, 4.56f, 3.34f, -0.6f, 4.5f, 3.34f, 0.6f, 4.5f, 3.34f);
        // Herb mounts under the rail over the bed, with their stages.
        L.Write(3);
        Puts(-0.5f, 4.83f, -1.3f); L.Write(2); Puts(-0.5f, 4.83f, -0.55f); L.Write(5); Puts(-0.5f, 4.83f, 0.2f); L.Write(8);
        Puts(0.8f, 2.68f, 2.45f, 0.95f, 0.6f, 0.55f, 0f, 90f, 0f); // chest trigger: centre, size, angles

        (string, B)[] contacts =
        {
            ("CabinFloorContact", Box(0f, 2.335f, 0.74f, 2.4f, 0.09f, 5.36f)),
            ("RearStepContact0", Box(0f, 1.97f, 3.75f, 1.2f, 0.06f, 0.34f)),
            ("RearStepContact1", Box(0f, 1.52f, 4.1f, 1.2f, 0.06f, 0.34f)),
            ("RearStepContact2", Box(0f, 1.07f, 4.45f, 1.2f, 0.06f, 0.34f)),
            ("BedFrameContact", Box(-0.72f, 2.5f, -0.7f, 0.86f, 0.24f, 2.1f)),
            ("WorkbenchTopContact", Box(0.72f, 3.2f, -1.3f, 0.7f, 0.06f, 1.1f)),
            ("FrontShelfContact", Box(-0.175f, 3.08f, -1.76f, 1.05f, 0.04f, 0.3f)),
        };
        L.Write(contacts.Length);
        foreach (var (name, b) in contacts) { L.Write(name); Put(b.C); Puts(b.A0.Length * 2, b.A1.Length * 2, b.A2.Length * 2, 0f, 0f, 0f); }

        // Convex hulls (boxes): the roof hide panels and front hide go under the cover; the crossbeam stays.
        var hulls = new List<(string, B)>();
        for (int i = 0; i < 8; i++) hulls.Add(("CoverContactRoof" + i, Panel(i, 0f, 0.06f, 0.72f, 5.44f)));
        hulls.Add(("CoverContactFront", Box(0f, 3.49f, -1.98f, 2.34f, 2.22f, 0.05f)));
        hulls.Add(("RearCrossBeamHull", Box(0f, 4.5f, 3.34f, 2.3f, 0.12f, 0.12f)));
        L.Write(hulls.Count);
        foreach (var (name, b) in hulls)
        {
            L.Write(name); L.Write(8);
            for (int c = 0; c < 8; c++) Put(Corner(b, new float[] { (c & 1) * 2 - 1, (c >> 1 & 1) * 2 - 1, (c >> 2 & 1) * 2 - 1 }));
            L.Write(36);
            Faces((i, s, q) =>
            {
                int[] n = Array.ConvertAll(q, cf => (cf[0] > 0 ? 1 : 0) | (cf[1] > 0 ? 2 : 0) | (cf[2] > 0 ? 4 : 0));
                foreach (int t in new[] { n[0], n[1], n[2], n[0], n[2], n[3] }) L.Write(t);
            });
        }
        L.Flush();

        // Cabin meshes.
        for (int i = 0; i < 6; i++) Mesh("CabinFloorBoards" + i, "floorWood" + i, "", -1, Box(-1f + 0.4f * i, 2.355f, 0.74f, 0.39f, 0.05f, 5.36f));
        var frame = new List<B>();
        foreach (float z in new[] { -1.9f, -0.55f, 0.8f, 2.15f, 3.36f }) frame.AddRange(Panels(0, 8, -0.08f, 0.1f, z, 0.1f));
        foreach (float x in new[] { -1.17f, 0f, 1.17f }) frame.Add(Box(x, R(x) - 0.19f, 0.73f, 0.12f, 0.12f, 5.3f));
        frame.Add(Box(0f, 4.5f, 3.34f, 2.3f, 0.12f, 0.12f)); // rear crossbeam: roll, slings and rear lantern hang here
        frame.Add(Box(-0.5f, 4.86f, -0.55f, 0.06f, 0.06f, 1.9f)); // herb rail
        Mesh("CabinFrame", "woodLog", "", -1, frame.ToArray());
        var brackets = new List<B>();
        foreach (float z in new[] { -1.9f, -0.55f, 0.8f, 2.15f, 3.36f }) { brackets.Add(Box(-1.6f, 3.05f, z, 0.06f, 0.12f, 0.12f)); brackets.Add(Box(1.6f, 3.05f, z, 0.06f, 0.12f, 0.12f)); }
        Mesh("FrameBrackets", "iron", "", -1, brackets.ToArray());

        // The switchable cover: lox hides over the ribs, fur tips, snow on the top, ropes, front hide.
        Mesh("NomadExposed_RoofHide", "loxFur", "cover", -1, Panels(0, 8, 0f, 0.04f, 0.72f, 5.44f));
        Mesh("NomadExposed_RoofHideTips", "loxTips", "cover", -1, Panels(0, 8, 0.03f, 0.02f, 0.72f, 5.44f));
        Mesh("NomadExposed_CanopySnow", "canopySnow", "cover", -1, Panels(2, 6, 0.06f, 0.03f, 0.72f, 5.4f));
        var ropeBoxes = new List<B>(); foreach (float z in ropes) ropeBoxes.AddRange(Panels(0, 8, 0.05f, 0.03f, z, 0.03f));
        Mesh("NomadExposed_CoverRopes", "rope", "cover", -1, ropeBoxes.ToArray());
        float[] fx = { -1.48f, -1.17f, -0.54f, 0.54f, 1.17f, 1.48f };
        var front = new List<B>(); var frontTips = new List<B>();
        for (int i = 0; i + 1 < fx.Length; i++)
        {
            float top = MathF.Min(R(fx[i]), R(fx[i + 1])), x = (fx[i] + fx[i + 1]) / 2, w = fx[i + 1] - fx[i];
            front.Add(Box(x, (2.38f + top) / 2, -1.98f, w, top - 2.38f, 0.04f));
            frontTips.Add(Box(x, (2.38f + top) / 2, -2.01f, w, top - 2.38f, 0.02f));
        }
        Mesh("NomadExposed_FrontHide", "frontLoxFur", "cover", -1, front.ToArray());
        Mesh("NomadExposed_FrontHideTips", "frontLoxTips", "cover", -1, frontTips.ToArray());

        // The rolled rear hide and the slings that hold it to the crossbeam.
        Mesh("RearHideRoll", "rollLoxFur", "roll", -1, Box(0f, 4.24f, 3.46f, 1.7f, 0.26f, 0.26f));
        Mesh("RearHideRollTips", "rollLoxTips", "roll", -1, Box(0f, 4.24f, 3.46f, 1.68f, 0.275f, 0.275f));
        Mesh("RearHideRollEnds", "rolledEnds", "roll", -1, Box(-0.856f, 4.24f, 3.46f, 0.012f, 0.25f, 0.25f), Box(0.856f, 4.24f, 3.46f, 0.012f, 0.25f, 0.25f));
        Mesh("RollSling0", "leather", "sling0", -1, Seg(P3(-0.6f, 4.44f, 3.34f), P3(-0.6f, 4.37f, 3.46f), 0.012f, 0.05f, P3(1, 0, 0)));
        Mesh("RollSling1", "leather", "sling1", -1, Seg(P3(0.6f, 4.44f, 3.34f), P3(0.6f, 4.37f, 3.46f), 0.012f, 0.05f, P3(1, 0, 0)));
        Mesh("RollSling2", "leather", "sling2", -1, Seg(P3(0f, 4.56f, 3.34f), P3(0f, 4.37f, 3.5f), 0.012f, 0.05f, P3(1, 0, 0)));

        // Furniture.
        Mesh("BedFrame", "woodPlank", "", -1, Box(-0.72f, 2.5f, -0.7f, 0.86f, 0.24f, 2.1f));
        Mesh("BedBacking", "bedBacking", "", -1, Box(-0.72f, 2.63f, -0.7f, 0.84f, 0.02f, 2.06f));
        Mesh("BedFur", "bedFur", "", -1, Box(-0.72f, 2.7f, -0.68f, 0.82f, 0.12f, 1.98f));
        Mesh("BedPillow", "cloth", "", -1, Box(-0.72f, 2.8f, -1.5f, 0.6f, 0.1f, 0.3f));
        Mesh("WorkbenchTop", "workbenchWood", "", -1, Box(0.72f, 3.2f, -1.3f, 0.7f, 0.06f, 1.1f));
        var legs = new List<B>();
        foreach (float dx in new[] { -0.28f, 0.28f }) foreach (float dz in new[] { -0.46f, 0.46f }) legs.Add(Box(0.72f + dx, 2.775f, -1.3f + dz, 0.07f, 0.79f, 0.07f));
        Mesh("WorkbenchLegs", "woodLog", "", -1, legs.ToArray());
        Mesh("CabinShelves", "fineWood", "", -1, Box(-0.175f, 3.08f, -1.76f, 1.05f, 0.04f, 0.3f), Box(-1.05f, 3.43f, -0.75f, 0.45f, 0.04f, 1.2f),
            Box(-1f, 3.33f, 1.9f, 0.5f, 0.04f, 1.5f), Box(1f, 3.33f, 2.3f, 0.5f, 0.04f, 1.4f), Box(1.05f, 3.42f, 0.4f, 0.45f, 0.04f, 1f));
        for (int i = 0; i < 4; i++) Mesh("Book" + i, "book" + i, "", 8, Box(1.05f, 3.56f, 0.57f + 0.07f * i, 0.18f, 0.24f, 0.06f));
        Mesh("DoorRug", "hide", "", -1, Box(0f, 2.3875f, 2.75f, 0.8f, 0.015f, 0.9f));
        Mesh("RearSteps", "woodPlank", "", -1, Box(0f, 1.97f, 3.75f, 1.2f, 0.06f, 0.34f), Box(0f, 1.52f, 4.1f, 1.2f, 0.06f, 0.34f), Box(0f, 1.07f, 4.45f, 1.2f, 0.06f, 0.34f));
        Mesh("RearStepStringers", "woodLog", "", -1, Seg(P3(-0.63f, 2.3f, 3.42f), P3(-0.63f, 0.85f, 4.65f), 0.08f, 0.06f, P3(1, 0, 0)),
            Seg(P3(0.63f, 2.3f, 3.42f), P3(0.63f, 0.85f, 4.65f), 0.08f, 0.06f, P3(1, 0, 0)));

        // Banner extension (shown only while a banner is chosen).
        Mesh("BannerPole", "woodLog", "banner", -1, Box(-1.86f, 4.02f, -1.55f, 0.05f, 0.05f, 0.95f));
        Mesh("BannerBracket", "iron", "banner", -1, Seg(P3(-1.45f, 4.05f, -1.55f), P3(-1.86f, 4.05f, -1.55f), 0.04f, 0.04f, P3(0, 0, 1)));

        // Lashings: cargoReturn ropes run from the swinging cargo (u 0) to the fixed frame (u 1); cargoHitch knots stay on the frame.
        Mesh("LeftShelfLashing", "rope", "cargoReturn", 4, Seg(P3(-1f, 3.5f, 1.77f), P3(-1.17f, 4.41f, 1.77f), 0.025f, 0.025f, P3(0, 0, 1)));
        Mesh("LeftShelfKnot", "rope", "cargoHitch", 4, Box(-1.17f, 4.41f, 1.77f, 0.08f, 0.06f, 0.08f));
        Mesh("RightShelfLashing", "rope", "cargoReturn", 5, Seg(P3(1f, 3.5f, 2.77f), P3(1.17f, 4.41f, 2.77f), 0.025f, 0.025f, P3(0, 0, 1)));
        Mesh("RightShelfKnot", "rope", "cargoHitch", 5, Box(1.17f, 4.41f, 2.77f, 0.08f, 0.06f, 0.08f));
        Mesh("SpareWheelLashing", "rope", "wheelReturn", -1, Seg(P3(-1.86f, 2.6f, 1.7f), P3(-1.7f, 3.2f, 1.7f), 0.025f, 0.025f, P3(0, 0, 1)));
        Mesh("SpareWheelHook", "iron", "wheelHitch", -1, Box(-1.7f, 3.22f, 1.7f, 0.08f, 0.08f, 0.08f));

        using var output = new BinaryWriter(File.Create(path));
        output.Write(0x4E4F4D41); output.Write(4); output.Write((int)layout.Length); output.Write(layout.ToArray());
        output.Write(Meshes.Count);
        foreach (M m in Meshes) WriteMesh(output, m);
        Console.WriteLine($"{path}: layout {layout.Length} bytes, {Meshes.Count} meshes, {output.BaseStream.Position} bytes");
    }
}
