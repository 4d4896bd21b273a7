/*
 * Parses a binary layout resource. A signature, a version that must be 4, and a length-prefixed
 * blob are read first. The blob is then decoded field by field in a fixed order through its own
 * reader. Along the way the parser checks counts, finite floats, positive sizes and stage
 * references. It also cross-checks stage thresholds against the caller's cargoSlots. Every
 * rejected value raises InvalidDataException, running out of blob data is rewrapped as one, and
 * leftover bytes are refused. The stream has no field tags, so the read order is the format and
 * must not change.
 */
using System;
using System.IO;

namespace HaldorWagonMod
{
    internal static class NomadResource
    {
        internal static NomadLayout ReadLayout(BinaryReader input, int[] cargoSlots)
        {
            // The header and blob length are read outside the try block, so running out of data
            // there raises EndOfStreamException unchanged.
            if (input.ReadInt32() != 0x4E4F4D41) throw new InvalidDataException("Nomad resource signature is invalid");
            int version = input.ReadInt32();
            if (version != 4) throw new InvalidDataException("Unsupported Nomad resource version: " + version);
            // The blob length must be 1 byte to 1 MiB. ReadBytes returns fewer bytes at end of
            // stream, which the next check detects.
            int length = Count(input, "layout bytes", 1, 1024 * 1024);
            byte[] encoded = input.ReadBytes(length);
            if (encoded.Length != length) throw new InvalidDataException("Nomad layout is truncated");
            // Parsing from a separate reader over the copied blob keeps reads inside it, and lets
            // the end check spot leftover bytes.
            using (MemoryStream source = new MemoryStream(encoded, false))
            using (BinaryReader layoutInput = new BinaryReader(source))
            {
                try
                {
                    NomadLayout layout = new NomadLayout();
                    // Object initializers evaluate in textual order, so these assignments consume
                    // the stream exactly as written.
                    layout.bed = new NomadBed { center = Vector(layoutInput, "bed.center"),
                        size = Size(layoutInput, "bed.size"), anchor = Vector(layoutInput, "bed.anchor"),
                        angles = Vector(layoutInput, "bed.angles") };
                    layout.workbench = new NomadWorkbenchData {
                        center = Vector(layoutInput, "workbench.center"), size = Size(layoutInput, "workbench.size"),
                        roof = Vector(layoutInput, "workbench.roof"), connection = Vector(layoutInput, "workbench.connection"),
                        usePoint = Vector(layoutInput, "workbench.usePoint") };
                    layout.stages = new NomadStage[Count(layoutInput, "cargo stages", 1, 64)];
                    // The stage count must equal the caller's cargoSlots length, and a null array
                    // is rejected.
                    if (cargoSlots == null || layout.stages.Length != cargoSlots.Length)
                        throw new InvalidDataException("Nomad cargo stage count does not match the runtime progression: " + layout.stages.Length);
                    for (int i = 0; i < layout.stages.Length; i++)
                    {
                        // support is read without the Name check, so it may be empty. The same
                        // holds for donor assembly.
                        NomadStage stage = new NomadStage { id = Name(layoutInput, "cargo stage ID"),
                            label = Name(layoutInput, "cargo stage label"), support = layoutInput.ReadString(),
                            slots = layoutInput.ReadInt32() };
                        // Each stage's slot count must equal cargoSlots at the same index.
                        if (stage.slots != cargoSlots[i]) throw new InvalidDataException("Nomad cargo threshold mismatch at stage " + stage.id);
                        layout.stages[i] = stage;
                    }
                    layout.donors = new NomadDonor[Count(layoutInput, "native props", 1, 256)];
                    for (int i = 0; i < layout.donors.Length; i++)
                    {
                        NomadDonor donor = new NomadDonor { id = Name(layoutInput, "native prop ID"),
                            kind = Name(layoutInput, "native prop kind"), assembly = layoutInput.ReadString(),
                            stage = layoutInput.ReadInt32(), center = Vector(layoutInput, "prop.center"),
                            size = Size(layoutInput, "prop.size"), angles = Vector(layoutInput, "prop.angles") };
                        // A donor stage of -1 is allowed; otherwise it must index an existing
                        // stage.
                        if (donor.stage < -1 || donor.stage >= layout.stages.Length)
                            throw new InvalidDataException("Invalid cargo stage for Nomad prop " + donor.id);
                        // Only the listed kinds, or any kind with the ordinal prefix "item:", are
                        // accepted.
                        if (donor.kind != "crate" && donor.kind != "barrel" && donor.kind != "shield" && donor.kind != "chest" && donor.kind != "sparewheel" && donor.kind != "cartography" && !donor.kind.StartsWith("item:", StringComparison.Ordinal))
                            throw new InvalidDataException("Unknown Nomad prop kind: " + donor.kind);
                        layout.donors[i] = donor;
                    }
                    // Exactly two lanterns are read. The first must be "rear" and swing, and the
                    // second must be "interior" and not swing.
                    layout.lights = new NomadLight[Count(layoutInput, "lanterns", 2, 2)];
                    for (int i = 0; i < layout.lights.Length; i++)
                        layout.lights[i] = new NomadLight { id = Name(layoutInput, "lantern ID"),
                            swing = layoutInput.ReadBoolean(), center = Vector(layoutInput, "light.center"),
                            anchor = Vector(layoutInput, "light.anchor"), size = Size(layoutInput, "light.size"),
                            angles = Vector(layoutInput, "light.angles") };
                    if (layout.lights[0].id != "rear" || !layout.lights[0].swing || layout.lights[1].id != "interior" || layout.lights[1].swing)
                        throw new InvalidDataException("Nomad rear/interior lantern channels do not match the runtime controls");
                    layout.coverRopeZ = new float[Count(layoutInput, "cover ropes", 1, 64)];
                    for (int i = 0; i < layout.coverRopeZ.Length; i++) layout.coverRopeZ[i] = Finite(layoutInput, "cover rope");
                    layout.boarding = Vector(layoutInput, "boarding");
                    layout.bannerAnchor = Vector(layoutInput, "bannerAnchor"); layout.bannerTop = Vector(layoutInput, "bannerTop");
                    layout.bannerSize = Size(layoutInput, "bannerSize");
                    layout.rollAnchor = Vector(layoutInput, "rollAnchor"); layout.rollCenter = Vector(layoutInput, "rollCenter");
                    layout.rollSize = Size(layoutInput, "rollSize"); layout.rollPivot = Vector(layoutInput, "rollPivot");
                    layout.rollBeamAttachment = Vector(layoutInput, "rollBeamAttachment");
                    // Exactly two roll supports follow, with no count prefix in the stream.
                    layout.rollSupports = new[] { Vector(layoutInput, "roll support 0"), Vector(layoutInput, "roll support 1") };
                    layout.herbs = new NomadHerbs[Count(layoutInput, "herb bundles", 3, 3)];
                    for (int i = 0; i < layout.herbs.Length; i++)
                    {
                        // Herb stages must index an existing stage; unlike donors, -1 is not
                        // allowed.
                        NomadHerbs herb = new NomadHerbs { anchor = Vector(layoutInput, "herb anchor"), stage = layoutInput.ReadInt32() };
                        if (herb.stage < 0 || herb.stage >= layout.stages.Length) throw new InvalidDataException("Invalid herb stage");
                        layout.herbs[i] = herb;
                    }
                    layout.chest = new NomadChestData { center = Vector(layoutInput, "chest.center"), size = Size(layoutInput, "chest.size"), angles = Vector(layoutInput, "chest.angles") };
                    layout.colliders = new NomadCollider[Count(layoutInput, "contacts", 1, 2048)];
                    for (int i = 0; i < layout.colliders.Length; i++)
                        layout.colliders[i] = new NomadCollider { name = Name(layoutInput, "contact name"), center = Vector(layoutInput, "contact.center"), size = Size(layoutInput, "contact.size"), angles = Vector(layoutInput, "contact.angles") };
                    layout.hulls = new NomadHull[Count(layoutInput, "fitted hulls", 1, 64)];
                    for (int h = 0; h < layout.hulls.Length; h++)
                    {
                        // A hull has 4 to 256 vertices. The 12 to 765 indices, which must be a
                        // multiple of 3, give 4 to 255 triangles.
                        NomadHull hull = new NomadHull { name = Name(layoutInput, "hull name"), vertices = new float[Count(layoutInput, "hull vertices", 4, 256)][] };
                        for (int i = 0; i < hull.vertices.Length; i++) hull.vertices[i] = Vector(layoutInput, "hull vertex");
                        hull.triangles = new int[Count(layoutInput, "hull indices", 12, 765)];
                        if (hull.triangles.Length % 3 != 0) throw new InvalidDataException("Incomplete hull triangle");
                        for (int i = 0; i < hull.triangles.Length; i++)
                        {
                            int value = layoutInput.ReadInt32();
                            if (value < 0 || value >= hull.vertices.Length) throw new InvalidDataException("Invalid hull index");
                            hull.triangles[i] = value;
                        }
                        layout.hulls[h] = hull;
                    }
                    // Every byte of the blob must be consumed.
                    if (source.Position != source.Length) throw new InvalidDataException("Unexpected bytes at the end of the Nomad layout");
                    return layout;
                }
                catch (EndOfStreamException error) { throw new InvalidDataException("Nomad layout ended before all fields were read", error); }
            }
        }

        /// <summary>
        /// Reads an Int32 count and rejects values outside the inclusive range.
        /// </summary>
        static int Count(BinaryReader r, string field, int minimum, int maximum)
        { int value = r.ReadInt32(); if (value < minimum || value > maximum) throw new InvalidDataException("Invalid Nomad " + field + ": " + value); return value; }
        /// <summary>
        /// Reads a length-prefixed string and rejects it if empty.
        /// </summary>
        static string Name(BinaryReader r, string field) { string value = r.ReadString(); if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Empty Nomad " + field); return value; }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static float Finite(BinaryReader r, string field) { float value = r.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Nonfinite Nomad " + field); return value; }
        /// <summary>
        /// Reads three floats in x, y, z order; array elements evaluate left to right.
        /// </summary>
        static float[] Vector(BinaryReader r, string field) => new[] { Finite(r, field), Finite(r, field), Finite(r, field) };
        /// <summary>
        /// A size must be positive on all three axes.
        /// </summary>
        static float[] Size(BinaryReader r, string field)
        { float[] value = Vector(r, field); if (value[0] <= 0f || value[1] <= 0f || value[2] <= 0f) throw new InvalidDataException("Nonpositive Nomad " + field); return value; }
    }
}
