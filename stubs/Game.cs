// Stand-in for the host game: the classes the plug-in names, with the members it calls doing
// their plain work (health, stun, battery, grabbing, sounds), and the game's content that the
// plug-in builds on: the baseball bat and sword prefabs under "Items/".
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public Value value;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

[Serializable]
public class Sound
{
    // Every play, in order: the clip, where, and how loud.
    public static readonly List<(AudioClip clip, Vector3 position, float volume)> Played = new List<(AudioClip, Vector3, float)>();

    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;

    public static void CopySound(Sound from, Sound to)
    {
        to.Sounds = (AudioClip[])from.Sounds.Clone();
        to.Volume = from.Volume;
        to.VolumeRandom = from.VolumeRandom;
        to.Pitch = from.Pitch;
        to.PitchRandom = from.PitchRandom;
    }

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds.Length == 0) return;
        Played.Add((Sounds[(int)UnityEngine.Random.Range(0f, Sounds.Length - 0.001f)], position, Volume * volumeMultiplier));
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
    }
}

public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { public bool unEquipCollider; }
public class PhysGrabObjectCapsuleCollider : MonoBehaviour { }
public class PhysGrabObjectSphereCollider : MonoBehaviour { }
public class PhysGrabObjectMeshCollider : MonoBehaviour { }

public class ItemMelee : MonoBehaviour
{
    public Sound soundHit = new Sound();
    public Sound soundDink = new Sound();
    public Sound soundSwing = new Sound();
    public bool turnWeapon = true;
    // Durability used by one hit, taken from the item's battery.
    public float hitDurabilityLoss = 5f;

    private void Wear()
    {
        ItemBattery battery = GetComponent<ItemBattery>();
        if (battery != null) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - hitDurabilityLoss);
    }

    public void SwingHit() { }
    public void GroundHit() { }
    public void EnemySwingHit() => Wear();
    public void PlayerSwingHit() => Wear();

    // The scroll wheel's swing: plays the swing sound where the item is.
    [PunRPC]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ScrollSwingStartRPC(int _direction) => soundSwing.Play(transform.position);
}

public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 6;
    public float batteryLife = 100f;
    public bool onlyShowWhenItemToggleIsOn = true;
    public float showTimer;

    public void RemoveFullBar(int bars) => batteryLife = Mathf.Max(0f, batteryLife - bars * (100f / Mathf.Max(1, batteryBars)));
    public void OverrideBatteryShow(float time) => showTimer = time;
}

public class ItemEquippable : MonoBehaviour
{
    private bool equipped;
    public bool IsEquipped() => equipped;
    // The host's inventory puts the item away and takes it out again.
    public void Equip() => equipped = true;
    public void Unequip() => equipped = false;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool playSound = true;
    public bool autoTurnOffWhenEquipped = true;
    public bool disabled;

    public void ToggleItem(bool toggle) => toggleState = toggle;
    public void ToggleDisable(bool disable) => disabled = disable;

    // The local player's E switches the item they hold, unless the toggle is disabled.
    private void Update()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        if (!disabled && grabber != null && grab != null && grab.playerGrabbing.Contains(grabber) && SemiFunc.InputDown(InputKey.Interact))
            ToggleItem(!toggleState);
    }
}

public class HurtCollider : MonoBehaviour
{
    public bool enemyLogic = true;
    public int enemyDamage = 25;
    public bool enemyStun = true;
    public float enemyHitForce = 5f;
    public float enemyHitTorque = 5f;
    public bool playerLogic = true;
    public int playerDamage = 10;
    public float playerHitForce = 5f;
    public float playerTumbleForce = 5f;
    public bool physLogic = true;
    public float physHitForce = 5f;
    public float physHitTorque = 5f;
    public UnityEvent onImpactAny = new UnityEvent();
    public UnityEvent onImpactEnemy = new UnityEvent();
    public UnityEvent onImpactPlayer = new UnityEvent();
}

public class Enemy : MonoBehaviour
{
    [SerializeField] private EnemyHealth Health;
    [SerializeField] private EnemyStateStunned StateStunned;
    internal void Setup(EnemyHealth health, EnemyStateStunned stunned) { Health = health; StateStunned = stunned; }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    [SerializeField] private Rigidbody rb;
    internal void Setup(Enemy owner, Rigidbody body) { enemy = owner; rb = body; }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 1000;
    public Vector3 lastHurtDirection;
    public void Hurt(int _damage, Vector3 _hurtDirection) { health -= _damage; lastHurtDirection = _hurtDirection; }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    [SerializeField] private bool isDisabled;
    [SerializeField] private bool deadSet;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHost = false) =>
        health = Mathf.Max(0, health - damage);
}

// The training dummy's receiver: keeps every hit's payload.
public class TrainingDummy : MonoBehaviour
{
    public readonly List<float[]> hits = new List<float[]>();
    public void TargetDummyHit(float[] payload) => hits.Add(payload);
}

public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }
public class PlayerController : MonoBehaviour { public static PlayerController instance; }
public class PlayerPhysPusher : MonoBehaviour { }
public class PlayerTumble : MonoBehaviour { }

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public float grabRange = 4f;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;

    // Holds the object from now on.
    public void OverrideGrab(PhysGrabObject target, float time, bool grabRelease)
    {
        grabbed = true;
        grabbedPhysGrabObject = target;
        if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
    }

    // Lets go of what it holds.
    public void Release()
    {
        grabbedPhysGrabObject?.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
        grabbed = false;
    }
}

public enum InputKey { Grab, Interact }

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameHost.Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.LocalPlayer.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetList() =>
        UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList();
    public static bool InputDown(InputKey key) => GameHost.pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
}

// The host's side: the game's content and the settings a session runs with.
public static class GameHost
{
    public const string BatPath = "Items/Item Melee Baseball Bat";
    public const string SwordPath = "Items/Item Melee Sword";
    internal static readonly Dictionary<InputKey, int> pressed = new Dictionary<InputKey, int>();
    private static GameObject store;

    public static bool Multiplayer { get; set; }

    // The input is down during the next frame.
    public static void Press(InputKey key) => pressed[key] = Time.frameCount + 1;

    // Puts the two melee prefabs in Resources, as the game ships them.
    public static void InstallContent()
    {
        if (store == null)
        {
            store = new GameObject("Game Prefabs");
            store.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(store);
        }
        Resources.Add(BatPath, Melee("Item Melee Baseball Bat", "Baseball Bat", 1000f, 1500f, 0.9f, 0.06f));
        Resources.Add(SwordPath, Melee("Item Melee Sword", "Sword", 3000f, 4000f, 1.0f, 0.03f));
    }

    private static GameObject Melee(string name, string displayName, float valueMin, float valueMax, float length, float thickness)
    {
        var root = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        root.transform.SetParent(store.transform, false);
        root.AddComponent<ItemAttributes>().item = new Item
        {
            name = name, itemName = displayName, description = "A " + displayName.ToLowerInvariant() + ".",
            value = new Value { name = name + " Value", valueMin = valueMin, valueMax = valueMax },
        };
        root.GetComponent<ItemAttributes>().icon = new Sprite { name = displayName + " Icon" };
        Rigidbody rb = root.AddComponent<Rigidbody>();
        rb.mass = 1f;
        root.AddComponent<PhysGrabObject>().rb = rb;
        root.AddComponent<PhotonView>();
        ItemMelee melee = root.AddComponent<ItemMelee>();
        melee.soundHit.Sounds = new[] { Clip(displayName + " Hit") };
        melee.soundDink.Sounds = new[] { Clip(displayName + " Dink") };
        melee.soundSwing.Sounds = new[] { Clip(displayName + " Swing") };
        root.AddComponent<ItemBattery>();
        root.AddComponent<ItemEquippable>();

        Child(root, "Force Grab Point").localPosition = new Vector3(0f, -length * 0.35f, 0f);
        Child(root, "Swing Point").localPosition = new Vector3(0f, length * 0.45f, 0f);

        Transform healthy = Child(root, "Mesh Healthy");
        var size = new Vector3(thickness, length, thickness);
        healthy.gameObject.AddComponent<MeshFilter>().sharedMesh = BoxMesh(displayName, size);
        healthy.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = displayName + " Material" };

        Transform grab = Child(root, "Collider");
        grab.gameObject.tag = "Phys Grab Object";
        grab.gameObject.layer = root.layer;
        grab.gameObject.AddComponent<BoxCollider>().size = size;
        grab.GetComponent<BoxCollider>().sharedMaterial = new PhysicsMaterial { name = "Phys Grab Object Material" };
        grab.gameObject.AddComponent<PhysGrabObjectBoxCollider>();
        grab.gameObject.AddComponent<PhysGrabObjectCollider>();

        Transform hurtZone = Child(root, "Hurt Collider");
        BoxCollider trigger = hurtZone.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = size * 1.2f;
        HurtCollider hurt = hurtZone.gameObject.AddComponent<HurtCollider>();
        Listen(hurt.onImpactAny, melee, "SwingHit");
        Listen(hurt.onImpactAny, melee, "GroundHit");
        Listen(hurt.onImpactEnemy, melee, "EnemySwingHit");
        Listen(hurt.onImpactPlayer, melee, "PlayerSwingHit");
        Listen(hurt.onImpactAny, root.GetComponent<ItemEquippable>(), "IsEquipped");
        return root;
    }

    public static PlayerAvatar Player { get; private set; }
    public static Enemy Enemy { get; private set; }
    public static TrainingDummy Dummy { get; private set; }
    public static GameObject Wall { get; private set; }

    // A new level: the local player at the origin looking along +z, with the main camera at its
    // eyes, an enemy 3 m ahead, a training dummy to its right and a wall 10 m ahead.
    public static void StartLevel()
    {
        Engine.UnloadScene();
        Player = AddPlayer("Player", Vector3.zero);
        var controller = new GameObject("Player Controller");
        PlayerController.instance = controller.AddComponent<PlayerController>();
        Capsule(controller, Vector3.up * 0.9f, 0.3f, 1.8f);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.SetParent(Player.PlayerVisionTarget.VisionTransform, false);
        camera.AddComponent<Camera>();
        PhysGrabber grabber = Player.gameObject.AddComponent<PhysGrabber>();
        grabber.playerAvatar = Player;
        PhysGrabber.instance = grabber;

        var enemy = new GameObject("Enemy");
        enemy.transform.position = new Vector3(0f, 0f, 3f);
        Enemy = enemy.AddComponent<Enemy>();
        Enemy.Setup(enemy.AddComponent<EnemyHealth>(), enemy.AddComponent<EnemyStateStunned>());
        Transform body = Child(enemy, "Enemy Rigidbody");
        Rigidbody rb = body.gameObject.AddComponent<Rigidbody>();
        rb.mass = 5f;
        body.gameObject.AddComponent<EnemyRigidbody>().Setup(Enemy, rb);
        body.gameObject.layer = LayerMask.NameToLayer("Enemy");
        BoxCollider enemyBox = body.gameObject.AddComponent<BoxCollider>();
        enemyBox.center = Vector3.up * 0.8f;
        enemyBox.size = new Vector3(0.8f, 1.6f, 0.8f);

        var dummy = new GameObject("Training Dummy");
        dummy.transform.position = new Vector3(3f, 0f, 3f);
        Dummy = dummy.AddComponent<TrainingDummy>();
        BoxCollider hitbox = Child(dummy, "Hitbox").gameObject.AddComponent<BoxCollider>();
        hitbox.gameObject.layer = LayerMask.NameToLayer("PhysGrabObject");
        hitbox.center = Vector3.up * 0.9f;
        hitbox.size = new Vector3(0.5f, 1.8f, 0.5f);

        Wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Default") };
        Wall.transform.position = new Vector3(0f, 1.5f, 10f);
        Wall.AddComponent<BoxCollider>().size = new Vector3(20f, 3f, 0.2f);
    }

    // Another player: an avatar with health, eyes at 1.5 m and a collider on each part.
    public static PlayerAvatar AddPlayer(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        Capsule(go, Vector3.up * 0.9f, 0.3f, 1.8f);
        Transform eyes = Child(go, "Vision");
        eyes.localPosition = Vector3.up * 1.5f;
        avatar.PlayerVisionTarget = eyes.gameObject.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = eyes;
        Transform pusher = Child(go, "Phys Pusher");
        pusher.gameObject.AddComponent<PlayerPhysPusher>();
        Capsule(pusher.gameObject, Vector3.up * 0.9f, 0.35f, 1.8f);
        Transform tumble = Child(go, "Tumble");
        tumble.gameObject.AddComponent<PlayerTumble>();
        tumble.gameObject.layer = go.layer;
        tumble.gameObject.AddComponent<BoxCollider>().center = Vector3.up * 0.5f;
        return avatar;
    }

    // A registered item, taken from REPOLib's list by its name and instantiated in the level.
    public static GameObject Spawn(string itemName, Vector3 position)
    {
        ItemAttributes prefab = Items.RegisteredItems.First(i => i.item.itemName == itemName);
        GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject);
        go.transform.position = position;
        return go;
    }

    private static void Capsule(GameObject go, Vector3 center, float radius, float height)
    {
        go.layer = LayerMask.NameToLayer("Player");
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.center = center;
        c.radius = radius;
        c.height = height;
    }

    private static void Listen(UnityEventBase e, UnityEngine.Object target, string method) =>
        e.persistentCalls.Add(new PersistentCall { target = target, methodName = method });

    private static Transform Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.transform;
    }

    private static AudioClip Clip(string name)
    {
        AudioClip clip = AudioClip.Create(name, 441, 1, 44100, false);
        clip.SetData(new float[441], 0);
        return clip;
    }

    private static Mesh BoxMesh(string name, Vector3 size)
    {
        var vertices = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            vertices.Add(Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        return mesh;
    }
}
