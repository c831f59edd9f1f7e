// Stand-in for an ULTRAKILL level and the game's prefabs: a walled floor, the player with its camera, two
// placeholder enemies ahead, every manager the mod reads, and blank placeholder rigs (bones, an Animator with a few
// named clips, a skinned mesh of a believable size) for V1 and each enemy type. Shared by the example and the tests.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public static class StandInLevel
{
    public const int EnvironmentLayer = 8, EnemyLayer = 10, PlayerLayer = 2;
    static GameObject prefabs;

    // Unloads the current level and builds this one; the player faces the first enemy, 15 m ahead.
    public static void Build(string name)
    {
        Host.LoadLevel(name);
        if (prefabs == null) MakePrefabs();

        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f));
        Box("Wall north", new Vector3(0f, 10f, 40f), new Vector3(80f, 20f, 1f));
        Box("Wall south", new Vector3(0f, 10f, -40f), new Vector3(80f, 20f, 1f));
        Box("Wall east", new Vector3(40f, 10f, 0f), new Vector3(1f, 20f, 80f));
        Box("Wall west", new Vector3(-40f, 10f, 0f), new Vector3(1f, 20f, 80f));

        var managers = new GameObject("Managers");
        managers.AddComponent<GameStateManager>();
        managers.AddComponent<OptionsManager>();
        managers.AddComponent<TimeController>();
        managers.AddComponent<HudMessageReceiver>();
        managers.AddComponent<StyleHUD>();
        managers.AddComponent<FistControl>();
        managers.AddComponent<GunControl>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<MusicManager>();
        var mixers = managers.AddComponent<AudioMixerController>();
        mixers.allSound = Mixer("All"); mixers.goreSound = Mixer("Gore"); mixers.doorSound = Mixer("Door"); mixers.musicSound = Mixer("Music");
        var refs = managers.AddComponent<DefaultReferenceManager>();
        refs.masterShader = Shader.Find("ULTRAKILL/Master");
        refs.parryableFlash = prefabs.transform.Find("Parry Flash").gameObject;
        refs.unparryableFlash = prefabs.transform.Find("Unparryable Flash").gameObject;
        foreach (Transform t in prefabs.transform)
            if (System.Enum.TryParse(t.name, out EnemyType type)) refs.enemies[type] = t.gameObject;
        managers.AddComponent<PlayerTracker>().platformerPlayerPrefab = prefabs.transform.Find("PlatformerPlayer").gameObject;

        var player = new GameObject("Player") { layer = PlayerLayer };
        var nm = player.AddComponent<NewMovement>();
        nm.playerCollider = player.AddComponent<CapsuleCollider>();
        nm.playerCollider.radius = 0.5f; nm.playerCollider.height = 3.5f; nm.playerCollider.localCenter = new Vector3(0f, 1.75f, 0f);
        var main = new GameObject("Main Camera");
        main.transform.SetParent(player.transform, false);
        main.transform.localPosition = new Vector3(0f, 2.75f, 0f);
        var cc = main.AddComponent<CameraController>();
        cc.cam = Child(main, "Virtual Camera").AddComponent<Camera>();
        cc.cam.fieldOfView = cc.defaultFov;
        cc.hudCamera = Child(main, "HUD Camera").AddComponent<Camera>();

        Enemy(EnemyType.Filth, new Vector3(0f, 0f, 15f));
        Enemy(EnemyType.Stray, new Vector3(6f, 0f, 19f));
    }

    // An enemy of the level: a copy of its prefab, facing the player's start.
    public static EnemyIdentifier Enemy(EnemyType type, Vector3 at)
    {
        GameObject go = Object.Instantiate(prefabs.transform.Find(type.ToString()).gameObject, at, Quaternion.LookRotation(-at));
        go.name = type.ToString();
        return go.GetComponent<EnemyIdentifier>();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static void Box(string name, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = EnvironmentLayer };
        go.transform.position = at;
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>().size = size;
    }

    static AudioMixer Mixer(string name)
    {
        var m = new AudioMixer { name = name };
        m.SetFloat("allPitch", 1f);
        return m;
    }

    // The game's prefabs, kept under an inactive holder that outlives every level.
    static void MakePrefabs()
    {
        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);

        var v1 = Child(prefabs, "PlatformerPlayer");
        Rig(v1, "V1", 3.6f, "Idle", "Run", "Jump", "Punch", "Hurt");

        var sizes = new Dictionary<EnemyType, float> { [EnemyType.Filth] = 2.6f, [EnemyType.Stray] = 2.8f, [EnemyType.Schism] = 3f,
            [EnemyType.Soldier] = 3f, [EnemyType.Swordsmachine] = 4f, [EnemyType.Cerberus] = 6f, [EnemyType.V2] = 3.6f };
        foreach (var pair in sizes)
        {
            var enemy = Child(prefabs, pair.Key.ToString());
            var eid = enemy.AddComponent<EnemyIdentifier>();
            eid.enemyType = pair.Key;
            eid.health = pair.Value * 3f;
            eid.isBoss = pair.Key == EnemyType.V2;
            Rig(enemy, pair.Key.ToString().ToLowerInvariant(), pair.Value, "Idle", "Walk", "Attack", "Hurt", "Death");
            var body = Child(enemy, "Hitbox");
            body.layer = EnemyLayer;
            var box = body.AddComponent<BoxCollider>();
            box.size = new Vector3(pair.Value * 0.4f, pair.Value, pair.Value * 0.4f);
            box.center = new Vector3(0f, pair.Value * 0.5f, 0f);
            body.AddComponent<EnemyIdentifierIdentifier>().eid = eid;
        }

        foreach (var (name, color) in new[] { ("Parry Flash", new Color(0.3f, 0.6f, 1f)), ("Unparryable Flash", new Color(1f, 0.85f, 0.2f)) })
        {
            var flash = Child(prefabs, name);
            flash.AddComponent<Light>().color = color;
            flash.AddComponent<ParticleSystem>();
            flash.AddComponent<AudioSource>();
        }
    }

    // A blank humanoid rig named as ULTRAKILL's: an Animator with the clips, the armature, and a skinned box mesh
    // `height` tall from the feet.
    static void Rig(GameObject owner, string meshName, float height, params string[] clips)
    {
        var model = Child(owner, meshName + "_mdl");
        // Unity's RuntimeAnimatorController exposes animationClips read-only; this relies on the
        // stubbed one taking clips.
        var controller = new RuntimeAnimatorController();
        var list = new List<AnimationClip>();
        foreach (string c in clips) list.Add(new AnimationClip { name = c, length = c == "Idle" ? 2f : 0.8f });
        controller.animationClips = list.ToArray();
        model.AddComponent<Animator>().runtimeAnimatorController = controller;

        var bones = new List<Transform>();
        Transform Bone(string name, Transform parent, float x, float y, float z)
        {
            var b = new GameObject(name).transform;
            b.SetParent(parent, false);
            b.localPosition = new Vector3(x, y, z) * height;
            bones.Add(b);
            return b;
        }
        var armature = Child(model, "Armature").transform;
        var hips = Bone("spine", armature, 0f, 0.5f, 0f);
        var chest = Bone("spine.003", Bone("spine.002", Bone("spine.001", hips, 0f, 0.06f, 0f), 0f, 0.06f, 0f), 0f, 0.08f, 0f);
        Bone("spine.006", Bone("spine.005", Bone("spine.004", chest, 0f, 0.1f, 0f), 0f, 0.04f, 0f), 0f, 0.04f, 0f);
        foreach (var (side, sign) in new[] { ("L", 1f), ("R", -1f) })
        {
            var shoulder = Bone("shoulder." + side, chest, 0.06f * sign, 0.08f, 0f);
            Bone("hand." + side, Bone("forearm." + side, Bone("upper_arm." + side, shoulder, 0.08f * sign, 0f, 0f), 0.16f * sign, 0f, 0f), 0.14f * sign, 0f, 0f);
            Bone("foot." + side, Bone("shin." + side, Bone("thigh." + side, hips, 0.07f * sign, -0.02f, 0f), 0f, -0.22f, 0f), 0f, -0.22f, 0f);
        }
        var skin = Child(model, meshName).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Mesh.Box(new Vector3(height * 0.4f, height, height * 0.3f));
        skin.sharedMesh.name = meshName;
        skin.bones = bones.ToArray();
        skin.rootBone = hips;
    }
}
