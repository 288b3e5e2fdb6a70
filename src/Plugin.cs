using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace EltaLia;

// Pack plugin: applies the Harmony patches and registers the nunchuck, the scythe and the katana
// through REPOLib.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "EltaLia";
    public const string Name = "EltaLia";
    public const string Version = "1.0.0";

    internal static ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        // Settings must be bound before any build, because SetupItem reads the nunchuck's price
        // multiplier.
        Settings.Bind(Config);
        // Patches are applied before the items are built and registered.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        // Each item builds and registers with REPOLib on its own, so a failing build leaves the
        // other items running.
        Register("Nunchuck", NunchuckBuilder.Build);
        Register("Scythe", ScytheBuilder.Build);
        Register("Katana", KatanaBuilder.Build);

        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    private static void Register(string displayName, System.Func<GameObject> build)
    {
        GameObject prefab = null;
        // A thrown exception and a null result are both logged, and the item is skipped.
        try { prefab = build(); }
        catch (System.Exception e) { Log.LogError($"Building the {displayName} failed: {e}"); }
        if (prefab == null) { Log.LogError($"{displayName} could not be built; it will not be available."); return; }
        // A null result means REPOLib did not accept the item. It is logged and the item is left
        // out of the shop.
        if (Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
        {
            Log.LogError($"REPOLib refused to register the {displayName}.");
            return;
        }
        Log.LogInfo($"{displayName} registered.");
    }
}
