/*
 * Drives the host through text commands and checks the Nomad wagon's cargo stages, herbs, snow
 * materials, the motion of its wheels and hanging parts, and the textures made at start-up. xUnit
 * builds a new HostTest for each fact, so every fact starts from a started host with an empty log,
 * and Do returns only the text printed by its own commands. The helpers find parts by name or
 * path, read a pivot's pitch as a signed angle, and compare mesh vertices in the living-space
 * root's frame. MotionRuleTests calls the static rules directly, with no host.
 */
using System;
using System.Linq;
using HaldorWagonMod;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests;

// Jobs 5 (Nomad), 17, 18, 19: cargo stages and herbs, snow, per-frame motion, native materials.
public sealed class MotionTests : HostTest
{
	/// <summary>
	/// A name with a slash is looked up as a path below the wagon root. A bare name matches the
	/// first descendant with that name, inactive ones included. First throws if nothing matches.
	/// </summary>
	private Transform Part(string path) => path.Contains('/') ? Host.Wagon.transform.Find(path) : Host.Wagon.GetComponentsInChildren<Transform>(true).First(t => t.name == path);
	/// <summary>
	/// Reads whether each herb object of NomadCargoVisuals is active, in the component's own order.
	/// </summary>
	private bool[] Herbs() => Host.Wagon.GetComponent<NomadCargoVisuals>().Herbs.Select(h => h.activeSelf).ToArray();
	/// <summary>
	/// DeltaAngle turns the Euler x from 0..360 into -180..180, so a pivot tilted back by 5 degrees
	/// reads -5, not 355.
	/// </summary>
	private float Pitch(string part) => Mathf.DeltaAngle(0f, Part(part).localEulerAngles.x);

	[Fact]
	public void NomadCargoStagesAndHerbsFollowOccupiedSlots()
	{
		// One Tankard must show only the first stage. The 0.3 s run lets the wagon update before
		// state is printed. Carriage returns are stripped so the match that ends in a newline
		// works on any platform.
		Assert.Contains("nomad stages: NomadCargo_0\n", Do("place nomad 0 0 0", "put Tankard 1", "run 0.3", "state").Replace("\r", ""));
		// Five occupied slots must show stages 0 to 2 and nothing more, because the list has to
		// end right after NomadCargo_2.
		Assert.Contains("nomad stages: NomadCargo_0, NomadCargo_1, NomadCargo_2\n", Do("put Tankard 4", "run 0.3", "state").Replace("\r", ""));
		// With some slots full and some empty, the herbs are mixed: at least one must be hidden
		// and at least one shown.
		Assert.Contains(false, Herbs());
		Assert.Contains(true, Herbs());
		// 1 + 4 + 19 fills all 24 slots, so every stage up to NomadCargo_11 and every herb must
		// show.
		string full = Do("put Tankard 19", "run 0.3", "state");
		Assert.Contains("slots=24", full);
		Assert.Contains("NomadCargo_9, NomadCargo_10, NomadCargo_11", full);
		Assert.All(Herbs(), Assert.True);
		// Taking 21 of the 24 leaves 3 occupied slots. That shows two stages and hides every herb.
		Assert.Contains("nomad stages: NomadCargo_0, NomadCargo_1\n", Do("take Tankard 21", "run 0.3", "state").Replace("\r", ""));
		Assert.All(Herbs(), Assert.False);
		Assert.True(Logged("Nomad cargo visibility: 3 occupied slots"));
	}

	/// <summary>
	/// Appends the snow command to the given lines and parses its report. If the report is missing,
	/// the groups are empty and int.Parse throws.
	/// </summary>
	private (int exposed, int dry, string canopy) Snow(params string[] lines)
	{
		var m = System.Text.RegularExpressions.Regex.Match(Do(lines.Append("snow").ToArray()), @"snow exposed=(\d+) dry=(\d+) canopy=(\w+)");
		return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value);
	}

	[Fact]
	public void SnowLiesOnExposedSurfacesInColdBiomesAndShelteredOnesStayDryUnderTheCover()
	{
		// Meadows is the baseline: nothing exposed and the canopy hidden. Its dry count serves
		// below as the total number of parts.
		var meadows = Snow("place nomad 0 0 0", "run 0.5");
		Assert.Equal((0, "hidden"), (meadows.exposed, meadows.canopy));
		var mountain = Snow("biome Mountain", "run 0.5");
		Assert.Equal("shown", mountain.canopy);
		// In the Mountain biome with the cover still closed, the parts split between exposed and
		// dry, and the two counts must add back to the Meadows total.
		Assert.True(mountain.exposed > 0 && mountain.dry > 0 && mountain.exposed + mountain.dry == meadows.dry, mountain.ToString());
		MeshRenderer roof = Part("NomadExposed_RoofHide").GetComponent<MeshRenderer>(), floor = Part("CabinFloorBoards0").GetComponent<MeshRenderer>();
		// Each material name ends in a suffix that names its state: the roof hide uses the exposed
		// copy and the floor boards the sheltered one.
		Assert.EndsWith("_NomadExposed", roof.sharedMaterial.name);
		Assert.EndsWith("_NomadSheltered", floor.sharedMaterial.name);
		// The frame and the workbench legs must share one material instance.
		Assert.Same(Part("CabinFrame").GetComponent<MeshRenderer>().sharedMaterial, Part("WorkbenchLegs").GetComponent<MeshRenderer>().sharedMaterial);
		// Using the rear roll toggle opens the cover, which state reports as cover=False.
		Assert.Contains("cover=False", Do("near RearRollCoverToggle", "use RearRollCoverToggle", "state"));
		// With the cover open in DeepNorth, every part counts as exposed and none as dry, so
		// exposed equals the Meadows total and the canopy is hidden.
		Assert.Equal((meadows.dry, 0, "hidden"), Snow("biome DeepNorth", "run 0.5"));
		Assert.EndsWith("_NomadExposed", floor.sharedMaterial.name);
		// Going back to Meadows must restore the baseline exactly.
		Assert.Equal(meadows, Snow("biome Meadows", "run 0.5"));
	}

	private Vector3[] InRoot(string part) => InRoot(Part(part));
	/// <summary>
	/// Maps each vertex from the part's mesh space into ExpeditionLivingSpace space. Motion of the
	/// whole wagon cancels out, so only movement relative to the cabin shows.
	/// </summary>
	private Vector3[] InRoot(Transform t) { Transform root = Part("ExpeditionLivingSpace"); return t.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => root.InverseTransformPoint(t.TransformPoint(v))).ToArray(); }
	/// <summary>
	/// Counts vertex pairs more than 1 mm apart (squared distance above 1e-6). Zip stops at the
	/// shorter array.
	/// </summary>
	private static int Moved(Vector3[] a, Vector3[] b) => a.Zip(b, (x, y) => (x - y).sqrMagnitude > 1e-6f).Count(m => m);

	[Fact]
	public void MovingWagonSpinsWheelsSwingsHangingPartsAndDrawsTiesAlong()
	{
		// Fills all 24 slots so every hanging cargo part is present, and uses the banner selector
		// so the banner mesh exists.
		Do("place nomad 0 0 0", "put Tankard 24", "near BannerSelector", "use BannerSelector", "run 0.5");
		string herb = "SpiceRackOriginalAssembly0", tie = "SpareWheelLashing", sling = "RollSling0", banner = "piece_banner01";
		// Rest shapes are taken in the root's frame. The banner is the exception: its raw mesh
		// vertices are compared, because its cloth moves inside the mesh.
		Vector3[] herbRest = InRoot(herb), tieRest = InRoot(tie), slingRest = InRoot(sling), bannerRest = Part(banner).GetComponent<MeshFilter>().sharedMesh.vertices;
		// The first tie flagged FixedHitch is checked below in both the root frame and its own
		// mesh space.
		Transform hitch = Host.Wagon.GetComponentsInChildren<NomadCargoTie>().First(t => t.FixedHitch).transform;
		Vector3[] hitchRest = InRoot(hitch), hitchLocal = hitch.GetComponent<MeshFilter>().sharedMesh.vertices;
		// Mesh-space heights of the herb vertices, used below to pick the ones near its top.
		float[] herbTop = Part(herb).GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => v.y).ToArray();
		// 4 m/s for 0.3 s gives the 1.2 m below, and 1.2 rad is 68.75 degrees.
		string output = Do("velocity 0 0 4", "run 0.3", "pose ChassisWheel1/VisualWheel1");
		// 1.2 m of travel at the root's unit scale is 1.2 rad.
		Assert.Contains("VisualWheel1 rotation=(68.75, 0.00, 0.00)", output);
		// Each hanging pivot must pitch more than 1 degree from the start of motion.
		foreach (string pivot in new[] { "RearLanternSwingPivot", "DanglingRearHideRollPivot", "SpareWheelMotionPivot", "NativeSpiceHanging0", "CargoMotion4Pivot" })
			Assert.True(Pitch(pivot) > 1f, pivot + " " + Pitch(pivot));
		Vector3[] herbNow = InRoot(herb);
		Assert.True(Moved(herbRest, herbNow) > 0);
		// Herb vertices higher than -0.025 in mesh space must stay within 1 mm of rest, while the
		// rest of the herb moves.
		Assert.All(Enumerable.Range(0, herbTop.Length).Where(i => herbTop[i] > -0.025f), i => Assert.True((herbNow[i] - herbRest[i]).magnitude < 1e-3f));
		Vector3[] tieNow = InRoot(tie), slingNow = InRoot(sling);
		// Ties and slings must bend rather than move whole: at least one vertex moves, and at
		// least one does not.
		Assert.InRange(Moved(tieRest, tieNow), 1, tieNow.Length - 1);
		Assert.InRange(Moved(slingRest, slingNow), 1, slingNow.Length - 1);
		Assert.True(Moved(bannerRest, Part(banner).GetComponent<MeshFilter>().sharedMesh.vertices) > 0);
		// In the root's frame the fixed-hitch tie must not move at all, even though its own mesh
		// vertices change.
		Assert.Equal(0, Moved(hitchRest, InRoot(hitch)));
		Assert.True(Moved(hitchLocal, hitch.GetComponent<MeshFilter>().sharedMesh.vertices) > 0);
	}

	[Fact]
	public void BrushingTheRollOrTheRearLanternBumpsIt()
	{
		// The player stands in the roll's trigger without moving, then walks at 0.3 m/s (below the stay threshold).
		Do("place nomad 0 0 0", "run 0.5", "player 0 3.34 3.46", "run 0.1", "player 0 3.34 3.46 0 0 -0.3", "run 0.1");
		// The pitch must be zero to 3 decimals.
		Assert.Equal(0f, Pitch("DanglingRearHideRollPivot"), 3);
		// After the player steps out to z=20, re-entering at the same slow speed must swing the
		// roll by more than 0.2 degrees.
		Do("player 0 3.34 20 0 0 0", "run 0.3", "player 0 3.34 3.46 0 0 -0.3", "run 0.1");
		Assert.True(Pitch("DanglingRearHideRollPivot") > 0.2f);
		// A player moving along -x beside the lantern must tilt it about z to below -0.5 degrees.
		Do("player 1.08 3 3.34 -1 0 0", "run 0.1");
		Assert.True(Mathf.DeltaAngle(0f, Part("RearLanternSwingPivot").localEulerAngles.z) < -0.5f);
	}

	[Fact]
	public void TeleportsNeitherSpinWheelsNorSwingAndSwingsStopAtTheirLimits()
	{
		// Driving at 4 m/s and then stopping leaves the roll swinging.
		Do("place nomad 0 0 0", "velocity 0 0 4", "run 0.3", "velocity 0 0 0");
		Quaternion wheel = Part("ChassisWheel1/VisualWheel1").localRotation;
		Assert.True(Pitch("DanglingRearHideRollPivot") > 1f);
		// A 30 m move counts as a teleport: the wheel keeps its rotation and the roll snaps back
		// to level.
		Do("move 0 0 30", "run 0.05");
		Assert.Equal(wheel, Part("ChassisWheel1/VisualWheel1").localRotation);
		Assert.Equal(0f, Pitch("DanglingRearHideRollPivot"), 3);
		NomadMotion roll = Part("DanglingRearHideRollPivot").GetComponent<NomadMotion>();
		ExpeditionLanternSwing lantern = Part("RearLanternSwingPivot").GetComponent<ExpeditionLanternSwing>();
		float most = 0f, mostLantern = 0f;
		// Forty bumps of 500, each followed by a 0.02 s run, push both swings as far as they go
		// while the peak angle is tracked.
		for (int i = 0; i < 40; i++)
		{
			roll.Bump(new Vector2(500f, 0f)); lantern.Bump(new Vector2(500f, 0f)); Do("run 0.02");
			most = Mathf.Max(most, Mathf.Abs(Pitch("DanglingRearHideRollPivot"))); mostLantern = Mathf.Max(mostLantern, Mathf.Abs(Pitch("RearLanternSwingPivot")));
		}
		// The roll may pass its 18 degree limit by at most 30 %, that is 18 × 1.3 + 0.01 = 23.41
		// degrees. The lantern must reach between 20 and 27.01 degrees.
		Assert.InRange(most, 18f, 18f * 1.3f + 0.01f);
		Assert.InRange(mostLantern, 20f, 27.01f);
	}

	[Fact]
	public void TippedBannerHangsAlongGravity()
	{
		Do("place nomad 0 0 0", "near BannerSelector", "use BannerSelector", "run 0.5");
		Mesh cloth = Part("piece_banner01").GetComponent<MeshFilter>().sharedMesh;
		// Depth of the cloth's mesh bounds along z before tipping.
		float before = cloth.bounds.size.z;
		// After tip 25 and 3 s to settle, cloth hanging along gravity must add more than 0.2 to
		// that depth.
		Do("tip 25", "run 3");
		Assert.True(cloth.bounds.size.z > before + 0.2f, before + " " + cloth.bounds.size.z);
	}

	[Fact]
	public void NativeMaterialsAreCutFromTheDonorTexturesWithAGraphicsDevice()
	{
		// The pose output is searched for the names of the materials and textures made at
		// start-up.
		string output = Do("place nomad 0 0 0", "run 1", "pose CabinFrame", "pose CabinFloorBoards0", "pose WorkbenchTop", "pose RearHideRollEnds", "pose DoorRug", "pose RearHideRoll", "pose BedPillow");
		foreach (string made in new[] { "(Nomad_NativeCoreWoodBark_MainTex)", "(Nomad_FloorPlank0_MainTex)", "(Nomad_NativeWorkbenchPlank_MainTex)", "(Nomad_RolledHideCrossSection)",
			"Nomad_LoxHideBacking_NomadSheltered(Nomad_LoxHideBacking_NativeTexture)", "Nomad_CargoStyleLoxFur", "(Nomad_UsedLinen)" })
			Assert.Contains(made, output);
		Assert.True(Logged("Nomad bark atlas: wood_log UV="));
		Assert.True(Logged("Nomad native materials ready"));
		Assert.True(Logged("continuous cloth edge at 15 % below native top"));
		Assert.False(Logged("ink bowl could not be sampled"));
		// Every roll UV must have v in 0.2–0.8, the band that MapUV gives hides when its flag is
		// set (see the rule test below).
		Assert.All(Part("RearHideRoll").GetComponent<MeshFilter>().sharedMesh.uv, uv => Assert.InRange(uv.y, 0.2f, 0.8f));
		Assert.Equal(512, Part("DoorRug").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width);
	}

	[Fact]
	public void WithoutAGraphicsDeviceTheNativeMaterialsStay()
	{
		// The variable is set only around the restart and cleared in finally, so it cannot leak
		// into later facts.
		Environment.SetEnvironmentVariable("GRAPHICS_DEVICE", "Null");
		// The log is cleared again so that messages from the constructor's start do not count.
		try { Log.Clear(); Host.Start(); }
		finally { Environment.SetEnvironmentVariable("GRAPHICS_DEVICE", null); }
		string output = Do("place nomad 0 0 0", "run 5", "pose CabinFrame", "pose CabinFloorBoards0", "pose WorkbenchTop", "pose RearHideRollEnds", "pose RearHideRoll");
		// Sets the static device type to Vulkan so facts that run later in the process see a
		// device.
		SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
		// Apart from Nomad_FloorAndDividerWood0 and the _Nomad state suffixes, no Nomad_ name may
		// appear, so the parts keep their native donor textures.
		Assert.DoesNotContain("Nomad_", output.Replace("Nomad_FloorAndDividerWood0", "").Replace("_Nomad", ""));
		Assert.Contains("(wood_floor_d)", output);
		// Without a device, the ink bowl cannot be sampled and the cloth edge sits at 12 % instead
		// of 15 %.
		Assert.True(Logged("ink bowl could not be sampled"));
		Assert.True(Logged("continuous cloth edge at 12 % below native top"));
		Assert.False(Logged("Nomad native materials ready") || Logged("Nomad bark atlas"));
		NomadMaterials materials = Host.Wagon.GetComponent<NomadMaterials>();
		// Without a device, keys that get their own materials elsewhere return one shared
		// instance.
		Assert.Same(materials.Get("hide"), materials.Get("loxTips"));
		Assert.Same(materials.Get("bedBacking"), materials.Get("bedFur"));
		Assert.Same(materials.Get("floorWood5"), materials.Get("floorWood9"));
		// At least one roll UV lies outside 0.2–0.8, because the UVs are not remapped.
		Assert.Contains(Part("RearHideRoll").GetComponent<MeshFilter>().sharedMesh.uv, uv => uv.y < 0.2f || uv.y > 0.8f);
	}
}

/// <summary>
/// Checks the pure rules with hand-made inputs, without starting a host.
/// </summary>
public sealed class MotionRuleTests
{
	/// <summary>
	/// Stage 9 shows at 21 occupied slots but stage 10 does not. Stage 12 stays hidden even at 99,
	/// and so does stage -1.
	/// </summary>
	[Theory]
	[InlineData(9, 21, true)]
	[InlineData(10, 21, false)]
	[InlineData(12, 99, false)]
	[InlineData(-1, 5, false)]
	public void StageVisibilityTable(int stage, int occupied, bool visible) => Assert.Equal(visible, NomadCargoProgression.Visible(stage, occupied));

	[Theory]
	[InlineData(Heightmap.Biome.Mountain, true)]
	[InlineData(Heightmap.Biome.DeepNorth, true)]
	[InlineData(Heightmap.Biome.Meadows, false)]
	public void ColdBiomes(Heightmap.Biome biome, bool cold) => Assert.Equal(cold, NomadWeather.SnowBiome(biome));

	/// <summary>
	/// Snow needs cold, and then a part that is either uncovered or unsheltered. A part both
	/// covered and sheltered stays dry.
	/// </summary>
	[Theory]
	[InlineData(false, false, false, false)]
	[InlineData(true, true, true, false)]
	[InlineData(true, true, false, true)]
	[InlineData(true, false, true, true)]
	public void SnowNeedsColdAndExposure(bool cold, bool covered, bool sheltered, bool snow) => Assert.Equal(snow, NomadWeather.SnowAllowed(cold, covered, sheltered));

	[Theory]
	[InlineData(4f, false, 0.3f, 0.4f)]
	[InlineData(4f, true, 0.4f, 0.3f)]
	[InlineData(0.01f, false, 0.3f, 16f)]
	public void LogGrainIsStretchedToTheLogLength(float length, bool lengthIsU, float u, float v)
	{
		// The first vertex starts at UV (0.3, 0.8). With length 4 and the flag off it must become
		// (0.3, 0.4). With the flag on it must become (0.4, 0.3). With length 0.01 v must become
		// 16.
		Mesh mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, uv = new[] { new Vector2(0.3f, 0.8f), Vector2.zero, Vector2.zero }, triangles = new[] { 0, 1, 2 } };
		NomadWoodTexture.Map(mesh, lengthIsU, length);
		Assert.Equal(u, mesh.uv[0].x, 4);
		Assert.Equal(v, mesh.uv[0].y, 4);
	}

	[Fact]
	public void BannerClothHangsAlongApparentGravity()
	{
		// Straight-down gravity leaves the vertex unchanged. Gravity along +z must move (1, -2, 3)
		// to (1, 0, 5).
		Assert.Equal(new Vector3(1f, -2f, 3f), NomadBannerGravity.DeformVertex(new Vector3(1f, -2f, 3f), Vector3.down));
		Assert.Equal(new Vector3(1f, 0f, 5f), NomadBannerGravity.DeformVertex(new Vector3(1f, -2f, 3f), Vector3.forward));
	}

	[Fact]
	public void HidesAreMappedOntoTheSolidPartOfTheRugTexture()
	{
		Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
		// Pixel i sits at column i % 8 and row i / 8. Only the 4×4 block of columns and rows 2 to
		// 5 is opaque, which is UV 0.25 to 0.75 on each axis.
		texture.SetPixels(Enumerable.Range(0, 64).Select(i => new Color(1f, 1f, 1f, i % 8 >= 2 && i % 8 < 6 && i / 8 >= 2 && i / 8 < 6 ? 1f : 0f)).ToArray());
		texture.Apply();
		NomadTexturePixels pixels = new NomadTexturePixels(texture);
		Assert.Equal(new Vector2(0.5f, 0.5f), pixels.MapUV(new Vector2(0.5f, 0.5f), false, 0.5f));
		// The centre maps to itself, and u = 1 must land near the opaque block's right edge.
		Vector2 rim = pixels.MapUV(new Vector2(1f, 0.5f), false, 0.5f);
		Assert.InRange(rim.x, 0.72f, 0.75f);
		// With the flag set, v = 0 and v = 1 go to 0.2 and 0.8, and u = 0 and u = 1 go to the
		// block edges near 0.25 and 0.75.
		Assert.Equal((0.2f, 0.8f), (pixels.MapUV(Vector2.zero, true, 0.5f).y, pixels.MapUV(Vector2.one, true, 0.5f).y));
		Vector2 left = pixels.MapUV(new Vector2(0f, 0.5f), true, 0.5f), right = pixels.MapUV(new Vector2(1f, 0.5f), true, 0.5f);
		Assert.InRange(left.x, 0.25f, 0.27f);
		Assert.InRange(right.x, 0.73f, 0.75f);
		// A fully transparent texture gives the fallback: u = 1 maps to 0.5 + 0.49 × 0.9 = 0.941.
		texture.SetPixels(new Color[64]); texture.Apply();
		Assert.Equal(0.5f + 0.49f * 0.9f, new NomadTexturePixels(texture).MapUV(new Vector2(1f, 0.5f), false, 0.5f).x, 4);
	}
}
