/*
 * xUnit tests that drive a scripted host with text commands and check the nomad wagon's cabin
 * features: cargo and rear-chest reach, the travel bed and its refusals, cover and comfort,
 * lanterns kept in the ZDO, coverings and banner cycling, the workbench, the map table, boarding
 * steps and idle footing. Each test passes command strings to Do, which returns the host's text
 * output. Assertions then check that output or inspect live objects reached through Host.Wagon,
 * Host.Player and Host.Cart. The helpers at the top find wagon parts by child name, lanterns by
 * channel and the wagon's ZDO, and give the player's position in the wagon's own frame.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HaldorWagonMod;
using UnityEngine;
using Xunit;

namespace Tests;

// Jobs 6-13 and 16: chest and side access, bed, shelter, lanterns, cover and banners, workbench, map table, steps, idle footing.
public sealed class CabinTests : HostTest
{
	/// <summary>
	/// True while the inventory GUI shows any container, so it tells whether a use opened one and
	/// whether a later step closed it again.
	/// </summary>
	private static bool Open => InventoryGui.instance.IsContainerOpen();
	/// <summary>
	/// Inactive children are searched too; First throws when no child has the name, so a renamed
	/// part fails the test at once instead of yielding null.
	/// </summary>
	private T Part<T>(string name) where T : Component => Host.Wagon.GetComponentsInChildren<Transform>(true).First(t => t.name == name).GetComponent<T>();
	/// <summary>
	/// Without the includeInactive flag only lanterns on active objects are found; First throws if
	/// none has the channel.
	/// </summary>
	private ExpeditionLantern Lantern(string channel) => Host.Wagon.GetComponentsInChildren<ExpeditionLantern>().First(l => l.Channel == channel);
	private ZDO Zdo => Host.Wagon.GetComponent<ZNetView>().GetZDO();
	/// <summary>
	/// The player's position in the wagon's local frame, so checks on footing hold while the wagon
	/// itself moves.
	/// </summary>
	private Vector3 Local => Host.Wagon.transform.InverseTransformPoint(Host.Player.transform.position);

	[Fact]
	public void ChestAndSideAccessOpenWithinReachAndStayOpenNearTheBody()
	{
		Do("place freight 0 0 0", "near CargoAccess1");
		Assert.Contains("hover: Cart ( Empty ) | [<color=yellow><b>E</b></color>] Open", Do("hover CargoAccess1"));
		Do("use CargoAccess1");
		Assert.True(Open);
		// Walking 20 m off and running 0.2 s must close the open container, so reach is checked
		// while it stays open, not only when it is opened.
		Do("player 0 0 -20", "run 0.2");
		Assert.False(Open);
		// Both hover and use happen from the far spot, so the hover text and the message both give
		// the distance refusal.
		string far = Do("hover CargoAccess-1", "use CargoAccess-1");
		Assert.Contains("hover: Cart | Move closer to open cargo", far);
		Assert.Contains("message: Move closer to open cargo.", far);
		Assert.False(Open);
		Do("place nomad 20 0 0");
		// Hovering the wagon's own collider shows only the name with nothing after it, and using
		// it reports False.
		Assert.Contains("hover: Nomad Wagon" + Environment.NewLine, Do("hover Collider"));
		Assert.Contains("use: False", Do("use Collider"));
		Do("near RearChestInventory", "use RearChestInventory", "player 20 0 6", "run 0.2");
		Assert.True(Open); // 6 m from the pivot, beside the rear of the body
		Do("player 20 0 -30", "run 0.2");
		Assert.False(Open);
	}

	[Fact]
	public void NomadBodyStaysClosedAfterChestUseAndOtherContainersKeepPivotDistance()
	{
		Do("place nomad 0 0 0", "near RearChestInventory", "use RearChestInventory");
		Assert.True(Open);
		InventoryGui.instance.Hide();
		// Once the chest has been used and the GUI hidden, the body's own Container still refuses,
		// so it does not reopen.
		Assert.False(Host.Wagon.GetComponent<Container>().Interact(Host.Player, false, false));
		Do("cart 0 0 -20", "player 0 1.5 -14.5"); // 2.6 m from the cart's collider, 5.7 m from its pivot
		// The cart opens from this spot, but the short run closes it, so the distance at which it
		// stays open is measured from the pivot, not the collider.
		Assert.True(Host.Cart.GetComponent<Container>().Interact(Host.Player, false, false));
		Do("run 0.1");
		Assert.False(Open);
	}

	[Fact]
	public void BedSleepsWhenParkedAtNightByAFireAndKeepsASleeperWhenTipped()
	{
		Assert.Contains("Lie Down", Do("place nomad 0 0 0", "near TravelBedAccess", "hover TravelBedAccess"));
		// time 0.9 and fire meet the night and fire checks that the theory below refuses one by
		// one; run 1.2 gives the sleep time to start.
		Do("time 0.9", "fire", "use TravelBedAccess", "run 1.2");
		Assert.True(Host.Player.IsSleeping());
		Assert.True(Logged("Expedition bed used; sleep=True"));
		// A sleeper stays attached through a 50 degree tip, unlike the awake player in the next
		// test.
		Do("tip 50", "run 0.3");
		Assert.True(Host.Player.IsAttached());
	}

	[Fact]
	public void LyingDownWorksWhileHitchedAndTippingThrowsTheWakingPlayerOut()
	{
		// The tamed lox is hitched by the plain use, then alt lies down on the bed while hitched.
		Do("place nomad 0 0 0", "lox tamed 0 0 -6", "player 0 0 -4", "use", "near TravelBedAccess", "alt TravelBedAccess");
		Assert.True(Host.Player.IsAttached());
		Assert.Equal(Part<ExpeditionUse>("TravelBedAccess").Anchor, Host.Player.GetAttachPoint());
		Do("tip 50", "run 0.3");
		Assert.False(Host.Player.IsAttached());
	}

	[Theory]
	[InlineData("time 0.3", "Cantsleep")]
	[InlineData("", "Bednofire")]
	[InlineData("fire|wet on", "Bedwet")]
	[InlineData("fire|lox wild 3 0 3", "Bedenemiesnearby")]
	[InlineData("fire|velocity 2 0 0", "Stop and unhitch the wagon before sleeping.")]
	[InlineData("fire|tip 50", "The wagon must be upright to use the bed.")]
	[InlineData("fire|player -0.72 1.62 -4.5", "Move closer to the bed.")]
	[InlineData("fire|occupy TravelBedAccess", "Bed is occupied.")]
	[InlineData("fire|near RearRollCoverToggle|use RearRollCoverToggle|near TravelBedAccess", "Bedneedroof")]
	[InlineData("fire|near RearRollCoverToggle|use RearRollCoverToggle|near TravelBedAccess|rock -0.72 9 -0.7 8", "Bedtooexposed")]
	public void BedRefusesWithItsMessage(string setup, string message)
	{
		// Setup rows are split on '|' and inserted after time 0.9 and before the use; for example
		// "fire|wet on" adds "fire" and "wet on". RemoveEmptyEntries makes the empty row add
		// nothing, which tests the no-fire case, and "time 0.3" overrides the night.
		string output = Do(new[] { "place nomad 0 0 0", "near TravelBedAccess", "time 0.9" }.Concat(setup.Split('|', StringSplitOptions.RemoveEmptyEntries)).Append("use TravelBedAccess").ToArray());
		Assert.Contains("message: " + message, output);
		Assert.False(Host.Player.IsAttached());
	}

	[Fact]
	public void CoveredCabinGivesFullShelterAndComfortFive()
	{
		Do("place nomad 0 0 0", "player 0 2.3 0.5", "run 1.5");
		Assert.Equal(1f, Host.Player.GetCoverPercentage());
		Assert.True(Host.Player.InShelter());
		Assert.True(Host.Player.GetComfortLevel() >= 5);
		// Removing the rear covering drops cover under 0.8 and loses shelter, yet comfort stays at
		// 5 or more.
		Do("near RearRollCoverToggle", "use RearRollCoverToggle", "player 0 2.3 0.5", "run 1.5");
		Assert.True(Host.Player.GetCoverPercentage() < .8f);
		Assert.False(Host.Player.InShelter());
		Assert.True(Host.Player.GetComfortLevel() >= 5);
		// Ten metres away from the wagon, comfort falls to 1.
		Do("player 0 0 -10", "run 1.5");
		Assert.Equal(1, Host.Player.GetComfortLevel());
	}

	[Fact]
	public void LeavingTheCabinRescansCoverAtOnceAndATippedCabinGivesNoComfort()
	{
		// run 0.05 is far shorter than the 1.5 s used to settle cover, so 0 shows cover is
		// rescanned on leaving.
		Do("place nomad 0 0 0", "player 0 2.3 0.5", "run 1.5", "player 0 0 -10", "run 0.05");
		Assert.Equal(0f, Host.Player.GetCoverPercentage());
		Do("tip 70");
		// The wagon is tipped, so the cabin spot is turned into world space through its transform.
		Vector3 inside = Host.Wagon.transform.TransformPoint(new Vector3(0f, 2.3f, .5f));
		Do(FormattableString.Invariant($"player {inside.x} {inside.y} {inside.z}"), "run 1.5");
		Assert.True(Host.Player.GetComfortLevel() < 5);
	}

	[Fact]
	public void LanternsToggleSeparatelyInTheZdoWithinReachOfTheLight()
	{
		Do("place nomad 0 0 0", "near LanternToggle_rear", "use LanternToggle_rear");
		ExpeditionLantern rear = Lantern("rear"), inside = Lantern("interior");
		Assert.False(rear.IsOn || rear.Lamp.enabled);
		// GetBool defaults to true here, so this passes only if the key is stored as false.
		Assert.False(Zdo.GetBool("lw_expedition_lantern_on".GetStableHashCode(), true));
		var block = new MaterialPropertyBlock();
		// Material slot 0 of at least one model renderer must carry a black emission once the
		// lantern is off.
		Assert.Contains(rear.ModelRenderers, r => { r.GetPropertyBlock(block, 0); return block.GetColor("_EmissionColor") == Color.black; });
		Assert.True(inside.IsOn && inside.Lamp.enabled && inside.CabinFill.enabled);
		// The 0.3 s wait keeps this press from counting as a double press, which the next test
		// shows is ignored.
		Do("run 0.3", "near LanternToggle_interior", "use LanternToggle_interior");
		Assert.False(inside.IsOn || inside.Lamp.enabled || inside.CabinFill.enabled);
		Assert.False(Zdo.GetBool("lw_expedition_lantern_interior_on".GetStableHashCode(), true));
		// The rear lantern is off, so staying off here means the use was refused at this distance.
		Do("run 0.3", "player 2.87 0.12 5.13", "use LanternToggle_rear"); // 3.45 m from its box, 3.84 m from the light
		Assert.False(rear.IsOn);
	}

	[Fact]
	public void LanternIgnoresADoublePressAndFollowsTheZdo()
	{
		// The interior lantern starts on, so two immediate presses leave it off: only the first
		// counts.
		Do("place nomad 0 0 0", "near LanternToggle_interior", "use LanternToggle_interior", "use LanternToggle_interior");
		Assert.False(Lantern("interior").IsOn);
		// Writing the ZDO directly and running briefly must switch the lamp on: the lantern
		// follows the ZDO.
		Zdo.Set("lw_expedition_lantern_interior_on".GetStableHashCode(), true);
		Do("run 0.05");
		Assert.True(Lantern("interior").Lamp.enabled);
	}

	[Fact]
	public void FurCoveringsToggleAndBannerCyclesThroughDonorsThenNone()
	{
		Do("place nomad 0 0 0", "near RearRollCoverToggle");
		var custom = Host.Wagon.GetComponent<NomadCustomization>();
		Assert.Contains("Remove Coverings", Do("hover RearRollCoverToggle", "use RearRollCoverToggle"));
		Assert.False(custom.CoverOn || custom.Cover.activeSelf);
		Do("near BannerSelector");
		// Four presses 0.3 s apart each record BannerId, plus "+" while Extension is shown; three
		// banners come before the empty id with the extension hidden.
		var seen = Enumerable.Range(0, 4).Select(_ => { Do("run 0.3", "use BannerSelector"); return custom.BannerId + (custom.Extension.activeSelf ? "+" : ""); }).ToArray();
		Assert.Equal(new[] { "piece_banner01+", "piece_banner02+", "piece_banner03+", "" }, seen);
		// World z of each mesh's bounds centre, compared to two decimals.
		Func<string, float> middle = name => { var f = Part<MeshFilter>(name); return f.transform.TransformPoint(f.sharedMesh.bounds.center).z; };
		Assert.Equal(middle("BannerPole"), middle("piece_banner02"), 2); // the cloth hangs centred on its pole
		Assert.Contains("Banner: None", Do("hover BannerSelector"));
	}

	[Fact]
	public void UnknownBannerShowsNoneAndCyclesToTheFirst()
	{
		Do("place nomad 0 0 0");
		// An id with no matching banner must show None and move to the first banner on the next
		// press.
		Zdo.Set("lw_nomad_banner".GetStableHashCode(), "piece_banner99");
		Do("run 0.05");
		var custom = Host.Wagon.GetComponent<NomadCustomization>();
		Assert.Equal("None", custom.BannerName);
		Assert.False(custom.Extension.activeSelf);
		Do("near BannerSelector", "use BannerSelector");
		Assert.Equal("piece_banner01", custom.BannerId);
		Assert.True(custom.Banners[0].activeSelf);
	}

	[Fact]
	public void WorkbenchCopiesTheNativeStationIsUsableUnderCoverAndSkipsStartOnAGhost()
	{
		Do("place nomad 0 0 0", "near NomadWorkbench");
		CraftingStation station = Part<CraftingStation>("NomadWorkbench"), native = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
		Assert.Equal((native.m_name, native.m_rangeBuild, native.m_craftRequireRoof), (station.m_name, station.m_rangeBuild, station.m_craftRequireRoof));
		// The native prefab's effect areas include inactive ones, and the copy's active areas must
		// have the same types in the same order.
		Assert.Equal(native.GetComponentsInChildren<EffectArea>(true).Select(e => e.m_type), station.GetComponentsInChildren<EffectArea>().Select(e => e.m_type));
		Assert.Contains(station, CraftingStation.GetAllStations());
		Assert.Contains("use: True", Do("use NomadWorkbench"));
		Assert.Same(station, Host.Player.GetCurrentCraftingStation());
		Assert.Contains("message: Stationneedroof", Do("near RearRollCoverToggle", "use RearRollCoverToggle", "near NomadWorkbench", "use NomadWorkbench"));
		// A ghost placement must register no crafting station.
		Assert.Contains("stations=0", Do("ghost nomad 30 0 0"));
	}

	[Fact]
	public void WorkbenchThatNeedsFireKeepsTheGameCheckUnderCover()
	{
		Do("place nomad 0 0 0", "near NomadWorkbench");
		// Raising the requirement at run time must bring back the game's fire refusal even under
		// cover.
		Part<CraftingStation>("NomadWorkbench").m_craftRequireFire = true;
		Assert.Contains("message: Needfire", Do("use NomadWorkbench"));
	}

	[Fact]
	public void MapTableSwitchesKeepTheMapInTheWagonZdo()
	{
		Do("place nomad 0 0 0", "near ReadSharedMap");
		Assert.Contains("Read map", Do("hover ReadSharedMap"));
		Assert.Contains("message: Mapnodata", Do("use ReadSharedMap"));
		Assert.Contains("message: Mapsaved", Do("use RecordDiscoveries"));
		Assert.NotEqual("", Zdo.GetString("data", ""));
		// The table has no ZNetView of its own, so the saved map sits in the wagon's ZDO "data"
		// checked above.
		Assert.Null(Part<MapTable>("NomadMapTable").GetComponent<ZNetView>());
		Assert.Contains("message: Mapsynced 0", Do("use ReadSharedMap"));
	}

	[Fact]
	public void MapTableTakesThePreferredModelOnceTheLocationLoads()
	{
		// A separate host with its own writer starts in Hildir_camp before that location is
		// loaded, so the fitted native table is used at first.
		var late = new Host(new StringWriter());
		late.Start("Hildir_camp");
		Assert.True(Logged("Nomad Hildir table model unavailable; fitted native cartography table retained."));
		late.Execute("place nomad 0 0 0");
		late.Execute("run 1");
		// The fallback child is captured before the location loads so it can be checked after it
		// is swapped.
		Transform table = late.Wagon.GetComponentInChildren<NomadCartography>().transform, fallback = table.Find("HildirMapTableNative");
		Assert.False(Logged("ready after location load"));
		late.Execute("location Hildir_camp");
		late.Execute("run 3");
		Assert.True(Logged("Nomad Hildir table native model ready after location load."));
		// Uses == rather than Assert.Null because a destroyed Unity object is still a live C#
		// reference.
		Assert.True(fallback == null);
		// A child with the same name is found again after the swap.
		Assert.NotNull(table.Find("HildirMapTableNative"));
	}

	[Fact]
	public void StepsPutThePlayerAboardWithTheWagonsVelocityUnlessTipped()
	{
		Assert.Contains("Climb Aboard", Do("place nomad 0 0 0", "velocity 0 0 2", "player 0 0 8", "hover RearBoarding", "use RearBoarding"));
		Assert.Equal(Part<Transform>("BoardingAnchor").position, Host.Player.transform.position);
		// Boarding copies the wagon's 0 0 2 velocity to the player.
		Assert.Equal(new Vector3(0, 0, 2), Host.Player.GetVelocity());
		Assert.Contains("message: The wagon must be upright to climb aboard.", Do("tip 60", "player 0 0 8", "use RearBoarding"));
	}

	[Fact]
	public void IdleFootingHoldsTheSpotUntilThePlayerMovesOrJumps()
	{
		// Only x is nudged while the wagon moves at 2 m/s, so an idle player must be held back at
		// local x 0, z 0.5.
		Do("place nomad 0 0 0", "player 0 2.3 0.5", "velocity 0 0 2", "run 0.5", "nudge 0.1 0 0", "run 0.5");
		Assert.Equal(0f, Local.x, 2);
		Assert.Equal(.5f, Local.z, 2);
		// After the jump the 0.1 nudge is kept, so jumping releases the held spot.
		Do("nudge 0.1 0 0", "jump 3", "run 0.5");
		Assert.Equal(.1f, Local.x, 2);
		// Walking moves the spot; after stopping, the player stays at local x 0.9 instead of
		// returning.
		Do("walk 1 0 0", "run 0.2", "walk 0 0 0", "run 0.5");
		Assert.Equal(.9f, Local.x, 2);
	}

	[Fact]
	public void IdleFootingLetsGoOfADriftBeyondThirtyCentimetres()
	{
		// A 0.4 drift exceeds the 0.3 m hold, so it is kept rather than pulled back.
		Do("place nomad 0 0 0", "player 0 2.3 0.5", "velocity 0 0 2", "run 0.5", "nudge 0.4 0 0", "run 0.5");
		Assert.Equal(.4f, Local.x, 2);
	}
}
