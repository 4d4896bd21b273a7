/*
 * Stores a cover toggle and a banner choice on the wagon's ZDO, and Update applies them to
 * GameObjects each frame. Change sends an RPC, and only the owner acts on it. It checks that the
 * sender owns the player's ZDO, that the player is alive and within 3.8 m of the matching control,
 * and that a 0.25 s cooldown has passed. Apply touches GameObjects only when a stored value
 * differs from the last one applied. BuildBanners fills the banner arrays and BannerControl, and
 * banner changes need these.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

public sealed class NomadCustomization : MonoBehaviour
{
    static readonly int CoverKey = "lw_nomad_cover".GetStableHashCode();
    static readonly int BannerKey = "lw_nomad_banner".GetStableHashCode();
    const string Rpc = "lw_nomad_customize";
    public GameObject Cover, Extension;
    public GameObject[] Banners;
    public string[] BannerIds, BannerNames;
    public Transform BannerControl, CoverControl;
    ZNetView net;
    float nextChange;
    bool? lastCover;
    string lastBanner;
    /// <summary>
    /// Without a valid view the cover reads as on.
    /// </summary>
    public bool CoverOn => net == null || !net.IsValid() || net.GetZDO().GetBool(CoverKey, true);
    public string BannerId => net != null && net.IsValid() ? net.GetZDO().GetString(BannerKey, "") : "";
    /// <summary>
    /// "None" for an empty or unknown id.
    /// </summary>
    public string BannerName { get { var i = BannerIds == null ? -1 : Array.IndexOf(BannerIds, BannerId); return i < 0 ? "None" : BannerNames[i]; } }

    void Awake()
    {
        net = GetComponent<ZNetView>();
        if (net != null && net.IsValid())
            net.Register<ZDOID, int>(Rpc, OnChange);
        Apply();
    }

    public void Change(Player player, bool banner)
    {
        if (player != null && net != null && net.IsValid())
            net.InvokeRPC(Rpc, player.GetZDOID(), banner ? 1 : 0);
    }

    void OnChange(long sender, ZDOID id, int kind)
    {
        if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextChange || kind != 0 && kind != 1) return;
        var go = ZNetScene.instance.FindInstance(id);
        var player = go != null ? go.GetComponent<Player>() : null;
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        var point = kind == 1 ? BannerControl : CoverControl;
        if (player == null || player.IsDead() || view == null || !view.IsValid() ||
            view.GetZDO().GetOwner() != sender ||
            point == null || Vector3.Distance(player.GetCenterPoint(), point.position) > 3.8f) return;
        nextChange = Time.time + 0.25f;
        if (kind == 0) net.GetZDO().Set(CoverKey, !CoverOn);
        else if (BannerIds != null)
        {
            // Cycles through the banners: with ids [a, b], "" goes to a, a to b, and b to ""
            // (None).
            var next = Array.IndexOf(BannerIds, BannerId) + 1;
            net.GetZDO().Set(BannerKey, next < BannerIds.Length ? BannerIds[next] : "");
        }
        Apply();
    }

    void Update() { Apply(); }

    void Apply()
    {
        // lastCover starts as null, so the first Apply always sets the cover.
        if (Cover != null && lastCover != CoverOn) { lastCover = CoverOn; Cover.SetActive(CoverOn); }
        var banner = BannerId;
        if (lastBanner == banner) return;
        lastBanner = banner;
        var index = BannerIds == null ? -1 : Array.IndexOf(BannerIds, banner);
        // The extension is shown only while a banner is selected.
        if (Extension != null) Extension.SetActive(index >= 0);
        if (Banners == null) return;
        for (int i = 0; i < Banners.Length; i++)
            if (Banners[i] != null) Banners[i].SetActive(i == index);
    }

    internal void BuildBanners(GameObject wagon, ExpeditionGeometry g, Transform extension, Vector3 anchor, Vector3 top, Vector3 size)
    {
        Extension = extension.gameObject;
        var ids = new List<string>();
        var names = new List<string>();
        var objects = new List<GameObject>();
        // Takes prefabs named "piece_banner" followed only by digits (12 prefix characters),
        // sorted by name.
        foreach (var piece in ((ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
            .Where(x => x != null && x.name.StartsWith("piece_banner", StringComparison.Ordinal) &&
                        x.name.Substring(12).All(char.IsDigit) && x.name.Length > 12)
            .OrderBy(x => x.name)))
        {
            var built = NomadBanner.Build(extension, piece, top, size, out var reason);
            // Failed builds are skipped, so ids, names and objects stay aligned by index.
            if (built == null) { HaldorWagonPlugin.Log.LogWarning("Nomad banner unavailable: " + piece.name + ": " + reason); continue; }
            built.SetActive(false);
            objects.Add(built);
            ids.Add(piece.name);
            var nativePiece = piece.GetComponent<Piece>();
            names.Add(nativePiece != null ? nativePiece.m_name : piece.name);
        }
        Banners = objects.ToArray();
        BannerIds = ids.ToArray();
        BannerNames = names.ToArray();
        Extension.SetActive(false);
        if (Banners.Length == 0) HaldorWagonPlugin.Log.LogWarning("Nomad: no native banner cloth donors were found; selector remains None.");
        var ui = ExpeditionUse.Make(wagon, "BannerSelector", anchor, new Vector3(.34f, .36f, .4f), ExpeditionUse.Action.Banner);
        BannerControl = ui.transform;
    }
}
