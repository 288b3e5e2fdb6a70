/*
 * Drives a crescent-shaped wave that flies along its own forward axis, lights its surroundings and
 * hurts what it passes through. Spawn builds a mesh for each wave, a glow layer and a core layer,
 * and a point light. FixedUpdate then ages the wave, stops it at a wall straight ahead, widens it
 * and moves it. On the authoritative copy, FixedUpdate also sweeps an oriented box over each step
 * to hurt enemies and target dummies, and players too when friendly fire is on, each at most once
 * per wave. Update fades the visuals from the shared age and broken timers, and the object
 * destroys itself once its lifetime and fade are over.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EltaLia;

// The swing's crescent: a curved red stroke tapering to both points, centred on its
// own +Z so it faces its travel direction. Two layers: a wider, fainter glow behind and
// a solid core in front.
internal class KatanaWave : MonoBehaviour
{
    /// <summary>
    /// Seconds from spawn to full brightness; UpdateLooks ramps by age / FadeIn, so at age 0.03 the
    /// wave shows at half strength.
    /// </summary>
    private const float FadeIn = 0.06f;

    /// <summary>
    /// Seconds the wave keeps flying, visible but no longer hitting, after its lifetime;
    /// FixedUpdate removes it at life + FadeOut.
    /// </summary>
    private const float FadeOut = 0.25f;

    /// <summary>
    /// Seconds a wave that struck a wall lingers, frozen in place, before it is destroyed.
    /// </summary>
    private const float BreakFade = 0.15f;

    /// <summary>
    /// Tint of the point light only; the mesh takes its colours from vertex colours.
    /// </summary>
    private static readonly Color Red = new(0.75F, 0.02F, 0.03F, 1F);
    /// <summary>
    /// Half the arc's sweep in radians (about 50°); ArcRadius derives the radius from it so the two
    /// tips sit exactly width apart.
    /// </summary>
    private const float ArcHalfAngle = 0.87266463F;

    // The row of the stroke the band and the hit box are laid on.
    private const float EdgeRow = 0.8F;

#pragma warning disable Publicizer001
    private static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo EnemyBodyField = AccessTools.Field(typeof(EnemyRigidbody), "rb");
    private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
#pragma warning restore Publicizer001

    private static Material material;

    private Mesh crescent;
    private bool authority;
    private PhysGrabObject self;
    private PlayerAvatar slasher;
    private float width;
    private float thickness;
    private float height;
    private float life;
    private MeshRenderer glow;
    private MeshRenderer core;
    private MaterialPropertyBlock block;
    private Light lightSource;

    /// <summary>
    /// Scales the band's height along the arc, from 1 at the middle (t = 0) to 0 at both tips (t =
    /// ±1); the 0.7 power keeps it fuller toward the ends than a plain cosine.
    /// </summary>
    private static float Taper(float t) => Mathf.Pow(Mathf.Max(0F, Mathf.Cos(t * (Mathf.PI / 2F))), 0.7F);

    /// <summary>
    /// Stays near 1 over most of the arc and drops only near the tips: t = 0.5 gives about 0.98, t
    /// = 0.9 about 0.47, t = ±1 gives 0.
    /// </summary>
    private static float EndFade(float t) => 1F - Mathf.Pow(Mathf.Abs(t), 6F);

    // The sagitta of the arc: how far its middle stands out past the line between its points.
    private static float Lead(float width) => ArcRadius(width) * (1F - Mathf.Cos(ArcHalfAngle));
    /// <summary>
    /// Z distance from the chord between the tips to the outermost middle point; for width 1 and
    /// thickness 0.4 that is 0.233 + 0.2 = 0.433.
    /// </summary>
    private float Depth => Lead(width) + thickness / 2F;

    /// <summary>
    /// Z midpoint between the stroke's outermost middle point and the chord, both measured from the
    /// pivot after Crescent's shift, so the hit box centres on the crescent's depth. Width 1,
    /// thickness 0.4: front 0.04, chord −0.393, offset about −0.177.
    /// </summary>
    private static float BackOffset(float width, float thickness)
    {
        float front = thickness / 2F * (1F - EdgeRow);
        float chord = -(Lead(width) + EdgeRow * thickness / 2F);
        return (front + chord) / 2F;
    }

    /// <summary>
    /// Builds one mesh from two sheets that Fan appends into shared vertex, colour and index lists:
    /// the flat stroke in the XZ plane and an upright band standing on its edge row.
    /// </summary>
    private static Mesh Crescent(float width, float thickness, float height)
    {
        Color dark = new(0.30F, 0.00F, 0.02F);
        Color mid = new(0.62F, 0.01F, 0.04F);
        Color bright = new(0.95F, 0.10F, 0.10F);

        // Position across the stroke runs -1 to 1.
        float[] rows = [ -1F, -0.6F, -0.2F, 0.2F, 0.55F, EdgeRow, 1F ];
        // Alpha is zero on both outer rows so the stroke's sides are soft, and it peaks on the
        // edge row, where the colour is also brightest.
        float[] alpha = [ 0F, 0.30F, 0.50F, 0.70F, 0.95F, 1F, 0F ];
        Color[] colour = [ dark, dark, mid, mid, Color.Lerp(mid, bright, 0.5F), bright, mid ];

        // The band: soft at its edges, full across the middle.
        float[] bandRows = [ -1F, -0.45F, 0F, 0.45F, 1F ];
        // The band's half height is height / 2 × Taper(t), so it spans the full height mid-arc and
        // shrinks to nothing at the tips.
        float[] bandAlpha = [ 0F, 0.6F, 1F, 0.6F, 0F ];
        Color[] bandColour = [ mid, Color.Lerp(mid, bright, 0.5F), bright, Color.Lerp(mid, bright, 0.5F), mid ];

        // For width 1, radius = 0.5 / sin(ArcHalfAngle) ≈ 0.653.
        float radius = ArcRadius(width);

        // Shifting every vertex back puts the edge row at the pivot the hit test expects.
        float shiftZ = -(Lead(width) + EdgeRow * thickness / 2F);

        // After the shift, the middle of the edge row sits at z = 0 and both tips at z = −(Lead +
        // 0.8 × thickness / 2), which is −0.393 for width 1 and thickness 0.4.
        List<Vector3> verts = new();
        List<Color> colours = new();
        List<int> tris = new();

        // Each vertex's alpha is its row's alpha times EndFade, so the stroke vanishes at the
        // tips.
        Fan(rows.Length, (t, r) => Point(t, rows[r]), (t, r) => { Color c = colour[r]; c.a = alpha[r] * EndFade(t); return c; });

        // The band stands upright on the edge row.
        Fan(bandRows.Length, (t, r) => Point(t, EdgeRow) + Vector3.up * (bandRows[r] * height / 2F * Taper(t)), (t, r) => { Color c = bandColour[r]; c.a = bandAlpha[r] * EndFade(t); return c; });

        Mesh mesh = new() { name = "HMWP Katana Wave" };
        mesh.SetVertices(verts);
        mesh.SetColors(colours);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        // Only a warning is logged; the mesh is still returned and attached.
        if (float.IsNaN(mesh.bounds.size.x) || float.IsNaN(mesh.bounds.size.z))
        {
            Plugin.Log.LogWarning("Katana wave: the crescent mesh has invalid points; it won't be visible.");
        }

        return mesh;

        // Strips between stacked rows, swept along the arc.
        void Fan(int rowCount, System.Func<float, int, Vector3> at, System.Func<float, int, Color> col)
        {
            // 48 segments give 49 columns from t = −1 to 1, and each column stores rowCount
            // vertices in row order, so vertex (column i, row r) sits at first + i × rowCount + r.
            const int arc = 48;
            // Offsets this sheet's indices past any vertices an earlier call already added.
            int first = verts.Count;
            for (int i = 0; i <= arc; i++)
            {
                float t = i / (float)arc * 2F - 1F;
                for (int r = 0; r < rowCount; r++)
                {
                    verts.Add(at(t, r));
                    colours.Add(col(t, r));
                }
            }

            for (int i = 0; i < arc; i++)
            {
                for (int r = 0; r < rowCount - 1; r++)
                {
                    // a and b are neighbouring rows in column i, and c and d are the same rows in
                    // column i + 1; triangles a-c-b and b-c-d cover that quad.
                    int a = first + i * rowCount + r;
                    int b = a + 1;
                    int c = a + rowCount;
                    int d = c + 1;
                    tris.Add(a);
                    tris.Add(c);
                    tris.Add(b);
                    tris.Add(b);
                    tris.Add(c);
                    tris.Add(d);
                }
            }
        }

        // The vertex at arc-angle fraction t, offset v across the stroke.
        Vector3 Point(float t, float v)
        {
            float a = t * ArcHalfAngle;
            // Half thickness is full at the middle and pinched to zero at the tips.
            float halfThickness = thickness / 2F * Mathf.Pow(Mathf.Max(0F, Mathf.Cos(t * (Mathf.PI / 2F))), 0.9F);
            // Radial distance from the arc's centre; positive v lies outside the circle.
            float c = radius + v * halfThickness;
            // Subtracting radius × cos(ArcHalfAngle) puts both tips on z = 0 at x = ±width / 2
            // before shiftZ, with the middle bulging toward +Z.
            return new Vector3(Mathf.Sin(a) * c, 0F, Mathf.Cos(a) * c - radius * Mathf.Cos(ArcHalfAngle) + shiftZ);
        }
    }

    /// <summary>
    /// Built lazily and shared by every wave and both layers, while each renderer's colour comes
    /// from a property block. A missing shader returns null without caching anything, so the lookup
    /// is tried again on the next access.
    /// </summary>
    private static Material Material
    {
        get
        {
            if (material != null)
            {
                return material;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("Katana wave: Sprites/Default shader not found; the wave will be invisible.");
                return null;
            }

            material = new Material(shader) { name = "HMWP Katana Wave" };
            // Keeps the shared material from being freed by an unused-asset sweep while no wave is
            // using it.
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return material;
        }
    }

    /// <summary>
    /// Creates one visual layer as a child object; glow and core share a mesh and differ only in
    /// scale and in the colour UpdateLooks sets.
    /// </summary>
    private static MeshRenderer Layer(Transform parent, string name, Mesh mesh, Vector3 scale)
    {
        GameObject gameObject = new(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.transform.localScale = scale;
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        if (Material != null)
        {
            renderer.sharedMaterial = Material;
        }

        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// span becomes the chord width, at least 0.2. Thickness, height and lifetime are read from
    /// settings once here, while speed, growth, damage and push are read on every step.
    /// </summary>
    internal static void Spawn(Vector3 position, Quaternion rotation, float span, bool authority, PhysGrabObject self, PlayerAvatar slasher)
    {
        GameObject gameObject = new("HMWP Katana Wave");
        gameObject.transform.SetPositionAndRotation(position, rotation);
        KatanaWave wave = gameObject.AddComponent<KatanaWave>();
        wave.authority = authority;
        wave.self = self;
        wave.slasher = slasher;
        wave.width = Mathf.Max(0.2F, span);
        wave.thickness = Settings.KatanaWaveThickness.Value;
        wave.height = Settings.KatanaWaveHeight.Value;
        wave.life = Settings.KatanaWaveLifetime.Value;
        wave.block = new MaterialPropertyBlock();

        Mesh mesh = wave.crescent = Crescent(wave.width, wave.thickness, wave.height);
        // The glow is scaled up most in height, so it shows past the core on every side.
        wave.glow = Layer(gameObject.transform, "Glow", mesh, new Vector3(1.06F, 1.35F, 1.12F));
        wave.core = Layer(gameObject.transform, "Core", mesh, Vector3.one);

        wave.lightSource = gameObject.AddComponent<Light>();
        wave.lightSource.type = LightType.Point;
        wave.lightSource.color = Red;
        wave.lightSource.range = 5F;
        // The light starts dark; UpdateLooks sets it from the fade, which is 0 at age 0.
        wave.lightSource.intensity = 0F;
        wave.UpdateLooks();
    }

    /// <summary>
    /// Seconds since spawn, advanced only in FixedUpdate.
    /// </summary>
    private float age;

    /// <summary>
    /// Hits are tested before the move, from the old position over the step, so the box covers
    /// exactly the stretch about to be crossed.
    /// </summary>
    private void FixedUpdate()
    {
        float delta = Time.fixedDeltaTime;
        age += delta;
        // A broken wave no longer moves, grows or hits; it only counts down BreakFade.
        if (broken >= 0F)
        {
            // The slash struck a wall: the arc winks out where it did.
            broken += delta;
            if (broken >= BreakFade)
            {
                Destroy(gameObject);
            }

            return;
        }

        if (age >= life + FadeOut)
        {
            Destroy(gameObject);
            return;
        }

        Vector3 from = transform.position;
        // Speed 10 with a 0.02 s step moves 0.2 units.
        Vector3 step = transform.forward * (Settings.KatanaWaveSpeed.Value * delta);

        // A wall ends the slash where it hits it.
        float distance = step.magnitude;
        // A single ray along the centre line is cast, so only a wall straight ahead stops the
        // wave, and none is checked until age passes 0.05. On a hit the step is cut to end at the
        // wall and broken starts, while this step still grows, hits and moves.
        if (Settings.KatanaWaveStopsAtWalls.Value && age > 0.05F && Physics.Raycast(from, transform.forward, out RaycastHit wall, distance, WallMask, QueryTriggerInteraction.Ignore))
        {
            distance = wall.distance;
            step = transform.forward * distance;
            broken = 0F;
        }

        Grow();
        // Damage comes only from the authoritative copy, and only until the lifetime ends.
        if (authority && age <= life)
        {
            HitAlong(from, step);
        }

        transform.position = from + step;
    }

    /// <summary>
    /// Eases linearly from 1 at spawn to the growth setting at the end of life, then holds; growth
    /// 2, life 1, age 0.5 gives 1.5. The 0.01 floor avoids dividing by a zero lifetime.
    /// </summary>
    private float Growth => Mathf.Lerp(1F, Settings.KatanaWaveGrowth.Value, Mathf.Clamp01(age / Mathf.Max(0.01F, life)));

    private static int WallMask => LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

    /// <summary>
    /// Overlaps an oriented box around this step's path and hurts each enemy or dummy once per
    /// wave, then runs the player test when friendly fire is on.
    /// </summary>
    private void HitAlong(Vector3 from, Vector3 step)
    {
        float advanced = step.magnitude;

        // X matches the grown chord. Y is at least 0.5. Z covers half the step plus half the
        // crescent depth. Width 1, thickness 0.4, step 0.2: z ≈ 0.1 + 0.217 + 0.2 = 0.517.
        Vector3 half = new(width * Growth / 2F, Mathf.Max(height / 2F, 0.3F) + 0.2F, advanced / 2F + Depth / 2F + 0.2F);
        // The centre starts midway along the step and is pulled back by BackOffset so the box sits
        // over the crescent rather than the pivot.
        Vector3 centre = from + step / 2F + transform.forward * BackOffset(width, thickness);
        Vector3 forward = transform.forward;
        int damage = Settings.KatanaWaveDamage.Value;
        float push = Settings.KatanaWavePush.Value;

        // Tests all layers and ignores triggers; colliders beyond the 64 the reused buffer holds
        // are dropped for this step.
        int hits = Physics.OverlapBoxNonAlloc(centre, half, found, transform.rotation, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Collider collider = found[i];
            if (collider == null)
            {
                continue;
            }

            // Skips colliders belonging to the object that fired the wave.
            if (self != null && collider.GetComponentInParent<PhysGrabObject>() == self)
            {
                continue;
            }

            EnemyRigidbody body = collider.GetComponentInParent<EnemyRigidbody>();
            // Finds the enemy through its EnemyRigidbody when there is one, and otherwise through
            // any Enemy parent.
            Enemy monster = body != null ? body.enemy : collider.GetComponentInParent<Enemy>();
            try
            {
                if (monster != null)
                {
                    // alreadyHit persists across steps, so an enemy met through many colliders or
                    // in later steps is hurt once. It is recorded before damage, so an enemy whose
                    // hit throws is not retried.
                    if (!alreadyHit.Add(monster))
                    {
                        continue;
                    }

                    // Reads the private Health field and falls back to a child search when the
                    // field is missing or empty.
                    EnemyHealth enemyHealth = EnemyHealthField?.GetValue(monster) as EnemyHealth ?? monster.GetComponentInChildren<EnemyHealth>();
                    if (enemyHealth != null && damage > 0)
                    {
                        enemyHealth.Hurt(damage, forward);
                    }

                    // The push is an impulse along the travel direction on the enemy's private
                    // rigidbody.
                    if (body != null && push > 0F && EnemyBodyField?.GetValue(body) is Rigidbody rb)
                    {
                        rb.AddForce(forward * push, ForceMode.Impulse);
                    }

                    Mark(collider, centre, forward);

                    if (Settings.KatanaDebugLog.Value)
                    {
                        Plugin.Log.LogInfo($"Katana wave hit {monster.name}: {damage} damage.");
                    }
                }
                else if (collider.name.StartsWith("Hitbox"))
                {
                    // Dummies are found by collider name and keyed by their root, so each root
                    // takes one hit.
                    if (!alreadyHit.Add(collider.transform.root))
                    {
                        continue;
                    }

                    // The payload holds damage, the three direction components and push, in that
                    // order.
                    collider.SendMessageUpwards("TargetDummyHit", new float[] { damage, forward.x, forward.y, forward.z, push }, SendMessageOptions.DontRequireReceiver);
                    Mark(collider, centre, forward);
                    if (Settings.KatanaDebugLog.Value)
                    {
                        Plugin.Log.LogInfo($"Katana wave hit dummy {collider.transform.root.name}: {damage} damage.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure on one collider is logged, and the loop goes on with the rest.
                Plugin.Log.LogWarning($"Katana wave hit failed: {ex.Message}");
            }
        }

        if (Settings.KatanaWaveFriendlyFire.Value)
        {
            HitPlayers(centre, half, damage);
        }
    }

    /// <summary>
    /// Places an impact mark at the point on the collider nearest a spot 3 units behind the box
    /// centre, nudged 0.08 back toward the wave. The weapon's own Katana component shows the mark
    /// when there is one; otherwise a standalone mark is spawned.
    /// </summary>
    private void Mark(Collider c, Vector3 centre, Vector3 dir)
    {
        Katana katana = self != null ? self.GetComponent<Katana>() : null;
        const float standOff = 3F;
        Vector3 origin = centre - dir * standOff;

        // On a concave mesh ClosestPoint gives the point back unmoved, so those fall to
        // the bounds.
        Vector3 point;
        if (c is MeshCollider asMesh && !asMesh.convex)
        {
            point = c.bounds.ClosestPoint(origin);
        }
        else
        {
            point = c.ClosestPoint(origin);
        }

        point -= dir * 0.08F;

        // Bounds of 1 × 2 × 1 give 0.6 × 2.45 ≈ 1.47, which clamps to 1.4.
        float size = Mathf.Clamp(c.bounds.size.magnitude * 0.6F, 0.6F, 1.4F);
        if (katana != null)
        {
            katana.ShowImpact(point, size);
        }
        else
        {
            KatanaImpactMark.Spawn(point, size);
        }
    }

    /// <summary>
    /// Tests players by position, not physics. Points 0.4, 1.0 and 1.6 above each player's position
    /// are moved into the box's local frame and checked against the half extents plus 0.35. The
    /// first point inside hurts that player once for the wave.
    /// </summary>
    private void HitPlayers(Vector3 centre, Vector3 half, int damage)
    {
        Quaternion toLocal = Quaternion.Inverse(transform.rotation);
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || player == slasher || !player.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Skips players with no health, players flagged disabled or dead, and players this
            // wave already hit.
            if (player.playerHealth == null || IsFlagged(DisabledField, player) || IsFlagged(DeadField, player) || alreadyHit.Contains(player))
            {
                continue;
            }

            for (float height = 0.4F; height <= 1.6F; height += 0.6F)
            {
                Vector3 point = player.transform.position + Vector3.up * height;
                Vector3 local = toLocal * (point - centre);
                if (Mathf.Abs(local.x) > half.x + 0.35F || Mathf.Abs(local.y) > half.y + 0.35F || Mathf.Abs(local.z) > half.z + 0.35F)
                {
                    continue;
                }

                // Recorded before the hurt call, so a player whose hit throws is not retried in
                // later steps.
                alreadyHit.Add(player);
                try
                {
                    player.playerHealth.HurtOther(damage, point, false, -1, false);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"Katana wave player hit failed: {ex.Message}");
                }

                if (Settings.KatanaDebugLog.Value)
                {
                    Plugin.Log.LogInfo($"Katana wave hit player {player.name}: {damage} damage.");
                }

                break;
            }
        }
    }

    /// <summary>
    /// A missing field reads as not flagged; otherwise the field's value is unboxed as a bool.
    /// </summary>
    private static bool IsFlagged(FieldInfo field, object instance) => field != null && (bool)field.GetValue(instance)!;

    /// <summary>
    /// Fades every frame for smoothness, though age advances only in FixedUpdate.
    /// </summary>
    private void Update()
    {
        UpdateLooks();
    }

    /// <summary>
    /// Each wave builds its own mesh, so the wave frees it here; the shared material is kept.
    /// </summary>
    private void OnDestroy()
    {
        if (crescent != null)
        {
            Destroy(crescent);
        }
    }

    /// <summary>
    /// Multiplies up to three ramps into one fade factor. With life 1 at age 1.1: fade = 1 × (1 −
    /// 0.1 / 0.25) = 0.6.
    /// </summary>
    private void UpdateLooks()
    {
        // Fade in, hold, then fade out after the lifetime or once a wall was struck.
        float fade = Mathf.Clamp01(age / FadeIn);
        if (age > life)
        {
            fade *= 1F - Mathf.Clamp01((age - life) / FadeOut);
        }

        if (broken >= 0F)
        {
            fade *= 1F - Mathf.Clamp01(broken / BreakFade);
        }

        // Varies between 0.84 and 1.0 at 47 radians per second; only the glow uses it.
        float flicker = 0.92F + 0.08F * Mathf.Sin(age * 47F);

        block.SetColor("_Color", new Color(0.8F, 0.05F, 0.06F, 0.4F * fade * flicker));
        if (glow != null)
        {
            glow.SetPropertyBlock(block);
        }

        // One block serves both renderers, so each colour must be set just before its own
        // SetPropertyBlock. White leaves the core's vertex colours unchanged apart from alpha.
        block.SetColor("_Color", new Color(1F, 1F, 1F, fade));
        if (core != null)
        {
            core.SetPropertyBlock(block);
        }

        if (lightSource != null)
        {
            // Light intensity peaks at 3 when fully faded in.
            lightSource.intensity = 3F * fade;
        }
    }

    /// <summary>
    /// Width 1 gives about 0.653.
    /// </summary>
    private static float ArcRadius(float width) => width / 2F / Mathf.Sin(ArcHalfAngle);

    /// <summary>
    /// Seconds since the wave struck a wall; −1 means it has not struck one.
    /// </summary>
    private float broken = -1F;

    /// <summary>
    /// Holds the enemies, dummy roots and players this wave has already hurt.
    /// </summary>
    private readonly HashSet<Object> alreadyHit = [];
    /// <summary>
    /// Reused by every overlap and caps each step at 64 colliders.
    /// </summary>
    private readonly Collider[] found = new Collider[64];

    /// <summary>
    /// Stretches only local X, widening the arc sideways; the hit box's X extent reads the same
    /// Growth.
    /// </summary>
    private void Grow()
    {
        transform.localScale = new Vector3(Growth, 1F, 1F);
    }
}
