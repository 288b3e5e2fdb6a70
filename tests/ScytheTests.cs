/*
 * Exercises the scythe: a held shaft whose model rolls about shaftAxis so the blade lies on one
 * side or the other. E flips the blade. Blade maps a model-space point to world space for the
 * upright toggle-off pose. UnderTheEdge and Pull place a target beneath the edge and drive the
 * shaft along −shaftAxis. Cuts are checked through health, push velocity, battery bars, sounds,
 * dummy payloads, logs and sent RPCs. Each test builds a fresh Host, so settings, players and
 * health start anew.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EltaLia.Tests;

public class ScytheTests
{
    // The blade points along +x of an upright scythe (toggle off): a point of the blade given in
    // the model, in the world.
    private static Vector3 Blade(Scythe s, Vector3 model) =>
        s.transform.TransformPoint(s.modelBottom + Quaternion.AngleAxis(90f, s.shaftAxis) * s.modelRotation * model);

    private static Scythe HeldScythe()
    {
        Scythe scythe = GameHost.Spawn("Scythe", new Vector3(0f, 1f, 1.5f)).GetComponent<Scythe>();
        PhysGrabber.instance.OverrideGrab(scythe.GetComponent<PhysGrabObject>(), 0.3f, false);
        Engine.RunFrame();
        return scythe;
    }

    // Something whose top is 12 cm under the blade's edge, level with its middle.
    private static void UnderTheEdge(Scythe s, Transform target, float height) =>
        target.position = Blade(s, new Vector3(0f, 1.70f, 0.49f)) - Vector3.up * height;

    /// <summary>
    /// Sets the whole body's velocity along the shaft's negative axis in world space. A speed of 0
    /// stops it.
    /// </summary>
    private static void Pull(Scythe s, float speed) => s.GetComponent<Rigidbody>().linearVelocity = s.transform.TransformDirection(-s.shaftAxis) * speed;

    [Fact]
    public void TheBladeStartsOnTheStoredSideFlipsOnEAndTheBalanceFollowsTheSetting()
    {
        using var host = new Host(level: true);
        Scythe scythe = GameHost.Spawn("Scythe", new Vector3(0f, 1f, 1.5f)).GetComponent<Scythe>();
        scythe.GetComponent<ItemToggle>().toggleState = true;
        PhysGrabber.instance.OverrideGrab(scythe.GetComponent<PhysGrabObject>(), 0.3f, false);
        Engine.RunFrame();
        Quaternion Side(float roll) => Quaternion.AngleAxis(roll, scythe.shaftAxis) * scythe.modelRotation;
        // With the toggle stored on, the model starts rolled −90° and no flip is logged.
        Assert.Equal(0f, Quaternion.Angle(Side(-90f), scythe.model.localRotation), 2);
        Assert.DoesNotContain("blade flipped", host.Log);
        Transform swingPoint = scythe.transform.Find("Swing Point");
        Vector3 Tip(float roll) => scythe.transform.TransformPoint(scythe.modelBottom + Side(roll) * new Vector3(0f, 1.665f, 1.02f));
        Host.Near(Tip(-90f), swingPoint.position);

        GameHost.Press(InputKey.Interact);
        Engine.RunFrame();
        Assert.False(scythe.GetComponent<ItemToggle>().toggleState);
        // One 0.02 s frame turns the roll by 540 × 0.02 = 10.8°, so the blade flips at 540°/s.
        Assert.Equal(0f, Quaternion.Angle(Side(-90f + 540f * 0.02f), scythe.model.localRotation), 2);
        // 180° at 540°/s takes 1/3 s, after which the roll rests at +90°.
        Engine.RunSeconds(1f / 3f);
        Assert.Equal(0f, Quaternion.Angle(Side(90f), scythe.model.localRotation), 2);
        // The blade's collider follows the model's roll, using the builder's tilt and box centre.
        Assert.Equal(0f, Quaternion.Angle(scythe.transform.rotation * Side(90f) * ScytheBuilder.BladeBoxTilt, scythe.bladeCollider.rotation), 2);
        Host.Near(scythe.transform.TransformPoint(scythe.modelBottom + Side(90f) * ScytheBuilder.BladeBoxCentre), scythe.bladeCollider.position);
        Assert.Contains("Scythe: blade flipped to the + side.", host.Log);
        Host.Near(Tip(90f), swingPoint.position);

        Rigidbody body = scythe.GetComponent<Rigidbody>();
        // The centre of mass lies along the shaft from the grip by ScytheBalance, 0.5 by default.
        // A changed setting applies after one frame.
        Host.Near(scythe.gripPoint + scythe.shaftAxis * 0.5f, body.centerOfMass);
        Settings.ScytheBalance.Value = 1.5f;
        Engine.RunFrame();
        Host.Near(scythe.gripPoint + scythe.shaftAxis * 1.5f, body.centerOfMass);
    }

    [Fact]
    public void PullingTheEdgeThroughTheEnemyCutsItOnceUsingABar()
    {
        using var host = new Host(level: true);
        Scythe scythe = HeldScythe();
        UnderTheEdge(scythe, GameHost.Enemy.transform, 1.6f + 0.12f);
        Pull(scythe, 3f);
        Engine.RunFrames(5);

        Assert.Equal(1000 - 150, GameHost.Enemy.GetComponent<EnemyHealth>().health);
        Host.Near(Vector3.down * 3f * 1.5f / 5f, GameHost.Enemy.GetComponentInChildren<Rigidbody>().linearVelocity);
        ItemBattery battery = scythe.GetComponent<ItemBattery>();
        // One cut costs one of 12 bars (100/12) and sets showTimer to 2.
        Assert.Equal((100f - 100f / 12f, 2f), (battery.batteryLife, battery.showTimer));
        var played = Assert.Single(Sound.Played);
        Assert.Equal("scythe_slice", played.clip.name);
        // The slice sound plays at the enemy's top, 1.5 to 1.61 m above its base.
        Assert.InRange(played.position.y, GameHost.Enemy.transform.position.y + 1.5f, GameHost.Enemy.transform.position.y + 1.61f);
        Assert.Contains("Scythe cut Enemy: pulled at 3.0 m/s, 150 damage.", host.Log);
    }

    [Fact]
    public void ASlowPullOrAnEmptyBatteryCutsNothingAndTheDummyGetsItsPayload()
    {
        using var host = new Host(level: true);
        Scythe scythe = HeldScythe();
        UnderTheEdge(scythe, GameHost.Enemy.transform, 1.6f + 0.12f);
        Pull(scythe, 1.5f);
        Engine.RunFrame();
        // 1.5 m/s is below MinPullSpeed 2.0, so nothing is cut and only a log line is written.
        Assert.Contains("Scythe: 1.5 m/s pull on Enemy was too slow (MinPullSpeed 2.0).", host.Log);

        // The near-miss log holds the next one back 0.3 s.
        Pull(scythe, 0f);
        Engine.RunSeconds(0.3f);
        UnderTheEdge(scythe, GameHost.Enemy.transform, 1.6f + 0.12f);
        // Even at full speed an empty battery cuts nothing and plays no sound.
        scythe.GetComponent<ItemBattery>().batteryLife = 0f;
        Pull(scythe, 3f);
        Engine.RunFrame();
        Assert.Equal(1000, GameHost.Enemy.GetComponent<EnemyHealth>().health);
        Assert.Contains("Scythe: out of charge, no cut.", host.Log);
        Assert.Empty(Sound.Played);

        scythe.GetComponent<ItemBattery>().batteryLife = 100f;
        // The enemy is moved 9 m away so only the dummy is under the edge.
        GameHost.Enemy.transform.position = new Vector3(0f, 0f, 9f);
        UnderTheEdge(scythe, GameHost.Dummy.transform, 1.8f + 0.12f);
        Engine.RunFrame();
        Assert.Equal(new[] { 150f, 0f, -1f, 0f, 4.5f }, Assert.Single(GameHost.Dummy.hits).Select(v => System.MathF.Round(v, 3)));
    }

    [Fact]
    public void FriendlyFireCutsAnotherPlayerButNeverTheHolder()
    {
        using var host = new Host(level: true);
        PlayerAvatar other = GameHost.AddPlayer("Other", Vector3.zero);
        Scythe scythe = HeldScythe();
        Vector3 edge = Blade(scythe, new Vector3(0f, 1.824f, 0.49f));
        // The holder and the other player both stand 1 m under the edge. Only the other is cut,
        // down to 0.
        other.transform.position = GameHost.Player.transform.position = edge - Vector3.up;
        Pull(scythe, 3f);
        Engine.RunFrame();
        Assert.Equal((0, 100), (other.playerHealth.health, GameHost.Player.playerHealth.health));
        Assert.Contains("Scythe cut Other", host.Log);
    }

    [Fact]
    public void InMultiplayerTheMasterSendsTheBarAndTheSliceAndIgnoresOtherSenders()
    {
        using var host = new Host(level: true);
        GameHost.Multiplayer = true;
        Scythe scythe = HeldScythe();
        UnderTheEdge(scythe, GameHost.Enemy.transform, 1.6f + 0.12f);
        Pull(scythe, 3f);
        Engine.RunFrame();
        // The master sends the battery use first and the slice second, both to all players.
        Assert.Equal(new[] { ("HMWPScytheUseRPC", RpcTarget.All), ("HMWPScytheSliceRPC", RpcTarget.All) }, PhotonNetwork.Sent.Select(s => (s.method, s.target)));
        Assert.Equal(100f - 100f / 12f, scythe.GetComponent<ItemBattery>().batteryLife);
        Assert.Single(Sound.Played);

        // As a non-master, incoming use and slice RPCs change neither the battery nor the sounds.
        PhotonNetwork.LocalPlayer.IsMasterClient = false;
        scythe.GetComponent<PhotonView>().RPC("HMWPScytheUseRPC", RpcTarget.All);
        scythe.GetComponent<PhotonView>().RPC("HMWPScytheSliceRPC", RpcTarget.All, Vector3.zero);
        Assert.Equal(100f - 100f / 12f, scythe.GetComponent<ItemBattery>().batteryLife);
        Assert.Single(Sound.Played);
    }

    [Fact]
    public void TheScrollSwingIsSkippedUpwardsAndPlaysTheScythesSwingDownwards()
    {
        using var host = new Host(level: true);
        Scythe scythe = HeldScythe();
        ItemMelee melee = scythe.GetComponent<ItemMelee>();
        // Upward (1) plays nothing. Downward (−1) plays the scythe's swing at a point 1.95 m up
        // the model, then the bat's own swing.
        melee.ScrollSwingStartRPC(1);
        Assert.Empty(Sound.Played);
        melee.ScrollSwingStartRPC(-1);
        Assert.Equal(new[] { "scythe_swing", "Baseball Bat Swing" }, Sound.Played.Select(p => p.clip.name));
        Host.Near(scythe.transform.TransformPoint(scythe.modelBottom + new Vector3(0f, 1.95f, 0f)), Sound.Played[0].position);

        GameHost.Multiplayer = true;
        melee.ScrollSwingStartRPC(-1);
        Assert.Contains(("HMWPScytheSwingRPC", RpcTarget.All), PhotonNetwork.Sent.Select(s => (s.method, s.target)));

        Sound.Played.Clear();
        // A plain bat plays its own swing in both directions, so the scythe's handling leaves it
        // unchanged.
        ItemMelee bat = Object.Instantiate(Resources.Load<GameObject>(GameHost.BatPath)).GetComponent<ItemMelee>();
        bat.ScrollSwingStartRPC(1);
        bat.ScrollSwingStartRPC(-1);
        Assert.Equal(new[] { "Baseball Bat Swing", "Baseball Bat Swing" }, Sound.Played.Select(p => p.clip.name));
    }
}
