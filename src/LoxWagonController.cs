/*
 * Adds a network-authoritative mode for hitching a Vagon cart to a tamed "Lox" creature, and
 * Harmony patches that keep vanilla cart code from undoing it. When AllowHumanPulling is off,
 * Interact sends an RPC to the wagon owner, and ToggleHitch records the chosen lox's ZDOID in the
 * wagon ZDO. TickNetworkHitch then rebuilds, checks or drops the physics joint from that stored
 * target on every FixedUpdate. Wagon ownership is moved to the lox's owner, so the joint only
 * exists on the peer that simulates both bodies. In both modes FixedUpdate turns off collisions
 * between wagon and lox colliders while they are hitched. A set of trace methods writes
 * time-limited diagnostic logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>
    /// Sits on a Vagon object and finds the Vagon and ZNetView siblings in Awake; most methods
    /// assume both were found.
    /// </summary>
    public sealed class LoxWagonController : MonoBehaviour
    {
        private const string HitchRpc = "valdelin_LoxWagon_ToggleHitch";
        /// <summary>
        /// Private Vagon members reached by reflection; AttachTo takes the GameObject to hitch to.
        /// </summary>
        private static readonly MethodInfo Attach = AccessTools.Method(typeof(Vagon), "AttachTo", [typeof(GameObject)]);
        private static readonly MethodInfo Detach = AccessTools.Method(typeof(Vagon), "Detach");
        private static readonly FieldInfo JointField = AccessTools.Field(typeof(Vagon), "m_attachJoin");
        private static readonly FieldInfo AttachedObjectField = AccessTools.Field(typeof(Vagon), "m_attachedObject");
        /// <summary>
        /// The vanilla ZDO key for the attached flag; the patches and RequestHitch write it next to
        /// TargetKey.
        /// </summary>
        private static readonly int AttachedHash = ZDOVars.s_attachJointHash;
        private static readonly MethodInfo UpdateAudio = AccessTools.Method(typeof(Vagon), "UpdateAudio");
        private static readonly MethodInfo CanAttach = AccessTools.Method(typeof(Vagon), "CanAttach");
        private Vagon _cart = null!;
        private ZNetView _net = null!;
        /// <summary>
        /// Time of a one-shot "hitch after 1s" log; zero means none is pending.
        /// </summary>
        private float _verifyAt;
        private ZDOID _verifyTarget;
        /// <summary>
        /// Collider pairs whose collisions this component turned off, so they can be put back
        /// exactly as they were.
        /// </summary>
        private readonly List<CollisionPair> _ignored = [];
        private Rigidbody? _collisionTarget;
        private float _nextPairScan;
        /// <summary>
        /// Starts at -1 so the first ReportMass call with a real mass always logs.
        /// </summary>
        private float _reportedMass = -1f;
        /// <summary>
        /// Whether a hitch joint existed at the last check, so a joint that later disappears (for
        /// example by breaking) counts as a lost hitch and not as "never hitched".
        /// </summary>
        private bool _hadJoint;
        /// <summary>
        /// End of the diagnostic window; the log methods stay quiet after it.
        /// </summary>
        private float _traceUntil;
        private bool _checkLogged;
        private bool _detachLogged;
        /// <summary>
        /// ZDO key holding the ZDOID of the lox this wagon should be hitched to; every peer reads
        /// it to draw the rope.
        /// </summary>
        private const string TargetKey = "lw_hitch_target";

        private struct CollisionPair
        {
            public Collider A;
            public Collider B;
            /// <summary>
            /// Ignore state of the pair before it was first forced on, restored by
            /// ReleaseCollisionPairs.
            /// </summary>
            public bool Previous;
        }

        internal ConfigurableJoint HitchJoint => (ConfigurableJoint)JointField.GetValue(_cart);
        /// <summary>
        /// Returns ZDOID.None when the network view is missing or invalid, so callers can treat
        /// None as "no hitch" in every case.
        /// </summary>
        internal ZDOID HitchTarget => _net != null && _net.IsValid() ? _net.GetZDO().GetZDOID(TargetKey) : ZDOID.None;

        [HarmonyPatch(typeof(Vagon), "Update")]
        private static class NetworkHitchUpdate
        {
            /// <summary>
            /// With human pulling off, the vanilla Update is skipped on controlled wagons, so
            /// vanilla hitch logic never runs; only cart audio is kept, advanced by reflection with
            /// this frame's deltaTime.
            /// </summary>
            private static bool Prefix(Vagon __instance)
            {
                LoxWagonController? c = __instance.GetComponent<LoxWagonController>();
                if (c == null || HaldorWagonPlugin.AllowHumanPulling.Value) return true;
                if (c._net != null && c._net.IsValid()) UpdateAudio.Invoke(__instance, [Time.deltaTime]);
                return false;
            }
        }

        [HarmonyPatch(typeof(Vagon), "LateUpdate")]
        private static class RemoteHitchRope
        {
            /// <summary>
            /// Draws the rope on every peer from the ZDO target, not from the local joint, because
            /// non-owners never hold a joint. It returns false even without a LineRenderer, so
            /// vanilla LateUpdate never runs for controlled wagons in this mode.
            /// </summary>
            private static bool Prefix(Vagon __instance)
            {
                LoxWagonController? c = __instance.GetComponent<LoxWagonController>();
                if (c == null || HaldorWagonPlugin.AllowHumanPulling.Value) return true;
                LineRenderer? line = __instance.GetComponent<LineRenderer>();
                if (line == null) return false;
                // FindInstance yields null when the lox is not loaded on this peer, which hides
                // the rope.
                GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(c.HitchTarget) : null;
                line.enabled = lox != null;
                if (lox != null)
                {
                    // Three points: wagon attach point 0, the lox position raised by the line
                    // offset, then attach point 1.
                    line.positionCount = 3;
                    line.SetPosition(0, __instance.m_lineAttachPoints0.position);
                    line.SetPosition(1, lox.transform.position + __instance.m_lineAttachOffset);
                    line.SetPosition(2, __instance.m_lineAttachPoints1.position);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Vagon), "AttachTo")]
        private static class PersistHitchTarget
        {
            /// <summary>
            /// Rewrites AttachTo so that it calls PrepareAttach(this) where it used to call the
            /// static DetachAll. Only the wagon being attached then drops its old joint, and other
            /// hitched lox wagons keep theirs.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int replacements = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(AccessTools.Method(typeof(Vagon), "DetachAll")))
                    {
                        // The call instruction is reused as ldarg_0, so any labels or blocks on it
                        // stay valid, and a new call to PrepareAttach follows it. The stack stays
                        // balanced because DetachAll is called as a static method with no
                        // arguments, as PrepareAttach's own fallback shows.
                        instruction.opcode = OpCodes.Ldarg_0;
                        instruction.operand = null;
                        yield return instruction;
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LoxWagonController), nameof(PrepareAttach)));
                        replacements++;
                    }
                    else yield return instruction;
                }
                // Fails at patch time unless exactly one DetachAll call was found; zero or two
                // would mean AttachTo no longer looks as expected.
                if (replacements != 1) throw new Exception("Cannot isolate LoxWagon hitch from vanilla DetachAll");
            }

            /// <summary>
            /// Runs after AttachTo and publishes the hitch only when this peer owns the wagon and a
            /// joint was actually created. __0 is the GameObject argument of AttachTo.
            /// </summary>
            private static void Postfix(Vagon __instance, GameObject __0)
            {
                LoxWagonController? c = __instance.GetComponent<LoxWagonController>();
                if (c == null || c._net == null || !c._net.IsValid() || !c._net.IsOwner()) return;
                if (c.HitchJoint == null) return;
                if (__0.GetComponent<ZNetView>() is { } z && z.IsValid())
                {
                    c._net.GetZDO().Set(LoxWagonController.TargetKey, z.GetZDO().m_uid);
                    c._net.GetZDO().Set(AttachedHash, true);
                    c._hadJoint = true;
                }
            }
        }

        [HarmonyPatch(typeof(Vagon), "DetachAll")]
        private static class ProtectOtherWagons
        {
            /// <summary>
            /// Replaces vanilla DetachAll completely: only wagons without a LoxWagonController are
            /// detached, so lox wagons survive another cart being attached anywhere.
            /// </summary>
            private static bool Prefix()
            {
                // Iterates over an array copy of the instance list, so Detach calls inside the
                // loop cannot disturb the enumeration.
                foreach (Vagon wagon in ((List<Vagon>)AccessTools.Field(typeof(Vagon), "m_instances").GetValue(null)).ToArray())
                    if (wagon != null && wagon.GetComponent<LoxWagonController>() == null) Detach.Invoke(wagon, []);
                return false;
            }
        }

        internal void ReportMass(float total)
        {
            if (_net == null || !_net.IsValid() || !_net.IsOwner() || _cart == null) return;
            // Changes under 0.01 are not logged, which keeps per-frame mass updates from flooding
            // the log.
            if (Mathf.Abs(total - _reportedMass) < 0.01f) return;
            _reportedMass = total;
            HaldorWagonPlugin.Log.LogDebug($"Wagon mass wagon={_net.GetZDO().m_uid} inventoryWeight={_cart.m_container.GetInventory().GetTotalWeight()} baseMass={_cart.m_baseMass} cargoFactor={_cart.m_itemWeightMassFactor} totalMass={total}");
        }

        /// <summary>
        /// Restores each recorded pair to its earlier ignore state, skipping colliders that have
        /// been destroyed, then forgets the target so the next FixedUpdate rescans from scratch.
        /// </summary>
        public void ReleaseCollisionPairs()
        {
            foreach (CollisionPair pair in _ignored)
                if (pair.A != null && pair.B != null) Physics.IgnoreCollision(pair.A, pair.B, pair.Previous);
            _ignored.Clear();
            _collisionTarget = null;
        }

        /// <summary>
        /// Collision overrides would otherwise outlive a disabled or destroyed wagon.
        /// </summary>
        private void OnDisable() => ReleaseCollisionPairs();

        /// <summary>
        /// Runs the network tick when human pulling is off. It then cleans up broken human-mode
        /// hitches and keeps the wagon and a hitched tamed lox from colliding.
        /// </summary>
        private void FixedUpdate()
        {
            if (_cart == null || _net == null || !_net.IsValid()) return;
            if (!HaldorWagonPlugin.AllowHumanPulling.Value) TickNetworkHitch();
            ConfigurableJoint joint = HitchJoint;
            Rigidbody target = joint != null ? joint.connectedBody : null;
            Character character = target != null ? target.GetComponent<Character>() : null;

            // A hitch counts as broken when the joint points at nothing, at something that is not
            // a Character, or at a dead one. It also counts as broken when a joint existed before,
            // or the cart says it is attached, but no joint is present now.
            if ((joint != null && (target == null || character == null || character.IsDead())) ||
                ((_hadJoint || _cart.IsAttached()) && joint == null))
            {
                // Only the owner in human-pulling mode detaches here; in network mode
                // TickNetworkHitch handles these cases.
                if (_net.IsOwner() && HaldorWagonPlugin.AllowHumanPulling.Value)
                {
                    ArticulatedChassis chassis = GetComponent<ArticulatedChassis>();
                    string reason = joint == null ? "joint missing" : target == null ? "connected body missing" : character == null ? "character missing" : "character dead";
                    HaldorWagonPlugin.Log.LogWarning($"Hitch cleanup reason={reason}{(chassis != null ? chassis.LossContext() : "")}");
                    Detach.Invoke(_cart, []);
                    target = null;
                    joint = null;
                    character = null;
                }
            }
            _hadJoint = joint != null;
            // Collisions are turned off only for a tamed creature whose prefab name is exactly
            // "Lox".
            bool tamedLox = character != null &&
                character.IsTamed() &&
                Utils.GetPrefabName(character.gameObject) == "Lox";
            // A changed or lost target first restores the old pairs. Setting _nextPairScan to 0
            // makes the new target scan at once.
            if (!tamedLox || target != _collisionTarget)
            {
                ReleaseCollisionPairs();
                if (tamedLox)
                {
                    _collisionTarget = target;
                    _nextPairScan = 0f;
                }
            }
            if (_collisionTarget == null || Time.time < _nextPairScan) return;
            // Colliders are rescanned every 0.5 s so that ones added or enabled later are also
            // covered.
            _nextPairScan = Time.time + 0.5f;
            foreach (Collider wagon in GetComponentsInChildren<Collider>(true))
                foreach (Collider lox in _collisionTarget.GetComponentsInChildren<Collider>(true))
                {
                    if (wagon == null || lox == null || wagon.isTrigger || lox.isTrigger || !wagon.enabled || !lox.enabled) continue;
                    // A pair's earlier state is recorded only the first time it is seen. Later
                    // scans would otherwise record the forced "true" as the value to restore.
                    if (!_ignored.Any(pair => pair.A == wagon && pair.B == lox))
                        _ignored.Add(new CollisionPair { A = wagon, B = lox, Previous = Physics.GetIgnoreCollision(wagon, lox) });
                    Physics.IgnoreCollision(wagon, lox, true);
                }
        }

        /// <summary>
        /// Builds a one-line diagnostic that starts with a space so it can follow a label. Gap is
        /// the distance between the target's transformed attach offset and the wagon attach point,
        /// and is -1 when either is missing. Break force falls back to the cart setting when there
        /// is no joint.
        /// </summary>
        private string HitchState(GameObject target)
        {
            ConfigurableJoint joint = HitchJoint;
            Character ch = target != null ? target.GetComponent<Character>() : null;
            float gap = target != null && _cart.m_attachPoint != null ? Vector3.Distance(target.transform.TransformPoint(_cart.m_attachOffset), _cart.m_attachPoint.position) : -1f;
            return $" owner={_net != null && _net.IsValid() && _net.IsOwner()} joint={joint != null} body={joint != null && joint.connectedBody != null} target={(target != null ? Utils.GetPrefabName(target) : "none")} tamed={ch != null && ch.IsTamed()} dead={ch != null && ch.IsDead()} radius={(ch != null ? ch.GetRadius() : -1f)} wagonAnchor={(_cart.m_attachPoint != null ? _cart.m_attachPoint.position.ToString("F3") : "none")} targetAnchor={(target != null ? target.transform.TransformPoint(_cart.m_attachOffset).ToString("F3") : "none")} actualJointAnchor={(joint != null ? joint.transform.TransformPoint(joint.anchor).ToString("F3") : "none")} actualConnectedAnchor={(joint != null && joint.connectedBody != null ? joint.connectedBody.transform.TransformPoint(joint.connectedAnchor).ToString("F3") : "none")} gap={gap} limit={_cart.m_detachDistance} upright={transform.up.y} offset={_cart.m_attachOffset} breakForce={(joint != null ? joint.breakForce : _cart.m_breakForce)}";
        }

        public void LogCheckFailure(GameObject target)
        {
            // At most one rejection is logged per trace window.
            if (Time.time > _traceUntil || _checkLogged) return;
            _checkLogged = true;
            HaldorWagonPlugin.Log.LogDebug("Hitch CanAttach rejected:" + HitchState(target));
        }

        public void LogDetach()
        {
            ArticulatedChassis chassis = GetComponent<ArticulatedChassis>();
            // Detaches of a non-preview chassis are always logged with the chassis loss context.
            // Other detaches are logged once per trace window.
            if (chassis != null && !chassis.Preview)
            {
                ConfigurableJoint chassisJoint = HitchJoint;
                GameObject target = chassisJoint != null && chassisJoint.connectedBody != null ? chassisJoint.connectedBody.gameObject : null;
                HaldorWagonPlugin.Log.LogDebug($"Chassis detach{chassis.LossContext()} {HitchState(target)}");
                return;
            }
            if (Time.time > _traceUntil || _detachLogged) return;
            _detachLogged = true;
            ConfigurableJoint joint = HitchJoint;
            GameObject actual = joint != null && joint.connectedBody != null ? joint.connectedBody.gameObject : null;
            HaldorWagonPlugin.Log.LogDebug("Hitch detached:" + HitchState(actual));
        }

        private void OnJointBreak(float force)
        {
            if (Time.time <= _traceUntil)
                HaldorWagonPlugin.Log.LogWarning($"Wagon OnJointBreak: force={force} hitchJointPresent={HitchJoint != null}");
        }

        /// <summary>
        /// Fires the pending one-shot verification log once its time has come, then disarms it.
        /// </summary>
        private void Update()
        {
            if (_verifyAt <= 0f || Time.time < _verifyAt) return;
            _verifyAt = 0f;
            ConfigurableJoint joint = HitchJoint;
            HaldorWagonPlugin.Log.LogDebug($"Hitch after 1s: target={_verifyTarget} attached={_cart.IsAttached()} joint={joint != null} connectedBody={joint != null && joint.connectedBody != null}");
        }

        /// <summary>
        /// Opens a 5 s trace window, resets the once-per-window log guards and schedules a
        /// verification log 1 s later for this player.
        /// </summary>
        public void BeginHumanTrace(Humanoid user)
        {
            _traceUntil = Time.time + 5f;
            _checkLogged = false;
            _detachLogged = false;
            _verifyAt = Time.time + 1f;
            _verifyTarget = user.GetZDOID();
            HaldorWagonPlugin.Log.LogDebug("Player hitch requested:" + HitchState(user.gameObject));
        }
        private void Awake()
        {
            _cart = GetComponent<Vagon>(); _net = GetComponent<ZNetView>();
            // Registers the hitch RPC, which takes the selected lox ZDOID; ZDOID.None means
            // "detach".
            if (_net != null) _net.Register<ZDOID>(HitchRpc, ToggleHitch);
        }

        /// <summary>
        /// Returns false in human-pulling mode so this handler does not use the interaction; the
        /// hold variant is also ignored. It returns true whenever it sent a request or showed the
        /// "no lox" message.
        /// </summary>
        public bool Interact(Humanoid user, bool hold)
        {
            if (HaldorWagonPlugin.AllowHumanPulling.Value) return false;
            if (hold || _net == null || !_net.IsValid()) return false;
            // An attached cart sends ZDOID.None, which ToggleHitch takes as detach.
            Character lox = _cart.IsAttached() ? null : NearestLox();
            if (!_cart.IsAttached() && lox == null)
            {
                user.Message(MessageHud.MessageType.Center, "No tamed lox nearby.");
                return true;
            }
            ZDOID target = lox != null ? lox.GetZDOID() : ZDOID.None;
            HaldorWagonPlugin.Log.LogDebug($"Hitch interaction: attached={_cart.IsAttached()} selected={target} owner={_net.IsOwner()}");
            // The request goes through the RPC, so the decision is made in ToggleHitch, which acts
            // only on the owner.
            _net.InvokeRPC(HitchRpc, target);
            return true;
        }

        /// <summary>
        /// Checks every character and filters by body distance (12 m). It then picks the smallest
        /// gap between the lox's transformed attach offset and the wagon attach point. Because the
        /// starting best is 12, a lox 10 m away whose anchor gap is 12.5 is not chosen.
        /// </summary>
        private Character NearestLox()
        {
            Character nearest = null;
            float nearestGap = 12f;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || !character.IsTamed() || character.GetComponent<ZNetView>() == null || Utils.GetPrefabName(character.gameObject) != "Lox") continue;
                if (Vector3.Distance(character.transform.position, transform.position) > 12f) continue;
                float gap = Vector3.Distance(character.transform.TransformPoint(_cart.m_attachOffset), _cart.m_attachPoint.position);
                HaldorWagonPlugin.Log.LogDebug($"Candidate lox {character.GetZDOID()} distance={gap}");
                if (gap < nearestGap) { nearest = character; nearestGap = gap; }
            }
            return nearest;
        }

        /// <summary>
        /// Runs on the wagon owner. It detaches if already attached; otherwise it checks the target
        /// again (alive, tamed, Lox, within 12 m, has a root Rigidbody) before requesting the
        /// hitch.
        /// </summary>
        private void ToggleHitch(long sender, ZDOID target)
        {
            if (HaldorWagonPlugin.AllowHumanPulling.Value) return;
            if (_net == null || !_net.IsValid() || !_net.IsOwner())
            {
                HaldorWagonPlugin.Log.LogWarning("Hitch request reached a non-owner or invalid network view");
                return;
            }
            if (_cart.IsAttached()) { Detach.Invoke(_cart, []); return; }
            if (target == ZDOID.None) return;
            Character lox = Character.GetAllCharacters().FirstOrDefault(c => c != null && c.GetZDOID() == target);
            if (lox == null || lox.IsDead() || !lox.IsTamed() || lox.GetComponent<ZNetView>() == null || Utils.GetPrefabName(lox.gameObject) != "Lox")
            {
                HaldorWagonPlugin.Log.LogWarning("Hitch rejected: selected character is unavailable or not a tamed lox");
                return;
            }
            float distance = Vector3.Distance(lox.transform.position, transform.position);
            if (distance > 12f) { HaldorWagonPlugin.Log.LogWarning($"Hitch rejected: lox distance {distance}"); return; }
            if (lox.GetComponent<Rigidbody>() == null) { HaldorWagonPlugin.Log.LogWarning("Hitch rejected: lox has no root rigidbody"); return; }
            try
            {
                // Sets the anchor offset on the lox, 1.25 up from its origin, before any distance
                // or joint math uses it.
                _cart.m_attachOffset = new Vector3(0f, 1.25f, 0f);
                _traceUntil = Time.time + 5f; _checkLogged = false; _detachLogged = false;
                HaldorWagonPlugin.Log.LogDebug("Hitch before creation:" + HitchState(lox.gameObject));
                RequestHitch(lox);
                // Cleared after the request, so a detach caused by AttachTo's own cleanup does not
                // use up the window's single detach log.
                _detachLogged = false;
                ConfigurableJoint created = HitchJoint;
                // Success requires the new joint to be bound to this lox's Rigidbody and not to
                // some other body.
                bool ok = created != null && created.connectedBody == lox.GetComponent<Rigidbody>();
                HaldorWagonPlugin.Log.LogDebug($"Hitch result: lox={target} attached={_cart.IsAttached()} connected={ok}");
                HaldorWagonPlugin.Log.LogDebug("Hitch created:" + HitchState(lox.gameObject));
                if (ok) { _verifyAt = Time.time + 1f; _verifyTarget = target; }
            }
            catch (Exception e) { HaldorWagonPlugin.Log.LogError("Hitch failed: " + e); }
        }

        /// <summary>
        /// Called from the rewritten AttachTo. Controlled wagons drop only their own joint; other
        /// wagons fall back to DetachAll, which the prefix above limits to wagons without a
        /// controller.
        /// </summary>
        internal static void PrepareAttach(Vagon cart)
        {
            LoxWagonController? controller = cart.GetComponent<LoxWagonController>();
            if (controller != null) controller.ReleaseLocalHitch();
            else AccessTools.Method(typeof(Vagon), "DetachAll").Invoke(null, []);
        }

        /// <summary>
        /// Tears down the local joint only and leaves the ZDO target untouched, so TickNetworkHitch
        /// can rebuild the joint later. Both Vagon fields are cleared before the joint is
        /// destroyed, so no other code sees a destroyed joint.
        /// </summary>
        internal void ReleaseLocalHitch()
        {
            if (_cart == null) return;
            ConfigurableJoint joint = HitchJoint;
            JointField.SetValue(_cart, null);
            AttachedObjectField.SetValue(_cart, null);
            if (joint != null) UnityEngine.Object.DestroyImmediate(joint);
            _hadJoint = false;
            ReleaseCollisionPairs();
        }

        /// <summary>
        /// A non-owner only drops its local joint and returns false. The owner returns true when
        /// some hitch state existed and has been cleared, including the stored target.
        /// </summary>
        internal bool BeforeDetach()
        {
            if (_net == null || !_net.IsValid() || !_net.IsOwner()) { ReleaseLocalHitch(); return false; }
            bool active = HitchJoint != null || _cart.IsAttached() || HitchTarget != ZDOID.None;
            if (!active) return false;
            _net.GetZDO().Set(TargetKey, ZDOID.None);
            if (HitchJoint != null) LogDetach();
            ReleaseCollisionPairs();
            _hadJoint = false;
            return true;
        }

        /// <summary>
        /// Writes the target and attached flag, then clears the restore throttle so the tick below
        /// can attach right away.
        /// </summary>
        internal void RequestHitch(Character lox)
        {
            _net.GetZDO().Set(TargetKey, lox.GetZDOID());
            _net.GetZDO().Set(AttachedHash, true);
            nextRestore = 0f;
            TickNetworkHitch();
        }

        private float nextRestore;

        /// <summary>
        /// Driven from FixedUpdate and RequestHitch. Non-owners hold no joint. The owner waits for
        /// a ready chassis and then follows the ZDO target.
        /// </summary>
        private void TickNetworkHitch()
        {
            if (!_net.IsOwner())
            {
                if (HitchJoint != null) ReleaseLocalHitch();
                return;
            }
            ArticulatedChassis chassis = GetComponent<ArticulatedChassis>();
            if (chassis == null || !chassis.PhysicsReady) return;
            ZDOID target = HitchTarget;
            if (target == ZDOID.None)
            {
                // No target: the attached flag is cleared only once no joint remains.
                if (HitchJoint == null && _cart.IsAttached()) _net.GetZDO().Set(AttachedHash, false);
                return;
            }
            GameObject lox = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
            // Lox not loaded here: the joint is dropped but the target is kept, so the hitch comes
            // back when the lox loads.
            if (lox == null)
            {
                ReleaseLocalHitch();
                return;
            }
            Character character = lox.GetComponent<Character>();
            ZNetView loxNet = lox.GetComponent<ZNetView>();
            Rigidbody body = lox.GetComponent<Rigidbody>();
            // A target that is dead, untamed or no longer a Lox ends the hitch for good through
            // Detach; network problems on the next line only drop the local joint.
            if (character == null || character.IsDead() || !character.IsTamed() || Utils.GetPrefabName(lox) != "Lox") { Detach.Invoke(_cart, []); return; }
            if (loxNet == null || !loxNet.IsValid() || body == null) { ReleaseLocalHitch(); return; }
            long owner = loxNet.GetZDO().GetOwner();
            if (owner == 0)
            {
                ReleaseLocalHitch();
                return;
            }
            // The wagon ZDO is handed to the lox owner, after the chassis publishes its state for
            // the handoff, so that the peer simulating the lox builds the joint.
            if (owner != _net.GetZDO().GetOwner())
            {
                chassis.PublishForHandoff();
                _net.GetZDO().SetOwner(owner);
                ReleaseLocalHitch();
                HaldorWagonPlugin.Log.LogDebug($"Hitch authority handed to lox owner wagon={_net.GetZDO().m_uid} target={target}");
                return;
            }
            ConfigurableJoint joint = HitchJoint;
            if (joint != null && joint.connectedBody != body)
            {
                ReleaseLocalHitch();
                joint = null;
            }
            // An existing joint is kept only while CanAttach still accepts the lox.
            if (joint != null)
            {
                if (!(bool)CanAttach.Invoke(_cart, [lox])) Detach.Invoke(_cart, []);
                return;
            }
            // The joint was present and is now gone, so the hitch is ended rather than silently
            // rebuilt.
            if (_hadJoint) { Detach.Invoke(_cart, []); return; }
            // Restore attempts are limited to one per second.
            if (Time.time < nextRestore) return;
            nextRestore = Time.time + 1f;
            if ((bool)CanAttach.Invoke(_cart, [lox]))
            {
                try
                {
                    // AttachTo goes through the transpiled PrepareAttach and the ownership Postfix
                    // above.
                    Attach.Invoke(_cart, [lox]);
                    _hadJoint = HitchJoint != null;
                    HaldorWagonPlugin.Log.LogDebug($"Hitch restored by owner wagon={_net.GetZDO().m_uid} target={target}");
                }
                catch (Exception e) { ReleaseLocalHitch(); HaldorWagonPlugin.Log.LogError("Hitch restore failed: " + e); }
            }
            else Detach.Invoke(_cart, []);
        }
    }
}
