// Stand-in for ULTRAKILL's own classes (global namespace, as in the game): the player, enemies, the camera, pause,
// game states, time control, HUD, style meter, input and the reference tables the mod reads. The methods the mod's
// Harmony patches target are real, non-inlined methods.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    static T instance;
    // The live component of this kind.
    public static T Instance
    {
        get
        {
            if (instance == null) instance = System.Linq.Enumerable.FirstOrDefault(FindObjectsOfType<T>());
            return instance;
        }
    }
}

public enum EnemyType
{
    Cerberus = 0, Drone = 1, HideousMass = 2, Filth = 3, MaliciousFace = 4, Mindflayer = 5, Streetcleaner = 6,
    Schism = 7, Soldier = 8, Stray = 9, Swordsmachine = 10, V2 = 11, Virtue = 12, Gabriel = 13, Stalker = 14,
    Idol = 15, Ferryman = 16, Turret = 17, Sisyphus = 18, Minos = 19, Leviathan = 20, Mannequin = 21,
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public bool dead;
    public CapsuleCollider playerCollider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn() { hp = 100; dead = false; }

    /// <summary>
    /// Only damage is used: the invincibility, hard-damage and other arguments are ignored, so no
    /// hard damage builds up, which ULTRAKILL adds on hits.
    /// </summary>
    public void GetHurt(int damage, bool invincible, float scoremultiplier = 1f, bool explosion = false, bool instablack = false,
        float hardDamageMultiplier = 0.35f, bool ignoreInvincibility = false)
    {
        if (dead) return;
        hp = Mathf.Max(0, hp - damage);
        if (hp == 0) dead = true;
        Console.WriteLine("[Player] took " + damage + " damage: " + (dead ? "dead" : hp + " hp"));
    }

    public void GetHealth(int health, bool silent, bool fromExplosion = false, bool bloodsplatter = true)
    {
        if (dead) return;
        hp = Mathf.Min(100, hp + health);
        Console.WriteLine("[Player] healed: " + hp + " hp");
    }
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public float health = 10f;
    public bool isBoss;
    public bool dead;
    public string FullName => enemyType.ToString();
    public void InstaKill() => SimpleDamage(health);
    public void SimpleDamage(float damage)
    {
        health = Mathf.Max(0f, health - damage);
        dead = health <= 0f;
        Console.WriteLine("[Enemy] " + FullName + (dead ? " dies" : " takes " + damage.ToString("0.##") + " damage: " + health.ToString("0.##") + " health left"));
    }
    public Transform GetCenter() => transform;
}

public class EnemyIdentifierIdentifier : MonoBehaviour
{
    public EnemyIdentifier eid;
}

public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    internal Camera hudCamera;
    public float defaultFov = 105f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { }
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;
    /// <summary>
    /// Only sets the flag and stops time; ULTRAKILL's Pause also opens the pause menu.
    /// </summary>
    public void Pause() { paused = true; Time.timeScale = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPause()
    {
        paused = false;
        var tc = MonoSingleton<TimeController>.Instance;
        Time.timeScale = tc != null ? tc.timeScale * tc.timeScaleModifier : 1f;
    }
}

public enum LockMode { None, Lock, Unlock, NoChange = None }

public class GameState
{
    public string key;
    public GameObject owner;
    public int priority;
    public LockMode playerInputLock, cameraInputLock, cursorLock;
    public float timerModifier = 1f;
    public GameState(string key, GameObject owner) { this.key = key; this.owner = owner; }
}

public class GameStateManager : MonoBehaviour
{
    public static GameStateManager Instance { get; private set; }
    readonly List<GameState> states = new List<GameState>();
    public bool PlayerInputLocked { get; private set; }
    public bool CursorLocked { get; private set; } = true;
    void Awake() { Instance = this; }
    public void RegisterState(GameState state) { states.Add(state); EvaluateState(); }
    public void PopState(string key) { states.RemoveAll(s => s.key == key); EvaluateState(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void EvaluateState()
    {
        PlayerInputLocked = states.Exists(s => s.playerInputLock == LockMode.Lock);
        GameState top = null;
        foreach (var s in states) if (s.cursorLock != LockMode.NoChange && (top == null || s.priority >= top.priority)) top = s;
        CursorLocked = top == null || top.cursorLock == LockMode.Lock;
    }
}

public class TimeController : MonoSingleton<TimeController>
{
    public float timeScale = 1f;
    public float timeScaleModifier = 1f;

    float stopUntil = -1f;

    // Stops time for a moment; it runs again at the game's scale when the stop is over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitStop(float length) { Time.timeScale = 0f; stopUntil = Mathf.Max(stopUntil, Time.unscaledTime + length); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrueStop(float length) => HitStop(length);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowDown(float amount) { Time.timeScale = timeScale * timeScaleModifier * amount; }

    void Update()
    {
        if (stopUntil >= 0f && Time.unscaledTime >= stopUntil) { stopUntil = -1f; Time.timeScale = timeScale * timeScaleModifier; }
    }
}

public class HudMessageReceiver : MonoSingleton<HudMessageReceiver>
{
    /// <summary>
    /// Printed at once, with delay, silent and hideOnDeath ignored; the game shows the message on
    /// the HUD.
    /// </summary>
    public void SendHudMessage(string newmessage, string newinput = "", string newmessage2 = "", int delay = 0,
        bool silent = false, bool silentIfInHint = false, bool hideOnDeath = true)
        => Console.WriteLine("[HUD] " + newmessage + newinput + newmessage2);
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    readonly Dictionary<string, string> items = new Dictionary<string, string>();
    public int totalPoints;
    public void RegisterStyleItem(string id, string name)
    {
        if (items.ContainsKey(id)) throw new ArgumentException("An item with the same key has already been added. Key: " + id);
        items[id] = name;
    }
    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null,
        int count = -1, string prefix = "", string postfix = "")
    {
        totalPoints += points;
        Console.WriteLine("[Style] +" + points + " " + items[pointID] + " (" + totalPoints + " in all)");
    }
}

public class Punch : MonoBehaviour
{
    public AudioSource specialHit;
}

public class FistControl : MonoSingleton<FistControl>
{
    public bool shopping;
    public Punch currentPunch;
    public GameObject currentArmObject;
}

public class GunControl : MonoSingleton<GunControl>
{
    public GameObject currentWeapon;
}

public class InputActionState
{
    readonly KeyCode key;
    public InputActionState(KeyCode key, string display) { this.key = key; Action = new InputAction(display); }
    public InputAction Action { get; }
    public bool WasPerformedThisFrame => Input.GetKeyDown(key);
}

public class PlayerInput
{
    /// <summary>
    /// Punch and Dodge read fixed keys, F and Left Shift; the game reads actions the player can
    /// rebind.
    /// </summary>
    public InputActionState Punch { get; } = new InputActionState(KeyCode.F, "F");
    public InputActionState Dodge { get; } = new InputActionState(KeyCode.LeftShift, "Left Shift");
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource { get; } = new PlayerInput();
}

public class AudioMixerController : MonoSingleton<AudioMixerController>
{
    public AudioMixer allSound, goreSound, doorSound, musicSound;
}

public class MusicManager : MonoSingleton<MusicManager> { }

public class AttackTrail : MonoBehaviour
{
    public Transform target, pivot;
}

public enum LMD { Environment, Enemies, EnemiesAndEnvironment, EnvironmentAndBigEnemies }

public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD lmd)
    {
        switch (lmd)
        {
            case LMD.Environment: return (1 << 8) | (1 << 24);
            case LMD.Enemies: return (1 << 10) | (1 << 11);
            case LMD.EnemiesAndEnvironment: return (1 << 8) | (1 << 24) | (1 << 10) | (1 << 11);
            case LMD.EnvironmentAndBigEnemies: return (1 << 8) | (1 << 24) | (1 << 11);
            default: return 1 << 2;
        }
    }
    public static bool IsMatchingLayer(int layer, LMD lmd) => (Get(lmd) & (1 << layer)) != 0;
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject parryableFlash, unparryableFlash;
    public Shader masterShader;
    internal readonly Dictionary<EnemyType, GameObject> enemies = new Dictionary<EnemyType, GameObject>();
    public GameObject GetEnemyPrefab(EnemyType type) => enemies.TryGetValue(type, out GameObject p) ? p : null;
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
    public GameObject platformerPlayerPrefab;
}
