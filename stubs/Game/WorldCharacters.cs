// Stand-in for the game's creatures: Character, Humanoid, Player, status effects and comfort.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters, players, pieces of status and comfort logic kept self-contained: each Character adds
/// itself to a static list on Awake and leaves it on OnDestroy, and reads health and tameness from
/// its ZDO when the net view is valid, otherwise from plain fields. FixedUpdate steers the body
/// from the move direction plus the velocity of whatever body it stands on, and only while
/// grounded, alive and unattached. Player adds attaching to a point, a shelter raycast about once a
/// second, a comfort level recomputed each second through SE_Rested, and a set of explored 64 m
/// cells.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public float m_health = 100f;
    public float m_runSpeed = 4f;
    public bool m_tamed;
    public Rigidbody m_body;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    private float m_hp;
    private Vector3 m_moveDir;
    private Rigidbody m_lastGroundBody;
    private Collider m_lastGroundCollider;
    private Vector3 m_lastGroundNormal = Vector3.up;
    private float m_lastGroundTouch = 99f;
    private float m_groundForceTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan();
        m_hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;
    // Health and tameness live in the ZDO like the game's (fields for an object without one).
    private bool Valid => m_nview != null && m_nview.IsValid();
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_hp) : m_hp;
    public void SetHealth(float health) { m_hp = Mathf.Clamp(health, 0f, m_health); if (Valid) m_nview.GetZDO().Set(ZDOVars.s_health, m_hp); }
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() => Valid ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    public void SetTamed(bool tamed) { m_tamed = tamed; if (Valid) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => Valid ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public virtual bool InDodge() => false;
    public virtual bool IsAttached() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false) { }

    public float GetRadius()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? c.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) : 0.5f;
    }

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? transform.TransformPoint(c.center) : transform.position + Vector3.up;
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_groundForceTimer = Mathf.Max(0f, m_groundForceTimer - dt);
        UpdateGround(dt);
        // Steering only acts with input or on a body; otherwise the host's velocity stands.
        if (m_body == null || m_body.isKinematic || IsDead() || IsAttached() || !IsOnGround()) return;
        if (m_moveDir.sqrMagnitude < 1e-6f && m_lastGroundBody == null) return;
        Vector3 target = m_moveDir * m_runSpeed;
        Vector3 vel = target;
        ApplyGroundForce(ref vel, target);
        m_body.linearVelocity = vel;
    }

    // Feet on a collider below (or on the host's flat ground) count as ground contact.
    private void UpdateGround(float dt)
    {
        m_lastGroundTouch += dt;
        Vector3 feet = transform.position;
        RaycastHit hit = Physics.RaycastAll(feet + Vector3.up * 0.5f, Vector3.down, 0.8f, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => h.collider != null && !h.collider.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider != null)
        {
            m_lastGroundTouch = 0f;
            m_lastGroundCollider = hit.collider;
            m_lastGroundBody = hit.collider.attachedRigidbody;
            m_lastGroundNormal = hit.normal;
        }
        else if (feet.y <= GameHost.GroundHeight + 0.3f)
        {
            m_lastGroundTouch = 0f;
            m_lastGroundCollider = null;
            m_lastGroundBody = null;
            m_lastGroundNormal = Vector3.up;
        }
    }

    // Carries the character along with the body it stands on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        if (m_lastGroundBody != null && m_body != null) vel += m_lastGroundBody.GetPointVelocity(m_body.position);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public bool IsEncumbered() => m_inventory != null && m_inventory.GetTotalWeight() > 300f;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Host surface: every message shown to a player, oldest first.
    public static readonly List<string> StubMessages = new();
    private static readonly List<Player> s_players = new();
    public float m_senseRange = 20f;
    private float m_coverPercentage;
    private bool m_underRoof;
    private float m_updateCoverTimer = 2f;
    private float m_comfortTimer;
    private int m_comfortLevel;
    private bool m_attached, m_attachedToBed, m_sleeping;
    private float m_bedTimer;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private CraftingStation m_currentStation;
    internal readonly HashSet<long> m_explored = new();

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public override bool IsAttached() => m_attached;
    public bool InBed() => m_attached && m_attachedToBed;
    public bool IsSleeping() => m_sleeping;
    public Transform GetAttachPoint() => m_attachPoint;
    // No camera here: where the player looks is not kept.
    public void SetLookDir(Vector3 dir, float time = 0f) { }
    public float GetCoverPercentage() => m_coverPercentage;
    public bool InShelter() => m_coverPercentage >= 0.8f && m_underRoof;
    public int GetComfortLevel() => m_comfortLevel;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // Enemies near: a living, untamed non-player creature within sensing range.
    public bool IsSensed() => Character.GetAllCharacters().Any(c => c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead()
        && Vector3.Distance(c.transform.position, transform.position) < m_senseRange);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = false)
    {
        if (string.IsNullOrEmpty(msg)) return;
        StubMessages.Add(Localization.instance.Localize(msg));
        if (StubMessages.Count > 100) StubMessages.RemoveAt(0);
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToBed = isBed;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_bedTimer = 0f;
        FollowAttachPoint();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = m_attachedToBed = m_sleeping = false;
        m_attachPoint = null;
    }

    private void FollowAttachPoint()
    {
        if (!m_attached) return;
        if (m_attachPoint == null) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        FollowAttachPoint();
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        UpdateCover(dt);
        m_comfortTimer -= dt;
        if (m_comfortTimer <= 0f) { m_comfortTimer = 1f; m_comfortLevel = SE_Rested.CalculateComfortLevel(InShelter(), transform.position); }
        // A player lying in a bed falls asleep after a second.
        if (InBed() && !m_sleeping && (m_bedTimer += dt) > 1f) m_sleeping = true;
        Vector3 p = transform.position;
        m_explored.Add(MapTable.Cell(p));
    }

    protected virtual void LateUpdate() => FollowAttachPoint();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCover(float dt)
    {
        m_updateCoverTimer += dt;
        if (m_updateCoverTimer <= 1f) return;
        m_updateCoverTimer = 0f;
        Cover.GetCoverForPoint(GetCenterPoint(), out m_coverPercentage, out m_underRoof);
    }
}

public class StatusEffect
{
    public string m_name = "";
    public int NameHash() => StringExtensionMethods.GetStableHashCode(m_name);
}

public class SE_Rested : StatusEffect
{
    // Base 1, +1 in shelter, +1 by a heat source, plus comfort pieces within 10 m (best one per group).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int level = 1 + (inShelter ? 1 : 0) + (EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 1f) ? 1 : 0);
        var near = Piece.s_allPieces.Where(p => p != null && p.m_comfort > 0 && Vector3.Distance(p.transform.position, position) < 10f).ToList();
        level += near.Where(p => p.m_comfortGroup == Piece.ComfortGroup.None).Sum(p => p.m_comfort);
        level += near.Where(p => p.m_comfortGroup != Piece.ComfortGroup.None).GroupBy(p => p.m_comfortGroup).Sum(g => g.Max(p => p.m_comfort));
        return level;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectWet = StringExtensionMethods.GetStableHashCode("Wet");
    private readonly List<StatusEffect> m_effects = new();

    public bool HaveStatusEffect(int nameHash) => m_effects.Any(e => e.NameHash() == nameHash);
    public void AddStatusEffect(string name) { if (!HaveStatusEffect(name.GetStableHashCode())) m_effects.Add(new StatusEffect { m_name = name }); }
    public bool RemoveStatusEffect(int nameHash) => m_effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
}
