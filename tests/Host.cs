using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaLia.Tests;

// Starts the mod the way the host does: the game's content, then BepInEx's loading of the plug-in
// into a fresh config folder. What the plug-in logs is kept in Log.
internal sealed class Host : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "eltalia-tests", Guid.NewGuid().ToString("N"));

    // config: lines written to EltaLia.cfg before the load; level: starts the game's level after it.
    public Host(string config = null, bool level = false, bool load = true, Action<Host> beforeLoad = null)
    {
        Engine.UnloadScene();
        Items.Clear();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Sound.Played.Clear();
        GameHost.Multiplayer = false;
        PhotonNetwork.LocalPlayer.IsMasterClient = true;
        PhotonNetwork.Sent.Clear();
        GameHost.InstallContent();
        Paths.ConfigPath = ConfigDir;
        Console.SetOut(log);
        if (config != null)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, config);
        }
        beforeLoad?.Invoke(this);
        if (load) Load();
        if (level) GameHost.StartLevel();
    }

    public string Log => log.ToString();
    public string ConfigFile => Path.Combine(ConfigDir, "EltaLia.cfg");

    public void Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // A registered item's prefab, by its display name.
    public static GameObject Registered(string name) => Items.RegisteredItems.Single(i => i.item.itemName == name).gameObject;

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
    }
}
