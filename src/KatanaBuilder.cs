using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EltaLia;

/// The katana reuses the melee sword wholesale -- same melee object, hurt box,
/// durability battery and swings -- so only its looks, balance and slash are
/// its own. It's called the Katana everywhere.
internal static class KatanaBuilder
{
    private const string SwordPath = "Items/Item Melee Sword";
    private const string BatPath   = "Items/Item Melee Baseball Bat";

    internal const string PrefabName  = "Item Melee Katana";
    internal const string DisplayName = "Katana";

    /// <summary>The katana model, embedded in this assembly.</summary>
    internal const string ModelFile = "katana.mesh";

    /// <summary>How far below the sword's grip point the katana's pommel (the model's origin) sits.</summary>
    private const float HandFromPommel = 0.17f;

    /// <summary>The katana handle's length.</summary>
    internal const float GripLength = 0.265f;
    /// <summary>Where the blade starts, measured up from the pommel.</summary>
    internal const float BladeRoot = 0.272f;
    /// <summary>Where the blade's tip is, measured up from the pommel.</summary>
    internal const float BladeTip = 0.977f;

    private static GameObject holder;

    /// The katana's prefab (null if the game doesn't have what it builds on).
    internal static GameObject Build()
    {
        GameObject sword = Resources.Load<GameObject>(SwordPath);
        if (sword == null)
        {
            Plugin.Log.LogError($"'{SwordPath}' not found.");
            return null;
        }
        var model = MeshLibrary.Get(ModelFile, "KT_Katana");
        if (model == null)
            return null;

        // The holder is created once and shared, so building again parents each new copy under the
        // same hidden object.
        if (holder == null)
        {
            holder = new GameObject("EltaLia.KatanaHolder");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        // Cloning under an inactive holder keeps the copy's components from waking, so it sits as
        // an unspawned prefab and lasts across scene loads.
        GameObject go = Object.Instantiate(sword, holder.transform);
        go.name = PrefabName;
        Transform root = go.transform;

        // This runs before anything else touches the clone, so its ItemAttributes point at the
        // katana's own Item copy rather than the sword's shared asset.
        SetupItem(go);

        // The sword's grip point and its swing point (the line the game swings it around),
        // in the sword's own frame.
        Transform gripPoint  = root.Find("Force Grab Point");
        Transform swingPoint = root.Find("Swing Point");
        Bounds swordBounds   = NunchuckBuilder.LocalRendererBounds(root);
        Material steel       = NunchuckBuilder.PickTemplate(root);   // steel, ported onto the katana's mesh wholesale

        Vector3 grip = gripPoint != null
            ? gripPoint.localPosition
            : swordBounds.center - NunchuckBuilder.LongAxis(swordBounds) * swordBounds.extents.magnitude * 0.8f;
        // The two points must be more than 1 cm apart (squared length 1e-4) for their difference
        // to give a usable direction; otherwise the bounds' long axis is used.
        Vector3 axis = swingPoint != null && (swingPoint.localPosition - grip).sqrMagnitude > 1e-4f
            ? (swingPoint.localPosition - grip).normalized
            : NunchuckBuilder.LongAxis(swordBounds);
        Vector3 primary = WidthAxis(swordBounds, axis);
        // Roll the edge about the handle's own axis by the configured amount.
        primary = Quaternion.AngleAxis(Settings.KatanaEdgeRoll.Value, axis) * primary;
        // The model's up is the handle axis and its forward is the edge, so model point (0, y, 0)
        // lies y along the handle from the pommel.
        Quaternion rotation = Quaternion.LookRotation(primary, axis);

        // The katana's model: its pommel (the origin) sits `HandFromPommel` below the
        // grip point along the handle's axis.
        Vector3 bottom = grip - axis * HandFromPommel;
        Vector3 ToItem(Vector3 modelPoint) => bottom + rotation * modelPoint;

        NunchuckBuilder.HideBatMesh(root);
        LogColliders(root);

        // The sword's hurt box becomes the blade's, at the katana's damage.
        var bladeBox = root.GetComponentInChildren<HurtCollider>(true);
        if (bladeBox != null)
            bladeBox.enemyDamage = Settings.KatanaBladeDamage.Value;   // every blow lands for this much
        var battery = go.GetComponent<ItemBattery>();
        if (battery != null)
        {
            battery.batteryBars = Settings.KatanaEnergy.Value;
            battery.onlyShowWhenItemToggleIsOn = false;
        }
        else
            Plugin.Log.LogWarning("The sword has no battery; the katana's energy can't be counted.");
        var toggle = go.GetComponent<ItemToggle>();
        if (toggle == null)
            toggle = go.AddComponent<ItemToggle>();
        // Starts off, whether the sword brought a toggle or one was just added.
        toggle.toggleState = false;
        toggle.playSound = true;
        toggle.autoTurnOffWhenEquipped = true;

        // The katana's own mesh, with the sword's steel.
        GameObject shown = MeshLibrary.Attach(model, root, "Katana Mesh", steel);
        shown.transform.localPosition = bottom;
        shown.transform.localRotation = rotation;

        var kat = go.AddComponent<Katana>();
        // Both blade ends use the same pommel-and-rotation mapping as the shown mesh, so they stay
        // on the drawn blade whatever the edge roll.
        kat.bladeBase = ToItem(new Vector3(0f, BladeRoot, 0f));
        kat.bladeTip  = ToItem(new Vector3(0f, BladeTip,  0f));
        kat.soundTemplate = go.GetComponent<ItemMelee>();                  // for the whoosh and the charging hum
        kat.bladeRenderer = shown.GetComponent<MeshRenderer>();            // lights up when fully charged
        // Which materials are the steel edges: they're the ones that go white-hot
        // (the handle and collar aren't part of the blade).
        var edges = new List<int>();
        // Slots are indices into the model's parts, which the renderer's material list is taken to
        // follow in the same order.
        for (int i = 0; i < model.Parts.Count; i++)
            if (model.Parts[i].MaterialName == "Steel Edge" || model.Parts[i].MaterialName == "Steel Hamon")
                edges.Add(i);
        kat.glowSlots = edges.ToArray();
        // Two are expected, one per edge material name; fewer still builds, with a partial glow.
        if (edges.Count < 2)
            Plugin.Log.LogWarning($"Katana: found {edges.Count} of the blade's 2 edge materials; the glow will be partial.");

        LogHurtBox(root, swordBounds, ToItem(new Vector3(0f, BladeRoot, 0f)),
                   ToItem(new Vector3(0f, BladeTip, 0f)));

        Plugin.Log.LogInfo(
            $"Katana from the sword: grip {grip}, axis {axis}, edge {primary} " +
            $"(grip point {(gripPoint != null ? "found" : "guessed")}, " +
            $"swing point {(swingPoint != null ? "found" : "guessed")}), sword size {swordBounds.size}.");
        return go;
    }

    /// <summary>A direction perpendicular to the long axis along the sword's broadest flat side.</summary>
    private static Vector3 WidthAxis(Bounds b, Vector3 axis)
    {
        // Axes within about 45 degrees of the handle (absolute dot above 0.7) are skipped, so the
        // widest of the rest wins.
        Vector3 size = b.size;
        var candidates = new[] { Vector3.right, Vector3.up, Vector3.forward };
        float[] extent = { size.x, size.y, size.z };
        Vector3 best = Vector3.zero;
        float bestExtent = -1f;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(Vector3.Dot(candidates[i], axis)) > 0.7f)
                continue;
            if (extent[i] > bestExtent)
            {
                bestExtent = extent[i];
                best = candidates[i];
            }
        }
        // Projection removes any tilt toward the handle; if that leaves almost nothing, forward
        // and then right are tried.
        Vector3 primary = Vector3.ProjectOnPlane(best, axis);
        if (primary.sqrMagnitude < 1e-6f)
            primary = Vector3.ProjectOnPlane(Vector3.forward, axis);
        if (primary.sqrMagnitude < 1e-6f)
            primary = Vector3.ProjectOnPlane(Vector3.right, axis);
        return primary.normalized;
    }

    /// <summary>Log every solid collider the sword kept.</summary>
    private static void LogColliders(Transform root)
    {
        var sb = new StringBuilder("Katana: the sword's colliders (kept):");
        // Only solid, non-hurt colliders are listed, since these are what the katana keeps for
        // physics.
        foreach (var col in root.GetComponentsInChildren<Collider>(true))
            if (!col.isTrigger && col.GetComponent<HurtCollider>() == null)
            {
                string what = col is BoxCollider box
                    ? $"box centre {root.InverseTransformPoint(box.transform.TransformPoint(box.center))} " +
                      $"size {Vector3.Scale(box.size, box.transform.lossyScale)}"
                    : col is CapsuleCollider cap
                        ? $"capsule r {cap.radius} h {cap.height}"
                        : col.GetType().Name;
                sb.Append($"\n  '{col.name}' {what}, enabled {col.enabled}");
            }
        Plugin.Log.LogInfo(sb.ToString());
    }

    /// <summary>The hurt box's whereabouts -- the blade's placement in one line to read.</summary>
    private static void LogHurtBox(Transform root, Bounds swordBounds, Vector3 bladeBase, Vector3 bladeTip)
    {
        HurtCollider hurt = root.GetComponentInChildren<HurtCollider>(true);
        if (hurt == null)
        {
            Plugin.Log.LogWarning("Katana: the sword has no hurt box; it won't do melee damage.");
            return;
        }
        var box = hurt.GetComponent<BoxCollider>();
        string where = box != null
            ? $"centre {root.InverseTransformPoint(box.transform.TransformPoint(box.center))}, size {Vector3.Scale(box.size, box.transform.lossyScale)}"
            : "not a box";
        Plugin.Log.LogInfo(
            $"Katana: the sword's hurt box ({where}) now does {hurt.enemyDamage} damage; " +
            $"the katana's blade runs {bladeBase} -> {bladeTip}.");
    }

    private static void SetupItem(GameObject go)
    {
        var attributes = go.GetComponent<ItemAttributes>();
        Item def = attributes.item;
        // The Item is an asset that other copies of the sword share, so it is cloned before being
        // renamed and repriced.
        Item item = Object.Instantiate(def);
        item.name = PrefabName;
        item.itemName = DisplayName;
        // Cleared so the shown name comes from the new display name.
        item.itemNameLocalized = null;
        item.description =
            "A razor-sharp katana. Sweep it quickly to the side to slash: the blade hits " +
            "harder and sends a cutting wave flying forward.";

        // Priced off the baseball bat the way the rest of the game prices melees.
        GameObject bat = Resources.Load<GameObject>(BatPath);
        ItemAttributes batAttributes = bat != null ? bat.GetComponent<ItemAttributes>() : null;
        // Falls back to the sword's own value when the bat or any link in its item chain is
        // missing; with neither, the price is left as cloned.
        Value basePrice = batAttributes != null && batAttributes.item != null && batAttributes.item.value != null
            ? batAttributes.item.value
            : def.value;
        if (basePrice != null)
        {
            // The two settings multiply: 2 times 0.5 leaves the bat's range unchanged, and the
            // cloned Value keeps the shared one untouched.
            float priceMul = Settings.ScythePriceMultiplier.Value * Settings.KatanaPriceVsScythe.Value;
            var scaledPrice = Object.Instantiate(basePrice);
            scaledPrice.name = "Item Melee Katana Value";
            scaledPrice.valueMin = basePrice.valueMin * priceMul;
            scaledPrice.valueMax = basePrice.valueMax * priceMul;
            item.value = scaledPrice;
        }

        attributes.item = item;
        attributes.icon = null;
    }
}
