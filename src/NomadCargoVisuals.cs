/*
 * Every quarter second, counts the item entries in the container found by NomadStorage.Resolve.
 * Only when that count changes, it shows each stage or herb whose NomadCargoProgression threshold
 * is reached and hides the rest.
 */
using UnityEngine;

namespace HaldorWagonMod;

public sealed class NomadCargoVisuals : MonoBehaviour
{
    public GameObject[] Stages;
    public GameObject[] Herbs;
    public int[] HerbStages;
    private Container container;
    private ZNetView net;
    private float nextCheck;
    private int last = -1;

    private void Awake()
    {
        ResolveStorage();
        net = GetComponent<ZNetView>();
    }

    private void ResolveStorage() => container = NomadStorage.Resolve(this);

    private void OnEnable()
    {
        // Resetting last makes the first Refresh after enabling reapply visibility even if the
        // count is unchanged.
        last = -1;
        nextCheck = 0f;
    }

    private void Update()
    {
        if (Time.time < nextCheck)
            return;
        nextCheck = Time.time + 0.25f;
        Refresh();
    }

    internal void Refresh()
    {
        if (net == null)
            net = GetComponent<ZNetView>();
        // Nothing changes until the network view is valid.
        if (net == null || !net.IsValid() || Stages == null)
            return;
        // Storage is resolved again on each refresh while it is still missing.
        if (container == null)
            ResolveStorage();
        if (container == null)
            return;
        Inventory inventory = container.GetInventory();
        if (inventory == null)
            return;
        int occupied = inventory.GetAllItems().Count;
        if (occupied == last)
            return;
        last = occupied;
        for (int i = 0; i < Stages.Length; i++)
        {
            if (Stages[i] != null)
                Stages[i].SetActive(NomadCargoProgression.Visible(i, occupied));
        }
        if (Herbs != null && HerbStages != null)
        {
            for (int i = 0; i < Herbs.Length; i++)
            {
                if (Herbs[i] != null)
                    Herbs[i].SetActive(NomadCargoProgression.Visible(HerbStages[i], occupied));
            }
        }
        HaldorWagonPlugin.Log.LogDebug($"Nomad cargo visibility: {occupied} occupied slots, storage={container.name}");
    }
}
