using UnityEngine;

namespace HaldorWagonMod
{
    // CPU copy of a texture's pixels, used to fit hide UVs onto the opaque
    // area of the sampled atlas.
    internal sealed class NomadTexturePixels
    {
        internal const int Size = 256;
        private readonly Color[] pixels;

        // The source is read through a GPU blit into a non-mipmapped ARGB
        // render texture, so the pixels can be read back on any texture.
        internal NomadTexturePixels(Texture source)
        {
            // The active render target is saved first and restored in the finally block, so the
            // caller's rendering state survives even if the read fails.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(
                Size,
                Size,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            Texture2D copy = null;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                // The readback is linear with no mipmaps and matches the 256 x 256 target exactly,
                // so ReadPixels copies the whole blit one texel for one texel.
                copy = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false);
                copy.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                copy.Apply();
                pixels = copy.GetPixels();
            }
            finally
            {
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        internal Color At(Vector2 uv)
        {
            // UVs outside 0..1 clamp to the edge texel instead of wrapping; for example, u = 1.2
            // reads column 255.
            int x = Mathf.Clamp(Mathf.RoundToInt(uv.x * (Size - 1)), 0, Size - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(uv.y * (Size - 1)), 0, Size - 1);
            return pixels[y * Size + x];
        }

        // The outermost solid texel along a direction from the centre, so the
        // rim lands on solid pixels however irregular a baked decal happens
        // to be there.
        internal Vector2 Rim(Vector2 direction, float cutoff)
        {
            direction.Normalize();
            // This scales the step so the search starts just inside the square's edge along any
            // direction. Along a diagonal, for example, max(|x|, |y|) is about 0.707, so span is
            // about 0.693.
            float span = 0.49f / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y));
            const int steps = 128;
            for (int i = 0; i < steps; i++)
            {
                float radius = span * (1f - i / (float)steps);
                Vector2 uv = Vector2.one * 0.5f + direction * radius;
                if (At(uv).a >= cutoff)
                    return Vector2.one * 0.5f + direction * Mathf.Max(0f, radius - 0.009f);
            }
            // If no texel reaches the cutoff, the rim falls back to 90% of the full span.
            return Vector2.one * 0.5f + direction * span * 0.90f;
        }

        // Remap every UV of a hide mesh onto the sampled texture.
        internal void MapHide(Mesh mesh, bool roll, float cutoff)
        {
            Vector2[] uv = mesh.uv;
            for (int i = 0; i < uv.Length; i++)
                uv[i] = MapUV(uv[i], roll, cutoff);
            mesh.uv = uv;
            // Tangents depend on UVs, so they must be rebuilt after the remap for normal mapping
            // to stay correct.
            mesh.RecalculateTangents();
        }

        // The roll maps onto a horizontal band between the first solid texels
        // found from either side; everything else is spread radially from the
        // centre out to the solid rim.
        internal Vector2 MapUV(Vector2 input, bool roll, float cutoff)
        {
            if (roll)
            {
                // The roll's V is squeezed into the 0.20..0.80 band, so input 0.5 lands at 0.50.
                float v = 0.20f + Mathf.Clamp01(input.y) * 0.60f;
                float left = 0.02f, right = 0.98f;
                const int steps = 128;
                for (int i = 0; i < steps; i++)
                {
                    // Each scan covers 128 steps of 1/256, which is half the width. The left scan
                    // runs from 0.01 to about 0.51 and the right from 0.99 down to about 0.49.
                    float x = 0.01f + i / 256f;
                    if (At(new Vector2(x, v)).a >= cutoff) { left = x + 0.008f; break; }
                }
                for (int i = 0; i < steps; i++)
                {
                    float x = 0.99f - i / 256f;
                    if (At(new Vector2(x, v)).a >= cutoff) { right = x - 0.008f; break; }
                }
                return new Vector2(Mathf.Lerp(left, right, Mathf.Clamp01(input.x)), v);
            }
            Vector2 d = input - Vector2.one * 0.5f;
            float coverage = Mathf.Clamp01(d.magnitude * 2f);
            // A UV at the exact centre has no direction to normalise, so it maps straight to the
            // centre.
            if (coverage < 0.00001f) return Vector2.one * 0.5f;
            return Vector2.Lerp(Vector2.one * 0.5f, Rim(d, cutoff), coverage);
        }
    }
}
