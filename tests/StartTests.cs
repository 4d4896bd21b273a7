/*
 * Checks start-up: the settings and patches in the log, both wagon prefabs built and added to the
 * Hammer's piece table, placed wagons with their parts, a failing builder that is logged while the
 * rest still loads, and the borrowed camp released when the plug-in goes away. Each fact gets a
 * freshly started host from HostTest. Some facts then restart it or destroy scene objects.
 */
using System.Linq;
using HaldorWagonMod;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Tests;

public sealed class StartTests : HostTest
{
	[Fact]
	public void LoadBindsSettingsAppliesPatchesAndBuildsBothWagons()
	{
		// Setting values and the applied patch are read back from the log, and no warning
		// containing "failed" may appear.
		Assert.True(Logged("AllowHumanPulling=False FloatOnWater=True"));
		Assert.True(Logged("Patch applied: HaldorWagonMod.LoxWagonController+PersistHitchTarget"));
		Assert.True(Logged("Built Lox Wagon (LoxWagon)."));
		Assert.True(Logged("Nomad cabin and interactions initialized."));
		Assert.DoesNotContain(Log, l => l.StartsWith("Warning") && l.Contains("failed"));
		PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
		Assert.Contains(ZNetScene.instance.GetPrefab(HaldorWagonPlugin.FreightPrefab), hammer.m_pieces);
		Assert.Contains(ZNetScene.instance.GetPrefab(HaldorWagonPlugin.NomadPrefab), hammer.m_pieces);
	}

	[Fact]
	public void ANewWorldLoadRegistersTheWagonsBuiltOnce()
	{
		// Replacing the scene must leave each wagon in the Hammer table exactly once, with the
		// build line logged once.
		Object.DestroyImmediate(ZNetScene.instance.gameObject);
		GameHost.WakeScene();
		PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
		Assert.Single(hammer.m_pieces, p => p.name == HaldorWagonPlugin.FreightPrefab);
		Assert.Single(hammer.m_pieces, p => p.name == HaldorWagonPlugin.NomadPrefab);
		Assert.Contains(ZNetScene.instance.GetPrefab(HaldorWagonPlugin.FreightPrefab), hammer.m_pieces);
		Assert.Contains(ZNetScene.instance.GetPrefab(HaldorWagonPlugin.NomadPrefab), hammer.m_pieces);
		Assert.Single(Log, l => l.Contains("Built Lox Wagon (LoxWagon)."));
	}

	[Fact]
	public void PlacedWagonsAreLiveWithTheirParts()
	{
		// The freight wagon must be networked, with CargoAccess1 and an ArticulatedChassis.
		Do("place freight 0 0 0");
		Assert.True(Host.Wagon.GetComponent<ZNetView>().IsValid());
		Assert.NotNull(Host.Wagon.transform.Find("CargoAccess1"));
		Assert.NotNull(Host.Wagon.GetComponent<ArticulatedChassis>());
		Do("place nomad 10 0 0");
		// The Nomad wagon has no CargoAccess1 but has an ExpeditionCamp.
		Assert.Null(Host.Wagon.transform.Find("CargoAccess1"));
		Assert.NotNull(Host.Wagon.GetComponent<ExpeditionCamp>());
		Assert.Contains("LoxWagonNomad", Do("parts TravelBedAccess"));
	}

	[Fact]
	public void BuilderThatThrowsIsLoggedAndTheRestStands()
	{
		// Starting with Vendor_BlackForest must log failures for the model and the wheels while
		// the Nomad wagon is still built.
		Host.Start("Vendor_BlackForest");
		Assert.True(Logged("Lox Wagon: wagon model failed, the rest stands"));
		Assert.True(Logged("Lox Wagon: wheels failed, the rest stands"));
		Assert.True(Logged("Built Nomad Wagon (LoxWagonNomad)."));
		Do("place freight 0 0 0");
		Assert.NotNull(Host.Wagon.GetComponent<LoxWagonController>());
		// The freight wagon must still get its controller and a part named CargoAccess-1.
		Assert.NotNull(Host.Wagon.transform.Find("CargoAccess-1"));
	}

	[Fact]
	public void PluginGoingAwayReleasesTheBorrowedCamp()
	{
		ZoneSystem.ZoneLocation camp = ZoneSystem.instance.m_locations.Find(l => l.m_prefabName == "Hildir_camp");
		Assert.True(camp.m_prefab.IsLoaded);
		// Destroys the last loaded plug-in. The Hildir_camp prefab, loaded while the plug-in
		// lived, must be unloaded afterwards.
		Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.Plugins[^1].gameObject);
		Assert.False(camp.m_prefab.IsLoaded);
	}
}
