using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

namespace EltaLia;

// Builds the nunchuck from a clone of the baseball bat. The bat's meshes are hidden, its hurt zones
// and durability hooks are switched off, its grab colliders are replaced by one box around the held
// handle, and the handle model and the Nunchuck component are added.
internal static class NunchuckBuilder
{
    private const string BatPath = "Items/Item Melee Baseball Bat";

    internal const string PrefabName = "Item Melee Nunchuck";
    internal const string DisplayName = "Nunchuck";
    internal const string ModelFile = "nunchuck.mesh";

    internal const float HandleLength = 0.5f;
    internal const float HandleWidth = 0.051f;
    /// <summary>
    /// With the grip point 8 cm above the bottom, the anchor sits 44.32 cm above the grip and 2.32
    /// cm past the handle's 50 cm top.
    /// </summary>
    internal const float RingTop = 0.5232f;   // chain anchor, measured from the handle's bottom
    private const float GripInset = 0.08f;    // distance from the grip point to the handle's bottom

    private static GameObject holder;

    internal static GameObject Build()
    {
        GameObject bat = Resources.Load<GameObject>(BatPath);
        if (bat == null)
        {
            Plugin.Log.LogError("'Items/Item Melee Baseball Bat' not found.");
            return null;
        }
        // Both meshes are checked before the bat is cloned, so a missing model leaves no
        // half-built prefab behind.
        if (MeshLibrary.Get(ModelFile, "NC_Handle") == null || MeshLibrary.Get(ModelFile, "NC_Link") == null)
            return null;

        // One shared holder is reused by every build. It stays inactive, so clones placed under it
        // never run Awake or Start and act only as templates. DontDestroyOnLoad keeps it across
        // scene loads.
        if (holder == null)
        {
            holder = new GameObject("EltaLia.PrefabHolder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        GameObject go = Object.Instantiate(bat, holder.transform);
        go.name = PrefabName;
        Transform t = go.transform;

        // Gives the clone its own Item and Value assets, so the name, description and price edits
        // never reach the bat.
        SetupItem(go);

        // Handle axis and grip point, read from the bat's grab point and swing point.
        // The bat's shape is the fallback, if a prefab variant lacks them.
        Transform grabPoint = t.Find("Force Grab Point");
        Transform swingPoint = t.Find("Swing Point");
        // Bounds and material are read before HideBatMesh. PickTemplate skips disabled renderers,
        // so it would find nothing afterwards.
        Bounds local = LocalRendererBounds(t);
        Material bodyTemplate = PickTemplate(t);

        Vector3 grip = grabPoint != null
            ? grabPoint.localPosition
            : local.center - LongAxis(local) * local.extents.magnitude * 0.8f;
        // A swing point within 1 cm of the grip (squared distance 1e-4) gives no usable direction,
        // so the long axis pointing from the grip toward the centre is used instead.
        Vector3 axis = swingPoint != null && (swingPoint.localPosition - grip).sqrMagnitude > 1e-4f
            ? (swingPoint.localPosition - grip).normalized
            : LongAxis(local) * Mathf.Sign(Vector3.Dot(local.center - grip, LongAxis(local)) + 1e-6f);
        // For example, with the grip at the origin and axis up, the bottom is at y = -0.08, the
        // handle top at 0.42 and the chain anchor at 0.4432.
        Vector3 bottom = grip - axis * GripInset;
        Quaternion rot = Quaternion.FromToRotation(Vector3.up, axis);

        Plugin.Log.LogInfo($"Nunchuck from the bat: grip {grip}, axis {axis} (grip point {(grabPoint != null ? "found" : "guessed")}, " +
                           $"swing point {(swingPoint != null ? "found" : "guessed")}).");

        HideBatMesh(t);
        DisableBatHurtZones(t);
        MuteBatDurabilityHooks(t);
        // 0.25 is half of HandleLength, so the box runs from the handle's bottom to its top.
        FitGrabCollider(t, bottom + axis * 0.25f, rot);

        // The swing point moves to the top of the held handle.
        if (swingPoint != null) swingPoint.localPosition = bottom + axis * HandleLength;

        // The held handle.
        GameObject handleMesh = MeshLibrary.Attach(MeshLibrary.Get(ModelFile, "NC_Handle"), t, "Nunchuck Held Handle", bodyTemplate);
        handleMesh.transform.localPosition = bottom;
        handleMesh.transform.localRotation = rot;

        // The Nunchuck component gets the handle's geometry and the chain's anchor.
        Nunchuck nc = go.AddComponent<Nunchuck>();
        nc.chainAnchor = bottom + axis * RingTop;
        nc.handleAxis = axis;
        nc.handleBottom = bottom;
        nc.handleRotation = rot;
        // This is static, so the most recent build sets the material for every nunchuck.
        Nunchuck.Template = bodyTemplate;

        return go;
    }

    // ---- item data -------------------------------------------------------------------------

    private static void SetupItem(GameObject go)
    {
        // A clone without ItemAttributes throws here. Plugin.Register catches the error and skips
        // the item.
        ItemAttributes ia = go.GetComponent<ItemAttributes>();
        // Own copy of the bat's Item asset.
        Item bat = ia.item;
        Item inst = Object.Instantiate(bat);
        inst.name = PrefabName;
        inst.itemName = DisplayName;
        inst.itemNameLocalized = null;
        inst.description = "Two 50 cm hardwood handles on a 40 cm steel chain. Hold one end and swing: " +
                           "the faster the free end is moving, the harder it hits.";

        // Own Value instance, so the price multiplier doesn't change the bat too.
        if (bat.value != null)
        {
            // Both ends of the price range are scaled. A bat without a Value keeps the copy's
            // null.
            Value v = Object.Instantiate(bat.value);
            v.name = "Item Melee Nunchuck Value";
            v.valueMin *= Settings.NunchuckPriceMultiplier.Value;
            v.valueMax *= Settings.NunchuckPriceMultiplier.Value;
            inst.value = v;
        }
        ia.item = inst;
        ia.icon = null;
    }

    // ---- geometry --------------------------------------------------------------------------

    // Material of the bat's body - a renderer under 'Mesh Healthy' first, otherwise the biggest
    // usable renderer on the prefab.
    internal static Material PickTemplate(Transform root)
    {
        StringBuilder dump = new StringBuilder("Baseball bat renderers:");
        Material best = null;
        float bestWeight = -1f;
        Transform healthy = root.Find("Mesh Healthy");

        foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material m = mr.sharedMaterial;
            string shaderName = m != null && m.shader != null ? m.shader.name : "none";
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            float size = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.size.magnitude * mr.transform.lossyScale.magnitude : 0f;
            // A renderer counts as body only below 'Mesh Healthy'. Without that child, size alone
            // decides.
            bool isBody = healthy != null && mr.transform.IsChildOf(healthy);
            bool usable = m != null
                          && !shaderName.ToLowerInvariant().Contains("wire") && !shaderName.ToLowerInvariant().Contains("outline")
                          && !shaderName.ToLowerInvariant().Contains("holo") && !shaderName.ToLowerInvariant().Contains("unlit")
                          && !shaderName.ToLowerInvariant().Contains("sprite") && !shaderName.ToLowerInvariant().Contains("particle")
                          && mr.enabled;

            dump.Append($"\n  {mr.name} [{(m != null ? m.name : "no material")}, shader {shaderName}]{(isBody ? " body" : "")}{(usable ? "" : " (skipped)")}");

            if (usable)
            {
                // The 1000 bonus lets any usable body renderer beat any non-body one, whatever its
                // size. The largest wins within each group.
                float weight = size + (isBody ? 1000f : 0f);
                if (weight > bestWeight) { bestWeight = weight; best = m; }
            }
        }
        Plugin.Log.LogInfo(dump.ToString());
        Plugin.Log.LogInfo(best != null ? $"Nunchuck uses material '{best.name}' (shader {best.shader.name})." : "No usable bat material; the nunchuck uses a default one.");
        // This is null when no renderer is usable.
        return best;
    }

    internal static Bounds LocalRendererBounds(Transform root)
    {
        Bounds result = new Bounds(Vector3.zero, Vector3.zero);
        // The first corner found seeds the bounds. With no mesh that has a renderer, a zero-size
        // box at the origin comes back.
        bool first = false;

        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer rend = mf.GetComponent<MeshRenderer>();
            if (mf.sharedMesh == null || rend == null) continue;

            Bounds b = mf.sharedMesh.bounds;
            // Mesh space to the root's local space, including every rotation and scale between
            // them.
            Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;

            for (int corner = 0; corner < 8; corner++)
            {
                // The three bits of 'corner' pick the sign on each axis. For example, 5 (binary
                // 101) gives (+x, -y, +z).
                Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 q = toRoot.MultiplyPoint3x4(p);
                if (!first) { result = new Bounds(q, Vector3.zero); first = true; }
                else result.Encapsulate(q);
            }
        }
        return result;
    }

    internal static Vector3 LongAxis(Bounds b)
    {
        Vector3 s = b.size;
        // Ties go to x, then y.
        return s.x >= s.y && s.x >= s.z ? Vector3.right : (s.y >= s.z ? Vector3.up : Vector3.forward);
    }

    // Hide the bat's mesh and skinned renderers - only the nunchuck's own meshes remain visible.
    internal static void HideBatMesh(Transform root)
    {
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
        }
    }

    // Take the bat's hurt zones out of play: no enemy, player or physics logic, damage or forces.
    internal static void DisableBatHurtZones(Transform root)
    {
        foreach (HurtCollider h in root.GetComponentsInChildren<HurtCollider>(true))
        {
            h.enemyLogic = false;
            h.enemyDamage = 0;
            h.enemyStun = false;
            h.enemyHitForce = 0f;
            h.enemyHitTorque = 0f;
            h.playerLogic = false;
            h.playerDamage = 0;
            h.playerHitForce = 0f;
            h.playerTumbleForce = 0f;
            h.physLogic = false;
            h.physHitForce = 0f;
            h.physHitTorque = 0f;
        }
    }

    // Switch off the prefab's persistent event calls into ItemMelee's hit methods, found over the
    // event fields of every script on the prefab; all other listeners stay intact.
    internal static void MuteBatDurabilityHooks(Transform root)
    {
        HashSet<string> wearMethods = new HashSet<string> { "SwingHit", "GroundHit", "EnemySwingHit", "PlayerSwingHit" };
        int muted = 0;

        foreach (MonoBehaviour comp in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Components whose script can't load come back as null.
            if (comp == null) continue;
            // Fields are walked per type with DeclaredOnly, so private events declared on base
            // classes are reached too. The walk stops at MonoBehaviour.
            for (System.Type type = comp.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(UnityEventBase).IsAssignableFrom(field.FieldType)) continue;
                    if (field.GetValue(comp) is not UnityEventBase ev) continue;

                    // Only persistent (serialized) listeners are affected. Listeners added at
                    // runtime with AddListener are untouched.
                    for (int i = 0; i < ev.GetPersistentEventCount(); i++)
                    {
                        if (ev.GetPersistentTarget(i) is ItemMelee && wearMethods.Contains(ev.GetPersistentMethodName(i)))
                        {
                            ev.SetPersistentListenerState(i, UnityEventCallState.Off);
                            muted++;
                        }
                    }
                }
            }
        }
        Plugin.Log.LogInfo($"Nunchuck: switched off {muted} of the bat's durability hooks (charge is only used on hits that count).");
    }

    // One box collider around the held handle: 5.1 cm cross-section, 50 cm long.
    private static void FitGrabCollider(Transform root, Vector3 center, Quaternion rotation)
    {
        ReplaceGrabColliders(root, DisplayName, new[] { (center, rotation, new Vector3(HandleWidth, HandleLength, HandleWidth)) });
    }

    // Remove the bat's solid colliders and put one grab box per entry (center, rotation, size).
    // The template - a tagged grab collider that isn't the unequip one, else the first solid collider -
    // gives the new boxes its tag, layer and material. Returns the new boxes' transforms.
    internal static Transform[] ReplaceGrabColliders(Transform root, string label, (Vector3 center, Quaternion rot, Vector3 size)[] boxes)
    {
        List<Collider> solids = new List<Collider>();
        foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger && c.GetComponent<HurtCollider>() == null) solids.Add(c);
        if (solids.Count == 0)
        {
            Plugin.Log.LogWarning($"The bat has no grab collider; the {label} can't be picked up.");
            return null;
        }

        // If no collider has both the grab script and the tag, the first solid collider is used as
        // the template.
        Collider template = solids[0];
        foreach (Collider c in solids)
        {
            PhysGrabObjectBoxCollider bc = c.GetComponent<PhysGrabObjectBoxCollider>();
            if (bc != null && bc.unEquipCollider) continue;
            if (c.GetComponent<PhysGrabObjectCollider>() != null && c.CompareTag("Phys Grab Object")) { template = c; break; }
        }
        string tag = template.tag;
        int layer = template.gameObject.layer;
        PhysicsMaterial material = template.sharedMaterial;
        StringBuilder dump = new StringBuilder($"{label}: the bat's grab colliders (removed):");
        foreach (Collider c in solids)
        {
            PhysGrabObjectBoxCollider bc = c.GetComponent<PhysGrabObjectBoxCollider>();
            dump.Append($"\n  '{c.name}' {c.GetType().Name}, tag {c.tag}, layer {LayerMask.LayerToName(c.gameObject.layer)}{(bc != null && bc.unEquipCollider ? ", unequip collider" : "")}{(c == template ? " (template)" : "")}");
        }
        Plugin.Log.LogInfo(dump.ToString());

        foreach (Collider c in solids)
        {
            GameObject g = c.gameObject;
            // The grab wrapper scripts go first, then the colliders they sit on. DestroyImmediate
            // removes them now, so later searches in this build no longer find them.
            foreach (PhysGrabObjectBoxCollider x in g.GetComponents<PhysGrabObjectBoxCollider>()) Object.DestroyImmediate(x);
            foreach (PhysGrabObjectCapsuleCollider x in g.GetComponents<PhysGrabObjectCapsuleCollider>()) Object.DestroyImmediate(x);
            foreach (PhysGrabObjectSphereCollider x in g.GetComponents<PhysGrabObjectSphereCollider>()) Object.DestroyImmediate(x);
            foreach (PhysGrabObjectMeshCollider x in g.GetComponents<PhysGrabObjectMeshCollider>()) Object.DestroyImmediate(x);
        }
        foreach (Collider c in solids) Object.DestroyImmediate(c);

        Transform[] grabPoints = new Transform[boxes.Length];
        for (int i = 0; i < boxes.Length; i++)
        {
            // Tag and layer are copied so the new boxes are handled like the bat's grab colliders.
            GameObject gc = new GameObject($"{label} Grab Collider {i + 1}") { tag = tag, layer = layer };
            Transform gt = gc.transform;
            gt.SetParent(root, false);
            gt.localPosition = boxes[i].center;
            gt.localRotation = boxes[i].rot;
            // With unit scale, the box size is in the root's local units: 5.1 × 50 × 5.1 cm.
            gt.localScale = Vector3.one;

            BoxCollider box = gc.AddComponent<BoxCollider>();
            box.center = Vector3.zero;
            box.size = boxes[i].size;
            box.sharedMaterial = material;

            gc.AddComponent<PhysGrabObjectCollider>();
            grabPoints[i] = gt;
        }
        Plugin.Log.LogInfo($"{label}: {boxes.Length} grab collider(s), tag {tag}, layer {LayerMask.LayerToName(layer)}.");
        return grabPoints;
    }
}
