/*
 * Checks the articulated chassis of a placed wagon by driving the test host with command scripts
 * through Do, then reading the chassis rigidbodies directly or searching the host log with Logged.
 * A ghost preview must build no chassis parts, while a placed wagon gets six, each carrying the
 * recovery handle and joint events. Several tests move part poses on purpose before a command, so
 * that what the command restores or reports can be compared with a value saved earlier. Owner
 * handoff is tested by moving the lox owner away and back, then retaking the wagon's ZDO owner
 * before the next run.
 */
using System.Linq;
using HaldorWagonMod;
using UnityEngine;
using Xunit;

namespace Tests;

// The articulated chassis' own rules (hitching, righting refusals and floating are in HitchTests).
public sealed class ChassisTests : HostTest
{
	private ArticulatedChassis Chassis => Host.Wagon.GetComponent<ArticulatedChassis>();
	/// <summary>
	/// Turntable first, then carrier, then the wheels in the chassis' order; tests apply one
	/// assertion to every entry.
	/// </summary>
	private Rigidbody[] Parts => new[] { Chassis.Turntable, Chassis.Carrier }.Concat(Chassis.Wheels).ToArray();

	[Fact]
	public void GhostHasNoPartsAndAPlacedWagonHasSixWithTheRecoveryPrompt()
	{
		Assert.Contains("valid=False parts=0", Do("ghost freight 0 0 0"));
		Assert.True(Chassis.Preview);
		Assert.False(Chassis.PhysicsReady);
		Assert.DoesNotContain(Host.Wagon.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("Chassis"));
		string parts = Do("place freight 10 0 0", "parts Chassis");
		// Each of the six parts must show both components on its own line of the parts output, so
		// counting lines catches a part that lacks either one.
		Assert.Equal(6, parts.Split('\n').Count(l => l.Contains("WagonRecoveryHandle") && l.Contains("ChassisJointEvents")));
		Assert.True(Chassis.PhysicsReady);
		Assert.Contains("Right wagon", Do("hover ChassisWheel3"));
		// The rest pose is saved before the wheel and turntable are knocked out of place, so the
		// equality below shows that righting reset them.
		Vector3 rest = Chassis.Wheels[0].transform.localPosition;
		Chassis.Wheels[0].transform.localPosition += Vector3.one;
		Chassis.Turntable.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
		// The wagon was placed at x 10, so the player at x 13 stands three metres away when using
		// the alternate interaction on the carrier.
		Assert.Contains("message: Wagon righted.", Do("tip 120", "player 13 0 0", "alt ChassisCarrier"));
		// Righting puts the running gear back in its rest pose under the body.
		Assert.Equal(rest, Chassis.Wheels[0].transform.localPosition);
		// Only the magnitude of w is checked because q and -q are the same rotation; |w| of 1
		// means the turntable is back at identity.
		Assert.Equal(1f, Mathf.Abs(Chassis.Turntable.transform.localRotation.w), 4);
	}

	[Fact]
	public void HitchWaitsForTheChassisPhysicsAndKeepsItsTarget()
	{
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8");
		// Removing one wheel leaves the chassis physics incomplete, so use must not connect, yet
		// the chosen target still has to appear in state with joint=False.
		Object.DestroyImmediate(Chassis.Wheels[1].gameObject);
		Do("use", "run 1.5");
		Assert.True(Logged("connected=False"));
		Assert.Contains($"hitch target={Host.Lox.GetComponent<Character>().GetZDOID()} joint=False", Do("state"));
	}

	[Fact]
	public void BrokenJointAndSteeringShowInTheNextDetachLog()
	{
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "use", "run 0.1", "break ChassisWheel1");
		Assert.True(Logged($"Chassis joint broke wagon={Chassis.Identity} part=ChassisWheel1 force=60000"));
		// A known steering angle of -20 degrees lets the steer field of the detach line be
		// checked.
		Chassis.Turntable.transform.localRotation = Quaternion.Euler(0f, -20f, 0f);
		Do("use");
		// joints=5/6 with broken=ChassisWheel1@60000 shows the broken joint and its force are kept
		// and written on the next detach.
		Assert.Single(Log, l => l.Contains($"Chassis detach chassis={Chassis.Identity} preview=False ready=True joints=5/6 broken=ChassisWheel1@60000 steer=-20.0 ") && l.Contains("target=Lox"));
	}

	[Theory]
	[InlineData("solid", "Not enough clear space to right the wagon.")]
	[InlineData("trigger", "Wagon righted.")]
	[InlineData("lox", "Wagon righted.")]
	public void RightingRefusesOnlyAForeignSolidInTheBodyOrShaftSpace(string obstacle, string message)
	{
		Do("place freight 0 0 0", "player 3 0 0");
		if (obstacle == "lox") Do("lox wild 0 0 -4.4");
		else Do("rock 0.7 1.5 1 0.5");
		// As a trigger the same rock no longer blocks righting, which gives the second row's
		// success.
		if (obstacle == "trigger") Resources.FindObjectsOfTypeAll<BoxCollider>().Single(c => c.name == "HostRock").isTrigger = true;
		Assert.Contains("message: " + message, Do("tip 120", "alt ChassisWheel1"));
	}

	[Fact]
	public void NewOwnerContinuesFromThePublishedChassisState()
	{
		Do("place freight 0 0 0", "lox tamed 0 0 -6.8", "use", "run 0.1");
		Rigidbody turntable = Chassis.Turntable;
		turntable.transform.localRotation = Quaternion.Euler(0f, 15f, 0f);
		turntable.linearVelocity = new Vector3(0f, 0f, 1.5f);
		// The assignment returns the new local position, kept as the value the restored wheel must
		// match.
		Vector3 wheel = Chassis.Wheels[3].transform.localPosition += new Vector3(0f, 0.05f, 0f);
		Do("lox-owner 7", "run 0.05");
		Assert.All(Parts, p => Assert.True(p.isKinematic));
		// While another peer simulates, this copy drifts; taking the wagon back restores what was published.
		turntable.transform.localRotation = Quaternion.identity; turntable.linearVelocity = Vector3.zero;
		Chassis.Wheels[3].transform.localPosition = Vector3.zero;
		// The lox owner is set back to this peer and the wagon's ZDO owner is retaken, so the next
		// run restores from the published state.
		Do("lox-owner 1");
		Host.Wagon.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.GetUID());
		Do("run 0.05");
		Assert.True(Logged("Chassis restored from handoff wagon=" + Chassis.Identity));
		Assert.Equal(15f, turntable.transform.localEulerAngles.y, 3);
		Assert.Equal(1.5f, turntable.linearVelocity.z, 3);
		Assert.Equal(wheel, Chassis.Wheels[3].transform.localPosition);
		Assert.All(Parts, p => Assert.False(p.isKinematic));
	}
}
