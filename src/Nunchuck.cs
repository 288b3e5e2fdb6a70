using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EltaLia;

/// <summary>
/// The Nunchuck: two wooden handles on a chain. The held item is one handle; the other hangs
/// from it on a joint and swings free as a separate hitbox.
/// </summary>
internal class Nunchuck : MonoBehaviour
{
    // An enemy's health and stun state live on private `Enemy` fields, so read them with reflection.
    private static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo EnemyStunField = AccessTools.Field(typeof(Enemy), "StateStunned");
    private static readonly FieldInfo EnemyBodyField = AccessTools.Field(typeof(EnemyRigidbody), "rb");
    private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");

    private float ChainLength => LinkCount * LinkPitch;

    internal static Material Template;

    /// <summary>Where the chain attaches, in the handle mesh's own coordinates.</summary>
    public Vector3 chainAnchor;

    /// <summary>The direction of the free end, in mesh coordinates.</summary>
    public Vector3 handleAxis;

    /// <summary>Where the free end's origin is in mesh coordinates: the other handle's bottom.</summary>
    public Vector3 handleBottom;

    /// <summary>The other handle's rotation in mesh coordinates.</summary>
    public Quaternion handleRotation;

    private PhysGrabObject physGrabObject;
    private PhotonView photonView;
    private float nextSwapRequest;
    private Rigidbody heldBody;
    private ItemEquippable equippable;
    private ItemMelee melee;
    private Collider[] ownColliders;

    private Transform chainRoot;
    private const int LinkCount = 10;           // the number of chain links drawn
    private readonly Transform[] linkVisuals = new Transform[LinkCount];
    private Rigidbody freeHandle;
    private CapsuleCollider freeCollider;
    private bool shown;
    private float nextSound;
    private float nextIgnoreRefresh;
    private const float SoundSpeed = 3f;

    private const float LinkPitch = 0.04f;
    private const int CurveSamples = 24;
    private readonly Vector3[] curve = new Vector3[CurveSamples + 1];
    private readonly float[] curveLength = new float[CurveSamples + 1];
    private const float HandleRadius = 0.0255f;         // the handle's own cross-section
    private readonly Dictionary<UnityEngine.Object, float> nextHit = new Dictionary<UnityEngine.Object, float>();
    private readonly List<Collider> ignoreScratch = new List<Collider>();
    private readonly Collider[] nearby = new Collider[32];

    private void Start()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        heldBody = physGrabObject != null && physGrabObject.rb != null ? physGrabObject.rb : GetComponent<Rigidbody>();
        equippable = GetComponent<ItemEquippable>();
        melee = GetComponent<ItemMelee>();
        photonView = GetComponent<PhotonView>();
        ownColliders = GetComponentsInChildren<Collider>(true);

        if (heldBody == null)
        {
            Plugin.Log.LogError("Nunchuck has no rigidbody; no chain.");
            enabled = false;
            return;
        }

        try { BuildChain(); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Building the nunchuck's chain failed: {e}");
            enabled = false;
        }
    }

    private void BuildChain()
    {
        chainRoot = new GameObject("Nunchuck Chain").transform;
        SceneManager.MoveGameObjectToScene(chainRoot.gameObject, gameObject.scene);

        MeshLibrary.Model link = MeshLibrary.Get(NunchuckBuilder.ModelFile, "NC_Link");
        MeshLibrary.Model handle = MeshLibrary.Get(NunchuckBuilder.ModelFile, "NC_Handle");

        // The free end: its own rigidbody and collider, held on by a joint.
        GameObject free = new GameObject("Free Handle");
        free.layer = 0;
        free.transform.SetParent(chainRoot, false);
        freeHandle = free.AddComponent<Rigidbody>();
        // The held body's mass is floored at 0.1 so a weightless item still gives the free end
        // some mass.
        freeHandle.mass = Mathf.Max(0.1f, heldBody.mass) * Settings.NunchuckFreeHandleMass.Value;
        freeHandle.linearDamping = 0.05f;
        freeHandle.angularDamping = 0.1f;
        freeHandle.interpolation = RigidbodyInterpolation.Interpolate;
        // ContinuousDynamic keeps a fast swing from passing through thin colliders between physics
        // steps.
        freeHandle.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        freeHandle.solverIterations = 12;
        freeHandle.maxAngularVelocity = 50f;

        freeCollider = free.AddComponent<CapsuleCollider>();
        freeCollider.direction = 1;
        freeCollider.radius = HandleRadius;
        freeCollider.height = NunchuckBuilder.HandleLength;
        freeCollider.center = new Vector3(0f, 0.25f, 0f);

        if (handle != null)
        {
            MeshLibrary.Attach(handle, free.transform, "Free Handle Mesh", Template);
        }

        NunchuckFreeEnd end = free.AddComponent<NunchuckFreeEnd>();
        end.owner = this;

        // The chain: a point on the free handle on one end, a point on the held item on the other.
        ConfigurableJoint joint = free.AddComponent<ConfigurableJoint>();
        joint.connectedBody = heldBody;
        joint.autoConfigureConnectedAnchor = false;
        // The chain end of the free handle, in its own coordinates: RingTop up from its bottom, as
        // on the held handle. DrawChain and ResetChain use the same offset.
        joint.anchor = new Vector3(0f, NunchuckBuilder.RingTop, 0f);
        joint.connectedAnchor = chainAnchor;
        // Limited linear motion with free rotation behaves like a rope: the anchors can come
        // closer but never get more than ChainLength apart.
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
        joint.linearLimit = new SoftJointLimit { limit = ChainLength, bounciness = 0f, contactDistance = 0.01f };
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
        joint.enableCollision = false;
        // Preprocessing is turned off because it can make joints with a low mass ratio unstable
        // when they are yanked hard.
        joint.enablePreprocessing = false;
        // How heavily the held handle is dragged by the chain (reaction forces): higher = the free
        // end's swings tug the held one more instead of barely moving it.
        joint.connectedMassScale = Settings.NunchuckChainPull.Value;

        // The chain (visual only; the joint is the physics). Rings strung along a curve between the
        // two handles; every other ring is turned a quarter turn about the chain's direction.
        for (int i = 0; i < LinkCount; i++)
        {
            Transform v = new GameObject("Chain Link " + (i + 1)).transform;
            v.SetParent(chainRoot, false);
            if (link != null)
            {
                Transform mesh = MeshLibrary.Attach(link, v, "Link Mesh", Template).transform;
                mesh.localRotation = Quaternion.Euler(0f, i % 2 == 0 ? 0f : 90f, 0f);
            }
            linkVisuals[i] = v;
        }

        ResetChain();

        shown = true;
        IgnoreOwnAndPlayers();
    }

    /// <summary>Puts the free end back, hanging from the held handle along its axis.</summary>
    private void ResetChain()
    {
        Vector3 axis = transform.TransformDirection(handleAxis).normalized;
        Vector3 anchor = transform.TransformPoint(chainAnchor);
        Quaternion rot = Quaternion.FromToRotation(Vector3.up, -axis);
        // RingTop is the same distance along the free handle as joint.anchor, so the free end
        // starts with the chain stretched straight out along the axis.
        Place(freeHandle, anchor + axis * (ChainLength + NunchuckBuilder.RingTop), rot);
        DrawChain();
    }

    private static void Place(Rigidbody rb, Vector3 position, Quaternion rotation)
    {
        rb.position = position;
        rb.rotation = rotation;
        rb.transform.SetPositionAndRotation(position, rotation);
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    /// <summary>Strings the chain along the rope curve (flat-ish catenary), oriented along its direction (called every LateUpdate).</summary>
    private void DrawChain()
    {
        if (freeHandle == null) return;
        Vector3 anchor = transform.TransformPoint(chainAnchor);
        Vector3 end = freeHandle.transform.TransformPoint(new Vector3(0f, NunchuckBuilder.RingTop, 0f));
        Vector3 span = end - anchor;
        float d = span.magnitude;
        // Sag from the chain length left over once the ends are d apart: with ChainLength 0.4 and
        // d 0.2, sqrt(3 * 0.2 * 0.2 / 8) is about 0.122. A taut chain (d at or past ChainLength)
        // gets no sag, and d is floored at 0.02 so a folded chain still droops.
        float sag = d < ChainLength ? Mathf.Sqrt(3f * Mathf.Max(d, 0.02f) * (ChainLength - d) / 8f) : 0f;
        // Capped at half the chain length so the curve can't hang deeper than the links could
        // reach.
        sag = Mathf.Min(sag, ChainLength * 0.5f);

        // Curve the chain toward world down, across the line between the ends.
        Vector3 awayFromArc = d > 0.0001f ? span / d : Vector3.up;
        Vector3 arcDown = Vector3.ProjectOnPlane(Vector3.down, awayFromArc);
        // When the chain hangs straight up or down, world down has no sideways part; the item's
        // forward then picks the bend plane.
        if (arcDown.sqrMagnitude < 0.0001f)
            arcDown = Vector3.ProjectOnPlane(transform.forward, awayFromArc);
        arcDown.Normalize();
        // A quadratic Bezier's midpoint lies halfway to its control point, so the control sits at
        // twice the sag to make the curve's middle drop by the sag.
        Vector3 control = (anchor + end) * 0.5f + arcDown * (2f * sag);

        // A quadratic Bezier through the anchor, the control point, and the handle: a smooth curve
        // that passes through both ends, approximated below.
        curve[0] = anchor;
        curveLength[0] = 0f;
        for (int s = 1; s <= CurveSamples; s++)
        {
            float u = (float)s / CurveSamples;
            float v = 1f - u;
            curve[s] = v * v * anchor + 2f * v * u * control + u * u * end;
            curveLength[s] = curveLength[s - 1] + Vector3.Distance(curve[s - 1], curve[s]);
        }
        float totalLength = curveLength[CurveSamples];

        // Stand a ring at the middle of each span, oriented along the curve's direction there, so the
        // chain reads as one evenly spaced run of links.
        int seg = 1;
        for (int i = 0; i < LinkCount; i++)
        {
            float target = totalLength * (i + 0.5f) / LinkCount;
            while (seg < CurveSamples && curveLength[seg] < target) seg++;

            float segLength = curveLength[seg] - curveLength[seg - 1];
            // A zero-length sample span would divide by zero; the link then sits at the span's
            // start.
            float u = segLength > 1e-6f ? (target - curveLength[seg - 1]) / segLength : 0f;
            Vector3 pos = Vector3.Lerp(curve[seg - 1], curve[seg], u);
            Vector3 dir = curve[seg] - curve[seg - 1];
            if (dir.sqrMagnitude < 1e-8f)
                dir = span.sqrMagnitude > 1e-8f ? span : Vector3.down;
            dir.Normalize();
            Vector3 normal = Vector3.ProjectOnPlane(arcDown, dir);
            if (normal.sqrMagnitude < 1e-6f)
                normal = Vector3.ProjectOnPlane(Vector3.forward, dir);
            // LookRotation needs a forward not parallel to up; the projections above keep normal
            // perpendicular to the link's direction.
            linkVisuals[i].SetPositionAndRotation(pos, Quaternion.LookRotation(normal.normalized, -dir));
        }
    }

    private void FixedUpdate()
    {
        if (chainRoot == null) return;

        // Show the chain only while the nunchuck is not equipped.
        bool shouldShow = equippable == null || !equippable.IsEquipped();
        // Toggled only on change, so the free end isn't reset on every physics step.
        if (shouldShow != shown)
        {
            shown = shouldShow;
            chainRoot.gameObject.SetActive(shouldShow);
            if (shouldShow)
            {
                // While hidden, the free end stayed behind, so it is placed again by the held
                // handle and re-ignores colliders that appeared meanwhile.
                ResetChain();
                IgnoreOwnAndPlayers();
            }
        }
        if (!shown) return;

        // If the free end ended up too far from the anchor, put it back where it starts.
        Vector3 anchor = transform.TransformPoint(chainAnchor);
        // ChainLength plus the handle length plus a 0.6 slack. Past that the joint has failed or
        // the item has teleported, so the free end snaps back.
        float maxTravel = ChainLength + NunchuckBuilder.HandleLength + 0.6f;
        if ((freeHandle.position - anchor).sqrMagnitude > maxTravel * maxTravel)
            ResetChain();

        // The player-collider list grows as players load in; keep its ignores current.
        if (Time.time >= nextIgnoreRefresh) IgnoreOwnAndPlayers();

        // Hits are only scored on the host, so each hit lands once across all clients.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            CheckReach();
            if (Settings.NunchuckFriendlyFire.Value) CheckPlayers();
        }
    }

    private void LateUpdate()
    {
        if (shown && chainRoot != null) DrawChain();
    }

    private void IgnoreOwnAndPlayers()
    {
        // The timer is set before the early return, so a missing collider doesn't trigger a search
        // on every step.
        nextIgnoreRefresh = Time.time + 0.5f;
        if (freeCollider == null) return;

        ignoreScratch.Clear();
        // Picked up fresh instead of using ownColliders, since children (such as an attached mesh)
        // may have been added after Start.
        ignoreScratch.AddRange(GetComponentsInChildren<Collider>(true));
        if (PlayerController.instance != null)
            ignoreScratch.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null) ignoreScratch.AddRange(player.GetComponentsInChildren<Collider>(true));
        }
        foreach (PlayerPhysPusher pusher in FindObjectsByType<PlayerPhysPusher>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (pusher != null) ignoreScratch.AddRange(pusher.GetComponentsInChildren<Collider>(true));
        }
        foreach (PlayerTumble tumble in FindObjectsByType<PlayerTumble>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (tumble != null) ignoreScratch.AddRange(tumble.GetComponentsInChildren<Collider>(true));
        }

        foreach (Collider collider in ignoreScratch)
        {
            // The free end's own collider is skipped, since IgnoreCollision with itself has no
            // meaning.
            if (collider != null && collider != freeCollider)
                Physics.IgnoreCollision(freeCollider, collider, true);
        }
    }

    private void OnEnable()
    {
        if (chainRoot != null && shown)
        {
            chainRoot.gameObject.SetActive(true);
            ResetChain();
            IgnoreOwnAndPlayers();
        }
    }

    private void OnDisable()
    {
        if (chainRoot != null) chainRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (chainRoot != null) Destroy(chainRoot.gameObject);
    }

    private void Update()
    {
        if (!shown || freeCollider == null || physGrabObject == null || Time.time < nextSwapRequest) return;
        // An item someone is already holding can't be taken by its other end. HostSwap checks this
        // again on the host.
        if (physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0) return;
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber == null || grabber.grabbed || !SemiFunc.InputDown(InputKey.Grab)) return;

        // Point at the free end to take it.
        Camera camera = Camera.main;
        if (camera == null) return;
        Ray ray = new Ray(camera.transform.position, camera.transform.forward);
        if (!freeCollider.Raycast(ray, out RaycastHit hit, grabber.grabRange)) return;
        // The free end must be the nearest thing along the ray. Anything closer blocks the pick,
        // except players and hits within 1 cm of it.
        foreach (RaycastHit other in Physics.RaycastAll(ray, hit.distance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (other.collider == freeCollider || other.distance >= hit.distance - 0.01f) continue;
            if (other.collider.GetComponentInParent<PlayerAvatar>() != null) continue;  // players don't block the pick
            if (other.collider.GetComponentInParent<PlayerController>() != null) continue;
            return;
        }

        // Rate limit set before the request goes out, so holding the button can't flood the host.
        nextSwapRequest = Time.time + 0.75f;
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            if (HostSwap(LocalActor()))
                GrabSoon();
            return;
        }

        if (photonView != null)
            photonView.RPC(nameof(HMWPNunchuckSwapRequestRPC), RpcTarget.MasterClient);
    }

    private static int LocalActor() => PhotonNetwork.LocalPlayer == null ? -1 : PhotonNetwork.LocalPlayer.ActorNumber;

    [PunRPC]
    public void HMWPNunchuckSwapRequestRPC(PhotonMessageInfo info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // A sender of -1 means no known requester, so no client takes the follow-up grab.
        HostSwap(info.Sender != null ? info.Sender.ActorNumber : -1);
    }

    private void GrabSoon()
    {
        // A client waits briefly so the host's teleport and the swapped RPC arrive before it
        // grabs. The host grabs at once.
        StartCoroutine(GrabAfter(SemiFunc.IsMasterClientOrSingleplayer() ? 0f : 0.15f));
    }

    private System.Collections.IEnumerator GrabAfter(float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber != null && !grabber.grabbed && physGrabObject != null)
        {
            try { grabber.OverrideGrab(physGrabObject, 0.3f, false); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Nunchuck: grabbing after the swap failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Host-side swap: the held item teleports to the free end's transform, and the free end
    /// instead hangs where the held handle was.
    /// </summary>
    private bool HostSwap(int requester)
    {
        if (!shown || freeHandle == null || physGrabObject == null) return false;
        if (physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0) return false;

        Vector3 oldPos = transform.position;
        Quaternion oldRot = transform.rotation;
        // The new rotation has to be the free end's transform minus its own modelling offsets,
        // i.e. vector directions must map base-to-free.
        Quaternion newRot = freeHandle.rotation * Quaternion.Inverse(handleRotation);
        Vector3 newPos = freeHandle.position - newRot * handleBottom;

        // The free end moves before the item teleports, into the old item pose, so the two handles
        // trade places.
        SwapChain(oldPos, oldRot);
        physGrabObject.Teleport(newPos, newRot);
        if (SemiFunc.IsMultiplayer() && photonView != null)
            photonView.RPC(nameof(HMWPNunchuckSwappedRPC), RpcTarget.Others, oldPos, oldRot, requester);
        if (Settings.NunchuckDebugLog.Value)
            Plugin.Log.LogInfo($"Nunchuck: picked up by the other end (ends swapped, for player {requester}).");
        return true;
    }

    [PunRPC]
    public void HMWPNunchuckSwappedRPC(Vector3 oldPos, Quaternion oldRot, int requester, PhotonMessageInfo info)
    {
        // Only the host may order a swap. Messages from other clients are dropped.
        if (info.Sender != null && !info.Sender.IsMasterClient) return;
        SwapChain(oldPos, oldRot);
        if (requester == LocalActor()) GrabSoon();
    }

    private void SwapChain(Vector3 oldItemPos, Quaternion oldItemRot)
    {
        if (freeHandle == null) return;
        Place(freeHandle, oldItemPos + oldItemRot * handleBottom, oldItemRot * handleRotation);
        // Cooldowns are cleared so the new free end can hit right away.
        nextHit.Clear();
    }

    internal static int DamageFor(float speed)
    {
        float low = Settings.NunchuckSpeedLow.Value;
        // high is kept above low so the log ratio below is never zero or negative.
        float high = Mathf.Max(low + 0.01f, Settings.NunchuckSpeedHigh.Value);
        float minimum = Settings.NunchuckMinDamage.Value;
        float maximum = Settings.NunchuckMaxDamage.Value;
        if (speed <= 0.01f) return 0;
        // Damage grows with the log of speed: minimum at low, maximum at high. With low 3, high
        // 12, min 5, max 50, a speed of 6 gives 5 + 45 * ln2/ln4 = 27.5, rounded to 28. Speeds
        // below low fall under the minimum and are clamped at 0.
        return Mathf.Clamp(
            Mathf.RoundToInt(minimum + (maximum - minimum) * Mathf.Log(speed / low) / Mathf.Log(high / low)),
            0,
            Settings.NunchuckMaxDamage.Value);
    }

    internal void OnFreeEndCollision(Collision collision)
    {
        if (collision == null || collision.collider == null || !shown) return;
        Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : freeHandle.worldCenterOfMass;
        Vector3 velocity = freeHandle.GetPointVelocity(point);
        // Speed is measured against the body that was struck, so running into a moving enemy at
        // matched speed doesn't count.
        if (collision.rigidbody != null)
            velocity -= collision.rigidbody.GetPointVelocity(point);
        float speed = velocity.magnitude;
        // Under 3 m/s there is neither sound nor hit.
        if (speed < 3f) return;

        EnemyRigidbody erb = collision.collider.GetComponentInParent<EnemyRigidbody>();
        Enemy enemy = erb != null ? erb.enemy : collision.collider.GetComponentInParent<Enemy>();
        PlaySound(enemy != null, point, speed);

        if (SemiFunc.IsMasterClientOrSingleplayer())
            RegisterHit(collision.collider, enemy, erb, velocity, speed, "hit");
    }

    /// <summary>
    /// Contact alone can miss an enemy the handle only runs along beside. Look for enemy and
    /// hitbox colliders within reach of the free handle and count those as grazes.
    /// </summary>
    private void CheckReach()
    {
        float reach = Settings.NunchuckReach.Value;
        if (reach <= 0f || freeHandle == null) return;
        Vector3 a = freeHandle.transform.TransformPoint(Vector3.up * HandleRadius);
        Vector3 b = freeHandle.transform.TransformPoint(Vector3.up * 0.4745f);
        // Slow handle: skip the capsule overlap entirely.
        Vector3 velocity = freeHandle.GetPointVelocity(a);
        float speed = velocity.magnitude;
        // Below the low speed DamageFor can't reach the minimum, so the overlap query is skipped.
        if (speed < Settings.NunchuckSpeedLow.Value) return;                            // no swing → below LowSpeed → 0 damage anyway
        int count = Physics.OverlapCapsuleNonAlloc(a, b, HandleRadius + reach, nearby, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider collider = nearby[i];
            if (collider == null || collider == freeCollider) continue;
            EnemyRigidbody erb = collider.GetComponentInParent<EnemyRigidbody>();
            Enemy enemy = erb != null ? erb.enemy : collider.GetComponentInParent<Enemy>();
            if (enemy == null && !collider.name.StartsWith("Hitbox"))
                continue;
            Vector3 middle = Vector3.Lerp(a, b, 0.5f);
            // ClosestPoint doesn't work on concave mesh colliders, so their bounding box is used
            // instead.
            Vector3 surfacePoint = collider is MeshCollider m && !m.convex
                ? collider.bounds.ClosestPoint(middle)
                : collider.ClosestPoint(middle);
            Vector3 capsuleDirection = b - a;
            // The surface point projected onto the handle's segment and clamped to its ends,
            // giving the part of the handle that is passing it.
            Vector3 capsulePoint = a + capsuleDirection * Mathf.Clamp01(Vector3.Dot(surfacePoint - a, capsuleDirection) / capsuleDirection.sqrMagnitude);

            Vector3 pointVelocity = freeHandle.GetPointVelocity(capsulePoint);
            if (collider.attachedRigidbody != null)
                pointVelocity -= collider.attachedRigidbody.GetPointVelocity(surfacePoint);
            float pointSpeed = pointVelocity.magnitude;
            if (pointSpeed < 3f) continue;
            if (RegisterHit(collider, enemy, erb, pointVelocity, pointSpeed, "graze"))
                PlaySound(enemy != null, surfacePoint, pointSpeed);
        }
    }

    private bool RegisterHit(Collider target, Enemy enemy, EnemyRigidbody erb, Vector3 velocity, float speed, string how)
    {
        // Cooldowns are kept per enemy, or else per root object, so a target with many colliders
        // takes one hit per cooldown.
        UnityEngine.Object hit = enemy != null ? enemy : target.transform.root;
        // A hit inside the cooldown is dropped before any damage is worked out.
        if (nextHit.TryGetValue(hit, out float due) && Time.time < due) return false;

        nextHit[hit] = Time.time + Settings.NunchuckHitCooldown.Value;
        // Clearing everything also resets cooldowns that are still running, so a hit can repeat
        // early once past 64 entries.
        if (nextHit.Count > 64) nextHit.Clear(); // crude bound; wiped enemies leave entries behind

        Vector3 dir = velocity / Mathf.Max(speed, 0.0001f);
        int damage = DamageFor(speed);
        bool recognised = enemy != null || target.name.StartsWith("Hitbox");
        string path = enemy != null ? enemy.name : target.name;
        if (damage < Settings.NunchuckMinDamage.Value)
        {
            if (Settings.NunchuckDebugLog.Value && recognised)
                Plugin.Log.LogInfo($"Nunchuck: {speed:0.0} m/s {how} on {path} didn't count ({damage} < MinDamage {Settings.NunchuckMinDamage.Value}).");
            // A hit too weak to count doesn't use up the cooldown, so a faster follow-up can land
            // at once.
            nextHit.Remove(hit);
            return false;
        }

        if (recognised)
            UseCharge(false);

        if (enemy != null)
            HitEnemy(enemy, erb, damage, dir, speed);
        else
            target.SendMessageUpwards(
                "TargetDummyHit",
                new[] { (float)damage, dir.x, dir.y, dir.z, speed * Settings.NunchuckKnockback.Value },
                SendMessageOptions.DontRequireReceiver);

        if (Settings.NunchuckDebugLog.Value && recognised)
            Plugin.Log.LogInfo($"Nunchuck {how} on {path} at {speed:0.0} m/s: {damage} damage.");
        // A hit on an object that is neither an enemy nor a hitbox still sends the message but
        // returns false, so no graze sound plays.
        return recognised;
    }

    /// <summary>
    /// Hurts the enemy, pushes its rigidbody and, on a fast enough hit, stuns it. The enemy's
    /// parts are reached through private fields, read by reflection.
    /// </summary>
    private static void HitEnemy(Enemy enemy, EnemyRigidbody erb, int damage, Vector3 dir, float speed)
    {
        try
        {
            EnemyHealth health = EnemyHealthField?.GetValue(enemy) as EnemyHealth
                                 ?? enemy.GetComponentInChildren<EnemyHealth>();
            if (health != null && damage > 0)
                health.Hurt(damage, dir);

            float push = speed * Settings.NunchuckKnockback.Value;
            Rigidbody body = erb != null ? EnemyBodyField?.GetValue(erb) as Rigidbody : null;
            if (body != null && push > 0f)
                body.AddForce(dir * push, ForceMode.Impulse);

            bool stun = Settings.NunchuckStunSpeed.Value > 0f && speed >= Settings.NunchuckStunSpeed.Value
                                                              && Settings.NunchuckStunTime.Value > 0f;
            // The stun state is reached by reflection and may be missing; then the hit just
            // doesn't stun.
            if (stun && EnemyStunField?.GetValue(enemy) is EnemyStateStunned stunned && stunned != null)
                stunned.Set(Settings.NunchuckStunTime.Value);

            if (Settings.NunchuckDebugLog.Value && (push > 0f || stun))
                Plugin.Log.LogInfo($"  push {push:0.0}{(stun ? $", stunned {Settings.NunchuckStunTime.Value:0.#} s" : "")}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Nunchuck enemy hit failed: " + e.Message);
        }
    }

    private void CheckPlayers()
    {
        // The handle's own line segment.
        Vector3 a = freeHandle.transform.TransformPoint(Vector3.up * HandleRadius);
        Vector3 b = freeHandle.transform.TransformPoint(Vector3.up * 0.4745f);
        // A slow handle can't do any damage (DamageFor < MinDamage) — skip the whole player scan below.
        Vector3 velocity = freeHandle.GetPointVelocity(a);
        float speed = velocity.magnitude;
        if (speed < Settings.NunchuckSpeedLow.Value) return;
        // Players holding the nunchuck are never hurt by it.
        HashSet<PlayerAvatar> held = new HashSet<PlayerAvatar>();
        if (physGrabObject != null && physGrabObject.playerGrabbing != null)
        {
            foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
            {
                if (grabber != null && grabber.playerAvatar != null)
                    held.Add(grabber.playerAvatar);
            }
        }

        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || !player.gameObject.activeInHierarchy || held.Contains(player))
                continue;
            // Prevent friendly fire against dead or knocked-out players.
            if (player.playerHealth == null) continue;
            if (Flag(DisabledField, player)) continue;
            if (Flag(DeadField, player)) continue;

            Vector3 hip = player.transform.position;
            ClosestPoints(a, b, hip + Vector3.up * 0.4f, hip + Vector3.up * 1.2f, out Vector3 handlePoint, out Vector3 bodyPoint);
            // 0.18105026 is the squared hit distance, about 0.4255 m between the handle's segment
            // and a body segment from 0.4 to 1.2 m above the player's position.
            if ((handlePoint - bodyPoint).sqrMagnitude > 0.18105026f)
                continue;

            // Players share the same cooldown dictionary as enemies, keyed by their avatar.
            if (nextHit.TryGetValue(player, out float due) && Time.time < due) continue;
            nextHit[player] = Time.time + Settings.NunchuckHitCooldown.Value;
            int damage = DamageFor(speed);
            if (damage < Settings.NunchuckMinDamage.Value)
            {
                nextHit.Remove(player);
                continue;
            }

            UseCharge(true);
            try
            {
                player.playerHealth.HurtOther(damage, handlePoint, false, -1, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Nunchuck player hit failed: " + e.Message);
            }

            PlaySound(flesh: true, point: handlePoint, speed: speed);

            if (Settings.NunchuckDebugLog.Value)
                Plugin.Log.LogInfo($"Nunchuck hit player {player.name} at {speed:0.0} m/s: {damage} damage.");
        }

    }

    /// <summary>
    /// A missing field or a non-bool value counts as false.
    /// </summary>
    private static bool Flag(FieldInfo f, object o) => f != null && f.GetValue(o) is true;

    /// <summary>Counts a hit on the melee item: a player hit or an enemy hit.</summary>
    private void UseCharge(bool player)
    {
        if (melee == null) return;
        try
        {
            if (player) melee.PlayerSwingHit();
            else melee.EnemySwingHit();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Nunchuck: using charge failed: " + e.Message);
        }
    }

    /// <summary>Plays the melee item's hit or dink sound, louder for faster hits.</summary>
    private void PlaySound(bool flesh, Vector3 point, float speed)
    {
        if (melee == null || Time.time < nextSound) return;
        // Sounds are at least 0.12 s apart, so a graze on several colliders gives one sound.
        nextSound = Time.time + 0.12f;
        // Full volume from 15 m/s; 7.5 m/s plays at half.
        float volume = Mathf.Clamp01(speed / 15f);
        try
        {
            Sound effect = flesh ? melee.soundHit : melee.soundDink;
            if (effect != null)
                effect.Play(point, volume, 1f, 1f, 1f);
        }
        catch (Exception)
        {
            // Audio is a nicety.
        }
    }

    /// <summary>The closest pair of points between two segments (the standard clamped parametric solution).</summary>
    private static void ClosestPoints(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        Vector3 d1 = q1 - p1;
        Vector3 d2 = q2 - p2;
        Vector3 r = p1 - p2;
        float a = Vector3.Dot(d1, d1);
        float e = Vector3.Dot(d2, d2);
        float f = Vector3.Dot(d2, r);
        float s, t;

        if (a <= 1e-8f)
        {
            s = 0f;
            t = e > 1e-8f ? Mathf.Clamp01(f / e) : 0f;
        }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-8f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else
            {
                float b = Vector3.Dot(d1, d2);
                float denom = a * e - b * b;
                // Parallel segments have no unique closest pair, so s starts at 0 and t is solved
                // from it.
                s = denom > 1e-8f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                // When t is clamped to an end, s is worked out again for that end, which keeps the
                // pair truly closest.
                t = (b * s + f) / e;
                if (t < 0f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Mathf.Clamp01((b - c) / a);
                }
            }
        }

        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
    }
}
