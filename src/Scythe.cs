/*
 * Builds a scythe item out of the Baseball Bat prefab and runs its cutting at play time.
 * ScytheBuilder clones the bat under a hidden holder, clones its Item and Value, swaps the grab
 * colliders for a shaft box and a blade box, attaches the mesh, and passes the geometry to a
 * Scythe component. The Scythe turns the model, blade collider and swing point to the roll picked
 * by the item toggle. On the master client or in singleplayer it samples the blade edge every
 * physics step and cuts enemies, hitboxes and players that the edge drags back along the shaft
 * fast enough. A Harmony prefix on the melee scroll swing lets the Scythe block upward scrolls.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace EltaLia
{
    // ---------------------------------------------------------------------
    // The Scythe: the Baseball Bat's grip with a scythe blade fitted to one
    // end (on either side - press E).
    //
    // Cutting: while the scythe is held, the blade's edge is checked
    // against enemies, dummies and (with friendly fire) players. Pulling
    // the edge back along the shaft fast enough cuts: it uses a battery
    // bar, deals damage, plays the slice sound and drags enemies along.
    // ---------------------------------------------------------------------
    internal class Scythe : MonoBehaviour
    {
        /// <summary>
        /// The mesh's transform; ApplyRoll puts it at modelBottom with the current Rotation.
        /// </summary>
        public Transform model;
        /// <summary>
        /// The blade box from FitColliders. ApplyRoll places it in world space, so it follows the
        /// roll without being a child of the model.
        /// </summary>
        public Transform bladeCollider;
        /// <summary>The bat's swing point, kept at the blade's tip as the blade turns.</summary>
        public Transform swingPoint;
        /// <summary>Model space: where the grip line meets the model's bottom.</summary>
        public Vector3 modelBottom;
        /// <summary>
        /// The base model rotation from ScytheBuilder, which already includes the blade-roll
        /// setting; the toggle's roll is added on top in Rotation.
        /// </summary>
        public Quaternion modelRotation;

        // Item space, zero roll: the blade box, the cutting zone, the
        // grip point and the shaft's axis.
        public Vector3 bladeBoxCentre;
        public Quaternion bladeBoxTilt;
        public Vector3 zoneCentre;
        /// <summary>
        /// Half extents passed straight to OverlapBoxNonAlloc, so the full zone is twice these
        /// sizes.
        /// </summary>
        public Vector3 zoneHalf;
        public Vector3 gripPoint;
        public Vector3 shaftAxis;

        /// <summary>
        /// The melee component whose swing sound the scythe's own sounds
        /// are cloned from.
        /// </summary>
        public ItemMelee soundTemplate;

        /// <summary>
        /// Clip names looked up through SoundLibrary.Get in MakeSound.
        /// </summary>
        private const string SliceFile = "scythe_slice.pcm";
        private const string SwingFile = "scythe_swing.pcm";
        /// <summary>
        /// Degrees per second for MoveTowards. A flip from 90 to -90 covers 180° and takes 180 /
        /// 540 = 1/3 s.
        /// </summary>
        private const float TurnSpeed = 540f;
        /// <summary>
        /// Overlap buffer. OverlapBoxNonAlloc fills at most 48 entries, so any further colliders in
        /// the zone are not checked that step.
        /// </summary>
        private readonly Collider[] inZone = new Collider[48];
        /// <summary>
        /// Time before which a target can't be cut again, keyed by the Enemy, a hitbox's root
        /// transform or the PlayerAvatar.
        /// </summary>
        private readonly Dictionary<Object, float> nextCut = new Dictionary<Object, float>();
        /// <summary>
        /// Rebuilt each physics step from the current grabbers and read by CheckPlayers.
        /// </summary>
        private readonly HashSet<PlayerAvatar> holders = new HashSet<PlayerAvatar>();
        private PhysGrabObject physGrabObject;
        private PhotonView photonView;
        private Rigidbody body;
        private ItemMelee melee;
        private Sound slice;
        private Sound swingSound;
        /// <summary>
        /// Time before which another debug message from Cut is held back.
        /// </summary>
        private float nextLog;
        /// <summary>
        /// Model-space point where the swing sound is played.
        /// </summary>
        private static readonly Vector3 HeadInModel = new Vector3(0f, 1.95f, 0f);
        /// <summary>(0, 1.665, 1.02) is the last edge sample at t = 1: the blade's tip.</summary>
        internal static readonly Vector3 TipInModel = new Vector3(0f, 1.665f, 1.02f);
        // The blade's roll about the shaft, and the roll it is turning to.
        private float roll = 90f;
        /// <summary>
        /// Update moves roll towards this value and ApplyRoll shows the result.
        /// </summary>
        private float targetRoll = 90f;
        private ItemBattery battery;
        private ItemToggle toggle;
        /// <summary>
        /// False until the toggle state is first read; that first read sets the side without
        /// turning.
        /// </summary>
        private bool sideKnown;
        /// <summary>
        /// The toggle state last seen, so that only a change starts a flip.
        /// </summary>
        private bool lastToggle;
        /// <summary>
        /// Fields read by reflection, looked up once. Each is null if the field isn't found: Flag
        /// then returns false, and the health lookup falls back to GetComponentInChildren.
        /// </summary>
        private static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo EnemyBodyField = AccessTools.Field(typeof(EnemyRigidbody), "rb");
        private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");

        /// <summary>
        /// Runs once the item is active, after ScytheBuilder has filled the public fields. Caches
        /// components, sets the balance, builds both sounds and shows the starting roll.
        /// </summary>
        private void Start()
        {
            this.physGrabObject = this.GetComponent<PhysGrabObject>();
            this.photonView = this.GetComponent<PhotonView>();
            // The grab object's rigidbody is preferred, with the object's own Rigidbody as the
            // fallback.
            this.body = this.physGrabObject != null && this.physGrabObject.rb != null
                ? this.physGrabObject.rb
                : this.GetComponent<Rigidbody>();
            this.melee = this.GetComponent<ItemMelee>();
            this.battery = this.GetComponent<ItemBattery>();
            this.toggle = this.GetComponent<ItemToggle>();
            // Moves the centre of mass to the balance point, so the weight sits where the setting
            // says along the shaft.
            if (this.body != null) this.body.centerOfMass = this.Balance;

            this.slice = this.MakeSound(SliceFile, 0.8f);
            this.swingSound = this.MakeSound(SwingFile, 0.8f);
            // Shows the default 90° roll until Update reads the toggle.
            this.ApplyRoll();
        }

        /// <summary>Balance point: the grip line moved along the shaft towards the blade.</summary>
        private Vector3 Balance => this.gripPoint + this.shaftAxis * Settings.ScytheBalance.Value;

        /// <summary>
        /// The roll is turned about the item-space shaft axis after modelRotation, so the blade
        /// spins around the shaft whatever its base orientation.
        /// </summary>
        private Quaternion Rotation => Quaternion.AngleAxis(this.roll, this.shaftAxis) * this.modelRotation;

        /// <summary>
        /// E swaps the blade to the grip's other side, turning the model
        /// and the blade collider with it.
        /// </summary>
        private void Update()
        {
            // Items without an ItemToggle keep their roll fixed at its starting value.
            if (this.toggle != null)
            {
                if (!this.sideKnown || this.toggle.toggleState != this.lastToggle)
                {
                    bool first = !this.sideKnown;
                    this.sideKnown = true;
                    this.lastToggle = this.toggle.toggleState;
                    // Toggle off gives +90°, toggle on gives -90°: the two opposite sides of the
                    // grip.
                    this.targetRoll = this.lastToggle ? -90f : 90f;
                    if (first)
                    {
                        // Start on the stored side, without turning.
                        this.roll = this.targetRoll;
                        this.ApplyRoll();
                    }
                    else if (Settings.ScytheDebugLog.Value)
                    {
                        Plugin.Log.LogInfo("Scythe: blade flipped to the " + (this.lastToggle ? "-" : "+") + " side.");
                    }
                }
            }

            // MoveTowards lands exactly on the target, so this check stops the turning once the
            // flip ends.
            if (!Mathf.Approximately(this.roll, this.targetRoll))
            {
                this.roll = Mathf.MoveTowards(this.roll, this.targetRoll, TurnSpeed * Time.deltaTime);
                this.ApplyRoll();
            }
        }

        /// <summary>
        /// Keeps the model, the blade collider and the swing point at the same roll. Called from
        /// Start, from the first toggle read and on every frame of a flip.
        /// </summary>
        private void ApplyRoll()
        {
            Quaternion rot = this.Rotation;
            if (this.model != null)
            {
                this.model.localPosition = this.modelBottom;
                this.model.localRotation = rot;
            }
            if (this.bladeCollider != null)
            {
                // The blade box's centre is turned by the roll around modelBottom, then moved to
                // world space.
                this.bladeCollider.position = this.transform.TransformPoint(
                    this.modelBottom + rot * this.bladeBoxCentre);
                this.bladeCollider.rotation = this.transform.rotation * rot * this.bladeBoxTilt;
            }
            // Keeps the bat's swing point on the blade's tip as the blade turns.
            if (this.swingPoint != null) this.swingPoint.localPosition = this.modelBottom + rot * TipInModel;
        }

        /// <summary>
        /// Every client reapplies the balance. Only the master client or a singleplayer game checks
        /// for cuts, and only while someone is grabbing the scythe.
        /// </summary>
        private void FixedUpdate()
        {
            if (this.body == null || this.physGrabObject == null) return;
            // Reapplied whenever it differs, so a changed setting or anything that resets the
            // centre of mass is corrected on the next step.
            if (this.body.centerOfMass != this.Balance) this.body.centerOfMass = this.Balance;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (this.physGrabObject.playerGrabbing == null || this.physGrabObject.playerGrabbing.Count == 0) return;

            // Players holding the scythe are never cut by it.
            this.holders.Clear();
            foreach (PhysGrabber grabber in this.physGrabObject.playerGrabbing)
            {
                if (grabber != null && grabber.playerAvatar != null) this.holders.Add(grabber.playerAvatar);
            }

            Quaternion rot = this.Rotation;
            // The cutting zone's centre and orientation follow the current roll, in world space.
            Vector3 zonePos = this.transform.TransformPoint(this.modelBottom + rot * this.zoneCentre);
            Quaternion zoneRot = this.transform.rotation * rot;
            // Unit direction from the blade back towards the grip. A cut needs the edge moving
            // this way.
            Vector3 pullAway = -this.transform.TransformDirection(this.shaftAxis).normalized;

            // Moves the edge samples and the directions they face into world space once per step,
            // for AtEdge and CheckPlayers.
            for (int i = 0; i < EdgeSamples; i++)
            {
                this.edgeWorld[i] = this.transform.TransformPoint(this.modelBottom + rot * edgeModel[i]);
                this.edgeFacingWorld[i] = this.transform.TransformDirection(rot * edgeNormalModel[i]);
            }

            // Every layer is searched and trigger colliders are ignored.
            int hits = Physics.OverlapBoxNonAlloc(zonePos, this.zoneHalf, this.inZone, zoneRot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider col = this.inZone[i];
                if (col == null) continue;
                // Skips the scythe's own colliders.
                if (col.GetComponentInParent<PhysGrabObject>() == this.physGrabObject) continue; // ourselves

                EnemyRigidbody erb = col.GetComponentInParent<EnemyRigidbody>();
                // An enemy is found through its EnemyRigidbody or a parent Enemy. With no enemy,
                // only colliders whose name starts with "Hitbox" go on, to the dummy branch in
                // Cut.
                Enemy enemy = erb != null ? erb.enemy : col.GetComponentInParent<Enemy>();
                bool hitbox = enemy == null && col.name.StartsWith("Hitbox");
                if (enemy == null && !hitbox) continue;

                if (!this.AtEdge(col, out Vector3 onEdge, out Vector3 point)) continue;
                // Relative speed of the edge against the target's surface. Example: edge moving
                // (0, 0, 2) m/s, target still, pullAway (0, 0, 1) gives pull 2.
                Vector3 vel = this.body.GetPointVelocity(onEdge);
                if (col.attachedRigidbody != null) vel -= col.attachedRigidbody.GetPointVelocity(point);
                float pull = Vector3.Dot(vel, pullAway);
                // A low floor that skips slow contacts before Cut applies the speed setting.
                if (pull <= 0.3f) continue;

                // Keyed by the Enemy, so all colliders of one enemy share a single cooldown;
                // hitboxes share one by their root.
                Object key = enemy != null ? enemy : col.transform.root;
                this.Cut(key, enemy, erb, col, null, point, pullAway, pull);
            }

            // Players are only cut when friendly fire is turned on.
            if (Settings.ScytheFriendlyFire.Value) this.CheckPlayers(pullAway);

        }

        // ---------------------------------------------------------------
        // The blade's cutting edge, sampled along the crescent (model
        // space), with the direction each sample faces.
        // ---------------------------------------------------------------
        private const int EdgeSamples = 10;
        /// <summary>
        /// Greatest distance, in metres, between an edge sample and a collider that still counts as
        /// touching.
        /// </summary>
        private const float EdgeReach = 0.22f;
        private static readonly Vector3[] edgeModel;
        private static readonly Vector3[] edgeNormalModel;
        private readonly Vector3[] edgeWorld = new Vector3[EdgeSamples];
        private readonly Vector3[] edgeFacingWorld = new Vector3[EdgeSamples];

        /// <summary>
        /// Builds the edge once, for every Scythe. t runs from 0.15 to 1 in nine steps along the
        /// curve (y = 1.965 - 0.3 t², z = 1.02 t), and each point is pushed off the curve to the
        /// blade's edge.
        /// </summary>
        static Scythe()
        {
            edgeModel = new Vector3[EdgeSamples];
            edgeNormalModel = new Vector3[EdgeSamples];
            for (int i = 0; i < EdgeSamples; i++)
            {
                float t = Mathf.Lerp(0.15f, 1.00f, i / (float)(EdgeSamples - 1));
                edgeModel[i] = new Vector3(0f, 1.965f - 0.30f * t * t, 1.02f * t);
                // (0, -0.6 t, 1.02) is the curve's tangent, the derivative of (y, z) with respect
                // to t.
                edgeNormalModel[i] = new Vector3(0f, -0.60f * t, 1.02f).normalized;
                // Crossing with the x axis gives the in-plane direction at right angles to the
                // tangent. It is kept on the lower side and becomes the direction the sample
                // faces.
                Vector3 across = Vector3.Cross(Vector3.right, edgeNormalModel[i]).normalized;
                if (across.y > 0f) across = -across;
                // The push shrinks along the blade. At t = 0.15 it is 0.110 × 0.85^0.75 + 0.004 ≈
                // 0.101 m; at t = 1 it is 0.004 m.
                edgeModel[i] += across * (0.110f * Mathf.Pow(1f - t, 0.75f) + 0.004f);
                edgeNormalModel[i] = across;
            }
        }

        /// <summary>
        /// Finds the edge sample closest to the collider within EdgeReach,
        /// skipping points that lie behind the edge. Concave mesh colliders
        /// are measured by their bounds.
        /// </summary>
        private bool AtEdge(Collider c, out Vector3 onEdge, out Vector3 point)
        {
            // best starts at EdgeReach and shrinks with each closer sample, so the closest sample
            // within reach wins.
            onEdge = default;
            point = default;
            float best = EdgeReach;
            bool any = false;
            // Collider.ClosestPoint supports only convex mesh colliders, so concave ones fall back
            // to their axis-aligned bounds.
            bool concaveMesh = c is MeshCollider m && !m.convex;
            for (int i = 0; i < EdgeSamples; i++)
            {
                Vector3 sample = this.edgeWorld[i];
                // A sample inside the collider gets itself back from ClosestPoint, which gives a
                // distance of 0.
                Vector3 cp = concaveMesh ? c.bounds.ClosestPoint(sample) : c.ClosestPoint(sample);
                Vector3 gap = cp - sample;
                float d = gap.magnitude;
                if (d > best) continue;
                // Within 0.02 m the gap's direction is not used, so a touching or overlapping
                // sample always counts.
                if (d > 0.02f && Vector3.Dot(gap / d, this.edgeFacingWorld[i]) < -0.2f) continue; // behind the edge
                best = d;
                onEdge = sample;
                point = cp;
                any = true;
            }
            return any;
        }

        // ---------------------------------------------------------------
        // Players are checked by distance: every player near the edge
        // can be cut.
        // ---------------------------------------------------------------
        private void CheckPlayers(Vector3 edge)
        {
            // Players are tested without colliders, against a vertical line from each player's
            // position. The edge parameter is the pullAway direction from FixedUpdate.
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                // Skips missing or inactive players and the players holding the scythe.
                if (p == null || !p.gameObject.activeInHierarchy || this.holders.Contains(p)) continue;
                if (p.playerHealth == null || Flag(DisabledField, p) || Flag(DeadField, p)) continue;
                Vector3 pos = p.transform.position;
                // Each edge sample is compared with the player's body at
                // its height, kept between 0.4 and 1.2 m above the feet.
                Vector3 onEdge = default;
                Vector3 tip = pos + Vector3.up;
                // A player has to come within 0.62 m of some edge sample.
                float best = 0.62f;
                bool any = false;
                for (int i = 0; i < EdgeSamples; i++)
                {
                    Vector3 sample = this.edgeWorld[i];
                    // Example: feet at y = 0 and a sample at y = 2 give a reference point 1.2 m
                    // up; a sample at y = 0.1 gives one 0.4 m up.
                    Vector3 lvl = pos + Vector3.up * Mathf.Clamp(sample.y - pos.y, 0.4f, 1.2f);
                    float d = Vector3.Distance(sample, lvl);
                    if (d >= best) continue;
                    best = d;
                    onEdge = sample;
                    // The closest reference point becomes the hit point passed to Cut.
                    tip = lvl;
                    any = true;
                }
                if (!any) continue;
                // Only the scythe's own velocity at the edge is used here.
                float pull = Vector3.Dot(this.body.GetPointVelocity(onEdge), edge);
                if (pull > 0.3f) this.Cut(p, null, null, null, p, tip, edge, pull);
            }
        }

        /// <summary>
        /// Shared by all three target kinds. It checks the cooldown, the speed setting and the
        /// battery, then hurts the target, spends a bar and plays the slice sound.
        /// </summary>
        private void Cut(Object key, Enemy enemy, EnemyRigidbody erb, Collider target, PlayerAvatar player,
            Vector3 point, Vector3 edge, float pull)
        {
            // Still cooling down: no cut, and nothing is logged.
            if (this.nextCut.TryGetValue(key, out float next) && Time.time < next) return;
            string targetName = enemy != null ? enemy.name : player != null ? player.name
                : target != null ? target.name : "?";
            if (pull < Settings.ScytheSpeedLow.Value)
            {
                // The log is limited to pulls of at least half the minimum, at most once every 0.3
                // s.
                if (Settings.ScytheDebugLog.Value && pull >= Settings.ScytheSpeedLow.Value * 0.5f && Time.time >= this.nextLog)
                {
                    this.nextLog = Time.time + 0.3f;
                    Plugin.Log.LogInfo($"Scythe: {pull:0.0} m/s pull on {targetName} was too slow (MinPullSpeed {Settings.ScytheSpeedLow.Value:0.0}).");
                }
                return;
            }

            // An empty battery blocks the cut; this log repeats at most every 2 s.
            if (this.battery != null && this.battery.batteryLife <= 0f)
            {
                if (Settings.ScytheDebugLog.Value && Time.time >= this.nextLog)
                {
                    this.nextLog = Time.time + 2f;
                    Plugin.Log.LogInfo("Scythe: out of charge, no cut.");
                }
                return;
            }

            int damage = Settings.ScytheDamage.Value;
            // The cooldown starts before any damage is done, so it holds even when the damage step
            // throws.
            this.nextCut[key] = Time.time + Settings.ScytheHitCooldown.Value;
            // Past 64 entries the whole table is cleared, which also ends every running cooldown.
            if (this.nextCut.Count > 64) this.nextCut.Clear();

            try
            {
                if (player != null)
                {
                    this.UseBar();
                    // Players take damage through their own health component at the hit point.
                    player.playerHealth.HurtOther(damage, point, false, -1, false);
                }
                else if (enemy != null)
                {
                    this.UseBar();
                    // The enemy's health comes from its reflected field, or failing that from its
                    // children.
                    EnemyHealth health = EnemyHealthField?.GetValue(enemy) as EnemyHealth
                        ?? enemy.GetComponentInChildren<EnemyHealth>();
                    if (health != null) health.Hurt(damage, edge);
                    // The hook drags the enemy along the pull.
                    Rigidbody erbody = erb != null ? EnemyBodyField?.GetValue(erb) as Rigidbody : null;
                    float pullForce = pull * Settings.ScytheHookPull.Value;
                    // Impulse along the pull. Example: pull 3 m/s with a hook setting of 2 gives a
                    // 6 N·s impulse.
                    if (erbody != null && pullForce > 0f) erbody.AddForce(edge * pullForce, ForceMode.Impulse);
                }
                else
                {
                    this.UseBar();
                    // Dummies get one float array: damage, the pull direction's x, y and z, then
                    // the hook force. No receiver is required.
                    target.SendMessageUpwards("TargetDummyHit", new float[] { damage, edge.x, edge.y, edge.z, pull * Settings.ScytheHookPull.Value },
                        SendMessageOptions.DontRequireReceiver);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Scythe cut failed: " + e.Message);
            }
            // Played after the try block, so the sound also plays when the damage step threw.
            this.PlayCutSound(point);
            if (Settings.ScytheDebugLog.Value)
                Plugin.Log.LogInfo($"Scythe cut {targetName}: pulled at {pull:0.0} m/s, {damage} damage.");
        }

        /// <summary>The bar is removed on every client.</summary>
        private void UseBar()
        {
            // In multiplayer the master sends the removal to all clients, itself included.
            // Singleplayer removes the bar directly.
            if (this.battery == null) return;
            if (SemiFunc.IsMultiplayer() && this.photonView != null)
                this.photonView.RPC(nameof(this.HMWPScytheUseRPC), RpcTarget.All);
            else this.RemoveBar();
        }

        [PunRPC]
        public void HMWPScytheUseRPC(PhotonMessageInfo info)
        {
            // Only calls from the master client, or calls with no sender, are acted on.
            if (info.Sender != null && !info.Sender.IsMasterClient) return;
            this.RemoveBar();
        }

        private void RemoveBar()
        {
            if (this.battery == null) return;
            try
            {
                // Takes one full bar and shows the battery for 2 s.
                this.battery.RemoveFullBar(1);
                this.battery.OverrideBatteryShow(2f);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Scythe: using a bar failed: " + e.Message);
            }
        }

        private void PlayCutSound(Vector3 point)
        {
            // Same pattern as UseBar: sent to all clients in multiplayer, played locally
            // otherwise.
            if (SemiFunc.IsMultiplayer() && this.photonView != null)
                this.photonView.RPC(nameof(this.HMWPScytheSliceRPC), RpcTarget.All, point);
            else Play(this.slice, point);
        }

        [PunRPC]
        public void HMWPScytheSliceRPC(Vector3 point, PhotonMessageInfo info)
        {
            if (info.Sender != null && !info.Sender.IsMasterClient) return;
            Play(this.slice, point);
        }

        /// <summary>
        /// Reads a bool field by reflection. A missing field counts as false, so a player is then
        /// treated as neither disabled nor dead.
        /// </summary>
        private static bool Flag(FieldInfo f, object o) => f != null && (bool)f.GetValue(o);

        // -------------------------------------------------------------
        // Called by ScytheScrollPatch: scrolling up is blocked, scrolling
        // down swings as usual and plays the scythe's swing sound.
        // -------------------------------------------------------------
        internal bool AllowScrollSwing(int direction)
        {
            // A positive direction is refused, and the prefix then skips the melee swing.
            if (direction > 0) return false;
            // For a downward scroll, every client plays the swing sound at the blade's head; the
            // caller then lets the normal swing run.
            if (SemiFunc.IsMultiplayer() && this.photonView != null)
                this.photonView.RPC(nameof(this.HMWPScytheSwingRPC), RpcTarget.All);
            else Play(this.swingSound, this.HeadPosition);
            return true;
        }

        [PunRPC]
        public void HMWPScytheSwingRPC(PhotonMessageInfo info)
        {
            if (info.Sender != null && !info.Sender.IsMasterClient) return;
            Play(this.swingSound, this.HeadPosition);
        }

        /// <summary>
        /// World position of HeadInModel at the current roll.
        /// </summary>
        private Vector3 HeadPosition => this.transform.TransformPoint(this.modelBottom + this.Rotation * HeadInModel);

        private static void Play(Sound sound, Vector3 at)
        {
            // A sound that MakeSound couldn't build is null and stays silent.
            if (sound == null) return;
            try { sound.Play(at, 1f, 1f, 1f, 1f); } catch (System.Exception e) { Plugin.Log.LogWarning("Scythe sound failed: " + e.Message); }
        }

        /// <summary>
        /// A sound cloned from the template's swing sound, with its clip
        /// and volume swapped.
        /// </summary>
        private Sound MakeSound(string file, float volume)
        {
            AudioClip clip = SoundLibrary.Get(file);
            // soundTemplate is used first, then this object's ItemMelee.
            ItemMelee template = this.soundTemplate != null ? this.soundTemplate : this.melee;
            // No clip or no template swing sound gives null, which Play ignores.
            if (clip == null || template == null || template.soundSwing == null) return null;
            Sound s = new Sound();
            // Copies the bat's swing-sound settings, then swaps in the single clip with a fixed
            // volume, no volume randomness and a slight pitch randomness.
            Sound.CopySound(template.soundSwing, s);
            s.Sounds = new AudioClip[] { clip };
            s.Volume = volume;
            s.VolumeRandom = 0f;
            s.Pitch = 1f;
            s.PitchRandom = 0.06f;
            return s;
        }
    }

    // ---------------------------------------------------------------------
    // Lets the Scythe decide on the weapon's scroll swing
    // (ItemMelee.ScrollSwingStartRPC): scrolling up is skipped.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.ScrollSwingStartRPC))]
    internal static class ScytheScrollPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the patched method. Items without a Scythe
        /// always go on unchanged.
        /// </summary>
        private static bool Prefix(ItemMelee __instance, int _direction)
        {
            Scythe scythe = __instance != null ? __instance.GetComponent<Scythe>() : null;
            return scythe == null || scythe.AllowScrollSwing(_direction);
        }
    }

    /// <summary>
    /// Assembles the scythe prefab from the bat and fills in the Scythe component's geometry.
    /// </summary>
    internal static class ScytheBuilder
    {
        private const string BatPath = "Items/Item Melee Baseball Bat";
        /// <summary>The prefab's and item's internal names (StatsManager keys).</summary>
        internal const string PrefabName = "Item Melee Scythe";
        internal const string DisplayName = "Scythe";
        internal const string ModelFile = "scythe.mesh";
        /// <summary>
        /// Inactive parent for built prefabs, kept across scenes and hidden. Clones under it don't
        /// run Awake or Start while they sit there.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// The blade's collider box and the cutting zone, in model space.
        /// </summary>
        internal static readonly Vector3 BladeBoxCentre = new Vector3(0.000f, 1.840f, 0.510f);
        /// <summary>
        /// Thin across (0.014 m), 0.13 m deep and 1.05 m long along the blade.
        /// </summary>
        private static readonly Vector3 BladeBoxSize = new Vector3(0.014f, 0.13f, 1.05f);
        internal static readonly Quaternion BladeBoxTilt = Quaternion.Euler(16f, 0f, 0f);
        /// <summary>
        /// With these half extents the zone measures 1.0 × 0.92 × 1.04 m, from model y 0.98 to
        /// 1.90.
        /// </summary>
        private static readonly Vector3 ZoneCentre = new Vector3(0f, 1.44f, 0.56f);
        private static readonly Vector3 ZoneHalf = new Vector3(0.50f, 0.46f, 0.52f);

        /// <summary>How far the model's bottom sits below the grip point.</summary>
        private const float GripInset = 0.05f;
        /// <summary>
        /// Height of the shaft box. It is centred one metre up the model, so it spans model y 0 to
        /// 2.
        /// </summary>
        internal const float SnathLength = 2f;
        /// <summary>The shaft collider's cross-section.</summary>
        private const float ShaftGrabWidth = 0.07f;

        /// <summary>
        /// Returns null if the bat prefab or the mesh can't be loaded. Each call makes a new clone
        /// and reuses the same holder.
        /// </summary>
        internal static GameObject Build()
        {
            GameObject template = Resources.Load<GameObject>(BatPath);
            if (template == null)
            {
                Plugin.Log.LogError("'Items/Item Melee Baseball Bat' not found.");
                return null;
            }
            MeshLibrary.Model model = MeshLibrary.Get(ModelFile, "SC_Scythe");
            if (model == null) return null;

            if (holder == null)
            {
                holder = new GameObject("EltaLia.ScytheHolder");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                holder.hideFlags = HideFlags.HideAndDontSave;
            }
            // Cloned under the inactive holder, so the clone stays inactive as a prefab.
            GameObject go = Object.Instantiate(template, holder.transform);
            go.name = PrefabName;
            Transform tr = go.transform;
            SetupItem(go);

            // Each cut uses one battery bar.
            ItemBattery battery = go.GetComponent<ItemBattery>();
            if (battery != null)
            {
                // Each cut takes one bar, so the number of bars is the number of cuts.
                battery.batteryBars = Settings.ScytheUses.Value;
            }
            else
            {
                Plugin.Log.LogWarning("The bat has no battery; the scythe's uses can't be counted.");
            }

            Transform grip = tr.Find("Force Grab Point");
            Transform swingPoint = tr.Find("Swing Point");

            // The grip and shaft axis come from the bat's grab and swing
            // points, or from its renderer bounds when they are missing.
            Bounds bounds = NunchuckBuilder.LocalRendererBounds(tr);
            Material templateMaterial = NunchuckBuilder.PickTemplate(tr);
            // Without a grab point, the grip is placed 0.8 of the bounds' half-diagonal from the
            // centre, against the long axis.
            Vector3 gripPoint = grip != null ? grip.localPosition
                : bounds.center - NunchuckBuilder.LongAxis(bounds) * bounds.extents.magnitude * 0.8f;
            // The swing point only sets the axis when it sits more than 0.01 m from the grip
            // (squared distance above 0.0001).
            Vector3 shaftAxis = swingPoint != null && (swingPoint.localPosition - gripPoint).sqrMagnitude > 0.0001f
                ? (swingPoint.localPosition - gripPoint).normalized
                : NunchuckBuilder.LongAxis(bounds);
            // The model's bottom sits GripInset below the grip, down the shaft.
            Vector3 modelBottom = gripPoint - shaftAxis * GripInset;
            // Turns model up onto the shaft, then rolls by the blade-roll setting about the shaft.
            Quaternion rotation = Quaternion.AngleAxis(Settings.ScytheBladeRoll.Value, shaftAxis)
                * Quaternion.FromToRotation(Vector3.up, shaftAxis);
            // Maps a model-space point to item space with the same placement the mesh gets below.
            Vector3 ToItem(Vector3 modelPoint) => modelBottom + rotation * modelPoint;

            ItemMelee melee = go.GetComponent<ItemMelee>();
            // Sets the bat's turnWeapon flag to false.
            if (melee != null) melee.turnWeapon = false;

            // E flips the blade; it starts on the first side.
            ItemToggle toggle = go.GetComponent<ItemToggle>();
            // The bat gets a toggle for the E flip if it has none. It starts off (the +90° side),
            // silent and not switched off on equip.
            if (toggle == null) toggle = go.AddComponent<ItemToggle>();
            toggle.toggleState = false;
            toggle.playSound = false;
            toggle.autoTurnOffWhenEquipped = false;
            // The battery shows whatever the toggle state.
            if (battery != null) battery.onlyShowWhenItemToggleIsOn = false;

            NunchuckBuilder.HideBatMesh(tr);
            // The bat's own hurt zones and durability are off; the Scythe
            // component does the cutting.
            NunchuckBuilder.DisableBatHurtZones(tr);
            NunchuckBuilder.MuteBatDurabilityHooks(tr);

            // The order matters: Scythe.bladeCollider takes the second box.
            Transform[] boxes = FitColliders(tr, new (Vector3, Quaternion, Vector3)[]
            {
                // Grip stick: the length of the shaft.
                (ToItem(Vector3.up), rotation, new Vector3(ShaftGrabWidth, SnathLength, ShaftGrabWidth)),
                // Blade.
                (ToItem(BladeBoxCentre), rotation * BladeBoxTilt, BladeBoxSize),
            });
            // The swing point sits at the blade's tip; the Scythe moves it with the blade's roll.
            if (swingPoint != null) swingPoint.localPosition = ToItem(Scythe.TipInModel);

            GameObject meshGo = MeshLibrary.Attach(model, tr, "Scythe Mesh", templateMaterial);
            meshGo.transform.localPosition = modelBottom;
            meshGo.transform.localRotation = rotation;

            // Fields are filled right after AddComponent. The clone is inactive, so Start only
            // runs later, once they are all set.
            Scythe scythe = go.AddComponent<Scythe>();
            scythe.model = meshGo.transform;
            // With fewer than two boxes returned, the Scythe runs without a blade collider to
            // turn.
            scythe.bladeCollider = boxes != null && boxes.Length > 1 ? boxes[1] : null;
            scythe.swingPoint = swingPoint;
            scythe.modelBottom = modelBottom;
            scythe.modelRotation = rotation;
            scythe.bladeBoxCentre = BladeBoxCentre;
            scythe.bladeBoxTilt = BladeBoxTilt;
            scythe.zoneCentre = ZoneCentre;
            scythe.zoneHalf = ZoneHalf;
            scythe.gripPoint = gripPoint;
            scythe.shaftAxis = shaftAxis;
            // The scythe's sounds are cloned from this melee's swing sound.
            scythe.soundTemplate = go.GetComponent<ItemMelee>();
            Plugin.Log.LogInfo($"Scythe from the bat: grip {gripPoint}, shaft axis {shaftAxis}, blade roll {Settings.ScytheBladeRoll.Value:0}°.");
            return go;
        }

        /// <summary>
        /// Clones the bat's Item, and its Value when there is one, so the renames and the price
        /// multiplier don't touch the bat's shared assets.
        /// </summary>
        private static void SetupItem(GameObject go)
        {
            ItemAttributes attributes = go.GetComponent<ItemAttributes>();
            Item original = attributes.item;
            Item item = Object.Instantiate(original);
            item.name = PrefabName;
            item.itemName = DisplayName;
            item.itemNameLocalized = null;
            item.description = "A long, crooked scythe. Reach past an enemy so the blade is behind them, then pull it back towards you (or back away) to cut. Press E to flip the blade to the other side.";

            if (original.value != null)
            {
                Value value = Object.Instantiate(original.value);
                value.name = "Item Melee Scythe Value";
                // Example: a multiplier of 2 turns a 1000–2000 range into 2000–4000.
                value.valueMin *= Settings.ScythePriceMultiplier.Value;
                value.valueMax *= Settings.ScythePriceMultiplier.Value;
                item.value = value;
            }

            attributes.item = item;
            attributes.icon = null;
        }

        /// <summary>
        /// Replaces the bat's grab colliders with the given boxes.
        /// </summary>
        private static Transform[] FitColliders(
            Transform root, (Vector3 Pos, Quaternion Rot, Vector3 Scale)[] boxes)
        {
            // Returns the transforms of the new boxes, in the order given.
            return NunchuckBuilder.ReplaceGrabColliders(root, DisplayName, boxes);
        }
    }
}
