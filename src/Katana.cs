namespace EltaLia;

using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The katana. While it is charged (E), a fast stroke of the blade draws a rift. The rift opens into a wave when the stroke ends long enough, and fizzles otherwise.
/// <para>
/// More rifts drawn soon after the first are chained on the same charge and open at the first one's centre. The cooldown runs from the last rift of a chain.
/// </para>
/// </summary>
internal class Katana : MonoBehaviour
{
    public Vector3 bladeBase;
    public Vector3 bladeTip;
    /// <summary>
    /// The melee item whose swing sound the slash copies.
    /// </summary>
    public ItemMelee? soundTemplate;
    public MeshRenderer? bladeRenderer;
    /// <summary>
    /// Which of <c>bladeRenderer</c>'s material slots glow while charged.
    /// </summary>
    public int[]? glowSlots;

    private const string SlashFile = "katana_slash.pcm";
    private const float DrawPointAlong = 0.75f;
    private const float PointSpacing = 0.03f;
    /// <summary>
    /// Moving the blade slowly this long ends the stroke.
    /// </summary>
    private const float EndGrace = 0.08f;
    /// <summary>
    /// A bigger jump between two steps is a teleport and ends the stroke.
    /// </summary>
    private const float MaxStepMetres = 0.6f;
    /// <summary>
    /// How long after a scroll swing starts the blade's motion is not a stroke.
    /// </summary>
    private const float ScrollSwingIgnore = 0.6f;
    /// <summary>
    /// How far in front of the rift's origin the wave starts.
    /// </summary>
    private const float WaveAhead = 0.15f;

    private PhysGrabObject? physGrabObject;
    private PhotonView? photonView;
    private HurtCollider? hurt;
    private Sound? slashSound;
    private ItemBattery? battery;
    private ItemToggle? toggle;
    private bool charged;
    private Material[]? plainMaterials;
    private Light? glowLight;
    private static Material? glowMaterial;

    // the rift being drawn
    private KatanaRift? rift;
    private int riftId = -1;
    private readonly List<Vector3> strokePoints = new List<Vector3>();
    private bool haveLast;
    private Vector3 lastRel;
    private Vector3 lastWorld;
    private Vector3 lastSent;
    private bool drawing;
    private float strokeLength;
    private float slowTime;
    private float lastRiftAt;
    private float nextWave;

    // the current stroke
    private int strokeId;
    private PlayerAvatar? strokeHolder;
    private Transform? strokeEyes;

    // set when the sword's scroll swing starts
    internal float scrollSwingAt = -10f;
    private float nextRefuseLog;
    private bool chargeBlocked;

    // the chain of rifts opened on one charge
    private int chainCount;
    private Vector3 chainCentre;

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        hurt = GetComponentInChildren<HurtCollider>(true);
        battery = GetComponent<ItemBattery>();
        toggle = GetComponent<ItemToggle>();

        if (hurt != null)
            hurt.enemyDamage = Settings.KatanaBladeDamage.Value;

        slashSound = MakeSound(SlashFile, 0.9f);

        if (bladeRenderer != null)
            plainMaterials = bladeRenderer.sharedMaterials;

        // Red glow inside the blade
        var lightObject = new GameObject("Katana Glow Light");
        lightObject.transform.SetParent(transform, false);
        lightObject.transform.localPosition = Vector3.Lerp(bladeBase, bladeTip, 0.6f);
        glowLight = lightObject.AddComponent<Light>();
        glowLight.type = LightType.Point;
        glowLight.color = new Color(0.85f, 0.04f, 0.04f);
        glowLight.range = 1.6f;
        glowLight.intensity = 0f;
        glowLight.enabled = false;
    }

    private void OnDestroy()
    {
        // A rift still being drawn when the katana goes away is fizzled, so it is not left hanging
        // in the air.
        if (rift != null)
            rift.Fizzle();
    }

    // The point of the blade the wielder draws with: a little down from the tip.
    private Vector3 DrawPoint => transform.TransformPoint(Vector3.Lerp(bladeBase, bladeTip, DrawPointAlong));

    private PlayerAvatar? Holder()
    {
        if (physGrabObject == null || physGrabObject.playerGrabbing == null)
            return null;

        foreach (var grabber in physGrabObject.playerGrabbing)
        {
            if (grabber != null && grabber.playerAvatar != null)
                return grabber.playerAvatar;
        }

        return null;
    }

    // The vision transform sits at eye height; the player avatar's own position is down on the ground at the feet
    private static Transform? Eyes(PlayerAvatar? player) =>
        player != null && (player.PlayerVisionTarget != null) && (player.PlayerVisionTarget.VisionTransform != null)
            ? player.PlayerVisionTarget.VisionTransform
            : null;

    private static Vector3 EyePosition(PlayerAvatar player, Transform? eyes) =>
        eyes != null ? eyes.position : player.transform.position + Vector3.up * 1.5f;

    private void Update()
    {
        var isCharged = toggle != null && toggle.toggleState;
        if (isCharged != charged)
        {
            charged = isCharged;
            ApplyGlow();
        }

        if (charged)
        {
            // The glow pulses about once a second, between 0 and 1.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            if (GlowMaterial != null)
                GlowMaterial.color = Color.Lerp(new Color(0.55f, 0.01f, 0.02f), new Color(0.95f, 0.06f, 0.05f), pulse);
            if (glowLight != null)
                glowLight.intensity = 1.2f + 0.8f * pulse;
        }
    }

    // Light and glowing material on the blade while charged; the charge rides on E, so every client shows it.
    private void ApplyGlow()
    {
        if (glowLight != null)
            glowLight.enabled = charged;

        if (bladeRenderer == null || plainMaterials == null || glowSlots == null)
            return;

        if (!charged || GlowMaterial == null)
        {
            bladeRenderer.sharedMaterials = plainMaterials;
            return;
        }

        // The plain array is cloned so the original materials stay intact and can be put back when
        // the charge ends.
        var shared = (Material[])plainMaterials.Clone();
        foreach (var slot in glowSlots)
        {
            // Slots outside the renderer's material count are skipped.
            if (slot >= 0 && slot < shared.Length)
                shared[slot] = GlowMaterial;
        }
        bladeRenderer.sharedMaterials = shared;
    }

    private static Material? GlowMaterial
    {
        get
        {
            // The glow material is made once and shared by every katana, which is why the pulse in
            // Update changes all of them alike.
            if (glowMaterial != null) return glowMaterial;

            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;

            var material = new Material(shader);
            material.name = "HMWP Katana Glow";
            material.color = new Color(0.85f, 0.04f, 0.04f);
            glowMaterial = material;
            glowMaterial.hideFlags = HideFlags.DontSave;
            return glowMaterial;
        }
    }

    private void FixedUpdate()
    {
        // Only the master client or single player detects strokes and spends the charge; other
        // clients only draw what the RPCs send.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // config change
        if (hurt != null && hurt.enemyDamage != Settings.KatanaBladeDamage.Value)
            hurt.enemyDamage = Settings.KatanaBladeDamage.Value;

        UpdateChargeAllowed();

        var charging = (toggle != null) && toggle.toggleState;
        var holder = Holder();
        if (!charging || holder == null)
        {
            if (drawing)
                EndStroke(false, "the katana was let go or uncharged");
            if (chainCount > 0)
                EndChain(holder == null ? "let go" : "uncharged");
            haveLast = false;
            return;
        }

        // An open chain ends once no stroke has started within KatanaChainWindowEnd of its last
        // rift; a stroke still being drawn keeps it open.
        if (chainCount > 0 && !drawing && Time.time > lastRiftAt + Settings.KatanaChainWindowEnd.Value)
        {
            EndChain($"no stroke within {Settings.KatanaChainWindowEnd.Value:0.0} s");
            haveLast = false;
            return;
        }

        Transform? eyes = Eyes(holder);
        Vector3 point = DrawPoint;
        // Motion is measured relative to the eyes, so walking or turning the body while holding
        // the blade still does not count as a stroke.
        Vector3 relative = point - EyePosition(holder, eyes);
        // The first step after a grab, a charge or a break only records a reference point, since
        // speed needs two points.
        if (!haveLast)
        {
            haveLast = true;
            lastRel = relative;
            lastWorld = point;
            return;
        }

        float dt = Time.fixedDeltaTime;
        float step = (relative - lastRel).magnitude;
        float speed = step / dt;

        float threshold = Settings.KatanaRiftDrawSpeed.Value;
        // Either way no stroke starts on this step, and a running one ends without a wave; the
        // last values are still updated below, so the next step measures from here.
        if (step > MaxStepMetres || Time.time - scrollSwingAt < ScrollSwingIgnore)
        {
            // A step the hand could not have made, or the swing begun by the scroll wheel, ends the stroke.
            if (drawing)
                EndStroke(false, "a teleport or the scroll swing");
        }
        else if (!drawing)
        {
            // Right after a chained rift, a fast motion is still the tail of the last stroke; a
            // new stroke may start only once KatanaChainWindowStart has passed since that rift.
            var wantsRestart = chainCount > 0 && Time.time < lastRiftAt + Settings.KatanaChainWindowStart.Value;
            if (speed >= threshold && !wantsRestart)
                StartStroke(holder, eyes, step, point);
        }
        else if (speed >= threshold * 0.5f)
        {
            slowTime = 0f;
            float maxLength = Settings.KatanaRiftMaxLength.Value;
            // Only the part of the step that fits under the maximum length counts. With a max of
            // 1.2 m, 1.1 m drawn and a 0.3 m step, 0.1 m counts and the point is a third of the
            // way along the step.
            float capped = Mathf.Min(step, maxLength - strokeLength);
            Vector3 capEnd = capped < step && step > 1e-5f
                ? Vector3.Lerp(lastWorld, point, capped / step)
                : point;
            strokeLength += capped;
            // The small margin lets a float sum that falls just short of the maximum still count
            // as full, so the stroke ends here instead of creeping on in tiny steps.
            bool full = strokeLength >= maxLength - 0.0001f;
            AddPoint(capEnd, full);
            if (full)
                EndStroke(true, null);
        }
        else
        {
            slowTime += dt;
            if (slowTime > EndGrace)
                EndStroke(strokeLength >= Settings.KatanaRiftMinLength.Value, null);
        }

        lastRel = relative;
        lastWorld = point;
    }

    // Charging is only allowed after the cooldown and with enough energy, or while a chain is open: otherwise the switch is turned off and disabled until it is allowed again.
    private void UpdateChargeAllowed()
    {
        if (toggle == null)
            return;

        // While a chain is open, charging is never refused: the chain's later rifts ride on the
        // charge already spent.
        var reason = chainCount > 0
            ? null
            : Time.time < nextWave
                ? "cooling down"
                : !HasEnergy()
                    ? "not enough energy"
                    : null;

        if (reason != null && toggle.toggleState)
        {
            toggle.ToggleItem(false);
            // This runs every physics step while the switch is on, so the log is limited to once a
            // second.
            if (Settings.KatanaDebugLog.Value && Time.time >= nextRefuseLog)
            {
                nextRefuseLog = Time.time + 1f;
                Plugin.Log.LogInfo($"Katana: can't charge, {reason}.");
            }
        }

        var blocked = reason != null;
        // ToggleDisable is only called when the blocked state changes, not every step.
        if (blocked != chargeBlocked)
        {
            chargeBlocked = blocked;
            try
            {
                toggle.ToggleDisable(blocked);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Katana: switching E {(blocked ? "off" : "on")} failed: {exception.Message}");
            }
        }
    }

    private void StartStroke(PlayerAvatar holder, Transform? eyes, float step, Vector3 point)
    {
        drawing = true;
        slowTime = 0f;
        strokeId++;
        strokeHolder = holder;
        strokeEyes = eyes;
        strokePoints.Clear();
        // The first step counts toward the length but never more than the maximum, since that step
        // alone could exceed it.
        strokeLength = Mathf.Min(step, Settings.KatanaRiftMaxLength.Value);
        // The stroke starts from the previous step's point.
        AddPoint(lastWorld, true);
        AddPoint(point, true);
    }

    private void AddPoint(Vector3 point, bool force)
    {
        strokePoints.Add(point);
        // Every point goes into the stroke's own list, but one is sent to the clients only when it
        // is at least PointSpacing from the last point sent, or when forced.
        if (!force && (point - lastSent).sqrMagnitude < PointSpacing * PointSpacing)
            return;
        lastSent = point;

        var centred = chainCount > 0;
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC(nameof(HMWPKatanaRiftRPC), RpcTarget.All, strokeId, point, centred, chainCentre);
        else
            RiftPoint(strokeId, point, centred, chainCentre);
    }

    private void EndStroke(bool release, string? why)
    {
        drawing = false;
        slowTime = 0f;
        var id = strokeId;

        // A chained rift rides on the charge already spent; the first one needs the cooldown over and the energy.
        if (release && chainCount == 0)
        {
            // The first rift of a chain checks again here, since the cooldown or the battery may
            // have changed while the stroke was drawn.
            if (Time.time < nextWave || !HasEnergy())
            {
                release = false;
                why = "cooling down or out of energy";
            }
        }

        // A stroke needs at least two points to have a middle and a direction.
        if (!release || strokePoints.Count < 2 || strokeHolder == null)
        {
            if (Settings.KatanaDebugLog.Value)
                Plugin.Log.LogInfo($"Katana: rift of {strokeLength:0.00} m fizzled ({why ?? $"shorter than RiftMinLength {Settings.KatanaRiftMinLength.Value:0.00} m"}).");
            SendEnd(id, false, Vector3.zero, Quaternion.identity, 0f);
            return;
        }

        // A chained rift opens at the chain's centre; the first one at the middle of its stroke.
        Vector3 origin = chainCount > 0 ? chainCentre : PointAlong(0.5f);
        // Only the first rift sets the centre that later rifts in the chain open at and are sent
        // with.
        if (chainCount == 0)
            chainCentre = origin;

        // The rift faces away from the wielder, flattened onto the ground plane.
        Vector3 toRift = origin - EyePosition(strokeHolder, strokeEyes);
        Vector3 gaze = strokeEyes != null ? strokeEyes.forward : strokeHolder.transform.forward;
        Vector3 facing = Vector3.ProjectOnPlane(toRift, Vector3.up);
        // A rift drawn within 0.2 m horizontally of the eyes gives no usable direction, so the
        // gaze is used instead, and the body's forward if the gaze is straight up or down.
        if (facing.sqrMagnitude < 0.04f)
            facing = Vector3.ProjectOnPlane(gaze, Vector3.up);
        if (facing.sqrMagnitude < 1e-4f)
            facing = strokeHolder.transform.forward;
        facing.Normalize();

        // Pitched by the gaze's angle, up to 35 degrees either way.
        Vector3 flatGaze = Vector3.ProjectOnPlane(gaze, Vector3.up);
        // The tilt is the gaze's angle above or below the horizon, signed by whether it looks up;
        // looking straight up or down gives no tilt.
        float faceAngle = flatGaze.sqrMagnitude > 1e-4f
            ? Mathf.Clamp(Vector3.Angle(flatGaze, gaze) * Mathf.Sign(gaze.y), -35f, 35f)
            : 0f;
        Vector3 faceAxis = Vector3.Cross(Vector3.up, facing).normalized; // horizontal, so the facing stays in the ground plane
        Vector3 forward = Quaternion.AngleAxis(-faceAngle, faceAxis) * facing;

        // The stroke's motion across the facing is the rift's lengthwise axis.
        Vector3 motion = Vector3.ProjectOnPlane(strokePoints[strokePoints.Count - 1] - strokePoints[0], forward);
        // A stroke that moved less than 5 cm across the facing has no usable direction, so the
        // rift lies flat across the facing.
        if (motion.sqrMagnitude < 0.0025f)
            motion = faceAxis;
        motion.Normalize();

        // Up is kept pointing upward.
        Vector3 up = Vector3.Cross(forward, motion);
        if (up.y < 0f)
            up = -up;
        Quaternion rotation = Quaternion.LookRotation(forward, up);

        // The wave starts a little in front of the origin.
        Vector3 waveOrigin = origin + forward * WaveAhead;

        // The span grows with the stroke and is kept between the minimum and maximum; if the
        // maximum is set below the minimum, the minimum wins. At 2 m per metre, a 0.8 m stroke
        // gives 1.6 m.
        var span = Mathf.Clamp(strokeLength * Settings.KatanaWaveSpanPerMetre.Value,
            Settings.KatanaWaveSpanMin.Value, Mathf.Max(Settings.KatanaWaveSpanMin.Value, Settings.KatanaWaveSpanMax.Value));

        // The energy is spent only once per chain, on its first rift.
        if (chainCount == 0)
            SpendEnergy();
        chainCount++;
        lastRiftAt = Time.time;
        if (Settings.KatanaDebugLog.Value)
            Plugin.Log.LogInfo($"Katana: rift {chainCount} of up to {Settings.KatanaChainLength.Value}, {strokeLength:0.00} m, opened; " +
                               $"wave {span:0.0} m wide, tilted {Vector3.SignedAngle(faceAxis, motion, forward):0}°.");
        SendEnd(id, true, waveOrigin, rotation, span);
        // Reaching the chain's length ends the chain at once, which starts the cooldown and turns
        // off the charge.
        if (chainCount >= Settings.KatanaChainLength.Value)
            EndChain("its last rift");
    }

    // Ends the chain: the cooldown runs from the last rift, and the charge is switched off.
    private void EndChain(string why)
    {
        if (Settings.KatanaDebugLog.Value)
            Plugin.Log.LogInfo($"Katana: chain of {chainCount} rift(s) over ({why}).");
        chainCount = 0;
        // The cooldown always counts from the last rift opened, not from when the chain ends.
        nextWave = lastRiftAt + Settings.KatanaWaveCooldown.Value;
        if (toggle != null && toggle.toggleState)
            toggle.ToggleItem(false);
        // This runs right away so that the switch is disabled during the new cooldown without
        // waiting for the next step.
        UpdateChargeAllowed();
    }

    // The point at this fraction of the stroke's length.
    private Vector3 PointAlong(float fraction)
    {
        float length = 0f;
        for (int i = 1; i < strokePoints.Count; i++)
            length += Vector3.Distance(strokePoints[i - 1], strokePoints[i]);
        float goal = length * fraction;
        float passed = 0f;
        for (int i = 1; i < strokePoints.Count; i++)
        {
            float piece = Vector3.Distance(strokePoints[i - 1], strokePoints[i]);
            if (passed + piece >= goal)
            {
                // A piece of zero length cannot be divided by, so its end point is used.
                if (piece <= 1e-6f)
                    return strokePoints[i];
                return Vector3.Lerp(strokePoints[i - 1], strokePoints[i], (goal - passed) / piece);
            }
            passed += piece;
        }
        return strokePoints[strokePoints.Count - 1];
    }

    // Tells every client (or ends it locally in single player) that the stroke's rift is over: opened or fizzled.
    private void SendEnd(int id, bool opened, Vector3 origin, Quaternion rotation, float span)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC(nameof(HMWPKatanaRiftEndRPC), RpcTarget.All, id, opened, origin, rotation, span);
        else
            RiftEnd(id, opened, origin, rotation, span);
    }

    [PunRPC]
    public void HMWPKatanaRiftRPC(int id, Vector3 point, bool centred, Vector3 centre, PhotonMessageInfo info)
    {
        // Only the master client draws and ends rifts; calls from anyone else are dropped.
        if (info.Sender != null && !info.Sender.IsMasterClient)
            return;

        RiftPoint(id, point, centred, centre);
    }

    [PunRPC]
    public void HMWPKatanaRiftEndRPC(int id, bool opened, Vector3 origin, Quaternion rotation, float span, PhotonMessageInfo info)
    {
        if (info.Sender != null && !info.Sender.IsMasterClient)
            return;

        RiftEnd(id, opened, origin, rotation, span);
    }

    // One point of a rift (local; every client draws its own copy).
    private void RiftPoint(int id, Vector3 point, bool centred, Vector3 centre)
    {
        // A point with a new stroke id starts a new rift, and a leftover one that never got its
        // end fizzles.
        if (rift == null || riftId != id)
        {
            if (rift != null)
                rift.Fizzle();
            rift = KatanaRift.Create();
            riftId = id;
            // Rifts after the first in a chain are centred on the chain's centre from the start.
            if (centred)
                rift.CentreOn(centre);
        }

        rift.Add(point);
    }

    // The rift is over: a refused one fizzles; an opened one plays the slash and spawns the wave.
    private void RiftEnd(int id, bool opened, Vector3 origin, Quaternion rotation, float span)
    {
        // An end whose id does not match the rift being drawn leaves the rift alone, though the
        // sound and wave still come if it opened.
        if (rift != null && riftId == id)
        {
            if (opened)
                rift.Open();
            else
                rift.Fizzle();
            rift = null;
        }

        if (!opened)
            return;

        if (slashSound != null)
        {
            try
            {
                slashSound.Play(origin);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Katana sound failed: {exception.Message}");
            }
        }

        // Every client spawns the wave, but only the master client or single player gets authority
        // and the holder.
        var authority = SemiFunc.IsMasterClientOrSingleplayer();
        KatanaWave.Spawn(origin, rotation, span, authority, physGrabObject,
            authority ? Holder() : null);
    }

    // Whole battery bars left; a partly used bar does not count, though float error just under a
    // whole bar does.
    private int BarsLeft => battery == null || battery.batteryBars <= 0
        ? 0
        : Mathf.FloorToInt(battery.batteryLife / (100f / battery.batteryBars) + 0.001f);

    // Whether there is enough energy for a wave: at least the cost in bars, and always if the cost is none.
    private bool HasEnergy() =>
        battery == null ||
        Settings.KatanaWaveEnergy.Value <= 0 ||
        BarsLeft >= Settings.KatanaWaveEnergy.Value;

    // Spends the wave's energy.
    private void SpendEnergy()
    {
        var cost = Settings.KatanaWaveEnergy.Value;
        if (battery == null || cost <= 0)
            return;

        try
        {
            battery.RemoveFullBar(cost);
            battery.OverrideBatteryShow(2f);
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning($"Katana: using energy failed: {exception.Message}");
        }

        if (Settings.KatanaDebugLog.Value)
            Plugin.Log.LogInfo($"Katana: wave used {cost} energy, {BarsLeft} of {battery.batteryBars} left.");
    }

    // Marks the point the wave hit, on every client.
    internal void ShowImpact(Vector3 point, float size)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC(nameof(HMWPKatanaImpactRPC), RpcTarget.All, point, size);
        else
            KatanaImpactMark.Spawn(point, size);
    }

    [PunRPC]
    public void HMWPKatanaImpactRPC(Vector3 point, float size, PhotonMessageInfo info)
    {
        if (info.Sender != null && !info.Sender.IsMasterClient)
            return;

        KatanaImpactMark.Spawn(point, size);
    }

    private Sound? MakeSound(string file, float volume)
    {
        var clip = SoundLibrary.Get(file);
        var source = soundTemplate != null ? soundTemplate : GetComponent<ItemMelee>();
        if (clip == null || source == null || source.soundSwing == null)
            return null;

        var sound = new Sound();
        Sound.CopySound(source.soundSwing, sound);
        sound.Sounds = new AudioClip[] { clip };
        sound.Volume = volume;
        sound.VolumeRandom = 0f;
        sound.Pitch = 1f;
        sound.PitchRandom = 0.05f;
        return sound;
    }
}

[HarmonyPatch(typeof(ItemMelee), "ScrollSwingStartRPC")]
internal static class KatanaScrollPatch
{
    private static void Postfix(ItemMelee __instance, int _direction)
    {
        var katana = __instance != null ? __instance.GetComponent<Katana>() : null;
        if (katana == null)
            return;

        // The time is recorded on every client that gets the RPC, but only the master client's
        // copy is read when detecting strokes.
        katana.scrollSwingAt = Time.time;
        if (Settings.KatanaDebugLog.Value)
            Plugin.Log.LogInfo($"Katana: the sword's scroll swing started ({(_direction > 0 ? "out" : "in")}).");
    }
}
