/*
 * Turns a source object's native mesh into a hanging banner. The triangles are read and turned so
 * that their wider horizontal extent lies on X. They are then scanned from the top down for the
 * first band where the texture is solidly opaque, and the cloth from that height is clipped,
 * scaled uniformly into the requested size and rendered under the parent. Near the top hem, UV2
 * and vertex colours are blended toward the averages of the native top edge, and
 * NomadBannerGravity is added to swing the result. Any exception destroys the partly built object,
 * puts its message in reason and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

internal static class NomadBanner
{
    /// <summary>
    /// CPU copy of a material's main-texture alpha at a fixed 256x256, kept with the material's
    /// texture scale, offset and cutoff.
    /// </summary>
    private sealed class Mask
    {
        internal Color[] Pixels;
        internal Vector2 Scale;
        internal Vector2 Offset;
        internal float Cutoff;

        internal float Alpha(Vector2 uv)
        {
            // Applies the material tiling, wraps into one tile and takes the nearest pixel; for
            // example a tiled u of 1.3 wraps to 0.3 and reads column 76.
            uv = Vector2.Scale(uv, Scale) + Offset;
            int x = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(uv.x, 1f) * 256), 0, 255);
            int y = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(uv.y, 1f) * 256), 0, 255);
            return Pixels[y * 256 + x].a;
        }
    }

    private static Mask ReadMask(Material material)
    {
        // A null return is treated by BodyTop as opaque everywhere.
        if (!material.HasProperty("_MainTex") || material.mainTexture == null)
            return null;

        RenderTexture previous = RenderTexture.active;
        RenderTexture tmp = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
        Texture2D read = null;
        try
        {
            // Blitting into a 256x256 temporary render texture resamples any source size, and
            // ReadPixels then reads from whichever render texture is active, hence the next line.
            Graphics.Blit(material.mainTexture, tmp);
            RenderTexture.active = tmp;
            read = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
            read.Apply(false, false);
            return new Mask
            {
                Pixels = read.GetPixels(),
                Scale = material.mainTextureScale,
                Offset = material.mainTextureOffset,
                Cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : 0.5f
            };
        }
        finally
        {
            // Restores the previous active render texture and frees the temporaries even when the
            // read throws; the pixels were already copied out by GetPixels.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(tmp);
            if (read != null)
                UnityEngine.Object.DestroyImmediate(read);
        }
    }

    internal static List<NomadTriangle> Orient(List<NomadTriangle> triangles)
    {
        Bounds bounds = NomadNativeMesh.Bounds(triangles);
        // Returns the same list when X already spans at least as far as Z; otherwise (x, y, z)
        // becomes (z, y, -x), so a point at (0, 0, 1) ends at (1, 0, 0), and tangent handedness in
        // w is kept.
        if (bounds.size.x >= bounds.size.z)
            return triangles;

        Func<Vector3, Vector3> turn = v => new Vector3(v.z, v.y, -v.x);
        Func<NomadVertex, NomadVertex> rotate = v =>
        {
            v.Position = turn(v.Position);
            v.Normal = turn(v.Normal);
            Vector3 tangent = turn(new Vector3(v.Tangent.x, v.Tangent.y, v.Tangent.z));
            v.Tangent = new Vector4(tangent.x, tangent.y, tangent.z, v.Tangent.w);
            return v;
        };
        return triangles.Select(t => new NomadTriangle
        {
            A = rotate(t.A), B = rotate(t.B), C = rotate(t.C), Material = t.Material
        }).ToList();
    }

    internal static float FindBodyTop(List<NomadTriangle> triangles, Bounds bounds,
        Func<NomadTriangle, Vector2, bool> opaqueAt)
    {
        int consecutive = 0;
        const int resolution = 48;
        const int cells = 40;
        // Steps down by one 128th of the height for at most 48 rows (the top 37.5%) and returns
        // the third consecutive row where at least 39 of 40 points are opaque; without such a run
        // the result is 12% below the top.
        for (int sample = 1; sample <= resolution; sample++)
        {
            float y = bounds.max.y - bounds.size.y * sample / 128f;
            int opaque = 0;
            for (int cell = 0; cell < cells; cell++)
            {
                // Points span 2.5% to 97.5% of the width; cell 0 lands at 3.69%.
                float x = Mathf.Lerp(bounds.min.x, bounds.max.x, 0.025f + 0.95f * (cell + 0.5f) / cells);
                bool hit = false;
                foreach (NomadTriangle t in triangles)
                {
                    Vector3 a = t.A.Position, b = t.B.Position, c = t.C.Position;
                    // Barycentric weights in the XY plane; a near-zero den means the triangle is
                    // seen edge-on and cannot contain the point.
                    float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                    if (Mathf.Abs(den) < 1e-9f)
                        continue;
                    float wa = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / den;
                    float wb = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / den;
                    float wc = 1f - wa - wb;
                    // The small negative tolerance keeps points on shared edges from slipping
                    // between triangles.
                    if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f)
                        continue;
                    Vector2 uv = t.A.UV * wa + t.B.UV * wb + t.C.UV * wc;
                    if (opaqueAt(t, uv))
                    {
                        hit = true;
                        break;
                    }
                }
                if (hit)
                    opaque++;
            }
            consecutive = opaque >= cells - 1 ? consecutive + 1 : 0;
            if (consecutive >= 3)
                return y;
        }
        return bounds.max.y - bounds.size.y * 0.12f;
    }

    private static float BodyTop(List<NomadTriangle> triangles, Bounds bounds)
    {
        var masks = new Dictionary<Material, Mask>();
        // Each distinct material is read once; a failed read is logged and stored as null, so only
        // the mesh outline decides the edge for it.
        foreach (Material material in triangles.Select(t => t.Material).Distinct())
        {
            try { masks[material] = ReadMask(material); }
            catch (Exception ex)
            {
                masks[material] = null;
                HaldorWagonPlugin.Log.LogWarning("Nomad banner alpha read failed; using mesh edge: " + ex.Message);
            }
        }
        // The threshold is at least 0.5: a cutoff of 0.3 tests 0.5, a cutoff of 0.7 tests 0.7.
        return FindBodyTop(triangles, bounds, (t, uv) =>
            masks[t.Material] == null || masks[t.Material].Alpha(uv) >= Mathf.Max(0.5f, masks[t.Material].Cutoff));
    }

    internal static GameObject Build(Transform parent, GameObject source, Vector3 top, Vector3 size, out string reason)
    {
        reason = null;
        GameObject visual = null;
        try
        {
            List<NomadTriangle> triangles = Orient(NomadNativeMesh.Read(source, true));
            Bounds native = NomadNativeMesh.Bounds(triangles);
            if (triangles.Count == 0 || native.size.x < 0.01f || native.size.y < 0.01f)
                throw new InvalidOperationException("native banner cloth unavailable");

            float bodyTop = BodyTop(triangles, native);
            List<NomadTriangle> cloth = NomadNativeMesh.ClipBelow(triangles, bodyTop);
            Bounds clothBounds = NomadNativeMesh.Bounds(cloth);
            // Uniform scale fits the cloth inside size without distortion. Example: cloth 2x4 into
            // size 1x1 gives scale 0.25.
            float scale = Mathf.Min(size.x / clothBounds.size.x, size.y / clothBounds.size.y);
            // Centres X and Z and shifts the clipped top to y = 0 so the cloth hangs into negative
            // y, which the hem blend below and NomadBannerGravity's depth-based bending rely on.
            visual = NomadNativeMesh.Render(parent, source.name, cloth,
                v => new Vector3((v.x - clothBounds.center.x) * scale, (v.y - clothBounds.max.y) * scale,
                    (v.z - clothBounds.center.z) * scale));
            visual.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            // After the -90 degree turn, width runs along Z from top.z; the mesh is already
            // centred on X, so this centres the banner within size.x.
            visual.transform.localPosition = new Vector3(top.x, top.y, top.z + size.x * 0.5f);
            Mesh mesh = visual.GetComponent<MeshFilter>().sharedMesh;
            // The top edge comes from the unclipped triangles: vertices within 0.5% of native
            // height of the native top.
            NomadVertex[] topEdge = triangles.SelectMany(t => t.Vertices)
                .Where(v => v.Position.y >= native.max.y - native.size.y * 0.005f).ToArray();
            if (topEdge.Length > 0)
            {
                Vector2 fixedUV2 = topEdge.Aggregate(Vector2.zero, (a, v) => a + v.UV2) / topEdge.Length;
                Color fixedColor = topEdge.Aggregate(new Color(0f, 0f, 0f, 0f), (a, v) => a + v.Color) / topEdge.Length;
                Vector2[] uv2 = mesh.uv2;
                Color[] colors = mesh.colors;
                Vector3[] meshVertices = mesh.vertices;
                for (int i = 0; i < meshVertices.Length; i++)
                {
                    // Weight rises from 0 at y = 0 to 1 at 0.075 units below; a vertex at y =
                    // -0.0375 takes half the top-edge average and half its own value.
                    float hemStability = Mathf.Clamp01((-meshVertices[i].y) / 0.075f);
                    uv2[i] = Vector2.Lerp(fixedUV2, uv2[i], hemStability);
                    colors[i] = Color.Lerp(fixedColor, colors[i], hemStability);
                }
                mesh.uv2 = uv2;
                mesh.colors = colors;
            }
            visual.AddComponent<NomadBannerGravity>();
            HaldorWagonPlugin.Log.LogDebug($"Nomad banner {source.name}: continuous cloth edge at " +
                $"{(native.max.y - bodyTop) / native.size.y:P0} below native top; gravity enabled");
            return visual;
        }
        catch (Exception ex)
        {
            // Removes a half-built object so a failed build leaves nothing under the parent.
            if (visual != null)
                UnityEngine.Object.DestroyImmediate(visual);
            reason = ex.Message;
            return null;
        }
    }
}
