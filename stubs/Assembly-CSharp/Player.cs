// Stand-in for the game's player: avatar, health, controller, tumble, visuals, arm, expressions, grabber and map tool.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour {
    public static PlayerAvatar instance;
    public bool isLocal;
    public string steamID;
    public string playerName;
    bool isDisabled;
    public bool isTumbling;
    bool deadSet;
    bool spawned;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerExpression playerExpression;
    public MapToolController mapToolController;
    public Sound extraJumpSound = new Sound { name = "extra jump" };
    public PhotonView photonView;

    void Awake() { photonView = GetComponent<PhotonView>(); }
    public bool spawnedAndAlive => spawned && !deadSet;

    /// <summary>The avatar appears in the level, alive.</summary>
    public void Spawn(Vector3 position) {
        transform.position = position;
        deadSet = isDisabled = isTumbling = false;
        spawned = true;
        if (playerHealth) playerHealth.health = playerHealth.maxHealth;
        // The purchased upgrades take effect as the avatar spawns.
        StatsManager stats = StatsManager.instance;
        if (!stats || !isLocal) return;
        stats.playerUpgradeLaunch.TryGetValue(steamID, out int launch);
        stats.playerUpgradeExtraJump.TryGetValue(steamID, out int jumps);
        tumble.tumbleLaunch = launch;
        PlayerController.instance.JumpExtra = jumps;
    }

    public void PlayerDeath(int enemyIndex) {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex, default(PhotonMessageInfo));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info) {
        deadSet = true;
        isDisabled = true;
        Debug.Log(playerName + " died");
        // The body drops into the death pose, away from where it stood.
        transform.position -= Vector3.up * 0.5f;
    }

    /// <summary>An extra jump shows the powerup effect and plays its sound.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool _powerupEffect) {
        if (!_powerupEffect) return;
        if (playerAvatarVisuals) playerAvatarVisuals.PowerupJumpEffect();
        extraJumpSound.Play(transform.position);
    }

    public void Slide() => Debug.Log(playerName + " slides");
}

public class PlayerHealth : MonoBehaviour {
    public PlayerAvatar playerAvatar;
    public int maxHealth = 100;
    internal int health = 100;
    float invincibleTimer;
    bool godMode;
    public bool isMenuAvatar;
    public int Health => health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false) {
        if (invincibleTimer > 0f || godMode || damage <= 0 || health <= 0) return;
        health = System.Math.Max(0, health - damage);
        Debug.Log(playerAvatar.playerName + " hurt by " + damage + "; health " + health);
        if (health <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void InvincibleSet(float time) { invincibleTimer = time; }

    void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }
}

public class PlayerCollisionController : MonoBehaviour { }

public class PlayerController : MonoBehaviour {
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;
    public GameObject physGrabObject;
    public float InputDisableTimer;
    float kinematicTimer;
    float MoveForceTimer;
    float SlideTimer;
    float CrouchActiveTimer;
    float CrouchInactiveTimer;
    float SprintedTimer;
    float sprintRechargeTimer;
    bool CanSlide = true;
    Vector3 SlideDirection;
    Vector3 SlideDirectionCurrent;
    internal int JumpExtra;
    int JumpExtraCurrent;
    public bool Sliding, Crouching, sprinting, moving, CanInteract = true, DebugEnergy;
    public float EnergyCurrent = 40f;
    public float SlideTime = 0.4f, MoveSpeed = 2.5f, SprintSpeed = 5f, CrouchTimeMin = 0.2f;
    public float JumpForce = 5f;
    float crouchOverrideTimer, verticalSpeed;

    void Awake() { instance = this; }

    public void CrouchOverride(float time) { crouchOverrideTimer = Mathf.Max(crouchOverrideTimer, time); }
    public void ChangeState() { }

    bool Grounded => playerAvatarScript.transform.position.y <= 0f && verticalSpeed <= 0f;

    void Update() {
        float dt = Time.deltaTime;
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - dt);
        kinematicTimer = Mathf.Max(0f, kinematicTimer - dt);
        MoveForceTimer = Mathf.Max(0f, MoveForceTimer - dt);
        CrouchActiveTimer = Mathf.Max(0f, CrouchActiveTimer - dt);
        sprintRechargeTimer = Mathf.Max(0f, sprintRechargeTimer - dt);
        crouchOverrideTimer = Mathf.Max(0f, crouchOverrideTimer - dt);
        Transform body = playerAvatarScript.transform;
        if (SlideTimer > 0f) {
            // The slide carries the avatar along its direction, slowing as it goes.
            body.position += body.rotation * SlideDirectionCurrent * dt;
            SlideDirectionCurrent = Vector3.Lerp(SlideDirectionCurrent, Vector3.zero, dt * 2f);
            SlideTimer -= dt;
            if (SlideTimer <= 0f) { Sliding = false; CanSlide = true; Crouching = crouchOverrideTimer > 0f; }
        }
        if (Grounded) JumpExtraCurrent = JumpExtra;
        bool inputOn = InputDisableTimer <= 0f && InputManager.instance && playerAvatarScript.spawnedAndAlive;
        if (inputOn && InputManager.instance.KeyDown(InputKey.Jump) && !playerAvatarScript.isTumbling) {
            if (Grounded) {
                verticalSpeed = JumpForce;
                playerAvatarScript.Jump(false);
            } else if (JumpExtraCurrent > 0) {
                JumpExtraCurrent--;
                verticalSpeed = JumpForce;
                playerAvatarScript.Jump(true);
            }
        }
        if (inputOn && InputManager.instance.KeyDown(InputKey.Tumble)) playerAvatarScript.tumble.TumbleRequest(!playerAvatarScript.isTumbling, true);
        if (!Grounded || verticalSpeed > 0f) {
            verticalSpeed -= 20f * dt;
            Vector3 p = body.position + Vector3.up * verticalSpeed * dt;
            if (p.y <= 0f) { p.y = 0f; verticalSpeed = 0f; JumpExtraCurrent = JumpExtra; }
            body.position = p;
        }
    }
}

public class PlayerTumble : MonoBehaviour {
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    internal int tumbleLaunch;
    bool setup;
    float launchTimer, tumbleTimer;
    Vector3 launchVelocity;

    void Start() { photonView = GetComponent<PhotonView>(); setup = true; }

    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput) {
        if (playerAvatar.isTumbling == _isTumbling) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("TumbleSetRPC", RpcTarget.All, _isTumbling, _playerInput);
        else TumbleSetRPC(_isTumbling, _playerInput, default(PhotonMessageInfo));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSetRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info) {
        playerAvatar.isTumbling = _isTumbling;
        Debug.Log(playerAvatar.playerName + (_isTumbling ? " tumbles" : " stops tumbling") + (_playerInput ? " (player input)" : ""));
        if (_isTumbling && _playerInput && tumbleLaunch > 0) {
            // A launch throws the avatar forward and up for a moment.
            launchVelocity = (playerAvatar.transform.forward * 4f + Vector3.up * 2f) * tumbleLaunch;
            launchTimer = 0.3f;
            if (playerAvatar.playerAvatarVisuals) playerAvatar.playerAvatarVisuals.PowerupJumpEffect();
        }
    }

    /// <summary>A tumble ends by itself after two seconds; a launch carries the avatar for a moment.</summary>
    void Update() {
        tumbleTimer = playerAvatar.isTumbling ? tumbleTimer + Time.deltaTime : 0f;
        if (tumbleTimer > 2f) TumbleSet(false, false);
        if (launchTimer <= 0f) return;
        launchTimer -= Time.deltaTime;
        playerAvatar.transform.position += launchVelocity * Time.deltaTime;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour {
    public PlayerAvatar playerAvatar;
    public int powerupEffects;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PowerupJumpEffect() { powerupEffects++; Debug.Log("Powerup jump effect on " + playerAvatar.playerName); }
}

/// <summary>The right arm: hangs down, and is raised toward the view while a grabber pose is held.</summary>
public class PlayerAvatarRightArm : MonoBehaviour {
    public Transform grabberTransform;
    public Transform rightArmParentTransform;
    public float poseSpeed = 2f;
    float poseOverrideTimer, raised;

    public void GrabberPoseOverride(float time) { poseOverrideTimer = time; }

    void Update() {
        poseOverrideTimer -= Time.deltaTime;
        raised = Mathf.MoveTowards(raised, poseOverrideTimer > 0f ? 1f : 0f, poseSpeed * Time.deltaTime);
        grabberTransform.localPosition = Vector3.Lerp(new Vector3(0f, -0.6f, 0.1f), new Vector3(0f, 0f, 0.6f), raised);
    }
}

public class PlayerExpression : MonoBehaviour {
    public class ToggleExpressionInput {
        public int index;
        public bool active;
    }
    List<ToggleExpressionInput> inputToggleList = new List<ToggleExpressionInput>();
    List<ToggleExpressionInput> inputToggleListNew = new List<ToggleExpressionInput>();

    /// <summary>In toggle mode a pressed expression key is queued, then flips that expression on the next frame.</summary>
    void Update() {
        foreach (ToggleExpressionInput pending in inputToggleListNew) {
            ToggleExpressionInput current = inputToggleList.Find(t => t.index == pending.index);
            if (current == null) inputToggleList.Add(current = new ToggleExpressionInput { index = pending.index });
            current.active = !current.active;
        }
        inputToggleListNew.Clear();
        InputManager input = InputManager.instance;
        if (!input || !input.InputToggleGet(InputKey.Expression1)) return;
        for (int index = 1; index <= 6; index++)
            if (input.KeyDown(InputKey.Expression1 + index - 1)) inputToggleListNew.Add(new ToggleExpressionInput { index = index, active = true });
    }
}

public class MapToolController : MonoBehaviour {
    public bool Active;
}

public class PhysGrabber : MonoBehaviour, IPunObservable {
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    Camera playerCamera;
    public bool grabbed;
    public Transform grabbedObjectTransform;
    PhysGrabObject grabbedPhysGrabObject;
    public Vector3 physGrabPointPullerPosition;
    public bool beamActive;

    void Awake() { playerCamera = GetComponentInChildren<Camera>(true); }

    /// <summary>What the player looks at: an interaction prompt in view is activated each frame.</summary>
    void Update() {
        Ray view = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        if (Physics.Raycast(view.origin, view.direction, out RaycastHit hit, 3f, LayerMask.GetMask("Triggers"), QueryTriggerInteraction.Collide)) {
            InfoTextTrigger prompt = hit.collider.GetComponent<InfoTextTrigger>();
            if (prompt) prompt.Activate();
        }
    }

    public void GrabStart(PhysGrabObject target) {
        grabbed = true;
        grabbedPhysGrabObject = target;
        grabbedObjectTransform = target.transform;
        target.GrabStarted(this);
    }

    public void ReleaseObject() {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
        if (stream.IsWriting) {
            stream.SendNext(grabbed);
            stream.SendNext(physGrabPointPullerPosition);
        } else {
            grabbed = (bool)stream.ReceiveNext();
            physGrabPointPullerPosition = (Vector3)stream.ReceiveNext();
        }
    }

    void PhysGrabBeamActivateRPC(PhotonMessageInfo _info) { beamActive = true; }
    void PhysGrabBeamDeactivateRPC(PhotonMessageInfo _info) { beamActive = false; }
    void GrabClimbEndedRPC(PhotonMessageInfo _info) { }
}
