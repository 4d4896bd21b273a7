/*
 * Hover and interaction component for a child collider. It forwards every call to the
 * WagonRecovery found on itself or a parent, looking it up again on each call.
 */
using UnityEngine;

namespace HaldorWagonMod;

public sealed class WagonRecoveryHandle : MonoBehaviour, Hoverable, Interactable
{
    private WagonRecovery Recovery => GetComponentInParent<WagonRecovery>();
    public string GetHoverName() => "Wagon";
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => Recovery.GetHoverText();
    public bool Interact(Humanoid user, bool hold, bool alt) => Recovery.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
