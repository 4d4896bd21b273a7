// Stand-in for the game's cart (Vagon): hitching by joint, rope, load visuals and mass from the cargo.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    private static readonly List<Vagon> m_instances = new();
    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new(0f, 0.8f, 0f);
    public Container m_container;
    public Transform m_lineAttachPoints0, m_lineAttachPoints1;
    public Vector3 m_lineAttachOffset = new(0f, 1f, 0f);
    public float m_detachDistance = 2f;
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public List<LoadData> m_loadVis = new();
    private ConfigurableJoint m_attachJoin;
    private GameObject m_attachedObject;
    private Humanoid m_useRequester;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private LineRenderer m_lineRenderer;
    private float m_updateMassTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lineRenderer = GetComponent<LineRenderer>();
        if (m_container == null) m_container = GetComponentInChildren<Container>(true);
        m_instances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RequestOwn", RPC_RequestOwn);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    private void OnDestroy() => m_instances.Remove(this);

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsAttached() ? "Detach" : "Attach");
        return Localization.instance.Localize(text);
    }

    // The owner toggles at once; anyone else asks the owner for the cart first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_useRequester = character;
        if (m_nview.IsOwner()) ToggleAttach();
        else m_nview.InvokeRPC("RequestOwn", true);
        return true;
    }

    private void RPC_RequestOwn(long sender, bool _)
    {
        if (!m_nview.IsOwner()) return;
        bool free = !InUse();
        if (free) m_nview.GetZDO().SetOwner(sender);
        m_nview.InvokeRPC(sender, "RequestRespons", free);
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        if (m_useRequester == null) return;
        if (granted) ToggleAttach();
        else m_useRequester.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void ToggleAttach()
    {
        Humanoid user = m_useRequester;
        m_useRequester = null;
        if (user == null) return;
        if (IsAttached(user)) Detach();
        else if (CanAttach(user.gameObject)) AttachTo(user.gameObject);
        else user.Message(MessageHud.MessageType.Center, "Not in the right position");
    }

    public bool InUse() => m_container != null && m_container.IsInUse();
    public bool IsAttached() => m_attachJoin != null || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_attachJointHash));
    public bool IsAttached(Character character) => character != null && m_attachJoin != null && m_attachedObject == character.gameObject;

    // The puller's hitch point must be within reach of the cart's and the cart roughly upright.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAttach(GameObject go)
    {
        if (go == null || m_attachPoint == null || transform.up.y < 0.1f) return false;
        Character c = go.GetComponent<Character>();
        if (c != null && (c.IsDead() || c.InDodge())) return false;
        return Vector3.Distance(go.transform.TransformPoint(m_attachOffset), m_attachPoint.position) < m_detachDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AttachTo(GameObject go)
    {
        DetachAll();
        Rigidbody target = go.GetComponent<Rigidbody>();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.autoConfigureConnectedAnchor = false;
        m_attachJoin.anchor = transform.InverseTransformPoint(m_attachPoint.position);
        m_attachJoin.connectedAnchor = m_attachOffset;
        m_attachJoin.breakForce = m_breakForce;
        m_attachJoin.xMotion = m_attachJoin.yMotion = m_attachJoin.zMotion = ConfigurableJointMotion.Limited;
        m_attachJoin.linearLimit = new SoftJointLimit { limit = 0.001f };
        m_attachJoin.linearLimitSpring = new SoftJointLimitSpring { spring = m_spring, damper = m_springDamping };
        m_attachJoin.connectedBody = target;
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DetachAll()
    {
        foreach (Vagon v in m_instances.ToArray()) if (v != null) v.Detach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }

    // The game's pulling: drop a puller that died, left, or got too far away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && IsAttached())
        {
            Character c = m_attachedObject != null ? m_attachedObject.GetComponent<Character>() : null;
            if (m_attachJoin == null || m_attachedObject == null || (c != null && c.IsDead()) || !CanAttach(m_attachedObject)) Detach();
        }
        UpdateAudio(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateLoadVisualization();
        if (!m_nview.IsOwner()) return;
        m_updateMassTimer -= Time.fixedDeltaTime;
        if (m_updateMassTimer > 0f) return;
        m_updateMassTimer = 1f;
        if (m_container != null) SetMass(m_baseMass + m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor);
    }

    // Draws the rope from the cart to the puller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_lineRenderer == null) return;
        m_lineRenderer.enabled = m_attachedObject != null && m_lineAttachPoints0 != null && m_lineAttachPoints1 != null;
        if (!m_lineRenderer.enabled) return;
        m_lineRenderer.positionCount = 3;
        m_lineRenderer.SetPosition(0, m_lineAttachPoints0.position);
        m_lineRenderer.SetPosition(1, m_attachedObject.transform.position + m_lineAttachOffset);
        m_lineRenderer.SetPosition(2, m_lineAttachPoints1.position);
    }

    private void UpdateLoadVisualization()
    {
        if (m_container == null) return;
        float percentage = m_container.GetInventory().SlotsUsedPercentage();
        foreach (LoadData load in m_loadVis)
            if (load.m_gameobject != null && load.m_gameobject.activeSelf != percentage >= load.m_minPercentage) load.m_gameobject.SetActive(percentage >= load.m_minPercentage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetMass(float mass)
    {
        if (m_body != null) m_body.mass = mass;
    }

    // Wheel sound: there is no audio here (the plug-in calls it by name).
    private void UpdateAudio(float dt) { }
}
