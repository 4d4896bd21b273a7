/*
 * Builds the procedural living space on a wagon and the lanterns hung inside and behind it. It
 * copies wood, iron and leather materials from prefabs found in the game, takes the crate and
 * barrel models from a cart's load visuals, and offers helpers that build meshes, tubes with
 * optional capsule colliders, and fitted copies of donor objects under one shared root.
 * ExpeditionLantern.Build uses those helpers to place a blackened lantern model, a light copied
 * from a native lantern, and a use trigger. The lantern component then keeps its on/off state in
 * the wagon's ZDO and mirrors it onto its lights and emissive colours. ExpeditionLanternSwing
 * turns the pivot's measured acceleration into a damped spring tilt. An ExpeditionGeometry must
 * exist before Build runs, because Build needs its Root and Fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod;

/// <summary>
/// Holds the root and materials shared by every piece built for one wagon. The constructor throws
/// if the fallback wood lookup finds no surface material, or if the cart's Vagon has no load
/// visuals named default and barrel.
/// </summary>
internal sealed class ExpeditionGeometry
{
	/// <summary>
	/// Default parent for Tube and Fit output.
	/// </summary>
	internal readonly Transform Root;
	/// <summary>
	/// Each material is a copy, so renaming or tinting it never touches the donor prefab's
	/// material.
	/// </summary>
	internal readonly Material Wood, Iron, Leather;
	/// <summary>
	/// These reference the cart's existing load-visual objects; they are not copies.
	/// </summary>
	internal readonly GameObject Crate, Barrel;

	internal ExpeditionGeometry(GameObject wagon, GameObject cart)
	{
		Root = New(wagon.transform, "ExpeditionLivingSpace").transform;

		// Find returns the first name that resolves, so earlier names take priority.
		GameObject frame = Find("wood_pole_log", "wood_pole_log_4", "wood_beam");
		Material nativeWood = frame != null ? Materials(frame).FirstOrDefault() : null;
		// Fallback: the first surface material on the wagon's own visual. First throws here if
		// there is none.
		if (nativeWood == null) nativeWood = Materials(wagon.transform.Find("HaldorWagonVisual").gameObject).First();
		Wood = new Material(nativeWood) { name = "Expedition_NativeWood" };
		GameObject ironnails = Find("Iron", "IronNails");
		// With no iron prefab, or no surface material on it, the wood copy is tinted instead.
		Material nativeIron = ironnails != null ? Materials(ironnails).FirstOrDefault() ?? Wood : Wood;
		Iron = Tint(nativeIron, new Color(.25f, .24f, .21f), "Expedition_Ironwork");
		GameObject leather = Find("LeatherScraps", "DeerHide", "LoxPelt");
		Material nativeLeather = leather != null ? Materials(leather).FirstOrDefault() ?? Wood : Wood;
		Leather = Tint(nativeLeather, new Color(.55f, .43f, .29f), "Expedition_Leather");

		List<Vagon.LoadData> visibleLoads = cart.GetComponent<Vagon>().m_loadVis;
		// First throws InvalidOperationException when no load visual matches the name.
		Crate = visibleLoads.First(l => l.m_gameobject != null && l.m_gameobject.name == "default").m_gameobject;
		Barrel = visibleLoads.First(l => l.m_gameobject != null && l.m_gameobject.name == "barrel").m_gameobject;
		WagonLashings.Initialize(cart);
		HaldorWagonPlugin.Log.LogDebug($"Nomad frame material={nativeWood.name} shader={nativeWood.shader.name}");
	}

	/// <summary>
	/// ExpeditionDonors decides which renderers count and which materials are surfaces.
	/// </summary>
	internal static IEnumerable<Material> Materials(GameObject go) => ExpeditionDonors.SelectRenderers(go).SelectMany(r => r.sharedMaterials).Where(ExpeditionDonors.IsSurface);
	/// <summary>
	/// For each name, tries the ZNetScene prefab, then the ObjectDB item prefab, then any loaded
	/// GameObject with exactly that name. The next name is tried only after all three sources fail.
	/// Returns null if nothing matches.
	/// </summary>
	internal static GameObject Find(params string[] names)
	{
		foreach (string name in names)
		{
			GameObject value = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
			if (value == null && ObjectDB.instance != null) value = ObjectDB.instance.GetItemPrefab(name);
			if (value == null) value = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == name);
			if (value != null) return value;
		}
		return null;
	}
	/// <summary>
	/// Copies the source and sets _Color only when the shader has that property; otherwise the copy
	/// keeps the source colour.
	/// </summary>
	private static Material Tint(Material source, Color color, string name)
	{
		Material painted = new Material(source) { name = name };
		if (painted.HasProperty("_Color")) painted.SetColor("_Color", color);
		return painted;
	}

	/// <summary>
	/// The child takes the parent's layer. Passing false to SetParent keeps its local transform at
	/// identity under the parent.
	/// </summary>
	internal static GameObject New(Transform parent, string name) { GameObject go = new GameObject(name) { layer = parent.gameObject.layer }; go.transform.SetParent(parent, false); return go; }
	internal static Mesh Mesh(string name, List<Vector3> vertices, List<Vector2> uv, List<int> triangles, List<Vector3> normals = null)
	{
		Mesh m = new Mesh { name = name };
		// 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
		// 32-bit indices.
		if (vertices.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		// Every vertex gets white vertex colour, so shaders that multiply by vertex colour leave
		// the material unchanged.
		m.SetVertices(vertices); m.SetUVs(0, uv); m.SetTriangles(triangles, 0); m.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
		// Supplied normals are used as given; otherwise they are derived from the triangles.
		if (normals == null) m.RecalculateNormals(); else m.SetNormals(normals);
		m.RecalculateTangents(); m.RecalculateBounds(); return m;
	}
	internal static GameObject Render(Transform parent, string name, Mesh mesh, Material material)
	{
		GameObject go = New(parent, name); go.AddComponent<MeshFilter>().sharedMesh = mesh;
		// Two-sided shadows let open or thin geometry still cast shadows from either face.
		MeshRenderer mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = material; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided; return go;
	}
	/// <summary>
	/// Sweeps a 10-sided ring along the path. Each ring has 11 vertices, the last repeating the
	/// first, so U runs from 0 to 1 around the seam. V is the path length travelled so far.
	/// Example: a 3-point path gives 33 vertices and 2×10 quads, which is 40 side triangles.
	/// </summary>
	internal GameObject Tube(string name, Vector3[] path, float radius, bool solid = false, Material material = null, Transform parent = null)
	{
		List<Vector3> vertices = new(), normals = new(); List<Vector2> uv = new(); List<int> triangles = new();
		float distance = 0f;
		for (int i = 0; i < path.Length; i++)
		{
			if (i > 0) distance += Vector3.Distance(path[i - 1], path[i]);
			// Central difference between the neighbouring points; the first and last points fall
			// back to a one-sided direction.
			Vector3 direction = (path[Mathf.Min(i + 1, path.Length - 1)] - path[Mathf.Max(0, i - 1)]).normalized;
			Vector3 side = Vector3.Cross(direction, Vector3.forward).normalized;
			// When the direction is nearly parallel to forward, the first cross product is too
			// short, so up is used to build the frame.
			if (side.sqrMagnitude < .1f) side = Vector3.Cross(direction, Vector3.up).normalized;
			Vector3 vertical = Vector3.Cross(direction, side);
			for (int segment = 0; segment <= 10; segment++)
			{
				float angle = segment * 2f * Mathf.PI / 10f;
				Vector3 normal = side * Mathf.Cos(angle) + vertical * Mathf.Sin(angle);
				vertices.Add(path[i] + normal * radius); normals.Add(normal);
				uv.Add(new Vector2(segment / 10f, distance));
				if (i > 0 && segment < 10)
				{
					// Each quad joins this ring to the one before it; ring i starts at index i*11.
					int current = i * 11 + segment, previous = current - 11;
					triangles.AddRange(new[] { previous, current, previous + 1, previous + 1, current, current + 1 });
				}
			}
		}
		// Each end is closed by a fan from the ring's vertex 0 over vertices 1 to 9, which gives 8
		// triangles. The winding is reversed between the two ends so both caps face outward.
		for (int cap = 0; cap < 2; cap++)
		{
			// Cap 0 uses the first ring; cap 1 starts at the last ring, (path.Length-1)*11.
			int center = cap * (path.Length - 1) * 11;
			for (int segment = 1; segment < 9; segment++)
				if (cap == 0) triangles.AddRange(new[] { center, center + segment + 1, center + segment });
				else triangles.AddRange(new[] { center, center + segment, center + segment + 1 });
		}
		GameObject piece = Render(parent ?? Root, name, Mesh(name, vertices, uv, triangles, normals), material ?? Wood);
		// Adds one capsule per path segment, centred on its midpoint with local Y turned along it.
		// The height is the segment length plus 2r so the rounded ends reach the points; for
		// example, length 1 and radius .1 gives height 1.2.
		if (solid)
			for (int segment = 1; segment < path.Length; segment++)
			{
				GameObject part = New(piece.transform, "Contact" + segment);
				part.transform.localPosition = (path[segment] + path[segment - 1]) * .5f;
				part.transform.localRotation = Quaternion.FromToRotation(Vector3.up, path[segment] - path[segment - 1]);
				CapsuleCollider collider = part.AddComponent<CapsuleCollider>();
				collider.radius = radius; collider.height = Vector3.Distance(path[segment], path[segment - 1]) + 2f * radius; collider.direction = 1;
			}
		return piece;
	}
	/// <summary>
	/// Item prefabs keep their model under an "attach" child; other prefabs are used whole, and
	/// null passes through.
	/// </summary>
	internal static GameObject ItemVisual(GameObject prefab) => prefab == null ? null : prefab.transform.Find("attach")?.gameObject ?? prefab;
	/// <summary>
	/// Wraps ExpeditionDonors.TryCopy and turns a failed copy into an exception that carries the
	/// donor error.
	/// </summary>
	internal GameObject Fit(string name, GameObject source, Vector3 center, Vector3 size, Vector3 angles, bool solid, int longAxis = -1, int thinAxis = -1)
	{ string error; GameObject result = ExpeditionDonors.TryCopy(Root, name, source, center, size, angles, solid, out error, true, longAxis, thinAxis); if (result == null) throw new InvalidOperationException("Cannot copy native " + name + ": " + error); return result; }
	/// <summary>
	/// Writes _Style 0 through a property block on each renderer, so the shared materials stay
	/// unchanged.
	/// </summary>
	internal static void Unpainted(GameObject shield)
	{
		foreach (Renderer renderer in shield.GetComponentsInChildren<Renderer>(true))
		{
			MaterialPropertyBlock block = new MaterialPropertyBlock();
			renderer.GetPropertyBlock(block);
			block.SetInt("_Style", 0);
			renderer.SetPropertyBlock(block);
		}
	}
}
/// <summary>
/// Sits on a lantern pivot. The on state lives in the parent ZNetView's ZDO, so every peer can read
/// it, but only the owner writes it, in response to an RPC.
/// </summary>
public sealed class ExpeditionLantern : MonoBehaviour
{
	public Light Lamp, CabinFill;
	public Renderer[] ModelRenderers;
	/// <summary>
	/// "rear" selects the rear RPC and state key; every other value maps to the single interior RPC
	/// name and key.
	/// </summary>
	public string Channel = "rear";
	private const string Rpc = "lw_expedition_lantern";
	private static readonly int State = StringExtensionMethods.GetStableHashCode("lw_expedition_lantern_on");
	/// <summary>
	/// rendered stays null until the first Apply, so that first call always pushes state to the
	/// lights.
	/// </summary>
	private ZNetView net; private float nextToggle; private bool? rendered;
	/// <summary>
	/// Holds an emissive colour read in Awake so Apply can restore it when the lantern turns back
	/// on.
	/// </summary>
	private sealed class Emission { internal Renderer Renderer; internal int Slot; internal string Property; internal Color Color; }
	private readonly List<Emission> emissions = new List<Emission>();
	private string RpcName => Channel == "rear" ? Rpc : "lw_expedition_lantern_interior";
	private int StateKey => Channel == "rear" ? State : StringExtensionMethods.GetStableHashCode("lw_expedition_lantern_interior_on");
	/// <summary>
	/// Reads as on when there is no valid net view, or when the key has never been written.
	/// </summary>
	public bool IsOn => net == null || !net.IsValid() || net.GetZDO().GetBool(StateKey, true);

	/// <summary>
	/// Builds a lantern from a NomadLight entry. A swinging lantern hangs from a pivot at
	/// data.anchor; a standing lantern's pivot sits at its centre.
	/// </summary>
	internal static void Build(GameObject wagon, ExpeditionGeometry g, NomadLight data)
	{
		Vector3 local = ExpeditionStructure.V(data.center);
		GameObject pivot = ExpeditionGeometry.New(g.Root, data.swing ? "RearLanternSwingPivot" : "InteriorLanternStand");
		pivot.transform.localPosition = data.swing ? ExpeditionStructure.V(data.anchor) : local;
		GameObject vanilla = ExpeditionGeometry.ItemVisual(ExpeditionGeometry.Find("Lantern", "dvergrprops_lantern"));
		// Throws if neither lantern donor was found. Long axis 1 is passed to Fit.
		GameObject model = g.Fit("NativeDvergrLantern_" + data.id, vanilla, local, ExpeditionStructure.V(data.size), ExpeditionStructure.V(data.angles), false, 1);
		MatteBlack(model);
		NomadMaterials.RigidProp(model);
		foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		// Shadows are turned off above, so the fitted model's bounds are measured next to align
		// it.
		Bounds bounds = VisualBounds(model);
		// Target line: a swinging model's top sits .32 below the pivot; a standing model's bottom
		// sits on the lower face of its data box.
		float bottom = data.swing ? pivot.transform.localPosition.y - .32f : local.y - data.size[1] * .5f;
		// Shifts the model by the gap between the target line and the bounds edge. Example for a
		// stand: centre y 1.0 and size y .4 give bottom .8; with bounds.min.y at -.15, y becomes
		// 1.0 + (.8 - .85) = .95.
		local.y += bottom - (local.y + (data.swing ? bounds.max.y : bounds.min.y));
		model.transform.localPosition = local;
		model.transform.SetParent(pivot.transform, false);
		// The pivot is a child of Root, so subtracting its position keeps the model at the same
		// spot in Root space.
		model.transform.localPosition = local - pivot.transform.localPosition;
		if (data.swing)
		{
			Material rope = wagon.GetComponent<NomadMaterials>().Get("rope");
			// The rope runs from the pivot down to about the lantern top (.325 versus the .32
			// offset) and swings with the pivot.
			g.Tube("RearLanternSuspensionRope", new[] { new Vector3(0f, .015f, 0f), new Vector3(.004f, -.16f, 0f), new Vector3(0f, -.325f, 0f) }, .016f, material: rope, parent: pivot.transform);
			// The loop around the beam is parented to Root, not the pivot, so it stays still while
			// the lantern swings.
			GameObject link = g.Tube("LanternBeamRopeWrap", new[] { new Vector3(-.145f, .12f, 0f), new Vector3(-.145f, -.015f, 0f), new Vector3(0f, -.025f, 0f), new Vector3(.145f, -.015f, 0f), new Vector3(.145f, .23f, 0f), new Vector3(-.145f, .23f, 0f), new Vector3(-.145f, .12f, 0f) }, .015f, material: rope, parent: g.Root);
			link.transform.localPosition = pivot.transform.localPosition;
			pivot.AddComponent<ExpeditionLanternSwing>();
		}
		GameObject lightObject = ExpeditionGeometry.New(pivot.transform, "LanternLight");
		lightObject.transform.localPosition = local - pivot.transform.localPosition;
		Light light = lightObject.AddComponent<Light>();
		Light nativeLight = null;
		foreach (string owner in new[] { "Lantern", "dvergrprops_lantern", "piece_dvergr_lantern" })
		{
			GameObject prefab = ExpeditionGeometry.Find(owner);
			if (prefab == null) continue;
			// Takes the first point light found; the search order follows the prefab names listed
			// above.
			foreach (Light candidate in prefab.GetComponentsInChildren<Light>(true)) if (candidate.type == LightType.Point) { nativeLight = candidate; break; }
			if (nativeLight != null) break;
		}
		if (nativeLight != null)
		{
			// Copies every listed setting from the native light so the lamp matches the vanilla
			// one.
			light.type = nativeLight.type; light.color = nativeLight.color; light.range = nativeLight.range; light.intensity = nativeLight.intensity; light.useColorTemperature = nativeLight.useColorTemperature; light.colorTemperature = nativeLight.colorTemperature; light.shadows = nativeLight.shadows; light.shadowStrength = nativeLight.shadowStrength; light.bounceIntensity = nativeLight.bounceIntensity; light.renderMode = nativeLight.renderMode; light.cullingMask = nativeLight.cullingMask;
			HaldorWagonPlugin.Log.LogDebug("Nomad " + data.id + " lantern uses vanilla light: range=" + light.range + " intensity=" + light.intensity);
		}
		else
		{ light.type = LightType.Point; light.range = 10f; light.intensity = 1f; light.color = new Color(1f, .94f, .84f); light.shadows = LightShadows.None; HaldorWagonPlugin.Log.LogWarning("Nomad native lantern light template unavailable; default fallback point light used."); }
		// Dvergr lanterns are warm/golden, not warehouse daylight. Keep all native source parameters except emitted chromaticity.
		if (light.useColorTemperature) light.colorTemperature = Mathf.Max(1000f, light.colorTemperature - 400f);
		else light.color = new Color(light.color.r, light.color.g * .965f, light.color.b * .900f, light.color.a);
		// Only the hanging rear lantern gets 1.5× range.
		if (data.swing) light.range *= 1.5f;
		Light bounce = null;
		// Example for the cabin: a native range of 10 and intensity of 1 give a main light with
		// range 10 and intensity 1.35, plus a bounce light of intensity .32.
		if (!data.swing)
		{
			// Cabin-only: keep the native point source, but cast denser, warmer pools onto walls/crates.
			// Nothing is written to the donor prefabs.
			float nativeIntensity = light.intensity;
			light.useColorTemperature = false;
			light.color = new Color(1.00f, .75f, .47f);
			light.range = Mathf.Max(6.2f, light.range);
			light.intensity = nativeIntensity * 1.35f;
			light.renderMode = LightRenderMode.ForcePixel;
			GameObject bounceObject = ExpeditionGeometry.New(pivot.transform, "CabinLanternBounce");
			// The pivot sits at local here, so an x of -local.x puts the bounce light on the Root
			// centreline, .65 above and 1.6 ahead of the lamp.
			bounceObject.transform.localPosition = new Vector3(-local.x, .65f, 1.6f);
			bounce = bounceObject.AddComponent<Light>();
			bounce.type = LightType.Point;
			bounce.color = new Color(1.00f, .69f, .39f);
			bounce.range = 4.7f;
			bounce.intensity = nativeIntensity * .32f;
			bounce.shadows = LightShadows.None;
			bounce.cullingMask = light.cullingMask;
			bounce.renderMode = LightRenderMode.ForcePixel;
		}

		// Added to the pivot so GetComponentInParent reaches the wagon's ZNetView.
		ExpeditionLantern toggle = pivot.AddComponent<ExpeditionLantern>();
		toggle.Channel = data.id; toggle.Lamp = light; toggle.ModelRenderers = model.GetComponentsInChildren<Renderer>(true);
		toggle.CabinFill = bounce;
		// The use trigger is .08 larger than the lantern box on each axis, which makes it easier
		// to aim at.
		ExpeditionUse use = ExpeditionUse.Make(wagon, "LanternToggle_" + data.id, local, ExpeditionStructure.V(data.size) + Vector3.one * .08f, ExpeditionUse.Action.Lantern);
		use.transform.SetParent(pivot.transform, false);
		use.transform.localPosition = local - pivot.transform.localPosition;
		// Only a swinging lantern links the bump receiver to its swing component.
		if (data.swing) use.gameObject.AddComponent<NomadBump>().Lantern = pivot.GetComponent<ExpeditionLanternSwing>();
	}
	/// <summary>
	/// Transforms the 8 corners of each child mesh's bounds into the model's space and encloses
	/// them. With no meshes it returns an empty Bounds at the origin. The flag stays true until the
	/// first corner seeds the bounds.
	/// </summary>
	internal static Bounds VisualBounds(GameObject model)
	{
		Bounds bounds = new Bounds();
		bool initialized = true;
		foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
		{
			if (filter.sharedMesh == null) continue;
			Bounds local = filter.sharedMesh.bounds;
			foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
			{
				Vector3 point = model.transform.InverseTransformPoint(filter.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
				if (initialized) { bounds = new Bounds(point, Vector3.zero); initialized = false; } else bounds.Encapsulate(point);
			}
		}
		return bounds;
	}

	/// <summary>
	/// Replaces every material slot with a near-black copy with low smoothness and slight
	/// metalness, leaving the donor materials unchanged.
	/// </summary>
	private static void MatteBlack(GameObject model)
	{
		foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
		{
			Material[] materials = renderer.sharedMaterials;
			for (int i = 0; i < materials.Length; i++)
			{
				if (materials[i] == null) continue;
				Material m = new Material(materials[i]) { name = "Nomad_BlackIron_" + materials[i].name };
				if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(.055f, .055f, .055f));
				if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", new Color(.055f, .055f, .055f));
				foreach (string smooth in new[] { "_Glossiness", "_Smoothness" }) if (m.HasProperty(smooth)) m.SetFloat(smooth, .12f);
				if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", .15f);
				materials[i] = m;
			}
			renderer.sharedMaterials = materials;
		}
	}
	private void Awake()
	{
		net = GetComponentInParent<ZNetView>();
		// Registers the RPC under the name for the current Channel value.
		if (net != null && net.IsValid()) net.Register<ZDOID>(RpcName, OnToggle);
		// Records each emissive colour property per renderer and slot so Apply can darken and
		// restore it.
		if (ModelRenderers != null) foreach (Renderer renderer in ModelRenderers)
				if (renderer != null)
				{
					Material[] materials = renderer.sharedMaterials;
					for (int slot = 0; slot < materials.Length; slot++)
					{
						Material m = materials[slot];
						if (m == null) continue;
						foreach (string property in new[] { "_EmissionColor", "_EmissiveColor" })
							if (m.HasProperty(property)) emissions.Add(new Emission { Renderer = renderer, Slot = slot, Property = property, Color = m.GetColor(property) });
					}
				}
		Apply();
	}
	/// <summary>
	/// Any client may send the RPC with its player's id; the owner of the net view validates it.
	/// </summary>
	public void Toggle(Player player)
	{ if (player != null && net != null && net.IsValid()) net.InvokeRPC(RpcName, player.GetZDOID()); }
	private void OnToggle(long sender, ZDOID playerId)
	{
		// Only the owner acts. A .25 s cooldown drops repeated toggles.
		if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextToggle || Lamp == null) return;
		GameObject playerObject = ZNetScene.instance.FindInstance(playerId);
		Player player = playerObject != null ? playerObject.GetComponent<Player>() : null;
		ZNetView playerNet = playerObject != null ? playerObject.GetComponent<ZNetView>() : null;
		// The sender must own the named player's ZDO, so a peer cannot toggle on behalf of another
		// player.
		if (player == null || player.IsDead() || playerNet == null || !playerNet.IsValid() || playerNet.GetZDO().GetOwner() != sender) return;
		// The player's centre must be within 3.8 of the light.
		if (Vector3.Distance(player.GetCenterPoint(), Lamp.transform.position) > 3.8f) return;
		nextToggle = Time.time + .25f; net.GetZDO().Set(StateKey, !IsOn); Apply();
	}
	/// <summary>
	/// Polling picks up state written by other peers through ZDO sync; Apply returns at once when
	/// nothing changed.
	/// </summary>
	private void Update() => Apply();
	private void Apply()
	{
		bool on = IsOn;
		if (rendered == on) return;
		rendered = on;
		if (Lamp != null) Lamp.enabled = on;
		if (CabinFill != null) CabinFill.enabled = on;
		foreach (Emission emission in emissions)
		{
			if (emission.Renderer == null) continue;
			MaterialPropertyBlock block = new MaterialPropertyBlock();
			emission.Renderer.GetPropertyBlock(block, emission.Slot);
			// On restores the recorded colour and off writes black. The per-slot property block
			// leaves the shared material untouched.
			block.SetColor(emission.Property, on ? emission.Color : Color.black);
			emission.Renderer.SetPropertyBlock(block, emission.Slot);
		}
	}
}
/// <summary>
/// Tilts its transform, the lantern pivot, like a pendulum that follows the parent's acceleration.
/// </summary>
public sealed class ExpeditionLanternSwing : MonoBehaviour
{
	/// <summary>
	/// When present and non-kinematic, its point velocity is used instead of differencing
	/// positions.
	/// </summary>
	private Rigidbody body;
	private Vector3 lastVelocity, lastPosition;
	private Vector3 acceleration;
	/// <summary>
	/// Degrees and degrees per second: x is pitch and y is roll.
	/// </summary>
	private Vector2 angle, speed;
	private bool initialized;

	/// <summary>
	/// Each impulse is capped at 55 degrees per second before it is added.
	/// </summary>
	internal void Bump(Vector2 impulse) => speed += Vector2.ClampMagnitude(impulse, 55f);

	private void Awake() => body = GetComponentInParent<Rigidbody>();
	/// <summary>
	/// Re-enabling forces a reset frame, so a stale lastPosition cannot create a false jolt.
	/// </summary>
	private void OnEnable() => initialized = false;
	private void LateUpdate()
	{
		float delta = Time.deltaTime;
		// Skips paused frames and detached pivots.
		if (delta <= 0f || transform.parent == null) return;
		Vector3 position = transform.position;
		// Moving bodies do not carry child angular acceleration through transform positions alone.
		Vector3 velocity = body != null && !body.isKinematic ? body.GetPointVelocity(position) : (initialized ? (position - lastPosition) / delta : Vector3.zero);
		// A frame longer than .2 s or a jump over 5 (squared 25) is treated as a teleport and
		// falls through to the reset below.
		if (initialized && delta <= .2f && (position - lastPosition).sqrMagnitude <= 25f)
		{
			Vector3 measured = Vector3.ClampMagnitude((velocity - lastVelocity) / delta, 18f);
			// Exponential smoothing: at delta .016 the blend factor is about .106.
			acceleration = Vector3.Lerp(acceleration, measured, 1f - Mathf.Exp(-7f * delta));
			// The lantern hangs along apparent gravity, which is gravity minus the frame's
			// acceleration, expressed in the parent's space.
			Vector3 relative = transform.parent.InverseTransformDirection(Physics.gravity - acceleration);
			// Example: an acceleration of 9.81 along +z gives relative (0, -9.81, -9.81), so
			// target.x is 45°, which the next line clamps to 22.
			Vector2 target = new Vector2(Mathf.Atan2(-relative.z, -relative.y), Mathf.Atan2(relative.x, -relative.y)) * Mathf.Rad2Deg;
			target.x = Mathf.Clamp(target.x, -22f, 22f); target.y = Mathf.Clamp(target.y, -22f, 22f);
			// Keeps each step at or below .016 s; a delta of .05 gives 4 steps of .0125.
			int substeps = Mathf.CeilToInt(delta / .016f);
			float dt = delta / substeps;
			for (int i = 0; i < substeps; i++)
			{
				// A damped spring (stiffness 16.9, damping 1.55) is integrated with semi-implicit
				// Euler.
				speed += ((target - angle) * 16.9f - speed * 1.55f) * dt;
				angle += speed * dt;
				// Hard stop at 27°: the angle is clamped and the speed on that axis is zeroed.
				if (Mathf.Abs(angle.x) > 27f) { angle.x = Mathf.Clamp(angle.x, -27f, 27f); speed.x = 0f; }
				if (Mathf.Abs(angle.y) > 27f) { angle.y = Mathf.Clamp(angle.y, -27f, 27f); speed.y = 0f; }
			}
			transform.localRotation = Quaternion.Euler(angle.x, 0f, angle.y);
			lastVelocity = velocity; lastPosition = position; return;
		}
		// Reset path: stores the current motion as the baseline and returns the lantern to hanging
		// straight.
		initialized = true; lastVelocity = velocity; lastPosition = position; acceleration = Vector3.zero; angle = speed = Vector2.zero; transform.localRotation = Quaternion.identity;
	}
}
