/*
 * Drives the wagon plug-in from text lines. Start readies the game, removes the named prefabs and
 * locations, loads HaldorWagonPlugin and wakes the scene; then Execute takes one line at a time.
 * Each line is split into words, echoed, and sent by Run to the action named by its first word.
 * Run keeps the last placed wagon, lox and cart in public fields, so actions that read Wagon, Lox
 * or Cart need an earlier "place" or "ghost", "lox" or "cart" line, or they end in an error line.
 * An exception is printed as "error:" and does not stop later lines, and player messages raised
 * during the action print after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HaldorWagonMod;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

// The host's part: starts the stand-in game, loads the plug-in as BepInEx does, wakes ZNetScene and
// then carries out host actions, one a line.
public sealed class Host
{
	/// <summary>
	/// Every echo, result, error and message line goes to this writer; Host never closes it.
	/// </summary>
	private readonly TextWriter output;
	/// <summary>
	/// Set by the "place"/"ghost", "lox" and "cart" actions; a new placement replaces the
	/// reference, and Host does not destroy the earlier object.
	/// </summary>
	public GameObject Wagon, Lox, Cart;
	/// <summary>
	/// Read afresh on every use, so actions work on whatever m_localPlayer holds at that moment.
	/// </summary>
	public Player Player => Player.m_localPlayer;

	public Host(TextWriter output) { this.output = output; }

	// Names given are prefabs or locations that this game lacks, to see the builders fail and the rest stand.
	public void Start(params string[] missing)
	{
		// GRAPHICS_DEVICE=Null starts as a dedicated server without a graphics device; otherwise a device is present.
		SystemInfo.graphicsDeviceType = Enum.TryParse(Environment.GetEnvironmentVariable("GRAPHICS_DEVICE"), true, out UnityEngine.Rendering.GraphicsDeviceType device) ? device : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
		// Must come first: the removals below read GameHost.Prefabs, ObjectDB.instance and
		// ZoneSystem.instance.
		GameHost.Start();
		// ToList takes a snapshot, because the loop removes from GameHost.Prefabs, and changing a
		// list while enumerating it throws.
		foreach (GameObject prefab in GameHost.Prefabs.Where(p => missing.Contains(p.name)).ToList())
		{ GameHost.Prefabs.Remove(prefab); ObjectDB.instance.m_items.Remove(prefab); Object.DestroyImmediate(prefab); }
		// Removing locations by prefab name can leave AddVisual in the plug-in without the
		// trader's wagon model, so its "wagon model" step fails.
		ZoneSystem.instance.m_locations.RemoveAll(l => missing.Contains(l.m_prefabName));
		// Must precede WakeScene: the plug-in's Awake applies its Harmony patches, including the
		// ZNetScene.Awake postfix that builds and registers the wagons.
		Chainloader.LoadPlugin<HaldorWagonPlugin>();
		GameHost.WakeScene();
		StubEngine.Step();
	}

	/// <summary>
	/// Skips blank lines and lines whose first word starts with "#" without echoing them.
	/// </summary>
	public void Execute(string line)
	{
		// A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
		// "place  nomad 0 0 0" gives five words.
		string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		if (a.Length == 0 || a[0].StartsWith("#")) return;
		output.WriteLine("> " + line.Trim());
		// Cleared first so that only this action's messages are printed after it.
		Player.StubMessages.Clear();
		// A failure partway leaves whatever the action already changed; "place", for example, has
		// already set Wagon before it writes its line.
		try { Run(a); }
		catch (Exception e) { output.WriteLine("error: " + e.Message); }
		foreach (string message in Player.StubMessages) output.WriteLine("message: " + message);
	}

	/// <summary>
	/// Invariant culture reads "1.5" as one and a half under any system locale; bad text throws,
	/// and Execute reports it.
	/// </summary>
	private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
	/// <summary>
	/// Reads three words starting at index i: for "place nomad 1 2 3", V(a, 2) is (1, 2, 3). Too
	/// few words throw.
	/// </summary>
	private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
	/// <summary>
	/// Only the exact word "nomad" picks the nomad wagon; any other word, a typo included, picks
	/// the freight wagon.
	/// </summary>
	private string Prefab(string kind) => kind == "nomad" ? HaldorWagonPlugin.NomadPrefab : HaldorWagonPlugin.FreightPrefab;
	/// <summary>
	/// Searches every descendant, inactive ones included, and returns the first exact name match in
	/// hierarchy order.
	/// </summary>
	private Transform Part(string name) => Wagon.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name) ?? throw new ArgumentException("no part " + name);
	private Container Storage => Wagon.GetComponent<Vagon>().m_container;

	private void Run(string[] a)
	{
		switch (a[0])
		{
			case "place":
				// An optional sixth word is the yaw in degrees: "place freight 0 0 5 90" faces the
				// wagon 90° about y.
				Wagon = GameHost.Place(Prefab(a[1]), V(a, 2), Quaternion.Euler(0f, a.Length > 5 ? F(a[5]) : 0f, 0f));
				StubEngine.Step();
				// The "?." prints an empty id when the view has no ZDO.
				output.WriteLine($"placed {Wagon.name} zdo={Wagon.GetComponent<ZNetView>().GetZDO()?.m_uid}");
				break;
			case "ghost":
				Wagon = GameHost.PlaceGhost(Prefab(a[1]), V(a, 2));
				StubEngine.Step();
				// A ghost's ArticulatedChassis returns from Awake before building, leaving Wheels
				// null, so parts is 0 there.
				output.WriteLine($"ghost {Wagon.name} valid={Wagon.GetComponent<ZNetView>().IsValid()} parts={Wagon.GetComponent<ArticulatedChassis>()?.Wheels?.Length ?? 0} stations={CraftingStation.GetAllStations().Count(c => c.transform.IsChildOf(Wagon.transform))}");
				break;
			case "lox":
				Lox = GameHost.Place("Lox", V(a, 2), Quaternion.identity);
				// Position comes from words 2 to 4; any first word other than "tamed" places an
				// untamed lox.
				Lox.GetComponent<Character>().SetTamed(a[1] == "tamed");
				StubEngine.Step();
				output.WriteLine($"lox {Lox.GetComponent<Character>().GetZDOID()} tamed={Lox.GetComponent<Character>().IsTamed()}");
				break;
			// Kills the local player only for "kill player"; "kill" alone or with any other word
			// kills the current lox.
			case "kill": (a.Length > 1 && a[1] == "player" ? Player : Lox.GetComponent<Character>()).SetHealth(0f); output.WriteLine((a.Length > 1 ? a[1] : "lox") + " dead"); break;
			case "cart":
				// With "use", the local player interacts with hold and alt both false; otherwise
				// words 1 to 3 give a new cart's position.
				if (a[1] == "use") output.WriteLine($"cart use: {Cart.GetComponent<Vagon>().Interact(Player, false, false)} attached={Cart.GetComponent<Vagon>().IsAttached()}");
				else { Cart = GameHost.Place("Cart", V(a, 1), Quaternion.identity); StubEngine.Step(); output.WriteLine("cart at " + Cart.transform.position); }
				break;
			case "untame": Lox.GetComponent<Character>().SetTamed(false); output.WriteLine("lox untamed"); break;
			case "lox-owner": Lox.GetComponent<ZNetView>().GetZDO().SetOwner(long.Parse(a[1])); output.WriteLine("lox owner " + a[1]); break;
			case "player":
				Player.transform.position = V(a, 1);
				// Velocity is set only when seven words are given, so that indices 4 to 6 exist.
				if (a.Length > 6) Player.GetComponent<Rigidbody>().linearVelocity = V(a, 4);
				output.WriteLine($"player at {Player.transform.position} velocity {Player.GetComponent<Rigidbody>().linearVelocity}");
				break;
			case "near":
				Transform part = Part(a[1]);
				Collider collider = part.GetComponent<Collider>();
				// Puts the player 0.9 m below the part's collider centre, or below its pivot when
				// it has no collider, in world down and not wagon down.
				Player.transform.position = (collider != null ? collider.bounds.center : part.position) + Vector3.down * 0.9f;
				output.WriteLine($"player next to {a[1]} at {Player.transform.position}");
				break;
			// Newlines become " | " to keep each hover text on one output line.
			case "hover": output.WriteLine("hover: " + Target<Hoverable>(a).GetHoverText().Replace("\n", " | ")); break;
			case "use": case "alt": case "hold":
				// "hold" passes true as the first flag and "alt" as the second; "use" passes both
				// false.
				output.WriteLine($"{a[0]}: {Target<Interactable>(a).Interact(Player, a[0] == "hold", a[0] == "alt")}");
				break;
			// NrOfItems after the call shows how many slots the change occupies.
			case "put": output.WriteLine($"put {a[1]}: {Storage.GetInventory().AddItem(a[1], int.Parse(a[2]))} slots={Storage.GetInventory().NrOfItems()}"); break;
			case "take": output.WriteLine($"take {a[1]}: {Storage.GetInventory().RemoveItem(a[1], int.Parse(a[2]))} slots={Storage.GetInventory().NrOfItems()}"); break;
			case "run": StubEngine.Run(F(a[1])); output.WriteLine($"ran {a[1]} s"); break;
			// SyncTransforms lets physics queries see the moved wagon before the next step.
			case "move": Wagon.transform.position = V(a, 1); Physics.SyncTransforms(); output.WriteLine("wagon at " + Wagon.transform.position); break;
			// Rolls about world z, applied before the current rotation: an upright wagon given
			// "tip 90" has up (-1, 0, 0).
			case "tip": Wagon.transform.rotation = Quaternion.Euler(0f, 0f, F(a[1])) * Wagon.transform.rotation; output.WriteLine("wagon up " + Wagon.transform.up); break;
			// Sets only the root body; the chassis parts keep their own velocities.
			case "velocity": Wagon.GetComponent<Rigidbody>().linearVelocity = V(a, 1); output.WriteLine("wagon velocity " + V(a, 1)); break;
			case "water": GameHost.WaterLevel = F(a[1]); output.WriteLine("water level " + a[1]); break;
			case "ground": GameHost.GroundHeight = F(a[1]); output.WriteLine("ground height " + a[1]); break;
			case "rock":
				GameObject rock = new GameObject("HostRock");
				rock.transform.position = V(a, 1);
				// A one-metre cube unless a fifth word gives the edge length; with no Rigidbody it
				// stays put.
				rock.AddComponent<BoxCollider>().size = Vector3.one * (a.Length > 4 ? F(a[4]) : 1f);
				output.WriteLine($"rock at {rock.transform.position} size {rock.GetComponent<BoxCollider>().size.x}");
				break;
			case "biome": GameHost.Biome = Enum.Parse<Heightmap.Biome>(a[1], true); output.WriteLine("biome " + GameHost.Biome); break;
			case "time": EnvMan.instance.SetDayFraction(F(a[1])); output.WriteLine("day fraction " + a[1]); break;
			case "fire":
				GameObject fire = new GameObject("HostFire");
				// Uses words 1 to 3 when given; otherwise it sits on the wagon's TravelBedAccess
				// part, and throws if that part is missing.
				fire.transform.position = a.Length > 3 ? V(a, 1) : Part("TravelBedAccess").position;
				fire.AddComponent<SphereCollider>().radius = 3f;
				fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
				output.WriteLine("fire at " + fire.transform.position);
				break;
			case "wet":
				// "wet on" adds the effect by name; any other word removes it.
				if (a[1] == "on") Player.GetSEMan().AddStatusEffect("Wet"); else Player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);
				output.WriteLine("wet " + a[1]);
				break;
			case "break":
				Joint joint = Part(a[1]).GetComponent<Joint>() ?? throw new ArgumentException("no joint on " + a[1]);
				// Breaks the joint on the named part at exactly its own break force.
				Physics.StubBreakJoint(joint, joint.breakForce);
				output.WriteLine("joint broken on " + a[1]);
				break;
			case "log": ManualLogSource.Echo = a[1] == "on"; break;
			case "parts":
				// With no second word it lists every part; otherwise it lists names containing it,
				// ignoring case.
				foreach (Transform t in Wagon.GetComponentsInChildren<Transform>(true).Where(t => a.Length < 2 || t.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0))
					output.WriteLine($"{Path(t)} active={t.gameObject.activeInHierarchy} [{string.Join(", ", t.GetComponents<Component>().Where(c => c is not Transform).Select(c => c.GetType().Name))}]");
				break;
			case "state": State(); break;
			case "occupy":
				// Places another player at the origin and attaches it to the anchor of the named
				// part's ExpeditionUse.
				Player other = GameHost.Place("Player", Vector3.zero, Quaternion.identity).GetComponent<Player>();
				ExpeditionUse seat = Part(a[1]).GetComponent<ExpeditionUse>();
				other.AttachStart(seat.Anchor, Wagon, true, true, false, "attach_bed", Vector3.zero);
				output.WriteLine($"second player attached at {a[1]}: {other.IsAttached()}");
				break;
			case "walk": Player.SetMoveDir(V(a, 1)); output.WriteLine("player move input " + V(a, 1)); break;
			case "nudge": Player.transform.position += V(a, 1); output.WriteLine("player shifted to " + Player.transform.position); break;
			case "jump": Player.GetComponent<Rigidbody>().linearVelocity += Vector3.up * F(a[1]); output.WriteLine("player jumps " + a[1] + " m/s"); break;
			case "location":
				// Puts back a location removed at start from GamePrefabs.Locations, skipping
				// entries already present, so repeating it adds no duplicates.
				ZoneSystem.instance.m_locations.AddRange(GamePrefabs.Locations.Where(l => l.m_prefabName == a[1] && !ZoneSystem.instance.m_locations.Contains(l)));
				output.WriteLine($"location {a[1]} in ZoneSystem: {ZoneSystem.instance.m_locations.Any(l => l.m_prefabName == a[1])}");
				break;
			case "pose":
				// A name with '/' is a path under the wagon root resolved by Find; any other name
				// uses the search in Part.
				Transform posed = a[1].Contains('/') ? Wagon.transform.Find(a[1]) ?? throw new ArgumentException("no part " + a[1]) : Part(a[1]); MeshFilter filter = posed.GetComponent<MeshFilter>();
				output.WriteLine($"{a[1]} rotation={posed.localEulerAngles} position={posed.position}" + (filter != null && filter.sharedMesh != null ? $" mesh {filter.sharedMesh.bounds}" : "")
					+ (posed.GetComponent<Renderer>() is Renderer shows ? $" shown={shows.enabled} materials={string.Join(", ", shows.sharedMaterials.Select(m => m == null ? "null" : $"{m.name}({(m.HasProperty("_MainTex") ? m.mainTexture?.name : "")})"))}" : ""));
				break;
			case "snow":
				MeshRenderer[] shown = Wagon.GetComponentsInChildren<MeshRenderer>(true);
				// Counts renderers with at least one material whose name ends in the suffix.
				int Count(string suffix) => shown.Count(r => r.sharedMaterials.Any(m => m != null && m.name.EndsWith(suffix)));
				MeshRenderer canopy = shown.FirstOrDefault(r => r.sharedMaterials.Any(m => m != null && m.name.StartsWith("Nomad_NativeCanopySnow")));
				output.WriteLine($"snow exposed={Count("_NomadExposed")} dry={Count("_NomadSheltered")} canopy={(canopy == null ? "none" : canopy.enabled ? "shown" : "hidden")}");
				break;
			default: output.WriteLine("unknown action " + a[0]); break;
		}
	}

	/// <summary>
	/// With a part name, returns the nearest T on that part or its parents; without one, returns
	/// the wagon's Vagon, or null when Vagon is not a T.
	/// </summary>
	private T Target<T>(string[] a) where T : class
	{
		if (a.Length > 1) return Part(a[1]).GetComponentInParent<T>() ?? throw new ArgumentException($"no {typeof(T).Name} on {a[1]}");
		return Wagon.GetComponent<Vagon>() as T;
	}

	/// <summary>
	/// Stops at the wagon, so paths begin with its name, as in "&lt;wagon&gt;/ChassisTurntable"; a
	/// transform outside the wagon is traced up to its scene root.
	/// </summary>
	private string Path(Transform t) => t.parent == null || t == Wagon.transform ? t.name : Path(t.parent) + "/" + t.name;

	/// <summary>
	/// Prints a snapshot; the rope, force, lantern, customization and nomad stage lines appear only
	/// when those components exist.
	/// </summary>
	private void State()
	{
		LoxWagonController controller = Wagon.GetComponent<LoxWagonController>();
		ZNetView net = Wagon.GetComponent<ZNetView>();
		Vagon vagon = Wagon.GetComponent<Vagon>();
		// Owner prints 0 for a wagon whose view is invalid, such as a ghost.
		output.WriteLine($"wagon {Wagon.name} position={Wagon.transform.position} up={Wagon.transform.up} owner={(net.IsValid() ? net.GetZDO().GetOwner() : 0)}");
		output.WriteLine($"hitch target={controller?.HitchTarget} joint={controller?.HitchJoint != null} attached={vagon.IsAttached()}");
		LineRenderer rope = Wagon.GetComponent<LineRenderer>();
		if (rope != null) output.WriteLine($"rope on={rope.enabled} points={string.Join(" ", Enumerable.Range(0, rope.positionCount).Select(i => rope.GetPosition(i)))}");
		ArticulatedChassis chassis = Wagon.GetComponent<ArticulatedChassis>();
		// Forces print in the order root, turntable, carrier, then wheels 1 to 4.
		if (chassis?.Wheels != null) output.WriteLine($"last forces root={Wagon.GetComponent<Rigidbody>().StubLastForce} parts={string.Join(" ", new[] { chassis.Turntable, chassis.Carrier }.Concat(chassis.Wheels).Select(b => b.StubLastForce))}");
		foreach (ExpeditionLantern lantern in Wagon.GetComponentsInChildren<ExpeditionLantern>(true))
			output.WriteLine($"lantern {lantern.Channel} on={lantern.IsOn} light={lantern.Lamp != null && lantern.Lamp.enabled}");
		NomadCustomization custom = Wagon.GetComponent<NomadCustomization>();
		if (custom != null) output.WriteLine($"cover={custom.CoverOn} banner={custom.BannerName}");
		output.WriteLine("active stages: " + string.Join(", ", vagon.m_loadVis.Where(l => l.m_gameobject != null && l.m_gameobject.activeSelf).Select(l => l.m_gameobject.name)));
		NomadCargoVisuals nomadStages = Wagon.GetComponent<NomadCargoVisuals>();
		if (nomadStages != null) output.WriteLine("nomad stages: " + string.Join(", ", nomadStages.Stages.Where(s => s != null && s.activeSelf).Select(s => s.name)));
		output.WriteLine($"inventory slots={Storage.GetInventory().NrOfItems()} open={InventoryGui.instance.IsContainerOpen()}");
		// Local is the player's position in the wagon's own space.
		output.WriteLine($"player position={Player.transform.position} attached={Player.IsAttached()} sleeping={Player.IsSleeping()} cover={Player.GetCoverPercentage()} shelter={Player.InShelter()} comfort={Player.GetComfortLevel()} velocity={Player.GetVelocity()} local={Wagon.transform.InverseTransformPoint(Player.transform.position)}");
	}
}
