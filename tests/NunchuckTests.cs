/*
 * Exercises the nunchuck: a held item and a separate free-end rigidbody joined by a
 * ConfigurableJoint, with chain links strung between them. Spawn runs one frame so the free end
 * exists. Tests then place the enemy, dummy, a wall or players near the free end and give it a
 * velocity. Each hit is judged from that speed through Nunchuck.DamageFor. MinDamage, stunning,
 * battery wear and the per-target cooldown are checked through health, logs, sounds and battery
 * life. HitReach = 0 in several configs leaves only real contact, while the graze test uses the
 * default reach to hit from 5 cm.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EltaLia.Tests;

public class NunchuckTests
{
    // The spawned nunchuck after its first frame, and its free end's body.
    private static (Nunchuck nc, Rigidbody free) Spawn(Vector3 at)
    {
        GameObject item = GameHost.Spawn("Nunchuck", at);
        Engine.RunFrame();
        // Single requires exactly one free end. Inactive objects are included because the chain
        // can be hidden.
        NunchuckFreeEnd end = Object.FindObjectsByType<NunchuckFreeEnd>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
        return (item.GetComponent<Nunchuck>(), end.GetComponent<Rigidbody>());
    }

    private static EnemyHealth EnemyHealth => GameHost.Enemy.GetComponent<EnemyHealth>();
    private static Rigidbody EnemyBody => GameHost.Enemy.GetComponentInChildren<Rigidbody>();

    // Puts the enemy's 0.8 m box just ahead (+z) of the free handle, the given gap from its surface.
    private static void EnemyAhead(Rigidbody free, float gap) =>
        GameHost.Enemy.transform.position = free.position + new Vector3(0f, -1f, 0.4f + 0.0255f + gap);

    [Fact]
    public void TheChainIsBuiltAtStartStrungAlongItsCurveAndPutBack()
    {
        using var host = new Host(level: true);
        (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
        Rigidbody held = nc.GetComponent<Rigidbody>();
        Assert.Same(nc, free.GetComponent<NunchuckFreeEnd>().owner);
        Assert.Equal(0.35f, free.mass, 5);
        CapsuleCollider capsule = free.GetComponent<CapsuleCollider>();
        Assert.Equal((0.0255f, 0.5f, 1), (capsule.radius, capsule.height, capsule.direction));
        Assert.NotNull(free.transform.Find("Free Handle Mesh").GetComponent<MeshRenderer>());
        ConfigurableJoint joint = free.GetComponent<ConfigurableJoint>();
        Assert.Same(held, joint.connectedBody);
        Host.Near(new Vector3(0f, 0.5232f, 0f), joint.anchor);
        Host.Near(nc.chainAnchor, joint.connectedAnchor);
        Assert.Equal(0.4f, joint.linearLimit.limit, 5);
        Assert.Equal(0.2f, joint.connectedMassScale, 5);
        // The free end never collides with its own item's box, the holder's tumble collider or the
        // player controller.
        Assert.True(Physics.GetIgnoreCollision(capsule, nc.GetComponentInChildren<BoxCollider>()));
        Assert.True(Physics.GetIgnoreCollision(capsule, GameHost.Player.GetComponentInChildren<PlayerTumble>().GetComponent<Collider>()));
        Assert.True(Physics.GetIgnoreCollision(capsule, PlayerController.instance.GetComponent<Collider>()));

        // The free end's chain point brought 0.2 m beside the anchor: the links hang between them.
        Vector3 anchor = nc.transform.TransformPoint(nc.chainAnchor);
        free.transform.SetPositionAndRotation(anchor + new Vector3(0.2f, -0.5232f, 0f), Quaternion.identity);
        Engine.RunFrame();
        Transform chain = free.transform.parent;
        Vector3[] links = Enumerable.Range(1, 10).Select(i => chain.Find("Chain Link " + i).position).ToArray();
        // Every link lies horizontally between the anchor and the free end, and the fifth sags
        // more than 10 cm below the anchor. Both outer links hang higher than the middle ones.
        Assert.All(links, l => Assert.InRange(l.x, anchor.x, anchor.x + 0.2f));
        Assert.True(links[4].y < anchor.y - 0.1f && links[0].y > links[4].y && links[9].y > links[5].y);

        // Rest spot: straight above the anchor by the 0.4 m chain limit plus the free end's 0.5232
        // anchor offset.
        Vector3 home = anchor + Vector3.up * (0.4f + 0.5232f);
        nc.GetComponent<ItemEquippable>().Equip();
        Engine.RunFrame();
        // Equipping hides the whole chain. Unequipping shows it again, and the free end is found
        // back at its rest spot.
        Assert.False(chain.gameObject.activeSelf);
        nc.GetComponent<ItemEquippable>().Unequip();
        Engine.RunFrame();
        Assert.True(chain.gameObject.activeSelf);
        Host.Near(home, free.position);

        free.position += Vector3.right * 2f;
        Engine.RunFrame();
        // After a 2 m jump the free end is back at its rest spot one frame later.
        Host.Near(home, free.position);
    }

    [Fact]
    public void StrikingTheEnemyHurtsPushesStunsAndWearsOncePerCooldown()
    {
        using var host = new Host("[Nunchuck]\nHitReach = 0\n", level: true);
        (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
        EnemyAhead(free, 0.02f);
        free.linearVelocity = new Vector3(0f, 0f, 20f);
        Engine.RunFrames(4);

        int damage = Nunchuck.DamageFor(20f);
        Assert.Equal(1000 - damage, EnemyHealth.health);
        // The log's push 12.0 is 0.6 × 20 m/s, and the enemy body's velocity is that push over 5.
        Host.Near(new Vector3(0f, 0f, 20f * 0.6f / 5f), EnemyBody.linearVelocity);
        Assert.InRange(GameHost.Enemy.GetComponent<EnemyStateStunned>().stunTimer, 1.4f, 1.5f);
        // One counted hit wears 5 of the battery's 100.
        Assert.Equal(95f, nc.GetComponent<ItemBattery>().batteryLife);
        // Four frames near the enemy still give one hit sound, because the cooldown allows one
        // strike.
        Assert.Equal(nc.GetComponent<ItemMelee>().soundHit.Sounds[0], Assert.Single(Sound.Played).clip);
        Assert.Contains($"Nunchuck hit on Enemy at 20.0 m/s: {damage} damage.", host.Log);
        Assert.Contains("  push 12.0, stunned 1.5 s.", host.Log);
    }

    [Fact]
    public void AHitBelowMinDamageDoesNothingAndLeavesNoCooldown()
    {
        using var host = new Host("[Nunchuck]\nHitReach = 0\n", level: true);
        (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
        EnemyAhead(free, 0.02f);
        free.linearVelocity = new Vector3(0f, 0f, 5f);
        Engine.RunFrames(2);
        Assert.Equal(1000, EnemyHealth.health);
        Assert.Equal(100f, nc.GetComponent<ItemBattery>().batteryLife);
        Assert.Contains($"Nunchuck: 5.0 m/s hit on Enemy didn't count ({Nunchuck.DamageFor(5f)} < MinDamage 80).", host.Log);

        // A rejected hit starts no cooldown, so a 10 m/s hit on the very next frame counts.
        free.linearVelocity = new Vector3(0f, 0f, 10f);
        Engine.RunFrame();
        Assert.Equal(1000 - Nunchuck.DamageFor(10f), EnemyHealth.health);
    }

    [Fact]
    public void AGrazeWithinReachHitsWithoutStunningBelowStunSpeed()
    {
        using var host = new Host(level: true);
        (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
        EnemyAhead(free, 0.05f);
        // A sideways pass 5 cm from the box, within the default reach, counts as a graze. At 12
        // m/s it deals damage but leaves the stun timer at 0.
        free.linearVelocity = new Vector3(12f, 0f, 0f);
        Engine.RunFrame();
        Assert.Equal(1000 - Nunchuck.DamageFor(12f), EnemyHealth.health);
        Assert.Equal(0f, GameHost.Enemy.GetComponent<EnemyStateStunned>().stunTimer);
        Assert.Contains("Nunchuck graze on Enemy at 12.0 m/s", host.Log);
        Assert.Single(Sound.Played);
    }

    [Fact]
    public void TheDummyGetsTheHitPayloadAndAWallADink()
    {
        using var host = new Host("[Nunchuck]\nHitReach = 0\nDebugLog = false\n", level: true);
        (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
        // The dummy is put ahead of the handle and 1 m lower, as EnemyAhead places the enemy.
        GameHost.Dummy.transform.position = free.position + new Vector3(0f, -1f, 0.25f + 0.0255f + 0.02f);
        free.linearVelocity = new Vector3(0f, 0f, 20f);
        Engine.RunFrame();
        float[] payload = Assert.Single(GameHost.Dummy.hits);
        // Its last value, 12, equals the 0.6 × 20 push that the enemy hit logs.
        Assert.Equal(new[] { Nunchuck.DamageFor(20f), 0f, 0f, 1f, 12f }, payload);
        Assert.Equal(95f, nc.GetComponent<ItemBattery>().batteryLife);
        // With DebugLog off the hit is not logged, though its effects still happen.
        Assert.DoesNotContain("Nunchuck hit", host.Log);

        free.linearVelocity = Vector3.zero;
        Engine.RunSeconds(0.2f);
        // A wall 0.4 m ahead of the resting free end is struck at 20 m/s, and only the dink sound
        // plays.
        GameHost.Wall.transform.position = free.position + new Vector3(0f, 0f, 0.4f);
        free.linearVelocity = new Vector3(0f, 0f, 20f);
        Sound.Played.Clear();
        Engine.RunFrame();
        Assert.Equal(nc.GetComponent<ItemMelee>().soundDink.Sounds[0], Assert.Single(Sound.Played).clip);
    }

    [Fact]
    public void FriendlyFireHurtsOnlyAnotherLivePlayerNearTheFastFreeEnd()
    {
        PlayerAvatar[] Players()
        {
            PlayerAvatar other = GameHost.AddPlayer("Other", Vector3.zero), dead = GameHost.AddPlayer("Dead", Vector3.zero);
            // deadSet is a private field, set by reflection so this player counts as dead.
            AccessTools.Field(typeof(PlayerAvatar), "deadSet").SetValue(dead, true);
            return new[] { other, dead };
        }
        foreach (bool friendlyFire in new[] { true, false })
        {
            using var host = new Host($"[Nunchuck]\nFriendlyFire = {friendlyFire}\n", level: true);
            PlayerAvatar[] players = Players();
            (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0.5f, 1f, 1f));
            PhysGrabber.instance.OverrideGrab(nc.GetComponent<PhysGrabObject>(), 0.3f, false);
            foreach (PlayerAvatar p in players.Append(GameHost.Player))
            {
                // All three players stand 0.3 m to the side of the free end and 1 m lower, each
                // starting at 500 health.
                p.transform.position = free.position + new Vector3(0.3f, -1f, 0f);
                p.playerHealth.health = 500;
            }
            free.linearVelocity = new Vector3(0f, 0f, 12f);
            Engine.RunFrames(3);

            int expected = friendlyFire ? 500 - Nunchuck.DamageFor(12f) : 500;
            // Only the live other player loses health, and only with FriendlyFire on. The dead
            // player and the holder keep 500.
            Assert.Equal(new[] { expected, 500, 500 }, players.Append(GameHost.Player).Select(p => p.playerHealth.health));
            // Battery wear of 5 happens only when the hit counted.
            Assert.Equal(friendlyFire ? 95f : 100f, nc.GetComponent<ItemBattery>().batteryLife);
        }
    }

    [Fact]
    public void GrabbingTheFreeEndSwapsTheEndsOnTheHostAndAsksTheMasterOnAClient()
    {
        foreach ((bool multiplayer, bool master) in new[] { (false, true), (true, true), (true, false) })
        {
            using var host = new Host(level: true);
            GameHost.Multiplayer = multiplayer;
            PhotonNetwork.LocalPlayer.IsMasterClient = master;
            (Nunchuck nc, Rigidbody free) = Spawn(new Vector3(0f, 0.3f, 1.2f));
            Transform camera = Camera.main.transform;
            // The camera is aimed at a point 0.25 m up the free end so the grab key targets it.
            camera.rotation = Quaternion.LookRotation(free.transform.TransformPoint(Vector3.up * 0.25f) - camera.position);
            Vector3 itemAt = nc.transform.position, freeAt = free.position;
            Quaternion itemRot = nc.transform.rotation, freeRot = free.rotation;

            GameHost.Press(InputKey.Grab);
            Engine.RunFrame();
            if (!master)
            {
                // A client moves nothing itself. It sends one swap request to the master, and the
                // item stays where it was.
                Assert.Equal(("HMWPNunchuckSwapRequestRPC", RpcTarget.MasterClient), PhotonNetwork.Sent.Select(s => (s.method, s.target)).Single());
                Host.Near(itemAt, nc.transform.position);
                continue;
            }
            // On the master the item takes the free end's pose, corrected by handleRotation and
            // handleBottom. The free end goes to where the item's handle bottom was.
            Quaternion newRot = freeRot * Quaternion.Inverse(nc.handleRotation);
            Host.Near(freeAt - newRot * nc.handleBottom, nc.transform.position);
            Host.Near(itemAt + itemRot * nc.handleBottom, free.position);
            Assert.True(PhysGrabber.instance.grabbed);
            Assert.Contains(PhysGrabber.instance, nc.GetComponent<PhysGrabObject>().playerGrabbing);
            // Only in multiplayer is the swap announced to the other players.
            Assert.Equal(multiplayer ? new[] { ("HMWPNunchuckSwappedRPC", RpcTarget.Others) } : new (string, RpcTarget)[0],
                PhotonNetwork.Sent.Select(s => (s.method, s.target)));
        }
    }
}
