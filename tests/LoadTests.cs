/*
 * Loads the plugin in a fresh Host and checks that the three items register in order and log it.
 * It also checks that the scroll-swing patches act differently on the scythe and on the katana. A
 * build that is missing a resource or throws is logged, and the remaining items still register.
 * The beforeLoad callback changes the game resources that the builds then find absent or broken.
 */
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace EltaLia.Tests;

public class LoadTests
{
    [Fact]
    public void AwakeRegistersTheThreeItemsAndPatchesTheScrollSwing()
    {
        using var host = new Host();
        Assert.Equal(new[] { "Nunchuck", "Scythe", "Katana" }, Items.RegisteredItems.Select(i => i.item.itemName));
        foreach (string name in new[] { "Nunchuck", "Scythe", "Katana" }) Assert.Contains($"{name} registered.", host.Log);
        Assert.Contains("EltaLia 1.0.0 loaded.", host.Log);

        // The scythe's prefix skips the scroll swing upwards; the katana's postfix records it.
        ItemMelee scythe = Object.Instantiate(Host.Registered("Scythe")).GetComponent<ItemMelee>();
        ItemMelee katana = Object.Instantiate(Host.Registered("Katana")).GetComponent<ItemMelee>();
        Engine.RunFrame();
        // Upward (1) on the scythe plays nothing. On the katana it records the time and plays the
        // sword's first swing sound.
        scythe.ScrollSwingStartRPC(1);
        Assert.Empty(Sound.Played);
        katana.ScrollSwingStartRPC(1);
        Assert.Equal(Time.time, katana.GetComponent<Katana>().scrollSwingAt);
        Assert.Equal(katana.soundSwing.Sounds[0], Assert.Single(Sound.Played).clip);
    }

    [Fact]
    public void AFailedBuildIsLoggedAndTheOthersStillRegister()
    {
        using var host = new Host(beforeLoad: _ => Resources.Remove(GameHost.BatPath));
        Assert.Contains("Nunchuck could not be built; it will not be available.", host.Log);
        Assert.Contains("Scythe could not be built; it will not be available.", host.Log);
        // Without the bat the katana is priced off the sword: 3000 to 4000, times 1 x 2.
        Value price = Assert.Single(Items.RegisteredItems).item.value;
        Assert.Equal((6000f, 8000f), (price.valueMin, price.valueMax));
    }

    [Fact]
    public void AThrowingBuildAndARefusalAreLogged()
    {
        // Without the sword prefab's ItemAttributes the katana build throws. The exception type is
        // logged and the other two items still register.
        using var host = new Host(beforeLoad: _ => Object.DestroyImmediate(Resources.Load<GameObject>(GameHost.SwordPath).GetComponent<ItemAttributes>()));
        Assert.Contains("Building the Katana failed: System.NullReferenceException", host.Log);
        Assert.Equal(2, Items.RegisteredItems.Count);

        // Loading again in the same host logs the refusal of the Nunchuck, and the count stays at
        // 2.
        host.Load();
        Assert.Contains("REPOLib refused to register the Nunchuck.", host.Log);
        Assert.Equal(2, Items.RegisteredItems.Count);
    }
}
