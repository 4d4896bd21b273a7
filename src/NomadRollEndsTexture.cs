using System;
using UnityEngine;

namespace HaldorWagonMod
{
    // The OPEN (cut) end made readable as the exposed cross-section of the
    // hide roll: concentric twisting rings, bark flecks and colour staining,
    // so the unrolled body mouth is instantly recognisable as "this part was
    // rolled up". Deterministic, with no random input.
    internal static class NomadRollEndsTexture
    {
        internal static Color Pixel(float u, float v)
        {
            // Quantise into the original 64 x 64 texel: stable pixel art rather
            // than a low-resolution smooth ramp or a circuit-sharp vector edge.
            u = (float)(Math.Floor(u * 64f) + 0.5f) / 64f;
            v = (float)(Math.Floor(v * 64f) + 0.5f) / 64f;
            double x = (u - 0.5) * 2.0, y = (v - 0.5) * 2.0;
            double radius = Math.Sqrt(x * x + y * y);
            double angle = Math.Atan2(y, x);
            // Concentric rings of the spiral coil plus a gentle twist waver.
            double pitch = radius * 4.3 - angle / (2.0 * Math.PI) + 0.04 * Math.Sin(angle * 7.0 + radius * 5.0) +
                           0.018 * Math.Sin(angle * 11.0);
            double fraction = pitch - Math.Floor(pitch);
            // Lamina peaks where the spiral phase is an integer and falls to about e^-1 at 0.085
            // from it. This draws a dark line between coil layers.
            double lamina = Math.Exp(-Math.Pow(Math.Min(fraction, 1.0 - fraction) / 0.085, 2.0));
            // Bark is a lighter band offset 0.15 into each coil, which sits just after every
            // lamina line.
            double bark = Math.Exp(-Math.Pow((fraction - 0.15) / 0.1, 2.0));
            double grain = Math.Sin(Math.Floor(u * 24f) * 13.13 + Math.Floor(v * 24f) * 7.71) * 0.012;
            // Darkens the open well toward its centre, giving the unrolled
            // cross-section legible depth.
            double well = Math.Exp(-radius * radius / 0.003);
            double shade = 0.84 - 0.23 * lamina + 0.055 * bark + grain - 0.21 * well;
            return new Color((float)(0.62 * shade), (float)(0.52 * shade), (float)(0.39 * shade), 1f);
        }

        internal static Texture2D Create()
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGB24, true, false);
            texture.name = "Nomad_RolledHideCrossSection";
            // Point filtering and clamping keep the quantised texels crisp and stop the edge
            // bleeding across the wrap.
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Point; texture.anisoLevel = 2;
            Color[] colors = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    colors[y * 64 + x] = Pixel((x + 0.5f) / 64f, (y + 0.5f) / 64f);
            // Apply(true, true) builds the mipmaps and then makes the texture non-readable, which
            // frees the CPU copy. It cannot be written to afterwards.
            texture.SetPixels(colors); texture.Apply(true, true);
            return texture;
        }
    }
}
