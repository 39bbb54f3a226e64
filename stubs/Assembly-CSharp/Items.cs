// Stand-in for the game's items and physics objects: catalog entries, grabbable objects, the shotgun, grenades,
// valuables and hurt colliders, doing the plain work the plug-in relies on.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class PrefabRef {
    public GameObject Prefab { get; private set; }
    public string PrefabName => Prefab ? Prefab.name : "";
    public string ResourcePath { get; private set; }
    public bool IsValid() => Prefab && !string.IsNullOrEmpty(ResourcePath);
    public void SetPrefab(GameObject prefab, string resourcePath) { Prefab = prefab; ResourcePath = resourcePath; }
}

public class Item : ScriptableObject {
    public string itemName;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour { public Item item; }
public class ItemBattery : MonoBehaviour {
    public float batteryLife = 100f;
    public void SetBatteryLife(int life) { batteryLife = life; }
}

public class PhysGrabObject : MonoBehaviour {
    public Rigidbody rb;
    PlayerAvatar lastPlayerGrabbing;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Vector3 centerPoint => transform.position;

    void Awake() { rb = GetComponent<Rigidbody>(); }

    public void Teleport(Vector3 position, Quaternion rotation) {
        transform.position = position;
        transform.rotation = rotation;
    }

    /// <summary>Runs where a grab arrives: the grabber joins the object's holders.</summary>
    public void GrabStarted(PhysGrabber grabber) {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("GrabStartedRPC", RpcTarget.All, grabber.playerAvatar.photonView.ViewID);
        else GrabStartedRPC(grabber.playerAvatar.photonView.ViewID, default(PhotonMessageInfo));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GrabStartedRPC(int playerViewId, PhotonMessageInfo _info) {
        PhysGrabber grabber = FindObjectsOfType<PhysGrabber>().FirstOrDefault(g => g.playerAvatar.photonView.ViewID == playerViewId);
        if (grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        if (grabber) lastPlayerGrabbing = grabber.playerAvatar;
    }

    void GrabLinkRPC(int playerPhotonID, int colliderID, Vector3 point, Vector3 cameraRelativePosition, Vector3 cameraRelativeRotation, PhotonMessageInfo _info) { }

    void SetPositionRPC(Vector3 position, Quaternion rotation, PhotonMessageInfo _info) => Teleport(position, rotation);
}

public class ItemEquippable : MonoBehaviour {
    public bool equipped;
    public void RequestEquip(int playerViewId) {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("RPC_RequestEquip", RpcTarget.MasterClient, 0, playerViewId);
        else RPC_RequestEquip(0, playerViewId, default(PhotonMessageInfo));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info) { equipped = true; Debug.Log(name + " equipped"); }
}

/// <summary>Hurts what its sphere reaches on its next update, then stays idle: players through PlayerHealth, enemies through EnemyHealth.</summary>
public class HurtCollider : MonoBehaviour {
    public enum HitType { Basic, Player, Enemy, PhysObject }
    public Enemy enemyHost;
    public float radius = 0.5f;
    public bool playerKill;
    public bool deathPit;
    bool detectionOnly;
    bool ignoreLocalPlayer;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
    public int playerDamage = 10, enemyDamage = 10;
    public float playerHitForce, playerTumbleTime, playerTumbleForce, playerTumbleTorque;
    public bool hitOnce = true;
    /// <summary>Who the damage is credited to, if not the enemy host.</summary>
    public PlayerAvatar credit;
    bool done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHit(GameObject hitObject, float cooldown, HitType hitType) => hitObject && !detectionOnly;

    void Update() {
        if (done) return;
        done = hitOnce;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList()) {
            if (ignorePlayers.Contains(player) || (ignoreLocalPlayer && player == PlayerAvatar.instance) || !player.spawnedAndAlive) continue;
            if ((player.transform.position + Vector3.up - transform.position).magnitude > radius + 0.5f) continue;
            // Kill colliders reach the player without the hit check.
            if (playerKill || CanHit(player.gameObject, 0f, HitType.Basic)) PlayerHurt(player);
        }
        foreach (EnemyHealth enemy in FindObjectsOfType<EnemyHealth>()) {
            Collider body = enemy.GetComponent<Collider>();
            Vector3 at = body ? body.ClosestPoint(transform.position) : enemy.transform.position;
            if ((at - transform.position).magnitude <= radius && CanHit(enemy.gameObject, 0f, HitType.Enemy)) enemy.Hurt(enemyDamage, this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player) {
        int enemyIndex = enemyHost ? enemyHost.enemyIndex : -1;
        if (playerKill || deathPit) {
            _player.PlayerDeath(enemyIndex);
            return;
        }
        if (playerDamage > 0) _player.playerHealth.Hurt(playerDamage, false, enemyIndex);
        if (playerHitForce > 0f) _player.transform.position += Vector3.Scale(_player.transform.position - transform.position, new Vector3(1f, 0f, 1f)).normalized * 0.5f;
        if (playerTumbleTime > 0f || playerTumbleForce > 0f) _player.tumble.TumbleRequest(true, false);
    }
}

/// <summary>The game's guns. ShootRPC casts each pellet once from the muzzle and fires a bullet toward what it hits.</summary>
public class ItemGun : MonoBehaviour {
    public Transform gunMuzzle;
    public GameObject bulletPrefab;
    public GameObject muzzleFlashPrefab;
    public int numberOfBullets = 6;
    public float gunRange = 50f;
    public float shootCooldown = 1f;
    public float gunRecoilForce = 1f;
    public float gunRandomSpread = 2f;
    PhysGrabObject physGrabObject;
    HurtCollider hurtCollider;
    public int shots;

    void Start() { physGrabObject = GetComponent<PhysGrabObject>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default(PhotonMessageInfo)) {
        shots++;
        Debug.Log(name + " fires " + numberOfBullets + " pellets from " + gunMuzzle.position + " toward " + gunMuzzle.forward);
        int mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy", "Player");
        for (int i = 0; i < numberOfBullets; i++) {
            Vector3 direction = (Quaternion.Euler(Random.Range(-gunRandomSpread, gunRandomSpread), Random.Range(-gunRandomSpread, gunRandomSpread), 0f) * gunMuzzle.forward).normalized;
            Vector3 end = gunMuzzle.position + direction * gunRange;
            bool hit = false;
            if (Physics.Raycast(gunMuzzle.position, direction, out RaycastHit info, gunRange, mask)) {
                end = info.point;
                hit = true;
            }
            ShootBulletRPC(end, hit);
        }
        if (muzzleFlashPrefab) muzzleFlashPrefab.SetActive(true);
    }

    void OnDestroy() { if (shots > 0) Debug.Log(name + " removed"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit) {
        GameObject bullet = Instantiate(bulletPrefab, _endPosition, Quaternion.identity);
        bullet.SetActive(true);
        hurtCollider = bullet.GetComponent<HurtCollider>();
        Destroy(bullet, 0.2f);
    }
}

public class ValuableObject : MonoBehaviour {
    internal float dollarValueCurrent;
    bool dollarValueSet;
    public float dollarValueOriginal;

    void DollarValueSetRPC(float value, PhotonMessageInfo _info) {
        dollarValueOriginal = dollarValueCurrent = value;
        dollarValueSet = true;
    }

    public void SetValue(float value) {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("DollarValueSetRPC", RpcTarget.All, value);
        else DollarValueSetRPC(value, default(PhotonMessageInfo));
    }
}

/// <summary>Puffs of impact smoke at a place; each puff is printed.</summary>
public class PhysObjectParticles : MonoBehaviour {
    public int puffs;
    public void ImpactSmoke(int amount, Vector3 position, float size) {
        puffs++;
        Debug.Log("Smoke x" + amount + " at " + position);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour {
    ValuableObject valuableObject;
    int breakLevelLight = 1;
    public bool particleDisable, particleBreakSmokeDisable;
    public PhysObjectParticles particles;

    void Awake() { valuableObject = GetComponent<ValuableObject>(); }

    /// <summary>The break particles come from the shared particle prefab, made for each object as it starts.</summary>
    void Start() {
        if (particles) return;
        GameObject made = Instantiate(Resources.Load<GameObject>("Phys Object Particles"), transform);
        particles = made.GetComponent<PhysObjectParticles>();
    }

    void HealLogic(float healAmount, Vector3 healingPoint) {
        if (!valuableObject) return;
        valuableObject.dollarValueCurrent += healAmount;
        Debug.Log(name + " value " + (healAmount >= 0 ? "+" : "") + healAmount);
    }

    void HealRPC(float healAmount, Vector3 healingPoint, PhotonMessageInfo _info) => HealLogic(healAmount, healingPoint);

    public void BreakEffect(int breakLevel, Vector3 contactPoint) {
        if (particles && !particleDisable && !particleBreakSmokeDisable) particles.ImpactSmoke(5, contactPoint, 0.5f * (breakLevel + 1));
    }

    void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info) {
        if (_loseValue) HealLogic(-valueLost, _contactPoint);
        BreakEffect(breakLevel, _contactPoint);
    }
}

public class ExplosionPreset : ScriptableObject {
    public float explosionRadius = 3f;
    public int explosionDamage = 100;
    public int explosionDamageEnemy = 200;
}

/// <summary>An explosion: spawns its effect and hurts what stands in its radius, crediting playerCausingHurtOverride.</summary>
public class ParticleScriptExplosion : MonoBehaviour {
    public ExplosionPreset explosionPreset;
    internal GameObject explosionPrefab;
    PlayerAvatar playerCausingHurtOverride;

    public void Spawn(Vector3 position) {
        GameObject effect = Instantiate(explosionPrefab, position, Quaternion.identity);
        effect.SetActive(true);
        Destroy(effect, 2f);
        HurtCollider hurt = effect.GetComponent<HurtCollider>();
        hurt.radius = explosionPreset.explosionRadius;
        hurt.playerDamage = explosionPreset.explosionDamage;
        hurt.enemyDamage = explosionPreset.explosionDamageEnemy;
        hurt.credit = playerCausingHurtOverride;
        Debug.Log("Explosion at " + position + (playerCausingHurtOverride ? " caused by " + playerCausingHurtOverride.playerName : ""));
    }
}

public class ItemGrenade : MonoBehaviour {
    public bool isActive;
    public PlayerAvatar activator;
    void SetActivatorRPC(int playerViewId, PhotonMessageInfo _info) { activator = FindObjectsOfType<PlayerAvatar>().FirstOrDefault(p => p.photonView.ViewID == playerViewId); isActive = true; }
    void TickEndRPC(PhotonMessageInfo _info) { GetComponent<ItemGrenadeExplosive>().Explosion(); }
}

public class ItemGrenadeExplosive : MonoBehaviour {
    ParticleScriptExplosion particleScriptExplosion;
    void Awake() { particleScriptExplosion = GetComponent<ParticleScriptExplosion>(); }
    public void Explosion() => particleScriptExplosion.Spawn(transform.position);
}
