/*
 * Checks the prefabs the host registers for the nunchuck, scythe and katana, each cloned from a
 * game prefab: the bat, or the sword for the katana. Every test starts its own PricedHost, so the
 * config values are read fresh. Each test compares the clone against the untouched source prefab,
 * and a shared helper holds the checks every bat-based weapon must pass.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace EltaLia.Tests;

public class BuildTests
{
    /// <summary>
    /// Prices scale the bat's 1000 to 1500: the nunchuck's 2 gives 2000 to 3000, the scythe's 3
    /// gives 3000 to 4500, and the katana's 0.5 is taken against the scythe price. Uses becomes the
    /// scythe's battery bars, Energy the katana's, and BladeDamage the katana's enemy damage.
    /// </summary>
    private static Host PricedHost() =>
        new Host("[Nunchuck]\nPriceMultiplier = 2\n[Scythe]\nPriceMultiplier = 3\nUses = 7\n[Katana]\nPriceVsScythe = 0.5\nBladeDamage = 77\nEnergy = 9\n");

    private static void AssertBatTakenApart(GameObject go, GameObject bat)
    {
        Assert.Null(go.GetComponent<ItemAttributes>().icon);
        // The clone must hold its own Item: the bat's still reports 1000 to 1500, so pricing the
        // clone did not change the game's prefab.
        Assert.NotSame(bat.GetComponent<ItemAttributes>().item, go.GetComponent<ItemAttributes>().item);
        Assert.Equal((1000f, 1500f), (bat.GetComponent<ItemAttributes>().item.value.valueMin, bat.GetComponent<ItemAttributes>().item.value.valueMax));
        Assert.False(go.transform.Find("Mesh Healthy").GetComponent<MeshRenderer>().enabled);
        HurtCollider hurt = go.GetComponentInChildren<HurtCollider>(true);
        // The bat's hurt collider is zeroed for enemies, players and physics, so it deals no
        // damage of its own.
        Assert.Equal((false, 0, 0f, false, 0, 0f, false, 0f), (hurt.enemyLogic, hurt.enemyDamage, hurt.enemyHitForce, hurt.playerLogic, hurt.playerDamage, hurt.playerTumbleForce, hurt.physLogic, hurt.physHitTorque));
        PersistentCall[] calls = new[] { hurt.onImpactAny, hurt.onImpactEnemy, hurt.onImpactPlayer }.SelectMany(e => e.persistentCalls).ToArray();
        // Four persistent calls into ItemMelee are switched Off, while the IsEquipped call keeps
        // running at runtime.
        Assert.Equal(4, calls.Count(c => c.target is ItemMelee && c.callState == UnityEventCallState.Off));
        Assert.Equal(UnityEventCallState.RuntimeOnly, calls.Single(c => c.methodName == "IsEquipped").callState);
        Assert.Null(go.transform.Find("Collider").GetComponent<Collider>());
        Assert.Empty(go.GetComponentsInChildren<PhysGrabObjectBoxCollider>(true));
    }

    [Fact]
    public void TheNunchuckIsTheBatWithOneHandleBoxAndItsChainGeometry()
    {
        using var host = PricedHost();
        GameObject go = Host.Registered("Nunchuck"), bat = Resources.Load<GameObject>(GameHost.BatPath);
        Assert.Equal("Item Melee Nunchuck", go.name);
        Assert.Equal("EltaLia.PrefabHolder", go.transform.parent.name);
        // An inactive holder keeps the registered prefab inactive in the hierarchy.
        Assert.False(go.transform.parent.gameObject.activeSelf);
        Item item = go.GetComponent<ItemAttributes>().item;
        Assert.Equal(("Nunchuck", "Item Melee Nunchuck"), (item.itemName, item.name));
        Assert.StartsWith("Two 50 cm hardwood handles", item.description);
        Assert.Equal((2000f, 3000f), (item.value.valueMin, item.value.valueMax));
        AssertBatTakenApart(go, bat);

        // Exactly one solid collider remains: a 0.5 m box matching one handle, carrying the grab
        // tag, layer, material and PhysGrabObjectCollider.
        BoxCollider box = Assert.Single(go.GetComponentsInChildren<Collider>(true), c => !c.isTrigger) as BoxCollider;
        Host.Near(new Vector3(0.051f, 0.5f, 0.051f), box.size);
        Assert.Equal(("Phys Grab Object", LayerMask.NameToLayer("PhysGrabObject")), (box.tag, box.gameObject.layer));
        Assert.Equal("Phys Grab Object Material", box.sharedMaterial.name);
        Assert.NotNull(box.GetComponent<PhysGrabObjectCollider>());

        // Grip 0.315 m below the middle, so the handle's bottom is at -0.395 and its top at 0.105.
        Host.Near(new Vector3(0f, 0.105f, 0f), go.transform.Find("Swing Point").localPosition);
        Transform handle = go.transform.Find("Nunchuck Held Handle");
        Assert.Equal(MeshLibrary.Get("nunchuck.mesh", "NC_Handle").Mesh, handle.GetComponent<MeshFilter>().sharedMesh);
        // The chain anchor sits 0.5232 m up the handle from its bottom along handleAxis, and the
        // held handle mesh is placed at handleBottom.
        Nunchuck nc = go.GetComponent<Nunchuck>();
        Host.Near(new Vector3(0f, -0.395f, 0f), nc.handleBottom);
        Host.Near(new Vector3(0f, -0.395f + 0.5232f, 0f), nc.chainAnchor);
        Host.Near(Vector3.up, nc.handleAxis);
        Host.Near(handle.localPosition, nc.handleBottom);
    }

    [Fact]
    public void TheScytheIsTheBatWithAShaftABladeAndAToggle()
    {
        using var host = PricedHost();
        GameObject go = Host.Registered("Scythe"), bat = Resources.Load<GameObject>(GameHost.BatPath);
        Assert.Equal("Item Melee Scythe", go.name);
        Item item = go.GetComponent<ItemAttributes>().item;
        Assert.Equal(("Scythe", 3000f, 4500f), (item.itemName, item.value.valueMin, item.value.valueMax));
        AssertBatTakenApart(go, bat);
        // Uses = 7 becomes seven battery bars, shown whether or not the toggle is on.
        Assert.Equal((7, false), (go.GetComponent<ItemBattery>().batteryBars, go.GetComponent<ItemBattery>().onlyShowWhenItemToggleIsOn));
        Assert.False(go.GetComponent<ItemMelee>().turnWeapon);
        ItemToggle toggle = go.GetComponent<ItemToggle>();
        // The toggle starts off, plays no sound and is not switched off on equip.
        Assert.Equal((false, false, false), (toggle.toggleState, toggle.playSound, toggle.autoTurnOffWhenEquipped));

        // The solid boxes are taken in hierarchy order: first the 2 m shaft, then the blade, 1.05
        // m long along z, which Scythe keeps as bladeCollider.
        BoxCollider[] boxes = go.GetComponentsInChildren<BoxCollider>(true).Where(c => !c.isTrigger).ToArray();
        Host.Near(new Vector3(0.07f, 2f, 0.07f), boxes[0].size);
        Host.Near(new Vector3(0.014f, 0.13f, 1.05f), boxes[1].size);
        Scythe scythe = go.GetComponent<Scythe>();
        Assert.Same(boxes[1].transform, scythe.bladeCollider);
        Assert.Same(go.GetComponent<ItemMelee>(), scythe.soundTemplate);
        Assert.Same(go.transform.Find("Scythe Mesh"), scythe.model);
        // The model's bottom is 0.05 m below the grip, at -0.365, and the swing point is offset
        // from it.
        Host.Near(new Vector3(0f, -0.315f, 0f), scythe.gripPoint);
        Host.Near(new Vector3(0f, -0.365f, 0f), scythe.modelBottom);
        // The swing point is the blade's tip, (0, 1.665, 1.02) in the model.
        Host.Near(new Vector3(0f, -0.365f + 1.665f, 1.02f), go.transform.Find("Swing Point").localPosition);
    }

    [Fact]
    public void TheKatanaIsTheSwordWithItsOwnModelHurtBoxDamageAndEnergy()
    {
        using var host = PricedHost();
        GameObject go = Host.Registered("Katana"), sword = Resources.Load<GameObject>(GameHost.SwordPath);
        Assert.Equal("Item Melee Katana", go.name);
        Item item = go.GetComponent<ItemAttributes>().item;
        Assert.Equal(("Katana", "Item Melee Katana"), (item.itemName, item.name));
        Assert.StartsWith("A razor-sharp katana.", item.description);
        // The bat's 1000 to 1500, times the scythe's 3, times 0.5.
        Assert.Equal((1500f, 2250f), (item.value.valueMin, item.value.valueMax));
        // The sword's own price is 3000, so the katana's 1500 comes from the scythe's scaled
        // price, not the sword's.
        Assert.Equal(3000f, sword.GetComponent<ItemAttributes>().item.value.valueMin);
        Assert.Null(go.GetComponent<ItemAttributes>().icon);

        Assert.False(go.transform.Find("Mesh Healthy").GetComponent<MeshRenderer>().enabled);
        // Unlike the bat-based builds, the sword's grab box collider stays, and its hurt collider
        // keeps enemy logic with BladeDamage as its damage.
        Assert.NotNull(go.transform.Find("Collider").GetComponent<PhysGrabObjectBoxCollider>());
        Assert.Equal((77, true), (go.GetComponentInChildren<HurtCollider>(true).enemyDamage, go.GetComponentInChildren<HurtCollider>(true).enemyLogic));
        Assert.Equal(9, go.GetComponent<ItemBattery>().batteryBars);
        ItemToggle toggle = go.GetComponent<ItemToggle>();
        // The toggle starts off but plays its sound and turns off when equipped.
        Assert.Equal((false, true, true), (toggle.toggleState, toggle.playSound, toggle.autoTurnOffWhenEquipped));

        Katana katana = go.GetComponent<Katana>();
        MeshRenderer blade = go.transform.Find("Katana Mesh").GetComponent<MeshRenderer>();
        Assert.Same(blade, katana.bladeRenderer);
        // Every blade material starts at red 0.5 and glossiness 0.5. Slots 1 and 2 are the Steel
        // Edge and Steel Hamon parts of the katana model, after Handle at 0.
        Assert.All(blade.sharedMaterials, m => Assert.Equal((0.5f, 0.5f), (m.GetColor("_Color").r, m.GetFloat("_Glossiness"))));
        Assert.Equal(new[] { 1, 2 }, katana.glowSlots);
        Assert.Same(go.GetComponent<ItemMelee>(), katana.soundTemplate);
        // The pommel sits 0.17 m below the grip (-0.35): the blade runs from 0.272 to 0.977 above it.
        Host.Near(new Vector3(0f, -0.52f + 0.272f, 0f), katana.bladeBase);
        Host.Near(new Vector3(0f, -0.52f + 0.977f, 0f), katana.bladeTip);
    }
}
