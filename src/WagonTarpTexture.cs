using System;
using UnityEngine;

namespace HaldorWagonMod
{
    // Dresses a wagon's canvas with the native lox hides (WagonRugSurface). When the rug materials are
    // not loaded yet at build time, the canvas itself keeps retrying every 4 s (from the first time its
    // stage is shown on a placed wagon) until they are; the white canvas stays as the opaque backing.
    public sealed class WagonTarpTexture : MonoBehaviour
    {
        private static bool waitLogged;

        internal static void Add(GameObject wagonRoot, Renderer tarp)
        {
            if (!Dress(tarp, wagonRoot.name)) tarp.gameObject.AddComponent<WagonTarpTexture>();
        }

        private static bool Dress(Renderer tarp, string wagon)
        {
            try { WagonRugSurface.Build(tarp); return true; }
            catch (Exception e)
            {
                if (!waitLogged) HaldorWagonPlugin.Log.LogWarning($"Canvas hides of {wagon} wait for the native rug materials: {e.Message}");
                waitLogged = true;
                return false;
            }
        }

        private void Start() => InvokeRepeating(nameof(Retry), 0.5f, 4f);
        private void OnDestroy() => CancelInvoke();
        private void Retry()
        {
            if (Dress(GetComponent<Renderer>(), transform.root.name)) CancelInvoke();
        }
    }
}
