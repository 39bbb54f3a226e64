// Stand-in for the game's enemies: each moves into its capture state and captures its target player there, and the
// gas checker and the Trudge attack capture only players no wall shields.
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Enemy : MonoBehaviour {
    public int enemyIndex;
    public PlayerAvatar captured;
    /// <summary>The enemy holds the player: the player can do nothing for a while.</summary>
    public void Capture(PlayerAvatar player) {
        if (!player) return;
        captured = player;
        PlayerController controller = PlayerController.instance;
        if (controller && controller.playerAvatarScript == player) controller.InputDisableTimer = 2f;
        Debug.Log(name + " captures " + player.playerName);
    }
}

public class EnemyHealth : MonoBehaviour {
    public int health = 100;
    public void Hurt(int damage, HurtCollider source) {
        if (health <= 0) return;
        health = System.Math.Max(0, health - damage);
        Debug.Log(name + " hurt by " + damage + (source && source.credit ? " from " + source.credit.playerName : "") + "; health " + health);
    }
}

public class EnemyThinMan : MonoBehaviour {
    public enum State { Idle, Stand, TentacleExtend, AttackReady, Attack, Despawn }
    public State currentState;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _nextState) {
        currentState = _nextState;
        if (_nextState == State.AttackReady) GetComponent<Enemy>().Capture(playerTarget);
    }
}

public class EnemySpinny : MonoBehaviour {
    public enum State { Idle, Roam, Notice, AttackReady, Attack, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _nextState) {
        currentState = _nextState;
        if (_nextState == State.AttackReady) GetComponent<Enemy>().Capture(playerTarget);
    }
}

public class EnemyHidden : MonoBehaviour {
    public enum State { Idle, Roam, PlayerNotice, Grab, GrabPlayer, ChaseLoseInteractionSetup, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) {
        currentState = _state;
        if (_state == State.Grab) GetComponent<Enemy>().Capture(playerTarget);
    }
}

public class EnemyUpscream : MonoBehaviour {
    public enum State { Idle, Roam, Notice, Mimic, MinigameSetup, Minigame, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state) {
        currentState = _state;
        if (_state == State.Mimic) GetComponent<Enemy>().Capture(targetPlayer);
    }
}

public class EnemyOogly : MonoBehaviour {
    public enum State { Idle, Roam, Notice, Scream, Minigame, Leave }
    public State currentState;
    public PlayerAvatar targetPlayer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState) {
        currentState = newState;
        if (newState == State.Scream) GetComponent<Enemy>().Capture(targetPlayer);
    }
}

public class EnemySlowMouth : MonoBehaviour {
    public enum State { Idle, Roam, Notice, Setup, Discharge, Leave }
    public State currentState;
    public PlayerAvatar playerTarget;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State newState) {
        currentState = newState;
        if (newState == State.Discharge) GetComponent<Enemy>().Capture(playerTarget);
    }
}

public class EnemyBowtie : MonoBehaviour { }
public class EnemyTricycle : MonoBehaviour { }
public class EnemySlowWalker : MonoBehaviour { }

/// <summary>A gas puff: on its first update it catches each player in its radius that no wall shields.</summary>
public class EnemyHeartHuggerGasChecker : MonoBehaviour {
    public float radius = 3f;
    public Enemy enemy;
    void Update() {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList()) {
            Vector3 toPlayer = player.transform.position + Vector3.up - transform.position;
            if (toPlayer.magnitude > radius) continue;
            if (!Physics.Raycast(transform.position, toPlayer, toPlayer.magnitude, SemiFunc.LayerMaskGetVisionObstruct())) {
                player.tumble.TumbleRequest(true, false);
                enemy.Capture(player);
            }
        }
        enabled = false;
    }
}

/// <summary>The Trudge's pull: each player in the list is sucked in unless a wall shields them or they already tumble.</summary>
public class SlowWalkerAttack : MonoBehaviour {
    public Enemy enemy;
    public List<PlayerAvatar> suckInList = new List<PlayerAvatar>();
    void Update() { SuckInListPlayerUpdate(); }
    void SuckInListPlayerUpdate() {
        foreach (PlayerAvatar player in suckInList) {
            Vector3 toPlayer = player.transform.position + Vector3.up - transform.position;
            bool wallBlocked = Physics.Raycast(transform.position, toPlayer, toPlayer.magnitude, SemiFunc.LayerMaskGetVisionObstruct());
            if (!wallBlocked && !player.isTumbling) {
                player.tumble.TumbleRequest(true, false);
                enemy.Capture(player);
            }
            if (player.isTumbling) player.transform.position += toPlayer.normalized * -0.1f;
        }
        suckInList.Clear();
    }
}

public class InfoTextTrigger : MonoBehaviour {
    public string infoText = "";
    bool active;
    string infoTextLocalized = "";
    int activatedFrame = -1;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate() { active = true; infoTextLocalized = infoText; activatedFrame = Time.frameCount; }
    /// <summary>The prompt shows on the game's HUD while the player looks at it.</summary>
    void Update() {
        if (activatedFrame < Time.frameCount - 1) active = false;
        HealthUI hud = FindObjectOfType<HealthUI>();
        if (hud) hud.prompt = active ? infoTextLocalized : "";
    }
    void OnDestroy() {
        HealthUI hud = FindObjectOfType<HealthUI>();
        if (hud) hud.prompt = "";
    }
}

public class CosmeticShopMachine : MonoBehaviour {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact() { Debug.Log("Cosmetic machine used"); }
}
