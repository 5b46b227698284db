// Stand-in for the game's own classes (global namespace), not the game: the fields that src/ reads
// and writes, and methods that do the plain thing their name says. What a player would see or
// hear is printed. Methods that src/ patches are kept from being inlined, so Harmony reaches them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class SemiFunc
{
    public enum itemType { melee, healthPack, tool, gun }

    private static int runCurrency;

    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null;
    public static int StatGetRunCurrency() => runCurrency;

    public static void StatSetRunCurrency(int value)
    {
        runCurrency = value;
        Console.WriteLine("[Shop] Run currency: $" + value + "K");
    }
}

public class GameDirector : MonoBehaviour
{
    /// <summary>
    /// This stub declares only the Load and Main states, while the game's gameState enum has
    /// further states, so code that reads currentState can meet only these two values here.
    /// </summary>
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;

    private void Awake() { instance = this; CameraShake = GetComponent<CameraShake>(); }
}

public class CameraShake : MonoBehaviour
{
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
        => Console.WriteLine("[Camera] The screen shakes.");
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal, haulGoalMax;
    public bool allExtractionPointsCompleted;
    public List<GameObject> dollarHaulList = new List<GameObject>();

    private void Awake() { instance = this; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;

    private void Awake() { instance = this; }
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() { Instance = this; }

    // The game starts generating here; the host builds the level itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck, inStartRoom;
}

public class PrefabRef
{
    public string ResourcePath;
    public PrefabRef(string path) { ResourcePath = path; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public string PrefabName => ResourcePath.Substring(ResourcePath.LastIndexOf('/') + 1);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

// The truck screen: types one message at a time.
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public bool started, isTyping;
    private float typing;

    private void Awake() { instance = this; }

    public void MessageSendCustom(string playerName, string message, int emoji)
    {
        Console.WriteLine("[Truck] " + (string.IsNullOrEmpty(playerName) ? "" : playerName + ": ") + Engine.Plain(message));
        isTyping = true;
        typing = 0.02f * message.Length;
    }

    // Taxman's own lines, apart from the orders and the players' messages.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TaxmanChatter(string line) => MessageSendCustom("Taxman", line, 0);

    private void Update()
    {
        typing -= Time.deltaTime;
        if (typing <= 0f) isTyping = false;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isDisabled, deadSet;
    public PhysGrabber physGrabber;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;
    public PhotonView photonView;
    internal float fallDamageReset;

    private void Awake()
    {
        physGrabber = GetComponent<PhysGrabber>();
        PlayerVisionTarget = GetComponent<PlayerVisionTarget>();
        playerHealth = GetComponent<PlayerHealth>();
        photonView = GetComponent<PhotonView>();
        physGrabber.playerAvatar = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string _message) => TruckScreenText.instance.MessageSendCustom(playerName, _message, 0);

    public void FallDamageResetSet(float time) => fallDamageReset = time;

    private void Update() => fallDamageReset -= Time.deltaTime;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByPlayer = false)
    {
        PlayerAvatar avatar = GetComponent<PlayerAvatar>();
        if (avatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        Console.WriteLine("[Player] " + avatar.playerName + " takes " + damage + " damage (health " + health + ").");
        if (health > 0) return;
        avatar.deadSet = true;
        Console.WriteLine("[Player] " + avatar.playerName + " died.");
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;
    public PlayerCollisionGrounded CollisionGrounded;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
        CollisionController = GetComponent<PlayerCollisionController>();
        CollisionGrounded = GetComponent<PlayerCollisionGrounded>();
    }
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded = true;
    public float GroundedDisableTimer, fallDistance;
}

public class PlayerCollisionGrounded : MonoBehaviour
{
    public bool Grounded = true;
}

// A tumbling player that hits the object they hold breaks it for some value.
public class PlayerTumble : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakImpact()
    {
        PhysGrabber hands = GetComponent<PlayerAvatar>().physGrabber;
        foreach (PhysGrabObject held in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Where(o => o.playerGrabbing.Contains(hands)))
            held.impactDetector.BreakRPC(1000f, transform.position, 1, true);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public PhysGrabObjectImpactDetector impactDetector;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    internal Rigidbody rb;
    internal float mass, drag, massTimer, dragTimer, indestructibleTimer;

    private void Awake()
    {
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        rb = GetComponent<Rigidbody>();
        mass = rb.mass;
    }

    public void OverrideMass(float value, float time) { rb.mass = value; massTimer = time; }
    public void OverrideDrag(float value, float time) { drag = value; dragTimer = time; }
    public void OverrideIndestructible(float time) => indestructibleTimer = time;
    public void DestroyPhysGrabObject() => UnityEngine.Object.Destroy(gameObject);

    private void Update()
    {
        massTimer -= Time.deltaTime;
        dragTimer -= Time.deltaTime;
        indestructibleTimer -= Time.deltaTime;
        if (massTimer <= 0f) rb.mass = mass;
        if (dragTimer <= 0f) drag = 0f;
    }
}

public class PhysGrabCart : MonoBehaviour { }

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public PhysGrabCart currentCart;
    public bool isValuable;
    public float fragility = 50f, durability = 50f;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        isValuable = GetComponent<ValuableObject>() != null;
    }

    private void Start()
    {
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable == null || valuable.durabilityPreset == null) return;
        fragility = valuable.durabilityPreset.fragility;
        durability = valuable.durabilityPreset.durability;
    }

    // The object loses valueLost of its value, and is destroyed when nothing is left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (physGrabObject.indestructibleTimer > 0f) { Console.WriteLine("[Object] " + name + " bounces off unharmed."); return; }
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable == null) return;
        valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        Console.WriteLine("[Object] " + name + " breaks: -$" + valueLost + ", worth $" + valuable.dollarValueCurrent + ".");
        if (valuable.dollarValueCurrent > 0f) return;
        Console.WriteLine("[Object] " + name + " is destroyed.");
        physGrabObject.DestroyPhysGrabObject();
    }
}

public class ValuableObject : MonoBehaviour
{
    public int dollarValueOverride;
    public bool dollarValueSet;
    public float dollarValueOriginal, dollarValueCurrent;
    public Durability durabilityPreset;
    public RoomVolumeCheck roomVolumeCheck;

    private void Awake() { roomVolumeCheck = GetComponent<RoomVolumeCheck>(); }

    private void Start()
    {
        if (dollarValueOverride > 0) dollarValueOriginal = dollarValueOverride;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
        // The level's haul can reach every valuable's value.
        RoundDirector.instance.haulGoalMax += (int)dollarValueOriginal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToDollarHaulList() => RoundDirector.instance.dollarHaulList.Add(gameObject);
}

public class Durability : ScriptableObject
{
    public float fragility, durability;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

// The line under the crosshair about the held item; each change is printed.
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    private string shown;

    private void Awake() { instance = this; }

    public void ItemInfoText(ItemAttributes _itemAttributes, string message)
    {
        if (message != shown) Console.WriteLine("[Item] " + Engine.Plain(message));
        shown = message;
    }
}

public class ItemAttributes : MonoBehaviour { }

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject prefabTeleportEffect;

    private void Awake() { instance = this; }
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;

    private void Awake() { instance = this; }

    public void PlayImpact() => Console.WriteLine("[Sound] A scare sting plays.");
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>(), enemyListCurrent = new List<EnemySetup>();
    public int totalAmount;

    private void Awake() { instance = this; }

    // How many enemies the level gets and which: one from each difficulty, more as levels go on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        enemyListCurrent.Clear();
        List<EnemySetup>[] tiers = { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 };
        totalAmount = 3 + Mathf.Min(RunManager.instance.levelsCompleted, 3);
        for (int i = 0; i < totalAmount; i++)
        {
            List<EnemySetup> tier = tiers[i % 3];
            EnemySetup pick = tier[UnityEngine.Random.Range(0, tier.Count)];
            enemyList.Add(pick);
            enemyListCurrent.Add(pick);
        }
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned = true;
    public Enemy Enemy;

    private void Awake() { Enemy = GetComponent<Enemy>(); }

    // Leaves the level, dropping a valuable orb when its health says so.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        if (!Enemy.Health.spawnValuable) return;
        UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Valuables/Enemy Orb"), Enemy.transform.position, Quaternion.identity);
        Console.WriteLine("[Enemy] " + name + " drops a valuable orb.");
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;

    private void Awake() { Health = GetComponent<EnemyHealth>(); }
}

public class EnemyHealth : MonoBehaviour
{
    public bool spawnValuable = true;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake() { instance = this; }
}

public class Item : ScriptableObject
{
    public bool disabled;
    public PrefabRef prefab;
    public SemiFunc.itemType itemType;
    public Quaternion spawnRotationOffset = Quaternion.identity;
    public string itemName;
}

// A gun's ammunition: 100 life in batteryBars bars.
public class ItemBattery : MonoBehaviour
{
    public ItemAttributes itemAttributes;
    public float batteryLife = 100f;
    public int batteryLifeInt = 4, batteryBars = 4;

    private void Awake() { itemAttributes = GetComponent<ItemAttributes>(); }

    public void SetBatteryLife(int life)
    {
        batteryLife = life;
        batteryLifeInt = Mathf.CeilToInt(batteryLife * batteryBars / 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drain(float amount) => SetBatteryLife(Mathf.Max(0, Mathf.RoundToInt(batteryLife - amount)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFullBar() => SetBatteryLife(Mathf.Max(0, Mathf.RoundToInt(batteryLife - 100f / batteryBars)));
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize;
    public int explosionDamage, explosionDamageEnemy;
    public ParticleSystem particleFire, particleSmoke;
    public Light light;
}

public class ExplosionPreset : ScriptableObject { }

// A grenade's explosion: the prefab at the spot, its particles and light, and the camera shake.
public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    public GameObject explosionPrefab;

    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier,
        bool onlyParticleEffect, bool disableSound, float shakeMultiplier, float hurtPlayers)
    {
        Console.WriteLine("[Effect] Explosion at " + position + ".");
        ParticlePrefabExplosion explosion = UnityEngine.Object.Instantiate(explosionPrefab, position, Quaternion.identity).GetComponent<ParticlePrefabExplosion>();
        explosion.explosionSize = size;
        explosion.explosionDamage = damage;
        explosion.explosionDamageEnemy = enemyDamage;
        explosion.particleFire.Play();
        explosion.particleSmoke.Play();
        explosion.light.enabled = true;
        GameDirector.instance.CameraShake.ShakeDistance(5f * shakeMultiplier, 6f, 12f, position, 0.5f);
        return explosion;
    }
}
