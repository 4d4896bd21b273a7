/*
 * Provides one hoverable, interactable trigger for each of the wagon's use points: storage, bed,
 * lantern, steps, workbench, banner and cover. Make creates a trigger box under the wagon and tags
 * it with an Action. Hover text and Interact both dispatch on that Kind. An overturned wagon takes
 * precedence over every kind in hover text, but in Interact only when the alt input is used.
 * Storage, workbench, customization, camp and lantern are found at call time on the object or its
 * parents.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class ExpeditionUse : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Set by Make. Board uses Anchor as the position, facing and velocity sample point for the
        /// player.
        /// </summary>
        public Action Kind;
        public Transform Anchor;

        /// <summary>
        /// The box is a trigger, and Interact measures reach against it.
        /// </summary>
        internal static ExpeditionUse Make(GameObject wagon, string name, Vector3 position, Vector3 size, Action action)
        {
            GameObject target = ExpeditionGeometry.New(wagon.transform, name);
            target.transform.localPosition = position;
            BoxCollider box = target.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            ExpeditionUse use = target.AddComponent<ExpeditionUse>();
            use.Kind = action;
            return use;
        }

        public string GetHoverName()
        {
            switch (Kind)
            {
                case Action.Banner: return "Banner";
                case Action.Cover: return "Fur Coverings";
                case Action.Storage: return "Chest";
                case Action.Workbench: return "Workbench";
                case Action.Bed: return "Bed";
                case Action.Lantern: return "Lantern";
                case Action.Board: return "Steps";
                default: return "Nomad Wagon";
            }
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Checked in order: overturned wagon, storage, workbench, banner or cover, then the bed,
        /// steps and lantern verbs.
        /// </summary>
        public string GetHoverText()
        {
            WagonRecovery recovery = GetComponentInParent<WagonRecovery>();
            if (recovery != null && recovery.IsOverturned)
                return recovery.GetHoverText();

            Container storage = NomadStorage.Resolve(this);
            if (Kind == Action.Storage)
                return storage != null ? NomadChest.Hover(storage) : GetHoverName();

            if (Kind == Action.Workbench)
            {
                CraftingStation station = GetComponent<CraftingStation>();
                return station != null ? station.GetHoverText() : "Workbench";
            }

            NomadCustomization customization = GetComponentInParent<NomadCustomization>();
            if (Kind == Action.Banner || Kind == Action.Cover)
            {
                string text = Kind == Action.Banner
                    ? "Banner: " + (customization != null ? customization.BannerName : "None") + "\n[<color=yellow><b>$KEY_Use</b></color>] Cycle Banner"
                    : "Fur Coverings\n[<color=yellow><b>$KEY_Use</b></color>] " + (customization == null || customization.CoverOn ? "Remove Coverings" : "Restore Coverings");
                // Without a localization instance, the text is returned with its $KEY tokens
                // unresolved.
                return Localization.instance == null ? text : Localization.instance.Localize(text);
            }

            ExpeditionLantern lantern = GetComponentInParent<ExpeditionLantern>();
            // A lantern kind with no ExpeditionLantern parent still shows "Turn Off".
            string verb = Kind == Action.Bed ? "Sleep" : Kind == Action.Board ? "Climb Aboard" : lantern == null || lantern.IsOn ? "Turn Off" : "Turn On";
            string hover = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;
            if (Kind == Action.Bed)
                hover += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lie Down";
            return Localization.instance == null ? hover : Localization.instance.Localize(hover);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Holding the use key, non-player users and dead players are ignored.
            if (hold || player == null || player.IsDead())
                return false;

            Collider trigger = GetComponent<Collider>();
            // Reach is the distance from the player's center to the nearest point on the trigger.
            // At 4 m, the use is refused.
            if (trigger == null || Vector3.Distance(player.GetCenterPoint(), trigger.ClosestPoint(player.GetCenterPoint())) > 3.5f)
                return false;

            WagonRecovery recovery = GetComponentInParent<WagonRecovery>();
            // Without alt, an overturned wagon falls through to the normal actions.
            if (recovery != null && recovery.IsOverturned && alt)
                return recovery.Interact(user, hold, true);

            if (Kind == Action.Storage)
            {
                Container storage = NomadStorage.Resolve(this);
                return storage != null && WagonInventoryRange.CanAccess(storage, user) && NomadChest.Open(storage, user, alt);
            }
            if (Kind == Action.Workbench)
            {
                CraftingStation station = GetComponent<CraftingStation>();
                return station != null && station.Interact(user, false, alt);
            }
            if (Kind == Action.Banner || Kind == Action.Cover)
            {
                NomadCustomization customization = GetComponentInParent<NomadCustomization>();
                if (customization == null)
                    return false;
                // The flag is true to cycle the banner and false to toggle the cover.
                customization.Change(player, Kind == Action.Banner);
                return true;
            }

            ExpeditionCamp camp = GetComponentInParent<ExpeditionCamp>();
            if (Kind == Action.Board)
            {
                // Boarding needs an anchor and a camp, and the player must not be attached or
                // encumbered.
                if (Anchor == null || camp == null || player.IsAttached() || player.IsEncumbered())
                    return false;
                if (!camp.CanRideInside())
                {
                    player.Message(MessageHud.MessageType.Center, "The wagon must be upright to climb aboard.", 0, null, false);
                    return false;
                }
                player.transform.position = Anchor.position;
                player.transform.rotation = Anchor.rotation;
                player.SetLookDir(Anchor.forward, 0f);
                // SyncTransforms pushes the teleport to physics before the player is given the
                // wagon's velocity at the anchor.
                Physics.SyncTransforms();
                Rigidbody playerBody = player.GetComponent<Rigidbody>();
                Rigidbody wagonBody = camp.GetComponent<Rigidbody>();
                if (playerBody != null && wagonBody != null)
                    playerBody.linearVelocity = wagonBody.GetPointVelocity(Anchor.position);
            }
            else if (Kind == Action.Bed)
            {
                if (camp == null)
                    return false;
                // A plain use passes true, and alt passes false; the hover text labels alt as Lie
                // Down.
                camp.RequestBed(player, !alt);
            }
            else
            {
                // Lantern, and any kind not handled above, toggles the nearest parent lantern.
                ExpeditionLantern lantern = GetComponentInParent<ExpeditionLantern>();
                if (lantern == null)
                    return false;
                lantern.Toggle(player);
            }
            return true;
        }

        /// <summary>
        /// Explicit values keep each kind's number fixed.
        /// </summary>
        public enum Action
        {
            Storage = 0,
            Bed = 1,
            Lantern = 2,
            Board = 3,
            Workbench = 4,
            Banner = 5,
            Cover = 6,
        }
    }
}
