using System.Collections.Generic;
using System.Linq;
using HaldorWagonMod;
using UnityEngine;
using Xunit;

namespace Tests;

// The freight load: stages by fill percentage, their dressing and their settled collision boxes.
public sealed class CargoTests : HostTest
{
	private static readonly string[] Stages = { "CargoAt1Percent", "CargoAt10Percent", "CargoAt20Percent", "CargoAt40Percent", "CargoAt60Percent", "CargoAt80Percent", "CargoAt95Percent" };
	private Transform Stage(int i) => Host.Wagon.transform.Find("WagonVisibleCargo/" + Stages[i]);

	[Fact]
	public void LoadStagesFollowTheShareOfOccupiedSlots()
	{
		Do("place freight 0 0 0");
		// 32 slots: each threshold is first reached at the second count of its pair.
		int held = 0;
		foreach (var (slots, shown) in new[] { (0, 0), (1, 1), (3, 1), (4, 2), (6, 2), (7, 3), (12, 3), (13, 4), (19, 4), (20, 5), (25, 5), (26, 6), (30, 6), (31, 7), (32, 7), (12, 3) })
		{
			Do(slots > held ? $"put ShieldWood {slots - held}" : $"take ShieldWood {held - slots}", "run 0.05");
			held = slots;
			Assert.EndsWith("active stages: " + string.Join(", ", Stages.Take(shown)), Do("state").Split('\n').First(l => l.StartsWith("active stages:")));
		}
	}

	[Fact]
	public void FullLoadCarriesCanvasHidesAndLashingsAndEachStageItsHulls()
	{
		Do("place freight 0 0 0", "put ShieldWood 31", "run 0.05");
		Transform full = Stage(6);
		Transform canvas = full.Find("FullLoadCanvas");
		Assert.True(canvas.GetComponent<MeshRenderer>().enabled);
		Assert.Equal(8, canvas.Find("NativeLoxFur").GetComponentsInChildren<MeshRenderer>().Count(r => r.sharedMaterial.shader.name == "Custom/Rug"));
		Assert.Equal(4, full.Cast<Transform>().Count(t => t.name.StartsWith("HempLashing")));
		Assert.Equal(8, full.Cast<Transform>().Count(t => t.name.StartsWith("RailWrap")));
		for (int i = 0; i < 7; i++)
		{
			MeshCollider[] hulls = Stage(i).GetComponentsInChildren<MeshCollider>();
			Assert.Equal(CargoLayout.Items.Count(item => item.Stage == i), hulls.Length);
			Assert.All(hulls, h => Assert.True(h.convex && h.enabled && h.GetComponent<WagonLoadCollision>() != null));
		}
		// A shown hull ignores the chassis parts, so loading never pushes the running gear.
		Collider hull = Stage(0).GetComponentInChildren<MeshCollider>();
		Assert.True(Physics.GetIgnoreCollision(hull, Host.Wagon.transform.Find("ChassisWheel1").GetComponent<Collider>()));
	}

	[Fact]
	public void NomadHidesTheFreightLoadAndStopsItsStages()
	{
		Do("place nomad 0 0 0", "put ShieldWood 31", "run 0.05");
		Assert.Empty(Host.Wagon.GetComponent<Vagon>().m_loadVis);
		Transform load = Host.Wagon.transform.Find("WagonVisibleCargo");
		Assert.All(Enumerable.Range(0, 7), i => Assert.False(Stage(i).gameObject.activeSelf));
		Assert.All(load.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
	}

	private static Vector3[] Box(float x, float y, float size, float tilt = 0f)
	{
		var corners = new Vector3[8];
		for (int i = 0; i < 8; i++)
			corners[i] = new Vector3(x, y, 0f) + Quaternion.Euler(0f, 0f, tilt) * (new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1) * (size / 2f));
		return corners;
	}

	private static float Drop(Vector3[] box, params Vector3[][] below) => CargoContact.Drop(new List<Vector3[]> { box }, below.Select(b => new List<Vector3[]> { b }));

	// The support box spans x -0.7..-0.3 and y 2.4..2.8; the 0.4 m mover is centred at (x, y).
	[Theory]
	[InlineData(0f, 3.2f, 1.0443f)]  // beside the support: falls to the floor (1.9437 under its corners at x = ±0.2) less 1.2 cm
	[InlineData(0f, 5f, 1.5f)]       // never more than 1.5 m
	[InlineData(1.2f, 2.1f, 0f)]     // already below the sloped floor: stays
	[InlineData(-0.5f, 3.5f, 0.497f)] // over the support: stops 3 mm above its top
	[InlineData(-0.5f, 2.7f, 0f)]    // overlapping the support already: no drop
	public void DropStopsAtTheFloorOrTheFirstBoxBelow(float x, float y, float expected)
	{
		Assert.Equal(expected, Drop(Box(x, y, 0.4f), Box(-0.5f, 2.6f, 0.4f)), 3);
	}

	[Fact]
	public void DropMeetsATiltedBoxAtItsTopEdge()
	{
		// A 0.4 box turned 45° about z has its top edge at 2.6 + 0.283; a flat box above it stops 3 mm over that edge.
		Assert.Equal(3.2f - 2.6f - 0.2f * Mathf.Sqrt(2f) - 0.003f, Drop(Box(0f, 3.4f, 0.4f), Box(0f, 2.6f, 0.4f, 45f)), 3);
	}

	[Fact]
	public void EachHullRestsOnTheFloorOrALowerBoxAndItsPropSitsOnIt()
	{
		Do("place freight 0 0 0");
		var settled = new List<Vector3[]>();
		for (int i = 0; i < 7; i++)
		{
			Transform stage = Stage(i);
			MeshCollider[] hulls = stage.GetComponentsInChildren<MeshCollider>(true);
			Transform[] props = stage.Cast<Transform>().Where(t => t.name.EndsWith("_Cargo")).ToArray();
			for (int n = 0; n < hulls.Length; n++)
			{
				Vector3[] box = hulls[n].sharedMesh.vertices;
				// Raised by 10 cm it falls back by exactly that: neither floating nor sunk into the floor or a box below.
				Vector3[] raised = box.Select(v => v + Vector3.up * 0.1f).ToArray();
				Assert.Equal(0.1f, CargoContact.Drop(new List<Vector3[]> { raised }, settled.Select(b => new List<Vector3[]> { b })), 3);
				Assert.True(Vector3.Distance(hulls[n].sharedMesh.bounds.center, props[n].localPosition) < 1e-3f, $"{props[n].name} off its hull in {stage.name}");
				settled.Add(box);
			}
		}
		Assert.Equal(CargoLayout.Items.Length, settled.Count);
	}
}
