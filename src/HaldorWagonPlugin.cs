/*
 * Registers two wagon prefabs built from the game's Cart. On each ZNetScene.Awake, a postfix
 * builds them once a session under an inactive, persistent holder, then adds them to the scene's
 * prefab lists and to the Hammer's piece table. Build clones the cart, swaps in the trader's wagon
 * model and runs each builder through Step, so a failing builder is logged and the later ones
 * still run; the nomad wagon gets two extra steps. Awake binds the two settings and patches each
 * attributed class; the Vagon patches pass Interact, failed CanAttach, Detach and SetMass to a
 * LoxWagonController when the cart has one.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HaldorWagonMod;

/// <summary>
/// Guid is also the Harmony id, so OnDestroy removes only this plug-in's patches.
/// </summary>
[BepInPlugin(Guid, "Haldor Wagon", "1.0.0")]
public sealed class HaldorWagonPlugin : BaseUnityPlugin
{
	internal const string Guid = "haldorwagonmod";
	internal const string FreightPrefab = "LoxWagon", NomadPrefab = "LoxWagonNomad";
	internal static ManualLogSource Log;
	internal static ConfigEntry<bool> AllowHumanPulling, FloatOnWater;
	/// <summary>
	/// Static, so the built wagons outlive each scene within the session.
	/// </summary>
	private static GameObject prefabHolder;
	private static GameObject[] wagons;
	private Harmony harmony;

	private void Awake()
	{
		Log = Logger;
		AllowHumanPulling = Config.Bind("General", "AllowHumanPulling", false, "Let players pull the wagon by hand as with the game's cart; when off only a tamed lox pulls it.");
		FloatOnWater = Config.Bind("General", "FloatOnWater", true, "Keep the wagon afloat on water.");
		Log.LogInfo($"Settings from {Config.ConfigFilePath}: AllowHumanPulling={AllowHumanPulling.Value} FloatOnWater={FloatOnWater.Value}");
		harmony = new Harmony(Guid);
		// Only types with a HarmonyPatch attribute are patched; nested types are included.
		foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(HaldorWagonPlugin).Assembly).Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0))
		{
			harmony.CreateClassProcessor(type).Patch();
			Log.LogInfo("Patch applied: " + type.FullName);
		}
	}

	private void OnDestroy()
	{
		// Cartography assets are released before the patches are removed.
		NomadCartography.ReleaseAssets();
		harmony?.UnpatchAll(Guid);
	}

	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	private static class BuildWagons
	{
		private static void Postfix(ZNetScene __instance)
		{
			// A scene that already has the freight wagon registered is left unchanged.
			if (__instance.GetPrefab(FreightPrefab) != null) return;
			// Built once a session; every world load wakes a new scene, which registers the ones already built.
			if (prefabHolder == null)
			{
				GameObject cart = __instance.GetPrefab("Cart");
				// The holder stays null, so a later scene tries the build again.
				if (cart == null) { Log.LogWarning("Cart prefab not found; no wagons built."); return; }
				prefabHolder = new GameObject("HaldorWagonPrefabs"); prefabHolder.SetActive(false); Object.DontDestroyOnLoad(prefabHolder);
				wagons = new[] { Build(cart, FreightPrefab, "Lox Wagon", false), Build(cart, NomadPrefab, "Nomad Wagon", true) };
			}
			// Without the Hammer, each wagon is registered but gets a warning and no build entry.
			ItemDrop hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>() : null;
			PieceTable pieces = hammer != null ? hammer.m_itemData.m_shared.m_buildPieces : null;
			foreach (GameObject wagon in wagons)
			{
				__instance.m_prefabs.Add(wagon);
				// The hashed name key overwrites any earlier entry under the same name.
				__instance.m_namedPrefabs[wagon.name.GetStableHashCode()] = wagon;
				if (pieces == null) Log.LogWarning("Hammer piece table not found; " + wagon.name + " is not buildable.");
				else if (!pieces.m_pieces.Contains(wagon)) pieces.m_pieces.Add(wagon);
			}
		}
	}

	private static GameObject Build(GameObject cart, string prefabName, string title, bool nomad)
	{
		// Built as an inactive root (the builders read transform.root), then kept under the inactive holder.
		GameObject wagon = Object.Instantiate(cart, prefabHolder.transform);
		wagon.SetActive(false);
		// Made inactive before unparenting, so it stays inactive as a root.
		wagon.transform.SetParent(null, false);
		wagon.name = prefabName;
		Vagon vagon = wagon.GetComponent<Vagon>();
		Container container = wagon.GetComponentInChildren<Container>(true);
		vagon.m_name = title;
		Piece piece = wagon.GetComponent<Piece>();
		if (piece != null) piece.m_name = title;
		Step(title, "wagon model", () => AddVisual(wagon, vagon));
		Step(title, "wheels", () => WheelMeshBuilder.Build(wagon));
		Step(title, "bench", () => WagonBench.Build(wagon));
		Step(title, "bed collision", () => WagonCollision.BuildBed(wagon));
		Step(title, "chassis", () => wagon.AddComponent<ArticulatedChassis>());
		Step(title, "freight load", () => WagonCargo.Build(wagon, cart));
		Step(title, "side access", () =>
		{
			foreach (int side in new[] { -1, 1 })
			{
				GameObject access = new GameObject("CargoAccess" + side) { layer = wagon.layer };
				access.transform.SetParent(wagon.transform, false);
				access.transform.localPosition = new Vector3(side * 1.75f, 2.4f, 0.6f);
				BoxCollider box = access.AddComponent<BoxCollider>(); box.size = new Vector3(0.3f, 1f, 4f); box.isTrigger = true;
				WagonHotspot hotspot = access.AddComponent<WagonHotspot>(); hotspot.Storage = container; hotspot.Cart = vagon;
			}
		});
		Step(title, "controller", () => wagon.AddComponent<LoxWagonController>());
		Step(title, "recovery", () => wagon.AddComponent<WagonRecovery>());
		Step(title, "buoyancy", () => wagon.AddComponent<WagonBuoyancy>());
		if (nomad)
		{
			Step(title, "Nomad cabin", () => ExpeditionStructure.Build(wagon, cart, container));
			Step(title, "Nomad storage", () => NomadStorage.Prepare(vagon, container));
		}
		// Put back under the inactive holder before SetActive(true): the prefab is active in
		// itself, yet its components, ArticulatedChassis included, wake only on spawned instances.
		wagon.transform.SetParent(prefabHolder.transform, false);
		wagon.SetActive(true);
		Log.LogInfo($"Built {title} ({prefabName}).");
		return wagon;
	}

	private static void Step(string title, string part, Action build)
	{
		// An exception stops only this builder; its partial changes remain.
		try { build(); }
		catch (Exception e) { Log.LogWarning($"{title}: {part} failed, the rest stands: {e.Message}"); }
	}

	// The trader's wagon model, borrowed from its location prefab; the copy's mesh stays readable for the builders.
	private static void AddVisual(GameObject wagon, Vagon vagon)
	{
		MeshFilter model = null;
		// Each loaded location is released unless it holds the model, which stays loaded.
		foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance != null ? ZoneSystem.instance.m_locations : new())
		{
			if (!location.m_prefab.IsValid) continue;
			location.m_prefab.Load();
			GameObject root = location.m_prefab.Asset;
			model = root != null ? root.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null && f.name.IndexOf("wagon", StringComparison.OrdinalIgnoreCase) >= 0) : null;
			if (model != null) break;
			location.m_prefab.Release();
		}
		if (model == null) throw new InvalidOperationException("Trader's wagon model not found in any location.");
		// The cart's own look and load give way to the model and the wagon's freight stages.
		foreach (Vagon.LoadData load in vagon.m_loadVis) if (load.m_gameobject != null) Object.DestroyImmediate(load.m_gameobject);
		vagon.m_loadVis.Clear();
		foreach (MeshRenderer renderer in wagon.GetComponentsInChildren<MeshRenderer>(true)) { Object.DestroyImmediate(renderer.GetComponent<MeshFilter>()); Object.DestroyImmediate(renderer); }
		GameObject visual = new GameObject("HaldorWagonVisual") { layer = wagon.layer };
		visual.transform.SetParent(wagon.transform, false);
		// The copy keeps the source mesh's name.
		Mesh mesh = Object.Instantiate(model.sharedMesh); mesh.name = model.sharedMesh.name;
		visual.AddComponent<MeshFilter>().sharedMesh = mesh;
		visual.AddComponent<MeshRenderer>().sharedMaterials = model.GetComponent<MeshRenderer>().sharedMaterials;
	}

	// The game's cart hands these calls on to the wagon's controller.
	[HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
	private static class UseWagon
	{
		/// <summary>
		/// __0 is the user and __1 the hold flag.
		/// </summary>
		private static bool Prefix(Vagon __instance, Humanoid __0, bool __1, ref bool __result)
		{
			LoxWagonController controller = __instance.GetComponent<LoxWagonController>();
			if (controller == null) return true;
			// With hand pulling on, the game's Interact still runs after the trace starts.
			if (AllowHumanPulling.Value) { controller.BeginHumanTrace(__0); return true; }
			// Otherwise the controller's result replaces the game's and the original is skipped.
			__result = controller.Interact(__0, __1);
			return false;
		}
	}

	[HarmonyPatch(typeof(Vagon), "CanAttach")]
	private static class TraceCanAttach
	{
		private static void Postfix(Vagon __instance, GameObject __0, bool __result)
		{
			// Only failed attach checks are reported.
			if (!__result) __instance.GetComponent<LoxWagonController>()?.LogCheckFailure(__0);
		}
	}

	[HarmonyPatch(typeof(Vagon), "Detach")]
	private static class ClearHitchOnDetach
	{
		private static void Prefix(Vagon __instance) => __instance.GetComponent<LoxWagonController>()?.BeforeDetach();
	}

	[HarmonyPatch(typeof(Vagon), "SetMass")]
	private static class ReportWagonMass
	{
		private static void Postfix(Vagon __instance, float __0) => __instance.GetComponent<LoxWagonController>()?.ReportMass(__0);
	}
}
