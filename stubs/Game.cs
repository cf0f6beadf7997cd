// Stand-in for the game's own types that the plug-in uses: the player avatar and its health,
// tumble, controller and grounded checker, the director, the game manager, the menu manager, the
// input helpers, and the enemy types. Fields hold what the driver sets; the tumble methods work as
// described on PlayerTumble.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Tumble }

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;
    public bool isLocal, deadSet, isCrouching, isCrawling, isDisabled;
    public string playerName, steamID;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhotonView photonView;
    public Transform playerTransform;
}

public class PlayerHealth : MonoBehaviour
{
    public int health, maxHealth;
}

/// <summary>
/// A request applies the tumble at once on the host or in single-player, and otherwise goes to the
/// master as an RPC; TumbleSet and TumbleSetRPC set the state; force and torque are kept as given.
/// The methods are not inlined, so that patches on them take hold.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public int tumbleStateRevision;
    public float tumbleRequestTimer;
    public PhotonView photonView;
    public Vector3 lastForce, lastTorque;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) TumbleSet(isTumbling, playerInput);
        else photonView.RPC("TumbleRequestRPC", RpcTarget.MasterClient, isTumbling, playerInput, tumbleStateRevision);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool isTumbling, bool playerInput)
    {
        this.isTumbling = isTumbling;
        tumbleStateRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSetRPC(bool isTumbling, bool playerInput, int revision, PhotonMessageInfo info)
    {
        this.isTumbling = isTumbling;
        tumbleStateRevision = revision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleForce(Vector3 force) { lastForce = force; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleTorque(Vector3 torque) { lastTorque = torque; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Vector3 positionPrevious;
    public float InputDisableTimer;
    public PlayerAvatar playerAvatarScript;
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded;
}

public class PlayerCollisionGrounded : MonoBehaviour
{
    public static PlayerCollisionGrounded instance;
    public bool Grounded;
    public float GroundedTimer;
    public PlayerCollisionController CollisionController;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState;
    public bool DisableInput;
}

public class GameManager : MonoBehaviour
{
    public static bool Multiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
}

/// <summary>State 0 is an open menu.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public int currentMenuState;
}

public static class SemiFunc
{
    public static Camera MainCamera() => Camera.main;
    /// <summary>There are no text fields here.</summary>
    public static bool NoTextInputsActive() => true;
    /// <summary>The game's tumble input is the Q key.</summary>
    public static bool InputDown(InputKey key) => key == InputKey.Tumble && Input.GetKeyDown(KeyCode.Q);
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
}

public enum EnemyState { None, Despawn }

public class HealthEnemy : MonoBehaviour
{
    public bool dead;
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public bool HasHealth;
    public HealthEnemy Health;
    public Transform CenterTransform;
    public EnemyParent EnemyParent;
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public Enemy Enemy;
    public string enemyName;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
}
