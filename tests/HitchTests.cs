/*
 * Drives hitching, human pulling, righting and water forces through the test host, then checks
 * state output, log lines, the hitch joint, ZDO fields and the forces the rigidbodies last
 * received. Settings the default host does not use are applied by Restart, which writes a config
 * file into a fresh temporary folder, points the BepInEx config path there for one host start,
 * then restores the path and deletes the folder even if the start throws. Theory rows can carry a
 * whole setup as one string that Lines splits on semicolons.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HaldorWagonMod;
using UnityEngine;
using Xunit;

namespace Tests;

// Jobs 3, 4, 14 and 15: hitching a lox, human pulling, righting an overturned wagon, floating.
public sealed class HitchTests : HostTest
{
	private LoxWagonController Controller => Host.Wagon.GetComponent<LoxWagonController>();
	private Vagon Cart => Host.Wagon.GetComponent<Vagon>();
	private Rigidbody[] Parts => Host.Wagon.GetComponent<ArticulatedChassis>() is var c ? new[] { c.Turntable, c.Carrier }.Concat(c.Wheels).ToArray() : null;

	// Starts the host again with the given settings in the plug-in's config file, as a user would set them.
	private void Restart(string settings)
	{
		string saved = Paths.ConfigPath, dir = Path.Combine(Path.GetTempPath(), "hitch-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// Semicolons in settings become line breaks, so "A = 1;B = 2" writes two keys under one
		// [General] section.
		File.WriteAllText(Path.Combine(dir, "haldorwagonmod.cfg"), "[General]\n" + settings.Replace(";", "\n") + "\n");
		Paths.ConfigPath = dir;
		try { Host.Start(); }
		finally { Paths.ConfigPath = saved; Directory.Delete(dir, true); }
	}

	private string[] Lines(string script) => script.Split(';');

	[Fact]
	public void LoxHitchesUnhitchesAndDrawsTheRope()
	{
		// With no lox placed yet, use on the wagon reports the failed search as a message.
		Assert.Contains("message: No tamed lox nearby.", Do("place freight 0 0 0", "use"));
		Do("lox tamed 0 0 -6.8", "use", "run 0.1");
		ZDOID lox = Host.Lox.GetComponent<Character>().GetZDOID();
		Assert.Contains($"hitch target={lox} joint=True attached=True", Do("state"));
		Assert.Equal(Host.Lox.GetComponent<Rigidbody>(), Controller.HitchJoint.connectedBody);
		Assert.Equal(lox, Host.Wagon.GetComponent<ZNetView>().GetZDO().GetZDOID("lw_hitch_target"));
		LineRenderer rope = Host.Wagon.GetComponent<LineRenderer>();
		Assert.True(rope.enabled);
		// The rope's second point is the lox position plus the cart's line attach offset.
		Assert.Equal(Host.Lox.transform.position + Cart.m_lineAttachOffset, rope.GetPosition(1));
		Assert.True(Logged("Hitch result: lox=" + lox + " attached=True connected=True"));
		Do("use", "run 0.1");
		// Unhitching clears the target to the 0:0 id as well as the joint and the game's attached
		// flag.
		Assert.Contains("hitch target=0:0 joint=False attached=False", Do("state"));
		Assert.False(rope.enabled);
	}

	[Theory]
	[InlineData("lox wild 0 0 -6.8")]
	[InlineData("lox tamed 0 0 -13")]
	public void OnlyALiveTamedLoxWithin12MetresIsFound(string lox)
	{
		Do("place freight 0 0 0");
		// One row fails on tameness at the usual 6.8 m, the other on distance at 13 m.
		Do(Lines(lox));
		Assert.Contains("message: No tamed lox nearby.", Do("use"));
		Assert.False(Cart.IsAttached());
	}

	[Fact]
	public void TheGamesAttachDistanceStillDecidesWithinTheSearchRadius()
	{
		// At 10 m the lox is inside the search radius but the game's own attach check fails, so no
		// joint or target is left behind.
		Do("place freight 0 0 0", "lox tamed 0 0 -10", "use");
		Assert.True(Logged("connected=False"));
		Assert.Null(Controller.HitchJoint);
		Assert.Equal(ZDOID.None, Controller.HitchTarget);
		Assert.False(Cart.IsAttached());
	}

	[Theory]
	[InlineData("kill")]
	[InlineData("untame")]
	[InlineData("break LoxWagon(Clone)")]
	public void HitchEndsForGoodWhenTheLoxDiesIsUntamedOrTheJointBreaks(string cause)
	{
		// Each cause is followed by 1.5 s of simulation so the controller can notice it and clear
		// the hitch.
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "use", "run 0.1", cause, "run 1.5");
		Assert.Contains("hitch target=0:0 joint=False attached=False", Do("state"));
	}

	[Fact]
	public void AuthorityFollowsTheLoxOwnerAndTheRopeStaysOnTheStoredTarget()
	{
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "use", "run 0.1", "lox-owner 7", "run 0.1");
		ZNetView net = Host.Wagon.GetComponent<ZNetView>();
		Assert.Equal(7, net.GetZDO().GetOwner());
		Assert.Null(Controller.HitchJoint);
		Assert.Equal(Host.Lox.GetComponent<Character>().GetZDOID(), Controller.HitchTarget);
		// The published chassis state must split into 6 × 13 = 78 comma-separated fields.
		Assert.Equal(6 * 13, net.GetZDO().GetString("lw_chassis_state", "").Split(',').Length);
		Assert.True(Logged("Hitch authority handed to lox owner"));
		// While another peer owns the wagon, every chassis part is kinematic, yet the rope stays
		// drawn to the stored target.
		Assert.True(Parts.All(p => p.isKinematic));
		Assert.True(Host.Wagon.GetComponent<LineRenderer>().enabled);
	}

	[Fact]
	public void AnotherCartsAttachAndDetachLeaveTheHitchAlone()
	{
		// A second, ordinary cart is placed 10 m away with the player at its hitch point, so its
		// use attaches and a second use detaches while the wagon's hitch is checked after each.
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "use", "cart 10 0 0", "player 10 0.45 -6.8");
		Assert.Contains("cart use: True attached=True", Do("cart use", "run 0.1"));
		Assert.Contains("joint=True attached=True", Do("state"));
		Assert.Contains("cart use: True attached=False", Do("cart use", "run 0.1"));
		Assert.Contains("joint=True attached=True", Do("state"));
	}

	[Fact]
	public void LoxAndWagonIgnoreEachOtherOnlyWhileHitched()
	{
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8");
		Collider lox = Host.Lox.GetComponent<Collider>(), body = Host.Wagon.GetComponentsInChildren<Collider>().First(c => !c.isTrigger && c.enabled);
		// Collision between body and lox is switched on first, so the ignore seen after hitching
		// comes from the hitch itself.
		Physics.IgnoreCollision(body, lox, false);
		Do("use", "run 0.1");
		Assert.True(Physics.GetIgnoreCollision(body, lox));
		Do("use", "run 0.1");
		Assert.False(Physics.GetIgnoreCollision(body, lox));
	}

	[Fact]
	public void MassChangesFromTheCargoAreReportedOnce()
	{
		Do("place freight 0 0 0", "put Wood 10", "run 1.1", "run 1.1");
		// Wood 10 raises inventoryWeight from 0 to 5 and totalMass from 20 to 25 with cargoFactor
		// 1; exactly these two lines show the second 1.1 s run reports nothing new.
		Assert.Equal(new[] { "inventoryWeight=0 baseMass=20 cargoFactor=1 totalMass=20", "inventoryWeight=5 baseMass=20 cargoFactor=1 totalMass=25" },
			Log.Where(l => l.Contains("Wagon mass")).Select(l => l.Substring(l.IndexOf("inventoryWeight="))));
	}

	[Fact]
	public void HumanPullingUsesTheGamesPullingWithTraceAndCleanup()
	{
		Restart("AllowHumanPulling = true");
		Assert.True(Logged("AllowHumanPulling=True"));
		// From 12 m the game's position check refuses the player, and both the request and the
		// refusal are logged.
		Assert.Contains("message: Not in the right position", Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "player 0 0 -12", "use"));
		Assert.True(Logged("Player hitch requested:") && Logged("Hitch CanAttach rejected:"));
		// At 6.8 m in front and 0.45 m up the player is accepted, and the trace line follows after
		// one second.
		Do("player 0 0.45 -6.8", "use", "run 1.1");
		Assert.Equal(Host.Player.gameObject, Controller.HitchJoint.connectedBody.gameObject);
		Assert.True(Logged("Hitch after 1s: target=" + Host.Player.GetZDOID() + " attached=True joint=True"));
		Do("kill player", "run 0.1");
		Assert.True(Logged("Hitch cleanup reason=character dead"));
		Assert.Contains("hitch target=0:0 joint=False attached=False", Do("state"));
	}

	[Fact]
	public void HumanPullingCleansUpABrokenJointAndDetachesByUse()
	{
		Restart("AllowHumanPulling = true");
		Do("place freight 0 0 0", "player 0 0.45 -6.8", "use", "run 0.1", "break LoxWagon(Clone)", "run 0.1");
		// Breaking the hitch joint logs force 10000, then cleanup finds the joint missing and the
		// game detaches.
		Assert.True(Logged("Wagon OnJointBreak: force=10000") && Logged("Hitch cleanup reason=joint missing"));
		Assert.False(Cart.IsAttached());
		// After cleanup, use hitches again and a further use detaches normally.
		Do("use", "run 0.1");
		Assert.Contains("joint=True attached=True", Do("state"));
		Do("use", "run 0.1");
		Assert.Contains("hitch target=0:0 joint=False attached=False", Do("state"));
	}

	[Fact]
	public void TheGamesDropOfAFarPullerIsTracedOnlyWithinFiveSecondsOfTheRequest()
	{
		Restart("AllowHumanPulling = true");
		Do("place freight 0 0 0", "player 0 0.45 -6.8", "use", "run 0.1", "player 0 0.45 -12", "run 0.1");
		Assert.Single(Log, l => l.Contains("Hitch CanAttach rejected:") && l.Contains("joint=True"));
		Assert.False(Cart.IsAttached());
		// The first drop came 0.1 s after its request and was traced; this second drop follows a
		// 5.1 s wait, so it adds no rejection line, though both drops write a detach line, two in
		// all.
		Do("player 0 0.45 -6.8", "use", "run 5.1", "player 0 0.45 -12", "run 0.1");
		Assert.Single(Log, l => l.Contains("Hitch CanAttach rejected:"));
		Assert.False(Cart.IsAttached());
		Assert.Equal(2, Log.Count(l => l.Contains("Chassis detach")));
	}

	[Fact]
	public void OverturnedWagonIsRightedUprightAboveTheGround()
	{
		Assert.Contains("alt: False", Do("place freight 0 0 0", "alt ChassisWheel1"));
		Assert.Contains("message: Wagon righted.", Do("tip 120", "player 3 0 0", "alt ChassisWheel1"));
		// Righting sets the wagon at y 0.22 over ground at 0, upright, with every part above that
		// height.
		Assert.Equal(new Vector3(0f, 0.22f, 0f), Host.Wagon.transform.position);
		Assert.True(Host.Wagon.transform.up.y > 0.999f);
		Assert.True(Parts.All(p => p.transform.position.y > 0.22f));
	}

	[Theory]
	[InlineData("place freight 0 0 0;lox tamed 0 0 -6.8;use;player 3 0 0", "Detach the wagon before righting it.")]
	[InlineData("place nomad 0 0 0;fire;near TravelBedAccess;use TravelBedAccess", "Nearby riders and passengers must dismount first.")]
	[InlineData("place freight 0 0 0;player 3 0 0;velocity 2 0 0", "Wait for the wagon to stop moving.")]
	[InlineData("place freight 0 0 0;player 3 0 0;ground -20", "No safe, solid footing here.")]
	[InlineData("place freight 0 0 0;player 3 0 0;rock 1.45 1.5 2 1", "Ground is too uneven to right the wagon here.")]
	[InlineData("place freight 0 6 0;player 3 6 0", "No safe recovery position nearby.")]
	public void RightingRefusesWithItsReason(string setup, string message)
	{
		// Each row builds one blocked case; after refusal the wagon must still be tipped, with
		// up.y below zero.
		Do(Lines(setup));
		string output = Do("tip 120", "alt ChassisWheel1");
		Assert.Contains("message: " + message, output);
		Assert.True(Host.Wagon.transform.up.y < 0f);
		// A second request within a second is taken but not sent again.
		Assert.DoesNotContain("message:", Do("alt ChassisWheel1"));
	}

	[Fact]
	public void RightingRefusesAnUprightWagonAndUnreadyPhysicsOnTheOwner()
	{
		Do("place freight 0 0 0", "player 3 0 0");
		ZNetView net = Host.Wagon.GetComponent<ZNetView>();
		// A request sent while the wagon was still tipped reaches the owner after it stands again.
		net.InvokeRPC("lw_right_wagon", Host.Player.GetZDOID());
		Assert.Contains("Wagon is already upright.", Player.StubMessages);
		// Destroying the third entry of Parts, the first wheel, makes the owner's physics check
		// fail once the wagon is tipped.
		UnityEngine.Object.DestroyImmediate(Parts[2].gameObject);
		Assert.Contains("message: Wagon physics is not ready. Try again shortly.", Do("tip 120", "run 1.1", "alt ChassisWheel2"));
	}

	[Theory]
	[InlineData("FloatOnWater = true", 10f, 392.4f)]
	[InlineData("FloatOnWater = true", 1f, 0f)]
	[InlineData("FloatOnWater = false", 10f, 0f)]
	public void BuoyancyLiftsOnlyASubmergedHullWithTheSettingOn(string setting, float water, float lift)
	{
		Restart(setting);
		Do("place freight 0 0 0", "water " + water, "run 0.02");
		// With water at 10 the body of mass 20 gets 20 × 9.81 × 2 = 392.4 upward and each part
		// twice its own weight; at 1 m or with the setting off no lift is given.
		Assert.Equal(lift, Host.Wagon.GetComponent<Rigidbody>().StubLastForce.y, 1);
		Assert.All(Parts, p => Assert.Equal(lift > 0f ? p.mass * 9.81f * 2f : 0f, p.StubLastForce.y, 1));
	}

	[Fact]
	public void WaterDragsAgainstTheHullsMotion()
	{
		Do("place freight 0 0 0", "water 2", "velocity 2 0 0", "run 0.02");
		Vector3 force = Host.Wagon.GetComponent<Rigidbody>().StubLastForce;
		// At 2 m/s along x, water pushes back by more than 10 along x and also lifts the hull by
		// more than 100.
		Assert.True(force.x < -10f && force.y > 100f, force.ToString());
	}
}
