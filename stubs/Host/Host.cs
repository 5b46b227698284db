// Stand-in for the game's part, not the game: loads the plugin once as BepInEx does, builds and plays
// levels, and takes a player's commands from standard input, one a line. It prints what a player
// sees: the truck screen, the plugin's log, the on-screen texts and what each command changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Simulates the game around the plugin, one command line at a time. Start runs once: it builds the
/// run-wide objects, registers valuable, item, enemy and effect prefabs under their Resources
/// paths, and only then loads the plugin assembly. Run needs a level before any command except
/// "level"; after most commands it advances about 0.1 s of 0.02 s frames, dispatching network
/// messages before each frame. Level rebuilds everything for the next level, and spawns enemies
/// only on the master client or in single player. The static held, cart and players fields carry
/// state between commands, so grab must come before cart, truck, haul, break and look.
/// </summary>
public static class Host
{
    private const float FrameTime = 0.02f;
    private static readonly string[] Names = { "Alva", "Bosse", "Cissi", "Dante", "Ebba", "Frej", "Greta", "Hugo" };
    private static int players = 1;
    private static PhysGrabObject held;
    private static PhysGrabCart cart;
    private static readonly List<EnemySetup> enemies = new List<EnemySetup>();

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? int.Parse(args[0]) : 1);
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    // Once per process: the run's lasting objects and assets, then the plugin.
    public static void Start(int playerCount)
    {
        Players(playerCount);
        if (RunManager.instance != null) return;
        GameObject run = new GameObject("Run", typeof(RunManager), typeof(StatsManager), typeof(AssetManager));
        UnityEngine.Object.DontDestroyOnLoad(run);

        Valuable("Valuables/Valuable Diamond", 3000f, true);
        Valuable("Valuables/Valuable Ring", 1500f, true);
        Valuable("Valuables/Valuable Vase", 4000f, true);
        Valuable("Valuables/Enemy Orb", 2000f, true);
        Valuable("Props/Crate", 0f, false);
        LevelValuables preset = new LevelValuables { name = "Valuables - Generic" };
        preset.tiny.Add(new PrefabRef("Valuables/Valuable Diamond"));
        preset.tiny.Add(new PrefabRef("Valuables/Valuable Ring"));
        preset.small.Add(new PrefabRef("Valuables/Valuable Vase"));
        Level level = new Level { name = "Level - Manor" };
        level.ValuablePresets.Add(preset);
        RunManager.instance.levels.Add(level);

        Item("Item Gun Handgun", SemiFunc.itemType.gun, false);
        Item("Item Gun Shotgun", SemiFunc.itemType.gun, false);
        Item("Item Gun Laser", SemiFunc.itemType.gun, true);
        Item("Item Melee Sledge Hammer", SemiFunc.itemType.melee, false);
        Item("Item Extraction Tracker", SemiFunc.itemType.tool, false);
        Item("Item Health Pack", SemiFunc.itemType.healthPack, false);

        string[][] tiers = { new[] { "Duck", "Gnome", "Spewer" }, new[] { "Hidden", "Bowtie" }, new[] { "Robe", "Huntsman" } };
        foreach (string[] tier in tiers)
            foreach (string enemy in tier)
            {
                GameObject prefab = Engine.Prefab("Enemy - " + enemy);
                prefab.AddComponent<Enemy>();
                prefab.AddComponent<EnemyHealth>();
                prefab.AddComponent<EnemyParent>();
                Resources.Assets["Enemies/Enemy - " + enemy] = prefab;
                EnemySetup setup = new EnemySetup { name = enemy };
                setup.spawnObjects.Add(new PrefabRef("Enemies/Enemy - " + enemy));
                enemies.Add(setup);
            }

        GameObject fireball = Engine.Prefab("Part Prefab Explosion");
        ParticlePrefabExplosion explosion = fireball.AddComponent<ParticlePrefabExplosion>();
        explosion.particleFire = Child(fireball, "Fire").AddComponent<ParticleSystem>();
        explosion.particleSmoke = Child(fireball, "Smoke").AddComponent<ParticleSystem>();
        explosion.light = Child(fireball, "Light").AddComponent<Light>();
        explosion.light.enabled = false;
        Resources.Assets["Effects/Part Prefab Explosion"] = fireball;
        AssetManager.instance.prefabTeleportEffect = Engine.Prefab("Teleport Effect");
        AssetManager.instance.prefabTeleportEffect.AddComponent<TeleportFlash>();

        Chainloader.Load(Assembly.Load("TaxmansOrders"));
    }

    // N > 1 is a multiplayer room in which this client is the host (actor 1).
    public static void Players(int count)
    {
        players = Math.Max(1, count);
        // In PUN, CurrentRoom and LocalPlayer are read-only and are set by joining a room; this
        // stub assigns both directly, so a player count above 1 makes a room and local actor 1 the
        // host without any connection.
        PhotonNetwork.CurrentRoom = players > 1 ? new Room(players) : null;
        PhotonNetwork.LocalPlayer = new Player(1);
        PhotonNetwork.Kept.Clear();
    }

    // This client becomes that actor's client, with that player as the local player.
    public static void PlayAs(int actor)
    {
        PhotonNetwork.LocalPlayer = new Player(actor);
        PlayerAvatar.instance = GameDirector.instance.PlayerList.First(p => p.photonView.Owner.ActorNumber == actor);
        Console.WriteLine("Playing as " + PlayerAvatar.instance.playerName + " (actor " + actor + ").");
    }

    public static void Run(string line)
    {
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        string arg = words.Length > 1 ? words[1] : "";
        float number = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0f;
        if (words[0] != "level" && LevelGenerator.Instance == null) { Console.WriteLine("No level yet: type level."); return; }
        switch (words[0])
        {
            case "level": Level(); break;
            case "wait": Wait(number); return;
            case "grab": Grab((int)number); break;
            case "cart": Cart(); break;
            case "truck": Truck(); break;
            case "haul": Haul(); break;
            case "break": Break(number); break;
            case "look": Look(); break;
            case "chat": PlayerAvatar.instance.ChatMessageSend(arg); break;
            case "kill": Kill(arg); break;
            case "monsters": Monsters(); break;
            case "extract":
                RoundDirector.instance.allExtractionPointsCompleted = true;
                Console.WriteLine("Every extraction point is completed.");
                break;
            case "fall": Fall(number); break;
            case "tumble":
                Console.WriteLine(PlayerAvatar.instance.playerName + " tumbles into what they hold.");
                PlayerAvatar.instance.GetComponent<PlayerTumble>().BreakImpact();
                break;
            case "shoot": Shoot(); break;
            case "despawn": Despawn(); break;
            default: Console.WriteLine("Unknown command: " + words[0]); return;
        }
        Wait(0.1f);
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / FrameTime); i++)
        {
            PhotonNetwork.Dispatch();
            Engine.Frame(FrameTime);
        }
    }

    // A new level: the last one unloaded, then what the game builds and runs, in its order.
    private static void Level()
    {
        if (GameDirector.instance != null)
        {
            GameDirector.instance.currentState = GameDirector.gameState.Load;
            RunManager.instance.levelsCompleted++;
        }
        Engine.Unload();
        foreach (ExplosionPreset old in Resources.FindObjectsOfTypeAll<ExplosionPreset>()) UnityEngine.Object.Destroy(old);
        held = null;

        GameObject director = new GameObject("Level Directors", typeof(CameraShake), typeof(GameDirector), typeof(RoundDirector),
            typeof(EnemyDirector), typeof(TruckScreenText), typeof(ItemInfoUI), typeof(AudioScare), typeof(LevelGenerator));
        cart = new GameObject("Cart").AddComponent<PhysGrabCart>();
        EnemyDirector.instance.enemiesDifficulty1.AddRange(enemies.Take(3));
        EnemyDirector.instance.enemiesDifficulty2.AddRange(enemies.Skip(3).Take(2));
        EnemyDirector.instance.enemiesDifficulty3.AddRange(enemies.Skip(5));
        // Every other level has an explosion preset loaded, as when a grenade is on the map.
        if (RunManager.instance.levelsCompleted % 2 == 1) new ExplosionPreset { name = "Explosion Preset Grenade" };

        Point(Vector3.zero, true, false);
        Point(new Vector3(3f, 0f, 4f), false, true);
        Point(new Vector3(-3f, 0f, 4f), false, true);
        Vector3[] far = { new Vector3(12f, 0f, 25f), new Vector3(-20f, 0f, 40f), new Vector3(30f, 2f, 55f + UnityEngine.Random.Range(0f, 20f)) };
        foreach (Vector3 at in far) Point(at, false, false);

        for (int i = 0; i < players; i++)
        {
            GameObject body = new GameObject(Names[i % Names.Length], typeof(PhysGrabber), typeof(PlayerHealth), typeof(PlayerVisionTarget), typeof(PhotonView));
            body.transform.position = new Vector3(i, 0f, 2f);
            body.GetComponent<PhotonView>().Owner = new Player(i + 1);
            body.GetComponent<PlayerVisionTarget>().VisionTransform = body.transform;
            PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
            avatar.playerName = body.name;
            body.AddComponent<PlayerTumble>();
            GameDirector.instance.PlayerList.Add(avatar);
            if (i + 1 == PhotonNetwork.LocalPlayer.ActorNumber) PlayerAvatar.instance = avatar;
        }
        new GameObject("Player Controller", typeof(Rigidbody), typeof(PlayerCollisionController), typeof(PlayerCollisionGrounded), typeof(PlayerController));

        LevelValuables preset = RunManager.instance.levels[0].ValuablePresets[0];
        List<PrefabRef> spawn = preset.tiny.Concat(preset.small).Concat(preset.small).Append(new PrefabRef("Props/Crate")).ToList();
        for (int i = 0; i < spawn.Count; i++) UnityEngine.Object.Instantiate(spawn[i].Prefab, far[i % far.Length] + new Vector3(i, 0.5f, 0f), Quaternion.identity);
        foreach (Item item in StatsManager.instance.itemDictionary.Values.Where(i => !i.disabled))
            UnityEngine.Object.Instantiate(item.prefab.Prefab, new Vector3(0f, 1f, -2f), Quaternion.identity);

        Engine.Frame(FrameTime);
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            EnemyDirector.instance.AmountSetup();
            for (int i = 0; i < EnemyDirector.instance.enemyList.Count; i++)
            {
                EnemySetup setup = EnemyDirector.instance.enemyList[i];
                GameObject enemy = UnityEngine.Object.Instantiate(setup.spawnObjects[0].Prefab, far[i % far.Length], Quaternion.identity);
                enemy.name = setup.name;
                EnemyDirector.instance.enemiesSpawned.Add(enemy.GetComponent<EnemyParent>());
            }
        }

        RoundDirector.instance.haulGoal = 6000 + 2000 * RunManager.instance.levelsCompleted;
        LevelGenerator.Instance.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        TruckScreenText.instance.started = true;
        Console.WriteLine("== Level " + (RunManager.instance.levelsCompleted + 1) + ": " + players + " player(s), "
            + EnemyDirector.instance.enemiesSpawned.Count + " monster(s) spawned, haul goal $" + RoundDirector.instance.haulGoal + " ==");
        TruckScreenText.instance.TaxmanChatter("Another day, another debt. Get hauling.");
        Wait(0.1f);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = Engine.Prefab(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void Point(Vector3 at, bool truck, bool startRoom)
    {
        LevelPoint point = new GameObject("Level Point").AddComponent<LevelPoint>();
        point.transform.position = at;
        point.Truck = truck;
        point.inStartRoom = startRoom;
        LevelGenerator.Instance.LevelPathPoints.Add(point);
    }

    private static void Valuable(string path, float dollars, bool valuable)
    {
        GameObject prefab = Engine.Prefab(path.Substring(path.LastIndexOf('/') + 1));
        prefab.AddComponent<Rigidbody>().mass = 2f;
        if (valuable)
        {
            ValuableObject value = prefab.AddComponent<ValuableObject>();
            value.dollarValueOriginal = dollars;
            value.durabilityPreset = new Durability { name = "Durability Medium", fragility = 50f, durability = 60f };
            prefab.AddComponent<RoomVolumeCheck>();
        }
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<PhysGrabObjectImpactDetector>();
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
        prefab.AddComponent<Collider>();
        prefab.AddComponent<Collider>().isTrigger = true;
        Resources.Assets[path] = prefab;
    }

    private static void Item(string name, SemiFunc.itemType type, bool disabled)
    {
        GameObject prefab = Engine.Prefab(name);
        prefab.AddComponent<ItemAttributes>();
        if (type == SemiFunc.itemType.gun) prefab.AddComponent<ItemBattery>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<PhysGrabObjectImpactDetector>();
        prefab.AddComponent<Collider>();
        Resources.Assets["Items/" + name] = prefab;
        StatsManager.instance.itemDictionary[name] = new Item { name = name, itemName = name.Replace("Item ", ""), itemType = type, disabled = disabled, prefab = new PrefabRef("Items/" + name) };
    }

    private static PhysGrabObject Held()
    {
        if (held != null) return held;
        Console.WriteLine("Nothing is held.");
        return null;
    }

    // The first N players take hold of the gold (what looks gold), else of the most valuable thing.
    private static void Grab(int count)
    {
        if (held != null) held.playerGrabbing.Clear();
        if (count <= 0) { Console.WriteLine("Let go."); held = null; return; }
        ValuableObject target = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .OrderByDescending(v => v.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.sharedMaterials.Any(m => (m.name ?? "").Contains("Gold"))))
            .ThenByDescending(v => v.dollarValueCurrent).FirstOrDefault();
        if (target == null) { Console.WriteLine("Nothing to grab."); return; }
        held = target.GetComponent<PhysGrabObject>();
        List<PlayerAvatar> hands = GameDirector.instance.PlayerList.OrderBy(p => p != PlayerAvatar.instance).Take(count).ToList();
        held.playerGrabbing.AddRange(hands.Select(p => p.physGrabber));
        held.lastPlayerGrabbing = PlayerAvatar.instance;
        Console.WriteLine(string.Join(", ", hands.Select(p => p.playerName)) + " grab " + held.name + " ($" + target.dollarValueCurrent + ").");
    }

    // A hit that loses that much value, the local player holding it last.
    private static void Break(float dollars)
    {
        if (Held() == null) return;
        held.lastPlayerGrabbing = PlayerAvatar.instance;
        held.impactDetector.BreakRPC(dollars, held.transform.position, 1, true);
    }

    private static void Cart()
    {
        if (Held() == null) return;
        PhysGrabObjectImpactDetector detector = held.impactDetector;
        detector.currentCart = detector.currentCart == null ? cart : null;
        Console.WriteLine(held.name + (detector.currentCart != null ? " is in the cart." : " is out of the cart."));
    }

    // Each holder carries up to 50 of mass.
    private static void Truck()
    {
        if (Held() == null) return;
        float strength = 50f * held.playerGrabbing.Count;
        if (held.rb.mass > strength)
        {
            Console.WriteLine(held.name + " won't move: mass " + held.rb.mass + ", its holders carry " + strength + ".");
            return;
        }
        held.transform.position = Vector3.zero;
        held.GetComponent<ValuableObject>().roomVolumeCheck.inTruck = true;
        Console.WriteLine(held.name + " is in the truck.");
    }

    private static void Haul()
    {
        if (Held() == null) return;
        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        int before = haul.Count;
        held.GetComponent<ValuableObject>().AddToDollarHaulList();
        Console.WriteLine(held.name + (haul.Count > before ? " joins the haul list." : " is not taken by the extraction."));
    }

    private static void Look()
    {
        if (Held() == null) return;
        ValuableObject value = held.GetComponent<ValuableObject>();
        PhysGrabObjectImpactDetector d = held.impactDetector;
        string bounce = string.Join(", ", held.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger)
            .Select(c => c.sharedMaterial != null ? c.sharedMaterial.bounciness.ToString(CultureInfo.InvariantCulture) : "0"));
        Console.WriteLine(held.name + ": $" + value.dollarValueCurrent + ", mass " + held.rb.mass + ", fragility " + d.fragility
            + ", durability " + d.durability + ", bounciness " + bounce + ".");
    }

    private static void Kill(string name)
    {
        PlayerAvatar victim = GameDirector.instance.PlayerList.FirstOrDefault(p => string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase));
        if (victim == null) { Console.WriteLine("No player " + name + "."); return; }
        victim.playerHealth.Hurt(victim.playerHealth.health, false, -1, false);
    }

    private static void Monsters()
    {
        foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned.Where(e => e != null && e.Spawned))
            enemy.Enemy.transform.position = PlayerAvatar.instance.transform.position + new Vector3(3f, 0f, 0f);
        Console.WriteLine("The monsters close in on the team.");
    }

    // Falls at that speed and lands; a landing over 10 m/s hurts unless fall damage is reset.
    private static void Fall(float speed)
    {
        PlayerController controller = PlayerController.instance;
        controller.CollisionController.Grounded = controller.CollisionGrounded.Grounded = false;
        controller.rb.linearVelocity = new Vector3(0f, -speed, 0f);
        Wait(FrameTime);
        controller.CollisionController.Grounded = controller.CollisionGrounded.Grounded = true;
        Wait(FrameTime);
        float after = controller.rb.linearVelocity.y;
        if (after < 0f) controller.rb.linearVelocity = Vector3.zero;
        Console.WriteLine(PlayerAvatar.instance.playerName + " lands at " + speed + " m/s; vertical speed now " + Math.Max(0f, after).ToString("0.##", CultureInfo.InvariantCulture) + " m/s.");
        if (after <= 0f && speed > 10f && PlayerAvatar.instance.fallDamageReset <= 0f)
            PlayerAvatar.instance.playerHealth.Hurt(Mathf.RoundToInt((speed - 10f) * 5f), false, -1, false);
    }

    private static void Shoot()
    {
        foreach (ItemBattery battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
        {
            battery.Drain(10f);
            battery.RemoveFullBar();
            Console.WriteLine(battery.name + ": battery " + battery.batteryLife + " (" + battery.batteryLifeInt + "/" + battery.batteryBars + " bars).");
        }
    }

    private static void Despawn()
    {
        int before = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length;
        List<EnemyParent> spawned = EnemyDirector.instance.enemiesSpawned.Where(e => e != null && e.Spawned).ToList();
        foreach (EnemyParent enemy in spawned) enemy.Despawn();
        int dropped = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length - before;
        Console.WriteLine(spawned.Count + " monster(s) despawned, " + dropped + " dropped a valuable.");
    }
}

// The teleport effect's flash, as a player sees it.
public class TeleportFlash : MonoBehaviour
{
    private void Awake() => Console.WriteLine("[Effect] A bright flash.");
}
