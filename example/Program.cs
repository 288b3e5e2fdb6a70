// The host's part: the game with its content, and BepInEx loading the plug-in into it.
using System;
using System.IO;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;

GameHost.InstallContent();

// BepInEx's chain loader: the config folder, then the plug-in on a new GameObject.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<EltaLia.Plugin>();

Console.WriteLine("Items registered with REPOLib:");
foreach (ItemAttributes item in Items.RegisteredItems)
    Console.WriteLine($"  {item.item.itemName} ({item.name}): {item.item.value.valueMin:0} to {item.item.value.valueMax:0}");

// The game starts a level and spawns the three items beside the player; a second of play wakes them.
GameHost.StartLevel();
float x = 0.6f;
foreach (ItemAttributes item in Items.RegisteredItems)
{
    GameObject spawned = GameHost.Spawn(item.item.itemName, new Vector3(x, 1f, 0.8f));
    Console.WriteLine($"Spawned {spawned.name} at {spawned.transform.position}.");
    x += 0.6f;
}
Engine.RunSeconds(1f);
Console.WriteLine($"Ran {Time.frameCount} frames ({Time.time:0.00} s).");
