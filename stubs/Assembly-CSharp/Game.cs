// Stand-in for the game's run start: builds the managers, the item catalog, the level, the local host avatar and the
// game's own HUD, as the game has them once a level is generated. Game.StartRun is what the host calls.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class HealthUI : MonoBehaviour {
    public TextMeshProUGUI text, promptText;
    public string prompt = "";
    void Update() {
        if (PlayerAvatar.instance && PlayerAvatar.instance.playerHealth) text.text = PlayerAvatar.instance.playerHealth.Health.ToString();
        promptText.text = prompt;
        promptText.gameObject.SetActive(prompt.Length > 0);
    }
}

public static class Game {
    static readonly Dictionary<Player, PlayerAvatar> guests = new Dictionary<Player, PlayerAvatar>();

    /// <summary>A fresh engine with a run in a generated level: solo, or as a room's master with the given guests.</summary>
    public static void StartRun(int roomGuests = -1) {
        PlayerLoop.Reset();
        guests.Clear();
        if (roomGuests < 0) PhotonNetwork.Solo(); else PhotonNetwork.CreateRoom("Run", 0);
        GameObject managers = new GameObject("Game Managers", typeof(GameManager), typeof(RunManager), typeof(AssetManager), typeof(GameDirector),
            typeof(ChatManager), typeof(MenuManager), typeof(InputManager), typeof(StatsManager));
        BuildCatalog(managers.GetComponent<StatsManager>());
        GameObject canvas = new GameObject("Game HUD", typeof(RectTransform), typeof(Canvas));
        GameObject health = new GameObject("Health", typeof(RectTransform), typeof(TextMeshProUGUI));
        health.transform.SetParent(canvas.transform, false);
        health.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Game font" };
        GameObject prompt = new GameObject("Prompt", typeof(RectTransform), typeof(TextMeshProUGUI));
        prompt.transform.SetParent(canvas.transform, false);
        Object.DontDestroyOnLoad(managers);
        Object.DontDestroyOnLoad(canvas);
        HealthUI ui = canvas.AddComponent<HealthUI>();
        ui.text = health.GetComponent<TextMeshProUGUI>();
        ui.promptText = prompt.GetComponent<TextMeshProUGUI>();
        NewStage();
        for (int i = 0; i < roomGuests; i++) Join();
    }

    /// <summary>The run moves to a new generated level: its scene loads, which keeps only the managers, the HUD and the avatars; every avatar spawns there alive.</summary>
    public static void NewStage() {
        SceneManager.LoadScene("Level");
        new GameObject("Level", typeof(LevelGenerator)).GetComponent<LevelGenerator>().Generated = true;
        if (!PlayerAvatar.instance) SpawnAvatar("Host", true, PhotonNetwork.LocalPlayer);
        PlayerAvatar.instance.Spawn(Vector3.zero);
        PlayerAvatar.instance.transform.rotation = Quaternion.identity;
        int slot = 1;
        foreach (PlayerAvatar guest in guests.Values) guest.Spawn(new Vector3(3f * slot++, 0f, -3f));
    }

    /// <summary>An enemy stands that far ahead of the player, facing it.</summary>
    public static EnemyHealth PlaceEnemy(float distance) {
        Transform player = PlayerAvatar.instance.transform;
        GameObject enemy = new GameObject("Enemy", typeof(Enemy), typeof(EnemyHealth), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Enemy") };
        enemy.GetComponent<BoxCollider>().center = Vector3.up;
        enemy.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        enemy.transform.position = player.position + player.forward * distance;
        Debug.Log("Enemy placed at " + enemy.transform.position);
        return enemy.GetComponent<EnemyHealth>();
    }

    /// <summary>An interaction prompt showing the text stands right in front of the player's view; an empty text removes it.</summary>
    public static void ShowPrompt(string text) {
        foreach (InfoTextTrigger old in Object.FindObjectsOfType<InfoTextTrigger>()) Object.Destroy(old.gameObject);
        if (string.IsNullOrEmpty(text)) return;
        GameObject prompt = new GameObject("Prompt Trigger", typeof(BoxCollider), typeof(InfoTextTrigger)) { layer = LayerMask.NameToLayer("Triggers") };
        prompt.GetComponent<BoxCollider>().isTrigger = true;
        prompt.GetComponent<InfoTextTrigger>().infoText = text;
        Transform player = PlayerAvatar.instance.transform;
        prompt.transform.position = player.position + Vector3.up * 1.6f + player.forward * 1.5f;
    }

    /// <summary>An enemy's hurt collider strikes the player (a kill collider for kill).</summary>
    public static HurtCollider Hit(PlayerAvatar target, int damage, bool kill = false) {
        GameObject enemy = new GameObject(kill ? "Drainer" : "Enemy", typeof(Enemy));
        HurtCollider hurt = Child(enemy, "Hurt Collider", typeof(HurtCollider)).GetComponent<HurtCollider>();
        hurt.enemyHost = enemy.GetComponent<Enemy>();
        hurt.playerDamage = damage;
        hurt.playerKill = kill;
        enemy.transform.position = target.transform.position + Vector3.up;
        Object.Destroy(enemy, 0.5f);
        return hurt;
    }

    /// <summary>The named enemy starts its capture on the local player, from just ahead of it.</summary>
    public static Enemy Attack(string kind) {
        PlayerAvatar player = PlayerAvatar.instance;
        GameObject host = new GameObject(kind, typeof(Enemy)) { layer = LayerMask.NameToLayer("Enemy") };
        host.transform.position = player.transform.position + player.transform.forward * 1.5f + Vector3.up;
        Enemy enemy = host.GetComponent<Enemy>();
        string key = kind.ToLowerInvariant();
        switch (key) {
            case "gas": host.AddComponent<EnemyHeartHuggerGasChecker>().enemy = enemy; break;
            case "trudge":
                host.AddComponent<EnemySlowWalker>();
                SlowWalkerAttack pull = host.AddComponent<SlowWalkerAttack>();
                pull.enemy = enemy;
                pull.suckInList.Add(player);
                break;
            case "shadowchild": EnemyThinMan thinMan = host.AddComponent<EnemyThinMan>(); thinMan.playerTarget = player; thinMan.UpdateState(EnemyThinMan.State.AttackReady); break;
            case "oogly": EnemyOogly oogly = host.AddComponent<EnemyOogly>(); oogly.targetPlayer = player; oogly.StateSet(EnemyOogly.State.Scream); break;
            case "hidden": EnemyHidden hidden = host.AddComponent<EnemyHidden>(); hidden.playerTarget = player; hidden.UpdateState(EnemyHidden.State.Grab); break;
            case "upscream": EnemyUpscream upscream = host.AddComponent<EnemyUpscream>(); upscream.targetPlayer = player; upscream.UpdateState(EnemyUpscream.State.Mimic); break;
            case "gambit": EnemySpinny spinny = host.AddComponent<EnemySpinny>(); spinny.playerTarget = player; spinny.UpdateState(EnemySpinny.State.AttackReady); break;
            case "spewer": EnemySlowMouth spewer = host.AddComponent<EnemySlowMouth>(); spewer.playerTarget = player; spewer.UpdateState(EnemySlowMouth.State.Discharge); break;
            case "bowtie":
            case "tricycle":
                if (key == "bowtie") host.AddComponent<EnemyBowtie>(); else host.AddComponent<EnemyTricycle>();
                HurtCollider blow = Child(host, "Hurt Collider", typeof(HurtCollider)).GetComponent<HurtCollider>();
                blow.enemyHost = enemy;
                blow.radius = 2f;
                blow.playerDamage = key == "bowtie" ? 0 : 20;
                blow.playerHitForce = 10f;
                blow.playerTumbleTime = 2f;
                break;
            default: Object.Destroy(host); throw new System.ArgumentException("No such attack: " + kind);
        }
        return enemy;
    }

    /// <summary>In a room: the first guest's avatar, alive, stands that far to the player's right.</summary>
    public static PlayerAvatar PlaceAlly(float distance) {
        PlayerAvatar ally = guests.Values.First();
        Transform player = PlayerAvatar.instance.transform;
        ally.Spawn(player.position + player.right * distance);
        return ally;
    }

    /// <summary>The player grabs a new valuable worth the value, held in front of it.</summary>
    public static ValuableObject Grab(float value) {
        Drop();
        Transform player = PlayerAvatar.instance.transform;
        GameObject valuable = Object.Instantiate(Resources.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase"), player.position + Vector3.up + player.forward, Quaternion.identity);
        valuable.GetComponent<ValuableObject>().SetValue(value);
        PhysGrabber.instance.GrabStart(valuable.GetComponent<PhysGrabObject>());
        Debug.Log("Grabbed a valuable worth " + value);
        return valuable.GetComponent<ValuableObject>();
    }

    public static void Drop() { if (PhysGrabber.instance.grabbed) PhysGrabber.instance.ReleaseObject(); }

    public static PlayerAvatar Join() {
        Player player = PhotonNetwork.AddGuest();
        PlayerAvatar avatar = SpawnAvatar(player.NickName, false, player);
        avatar.Spawn(new Vector3(3f * (guests.Count + 1), 0f, -3f));
        guests[player] = avatar;
        Debug.Log(player.NickName + " joined");
        return avatar;
    }

    public static void Leave() {
        if (guests.Count == 0) return;
        KeyValuePair<Player, PlayerAvatar> last = guests.Last();
        guests.Remove(last.Key);
        PhotonNetwork.RemoveGuest(last.Key);
        Object.Destroy(last.Value.gameObject);
        Debug.Log(last.Key.NickName + " left");
    }

    static PlayerAvatar SpawnAvatar(string name, bool local, Player owner) {
        GameObject root = new GameObject("Player " + name, typeof(PhotonView), typeof(PlayerAvatar), typeof(PlayerHealth), typeof(PlayerTumble), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Player") };
        root.GetComponent<BoxCollider>().center = Vector3.up;
        root.GetComponent<BoxCollider>().size = new Vector3(0.6f, 2f, 0.6f);
        Object.DontDestroyOnLoad(root);
        PlayerAvatar avatar = root.GetComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.isLocal = local;
        avatar.steamID = "7656" + owner.ActorNumber;
        avatar.playerHealth = root.GetComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.tumble = root.GetComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        GameObject visuals = Child(root, "Visuals", typeof(PlayerAvatarVisuals));
        avatar.playerAvatarVisuals = visuals.GetComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        GameObject shoulder = Child(visuals, "Right Arm", typeof(PlayerAvatarRightArm));
        shoulder.transform.localPosition = new Vector3(0.3f, 1.4f, 0f);
        PlayerAvatarRightArm arm = shoulder.GetComponent<PlayerAvatarRightArm>();
        arm.rightArmParentTransform = shoulder.transform;
        arm.grabberTransform = Child(shoulder, "Right Hand", typeof(SphereCollider)).transform;
        arm.grabberTransform.gameObject.layer = LayerMask.NameToLayer("Player");
        arm.grabberTransform.GetComponent<SphereCollider>().radius = 0.1f;
        arm.grabberTransform.localPosition = new Vector3(0f, -0.6f, 0.1f);
        avatar.mapToolController = Child(root, "Map Tool", typeof(MapToolController)).GetComponent<MapToolController>();
        avatar.playerExpression = Child(root, "Expression", typeof(PlayerExpression)).GetComponent<PlayerExpression>();
        if (local) {
            PlayerAvatar.instance = avatar;
            GameObject grabber = Child(root, "Phys Grabber", typeof(PhotonView));
            Child(grabber, "Camera", typeof(Camera)).transform.localPosition = new Vector3(0f, 1.6f, 0f);
            avatar.physGrabber = grabber.AddComponent<PhysGrabber>();
            avatar.physGrabber.playerAvatar = avatar;
            PhysGrabber.instance = avatar.physGrabber;
            grabber.GetComponent<PhotonView>().ObservedComponents.Add(avatar.physGrabber);
            GameObject controller = new GameObject("Controller", typeof(Rigidbody), typeof(PlayerCollisionController));
            Object.DontDestroyOnLoad(controller);
            PlayerController control = controller.AddComponent<PlayerController>();
            control.playerAvatarScript = avatar;
            control.rb = controller.GetComponent<Rigidbody>();
            control.CollisionController = controller.GetComponent<PlayerCollisionController>();
        }
        return avatar;
    }

    static GameObject Child(GameObject parent, string name, params System.Type[] components) {
        GameObject child = new GameObject(name, components);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static GameObject Prefab(string name, params System.Type[] components) => GameObject.Asset(name, components);

    static GameObject PrefabChild(GameObject parent, string name, params System.Type[] components) {
        GameObject child = GameObject.Asset(name, components);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>The items the run offers, each with a prefab as the game builds them.</summary>
    static void BuildCatalog(StatsManager stats) {
        GameObject shotgun = Prefab("Item Gun Shotgun", typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes), typeof(ItemBattery), typeof(ItemEquippable), typeof(ItemGun), typeof(BoxCollider), typeof(MeshRenderer));
        shotgun.GetComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 1f);
        ItemGun gun = shotgun.GetComponent<ItemGun>();
        gun.gunMuzzle = PrefabChild(shotgun, "Muzzle").transform;
        gun.gunMuzzle.localPosition = new Vector3(0f, 0.05f, 0.6f);
        gun.muzzleFlashPrefab = PrefabChild(gun.gunMuzzle.gameObject, "Muzzle Flash", typeof(MeshRenderer));
        gun.muzzleFlashPrefab.SetActive(false);
        gun.bulletPrefab = Prefab("Bullet", typeof(HurtCollider));
        gun.numberOfBullets = 6;
        gun.gunRange = 50f;
        gun.shootCooldown = 1f;
        stats.items.Add(Catalog("Item Gun Shotgun", shotgun));

        GameObject grenade = Prefab("Item Grenade Explosive", typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes), typeof(ItemGrenade), typeof(ItemGrenadeExplosive), typeof(ParticleScriptExplosion), typeof(SphereCollider));
        ParticleScriptExplosion explosion = grenade.GetComponent<ParticleScriptExplosion>();
        explosion.explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
        GameObject effect = Prefab("Part Prefab Explosion", typeof(HurtCollider));
        Resources.Register("Effects/Part Prefab Explosion", effect);
        explosion.explosionPrefab = effect;
        stats.items.Add(Catalog("Item Grenade Explosive", grenade));

        GameObject particles = Prefab("Phys Object Particles", typeof(PhysObjectParticles));
        Resources.Register("Phys Object Particles", particles);
        GameObject vase = Prefab("Valuable Manor Vase", typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ValuableObject), typeof(PhysGrabObjectImpactDetector), typeof(BoxCollider), typeof(MeshRenderer));
        Resources.Register("Valuables/03 Medium/Valuable Manor Vase", vase);
    }

    static Item Catalog(string name, GameObject prefab) {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.prefab = new PrefabRef();
        item.prefab.SetPrefab(prefab, "Items/" + name);
        return item;
    }
}
