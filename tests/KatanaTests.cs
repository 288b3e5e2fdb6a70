/*
 * Drives the katana through a simulated game host. Each test builds a fresh Host, spawns and grabs
 * a katana, and presses E to charge it. It then sets the blade's rigidbody velocity and advances
 * the engine by frames or seconds. Results are read back from log lines, battery bars, spawned
 * waves, rifts and sent RPCs. The helpers are meant to run in order: HeldKatana, PressE, then
 * Stroke or NextWave. Waves and Bars search live scene state, so every assertion sees only the
 * frames run just before it.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace EltaLia.Tests;

public class KatanaTests
{
    // The katana held by the local player, 0.6 m in front of its eyes and half a metre to the left,
    // so that a stroke of a metre to the right is centred in front of them.
    private static Katana HeldKatana()
    {
        Katana katana = GameHost.Spawn("Katana", new Vector3(-0.5f, 1.2f, 0.6f)).GetComponent<Katana>();
        PhysGrabber.instance.OverrideGrab(katana.GetComponent<PhysGrabObject>(), 0.3f, false);
        // One frame lets the grab be processed before the test presses keys or moves the blade.
        Engine.RunFrame();
        return katana;
    }

    private static void PressE()
    {
        // The frame after the press lets toggleState and the blade's materials be read as already
        // changed.
        GameHost.Press(InputKey.Interact);
        Engine.RunFrame();
    }

    // Moves the held blade sideways at 3 m/s for a number of frames, then holds it still.
    private static void Stroke(Katana katana, float direction, int frames)
    {
        Rigidbody body = katana.GetComponent<Rigidbody>();
        // The short-stroke test expects 0.30 m from five frames at 3 m/s, which implies 0.02 s per
        // frame. Twenty frames therefore draw 1.2 m. A direction of 0 only holds the blade still
        // for the given frames.
        body.linearVelocity = new Vector3(3f * direction, 0f, 0f);
        Engine.RunFrames(frames);
        // The blade is left at rest, so a following Stroke or velocity change starts from a still
        // blade.
        body.linearVelocity = Vector3.zero;
    }

    /// <summary>
    /// Only active waves are returned, in no guaranteed order, and each read searches the scene
    /// again.
    /// </summary>
    private static KatanaWave[] Waves => Object.FindObjectsByType<KatanaWave>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    /// <summary>
    /// Battery life 100 is 24 bars, so one bar is 100/24 ≈ 4.17. A full battery reads 24, and one
    /// wave's two bars leave 22.
    /// </summary>
    private static float Bars(Katana k) => k.GetComponent<ItemBattery>().batteryLife / (100f / 24f);

    // Frames until a new wave appears; it is then where it was spawned.
    private static KatanaWave NextWave(int limit = 40)
    {
        int before = Waves.Length;
        // Runs at most limit frames, stopping as soon as the active wave count grows.
        for (int i = 0; i < limit && Waves.Length == before; i++) Engine.RunFrame();
        // Drops the first before entries of a fresh search and takes the last one left. If nothing
        // is left, it falls back to the last wave found, and Last throws when there are none.
        return Waves.Except(Waves.Take(before)).LastOrDefault() ?? Waves.Last();
    }

    /// <summary>
    /// Charging keeps the first blade material and puts one glow material in the second and third
    /// slots. It also lights a light whose intensity changes between frames within 1.2 to 2.
    /// </summary>
    [Fact]
    public void ChargingLightsTheBladeAndIsRefusedWithoutEnergy()
    {
        using var host = new Host(level: true);
        Katana katana = HeldKatana();
        MeshRenderer blade = katana.bladeRenderer;
        Material[] plain = blade.sharedMaterials;
        Light light = katana.GetComponentInChildren<Light>(true);
        Assert.False(light.enabled);

        PressE();
        Engine.RunFrames(3);
        Material[] charged = blade.sharedMaterials;
        Assert.Same(plain[0], charged[0]);
        Assert.Same(charged[1], charged[2]);
        Assert.Equal("HMWP Katana Glow", charged[1].name);
        float first = light.intensity;
        Engine.RunFrames(10);
        Assert.True(light.enabled);
        Assert.InRange(light.intensity, 1.2f, 2f);
        Assert.NotEqual(first, light.intensity);

        // 1.8 bars left of the two a wave needs: only whole bars count, so the charge is switched
        // off and E is refused.
        ItemBattery battery = katana.GetComponent<ItemBattery>();
        battery.batteryLife = 1.8f * 100f / 24f;
        Engine.RunFrame();
        ItemToggle toggle = katana.GetComponent<ItemToggle>();
        Assert.False(toggle.toggleState);
        Assert.Equal(plain, blade.sharedMaterials);
        Assert.False(light.enabled);
        Assert.Contains("Katana: can't charge, not enough energy.", host.Log);
        PressE();
        Assert.False(toggle.toggleState);
        // Two bars left after eleven waves' worth: they still count as two.
        battery.batteryLife = 100f;
        // Eleven removals of two bars from 24 leave 24 − 22 = 2, so the next press must still turn
        // the toggle on.
        for (int i = 0; i < 11; i++) battery.RemoveFullBar(2);
        Engine.RunFrame();
        PressE();
        Assert.True(toggle.toggleState);

        // A changed setting reaches the blade's HurtCollider after one frame, without respawning
        // the katana.
        Settings.KatanaBladeDamage.Value = 99;
        Engine.RunFrame();
        Assert.Equal(99, katana.GetComponentInChildren<HurtCollider>(true).enemyDamage);
    }

    [Fact]
    public void AFullStrokeOpensARiftAndSendsAWaveAShortOneFizzles()
    {
        using var host = new Host("[Katana]\nWaveStopsAtWalls = false\n", level: true);
        Katana katana = HeldKatana();
        PressE();
        // Five frames at 3 m/s draw 0.30 m, below the 0.50 m RiftMinLength. No wave is sent, all
        // 24 bars remain and the charge stays on.
        Stroke(katana, 1f, 5);
        Engine.RunSeconds(0.2f);
        Assert.Contains("rift of 0.30 m fizzled (shorter than RiftMinLength 0.50 m)", host.Log);
        Assert.Empty(Waves);
        Assert.Equal(24f, Bars(katana), 3);
        Assert.True(katana.GetComponent<ItemToggle>().toggleState);

        // A jump of a metre ends the stroke without a wave.
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 3f;
        Engine.RunFrames(4);
        // Moving the transform by a whole metre within one frame is judged as a jump, not as blade
        // motion.
        katana.transform.position += Vector3.right;
        Engine.RunFrame();
        Assert.Contains("fizzled (a teleport or the scroll swing)", host.Log);
        katana.transform.position = new Vector3(-0.5f, 1.2f, 0.6f);
        // The blade is put back and held still for ten frames so the next stroke starts afresh.
        Stroke(katana, 0f, 10);

        // Expected start: the world point three quarters of the way from blade base to tip.
        Vector3 start = katana.transform.TransformPoint(Vector3.Lerp(katana.bladeBase, katana.bladeTip, 0.75f));
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 3f;
        KatanaWave wave = NextWave();
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // The log reports a 1.00 m rift, so the wave is sent once the moving blade has covered a
        // metre.
        Assert.Contains("rift 1 of up to 3, 1.00 m, opened; wave 6.0 m wide", host.Log);
        Assert.Equal(22f, Bars(katana), 3);
        // The wave leaves 0.15 m in front of the stroke's middle, facing away from the holder.
        Host.Near(start + new Vector3(0.5f, 0f, 0.15f), wave.transform.position, 0.07f);
        Host.Near(Vector3.forward, wave.transform.forward);
        var slash = Assert.Single(Sound.Played);
        Assert.Equal("katana_slash", slash.clip.name);
        Assert.Single(Object.FindObjectsByType<KatanaRift>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));

        Vector3 at = wave.transform.position;
        Engine.RunFrames(5);
        // Five frames are 0.1 s, and the wave moves 2 m in that time, so it flies at 20 m/s.
        Host.Near(at + Vector3.forward * 2f, wave.transform.position);
        Engine.RunSeconds(0.5f - 0.1f);
        Assert.Equal(1.25f, wave.transform.localScale.x, 2);
        // The rift is gone 2 s after it opened, the wave after its 2 s flight and 0.25 s fade.
        Engine.RunSeconds(1.4f);
        Assert.Single(Object.FindObjectsByType<KatanaRift>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Engine.RunSeconds(0.15f);
        Assert.Empty(Object.FindObjectsByType<KatanaRift>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Engine.RunSeconds(0.05f);
        Assert.Single(Waves);
        Engine.RunSeconds(0.2f);
        Assert.Empty(Waves);
    }

    [Fact]
    public void InMultiplayerTheMasterSendsTheRiftAndIgnoresOtherSenders()
    {
        using var host = new Host(level: true);
        GameHost.Multiplayer = true;
        Katana katana = HeldKatana();
        PressE();
        Stroke(katana, 1f, 20);
        Engine.RunFrames(5);
        // Only broadcasts to all are counted. Distinct keeps the order in which each name was
        // first sent.
        string[] sent = PhotonNetwork.Sent.Where(s => s.target == RpcTarget.All).Select(s => s.method).Distinct().ToArray();
        Assert.Equal(new[] { "HMWPKatanaRiftRPC", "HMWPKatanaRiftEndRPC", "HMWPKatanaImpactRPC" }, sent);
        Assert.Single(Waves);

        KatanaImpactMark[] Marks() => Object.FindObjectsByType<KatanaImpactMark>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        int marks = Marks().Length;
        Assert.NotEqual(0, marks);
        // Once the local player is no longer master, the same end and impact RPCs change nothing:
        // no extra wave and no new marks.
        PhotonNetwork.LocalPlayer.IsMasterClient = false;
        katana.GetComponent<PhotonView>().RPC("HMWPKatanaRiftEndRPC", RpcTarget.All, 9, true, Vector3.zero, Quaternion.identity, 4f);
        katana.GetComponent<PhotonView>().RPC("HMWPKatanaImpactRPC", RpcTarget.All, Vector3.zero, 1f);
        Assert.Single(Waves);
        Assert.Equal(marks, Marks().Length);
    }

    [Fact]
    public void TheWaveHitsEachTargetOnceMarksItAndBreaksOnWalls()
    {
        using var host = new Host("[Katana]\nWaveFriendlyFire = true\n", level: true);
        PlayerAvatar other = GameHost.AddPlayer("Other", new Vector3(-1f, 0f, 5f));
        GameHost.Dummy.transform.position = new Vector3(1f, 0f, 4f);
        Katana katana = HeldKatana();
        PressE();
        Stroke(katana, 1f, 20);
        // The holder is put in the wave's path too, yet keeps 100 health below.
        GameHost.Player.transform.position = new Vector3(0f, 0f, 6f);
        Engine.RunFrames(5);
        Assert.NotEmpty(Object.FindObjectsByType<KatanaImpactMark>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Engine.RunSeconds(1f);

        // The enemy loses 80 once, although the wave overlaps it over many frames.
        Assert.Equal(1000 - 80, GameHost.Enemy.GetComponent<EnemyHealth>().health);
        Host.Near(Vector3.forward * 3f / 5f, GameHost.Enemy.GetComponentInChildren<Rigidbody>().linearVelocity, 0.01f);
        // The dummy gets exactly one payload, rounded to three places so float noise does not fail
        // the match.
        Assert.Equal(new[] { 80f, 0f, 0f, 1f, 3f }, Assert.Single(GameHost.Dummy.hits).Select(v => System.MathF.Round(v, 3)));
        // The other player drops by the 80 to 20.
        Assert.Equal((20, 100), (other.playerHealth.health, GameHost.Player.playerHealth.health));
        Assert.Empty(Object.FindObjectsByType<KatanaImpactMark>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));

        foreach (bool stops in new[] { true, false })
        {
            // Each pass gets its own Host, disposed at the end of the iteration before the next
            // one is built.
            using var walled = new Host($"[Katana]\nWaveStopsAtWalls = {stops}\n", level: true);
            GameHost.Wall.transform.position = new Vector3(0f, 1.5f, 2f);
            Katana k = HeldKatana();
            PressE();
            Stroke(k, 1f, 20);
            Engine.RunSeconds(1f);
            // With the wall at z = 2 ahead of the holder, stopping keeps the enemy at 1000.
            // Without stopping, the enemy loses 80.
            Assert.Equal(stops ? 1000 : 920, GameHost.Enemy.GetComponent<EnemyHealth>().health);
        }
    }

    [Fact]
    public void StrokesInTheWindowChainRiftsAtTheFirstCentreThenTheCooldownRefusesCharging()
    {
        using var host = new Host(level: true);
        Katana katana = HeldKatana();
        PressE();
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 3f;
        Vector3 first = NextWave().transform.position;
        Stroke(katana, 0f, 10);
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.left * 3f;
        // The reversed stroke, made within the window, still sends its wave from the first rift's
        // position, to within 1 cm.
        Host.Near(first, NextWave().transform.position, 0.01f);
        Stroke(katana, 0f, 10);
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 3f;
        Host.Near(first, NextWave().transform.position, 0.01f);
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;

        // The third rift ends the chain at its limit of 3. Only two bars are spent for the whole
        // chain (24 → 22), and the charge goes off.
        Assert.Contains("Katana: chain of 3 rift(s) over (its last rift).", host.Log);
        Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(host.Log, "opened;").Count);
        Assert.Equal(22f, Bars(katana), 3);
        ItemToggle toggle = katana.GetComponent<ItemToggle>();
        Assert.False(toggle.toggleState);
        // Recharging is refused 1.5 s after the chain ended and accepted by 2.0 s.
        Engine.RunSeconds(1.5f);
        PressE();
        Assert.False(toggle.toggleState);
        Engine.RunSeconds(0.5f);
        PressE();
        Assert.True(toggle.toggleState);

        // A chain also ends when no stroke starts within the window, and when the katana is let go.
        Stroke(katana, 1f, 20);
        // 1.1 s without a new stroke passes the 1.0 s window.
        Engine.RunSeconds(1.1f);
        Assert.Contains("chain of 1 rift(s) over (no stroke within 1.0 s)", host.Log);
        Assert.False(toggle.toggleState);
        Engine.RunSeconds(1f);
        PressE();
        Stroke(katana, 1f, 20);
        // Releasing the grab ends the chain on the next frame and switches off the charge.
        PhysGrabber.instance.Release();
        Engine.RunFrame();
        Assert.Contains("chain of 1 rift(s) over (let go)", host.Log);
        Assert.False(toggle.toggleState);
    }

    [Fact]
    public void TheScrollSwingIsRecordedAndBladeMotionAfterItDrawsNoStroke()
    {
        using var host = new Host(level: true);
        Katana katana = HeldKatana();
        PressE();
        ItemMelee melee = katana.GetComponent<ItemMelee>();
        katana.GetComponent<Rigidbody>().linearVelocity = Vector3.right * 3f;
        Engine.RunFrames(5);
        // The direction argument 1 is logged as an outward swing, and the current time is stored
        // in scrollSwingAt.
        melee.ScrollSwingStartRPC(1);
        Assert.Equal(Time.time, katana.scrollSwingAt);
        Assert.Equal("Sword Swing", Assert.Single(Sound.Played).clip.name);
        Assert.Contains("Katana: the sword's scroll swing started (out).", host.Log);
        Engine.RunSeconds(0.5f);
        Assert.Contains("fizzled (a teleport or the scroll swing)", host.Log);
        // The stroke that ran into the swing has no rift at 0.5 s and exactly one at 0.65 s, and
        // never sends a wave.
        Assert.Empty(Object.FindObjectsByType<KatanaRift>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Engine.RunSeconds(0.15f);
        Assert.Single(Object.FindObjectsByType<KatanaRift>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        Assert.Empty(Waves);
    }
}
