/*
 * Checks that embedded models and sounds load through MeshLibrary and SoundLibrary, each test
 * under its own disposable Host whose Log collects messages. Models are looked up by file and part
 * name. A missing or wrong file gives null and a log line that names the embedded resource.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EltaLia.Tests;

public class AssetTests
{
    [Fact]
    public void EveryModelTheBuildersAskForIsReadWithItsPartsInFileOrder()
    {
        using var host = new Host();
        Assert.NotNull(MeshLibrary.Get("nunchuck.mesh", "NC_Handle"));
        Assert.NotNull(MeshLibrary.Get("nunchuck.mesh", "NC_Link"));
        Assert.Equal(new[] { "Wood", "Steel" }, MeshLibrary.Get("scythe.mesh", "SC_Scythe").Parts.Select(p => p.MaterialName));
        MeshLibrary.Model katana = MeshLibrary.Get("katana.mesh", "KT_Katana");
        // Material names come back in the order the parts appear in the file, and each part
        // becomes one submesh, so three parts give a subMeshCount of 3.
        Assert.Equal(new[] { "Handle", "Steel Edge", "Steel Hamon" }, katana.Parts.Select(p => p.MaterialName));
        Assert.Equal(3, katana.Mesh.subMeshCount);
    }

    [Fact]
    public void AMissingOrForeignModelFileIsLoggedAndGivesNothing()
    {
        using var host = new Host();
        Assert.Null(MeshLibrary.Get("absent.mesh", "NC_Handle"));
        Assert.Contains("Embedded model 'EltaLia.Assets.absent.mesh' is missing.", host.Log);
        Assert.Null(MeshLibrary.Get("scythe_swing.pcm", "SC_Scythe"));
        Assert.Contains("'scythe_swing.pcm' is not a HWM1 model.", host.Log);
    }

    [Fact]
    public void SoundsAreMono44100ClipsOfTheLittleEndianSamples()
    {
        using var host = new Host();
        AudioClip slash = SoundLibrary.Get("katana_slash.pcm");
        // 441 samples at 44100 Hz is a hundredth of a second on one channel.
        Assert.Equal((441, 1, 44100), (slash.samples, slash.channels, slash.frequency));

        // Any embedded file reads as samples: "HWM1" is 0x5748 and 0x314D.
        AudioClip raw = SoundLibrary.Get("scythe.mesh");
        var samples = new float[2];
        raw.GetData(samples, 0);
        Assert.Equal(new[] { 0x5748 / 32768f, 0x314D / 32768f }, samples);

        Assert.Null(SoundLibrary.Get("absent.pcm"));
        Assert.Contains("Embedded sound 'EltaLia.Assets.absent.pcm' is missing.", host.Log);
    }
}
