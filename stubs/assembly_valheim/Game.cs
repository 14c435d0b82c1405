// Stand-in for Valheim's game (assembly_valheim): the main scene's singletons, the local player as the
// game builds it (body, collider, skills and a humanoid skeleton under an Animator), skills, text
// localisation, the network scene's prefabs and the world's locations. Plain: no networking, no saving
// but the profile file, no gameplay beyond what the mod and its host call.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game? instance;

    /// <summary>The stand-in's way to start the main scene (the engine loads it in the game): clears the
    /// scene and makes the game's singletons.</summary>
    public static void LoadMainScene()
    {
        EngineLoop.Reset();
        Terminal.commands.Clear();
        Player.m_localPlayer = null;
        GameObject main = new GameObject("_GameMain");
        instance = main.AddComponent<Game>();
        Console.instance = main.AddComponent<Console>();
        Chat.instance = main.AddComponent<Chat>();
        Menu.instance = main.AddComponent<Menu>();
        InventoryGui.instance = main.AddComponent<InventoryGui>();
        TextInput.instance = main.AddComponent<TextInput>();
        Minimap.instance = main.AddComponent<Minimap>();
        StoreGui.instance = main.AddComponent<StoreGui>();
        Localization.instance = new Localization();
        ZoneSystem.instance = main.AddComponent<ZoneSystem>();
        ZNetScene.instance = main.AddComponent<ZNetScene>();
        GameObject camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        GameCamera.instance = camera.AddComponent<GameCamera>();
    }

    /// <summary>Spawns the local player standing at a point, facing +z.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = spawnPoint;
        go.AddComponent<Rigidbody>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.5f, 1.8f, 0.5f);
        go.AddComponent<ZNetView>();
        Skills skills = go.AddComponent<Skills>();
        foreach ((Skills.SkillType type, float level) in new[] { (Skills.SkillType.Swords, 12f), (Skills.SkillType.Run, 20f), (Skills.SkillType.Jump, 8f) })
            skills.m_skills.Add(new Skills.Skill(new Skills.SkillDef { m_skill = type, m_increseStep = 1f }) { m_level = level });

        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        Transform hips = BuildSkeleton(visual.transform);
        new GameObject("body").AddComponent<SkinnedMeshRenderer>().transform.SetParent(visual.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        List<HumanBone> human = new List<HumanBone>();
        foreach (Transform bone in hips.GetComponentsInChildren<Transform>(true))
            human.Add(new HumanBone { boneName = bone.name, humanName = HumanNames[bone.name] });
        animator.avatar = AvatarBuilder.BuildHumanAvatar(visual, new HumanDescription { human = human.ToArray() });
        AnimationClip idle = new AnimationClip("Idle", 2.5f, true);
        animator.runtimeAnimatorController = new RuntimeAnimatorController("Player",
            new[] { new RuntimeAnimatorController.Layer("Base Layer", idle), new RuntimeAnimatorController.Layer("Upper body", null, 0f) },
            new[]
            {
                new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
                new AnimatorControllerParameter { name = "sideway_speed", type = AnimatorControllerParameterType.Float },
                new AnimatorControllerParameter { name = "onGround", type = AnimatorControllerParameterType.Bool, defaultBool = true },
                new AnimatorControllerParameter { name = "crouching", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "statei", type = AnimatorControllerParameterType.Int },
                new AnimatorControllerParameter { name = "attack", type = AnimatorControllerParameterType.Trigger },
            },
            new[] { new AnimationClip("Run", 0.8f, true), new AnimationClip("Jump", 1.1f, false), new AnimationClip("Climbing", 1.6f, true) });

        Player player = go.AddComponent<Player>();
        player.m_skills = skills;
        Player.m_localPlayer = player;
        return player;
    }

    // The game's skeleton: bone names, parents and positions from the parent (metres); every bone at
    // rest is turned like the body (x right, y up, z forward).
    private static readonly (string Name, string Parent, float X, float Y, float Z)[] Skeleton =
    {
        ("Hips", "", 0f, 1f, 0f), ("Spine", "Hips", 0f, 0.1f, 0f), ("Spine1", "Spine", 0f, 0.15f, 0f),
        ("Spine2", "Spine1", 0f, 0.15f, 0f), ("Neck", "Spine2", 0f, 0.15f, 0f), ("Head", "Neck", 0f, 0.1f, 0f),
        ("LeftShoulder", "Spine2", -0.05f, 0.1f, 0f), ("LeftArm", "LeftShoulder", -0.13f, 0f, 0f),
        ("LeftForeArm", "LeftArm", -0.28f, 0f, 0f), ("LeftHand", "LeftForeArm", -0.26f, 0f, 0f),
        ("LeftHandIndex1", "LeftHand", -0.09f, 0f, 0.03f), ("LeftHandMiddle1", "LeftHand", -0.095f, 0f, 0.01f),
        ("LeftHandPinky1", "LeftHand", -0.08f, 0f, -0.04f),
        ("RightShoulder", "Spine2", 0.05f, 0.1f, 0f), ("RightArm", "RightShoulder", 0.13f, 0f, 0f),
        ("RightForeArm", "RightArm", 0.28f, 0f, 0f), ("RightHand", "RightForeArm", 0.26f, 0f, 0f),
        ("RightHandIndex1", "RightHand", 0.09f, 0f, 0.03f), ("RightHandMiddle1", "RightHand", 0.095f, 0f, 0.01f),
        ("RightHandPinky1", "RightHand", 0.08f, 0f, -0.04f),
        ("LeftUpLeg", "Hips", -0.1f, -0.05f, 0f), ("LeftLeg", "LeftUpLeg", 0f, -0.43f, 0f),
        ("LeftFoot", "LeftLeg", 0f, -0.42f, 0f), ("LeftToeBase", "LeftFoot", 0f, -0.07f, 0.13f),
        ("RightUpLeg", "Hips", 0.1f, -0.05f, 0f), ("RightLeg", "RightUpLeg", 0f, -0.43f, 0f),
        ("RightFoot", "RightLeg", 0f, -0.42f, 0f), ("RightToeBase", "RightFoot", 0f, -0.07f, 0.13f),
    };

    private static readonly Dictionary<string, string> HumanNames = new Dictionary<string, string>
    {
        ["Hips"] = "Hips", ["Spine"] = "Spine", ["Spine1"] = "Chest", ["Spine2"] = "UpperChest", ["Neck"] = "Neck",
        ["Head"] = "Head", ["LeftShoulder"] = "LeftShoulder", ["LeftArm"] = "LeftUpperArm", ["LeftForeArm"] = "LeftLowerArm",
        ["LeftHand"] = "LeftHand", ["LeftHandIndex1"] = "LeftIndexProximal", ["LeftHandMiddle1"] = "LeftMiddleProximal",
        ["LeftHandPinky1"] = "LeftLittleProximal", ["RightShoulder"] = "RightShoulder", ["RightArm"] = "RightUpperArm",
        ["RightForeArm"] = "RightLowerArm", ["RightHand"] = "RightHand", ["RightHandIndex1"] = "RightIndexProximal",
        ["RightHandMiddle1"] = "RightMiddleProximal", ["RightHandPinky1"] = "RightLittleProximal",
        ["LeftUpLeg"] = "LeftUpperLeg", ["LeftLeg"] = "LeftLowerLeg", ["LeftFoot"] = "LeftFoot", ["LeftToeBase"] = "LeftToes",
        ["RightUpLeg"] = "RightUpperLeg", ["RightLeg"] = "RightLowerLeg", ["RightFoot"] = "RightFoot", ["RightToeBase"] = "RightToes",
    };

    private static Transform BuildSkeleton(Transform visual)
    {
        Dictionary<string, Transform> made = new Dictionary<string, Transform> { [""] = visual };
        foreach ((string name, string parent, float x, float y, float z) in Skeleton)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(made[parent], false);
            bone.localPosition = new Vector3(x, y, z);
            made[name] = bone;
        }
        return made["Hips"];
    }

    /// <summary>Writes the local player's profile (name and skills) to a file in the working folder.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        // Both flags are ignored, and the profile is written as text lines (the name, then the
        // skill type, level and accumulator of each skill) rather than in the game's binary
        // profile format.
        Player? player = Player.m_localPlayer;
        if (player == null) return;
        List<string> lines = new List<string> { player.GetPlayerName() };
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
            lines.Add($"{skill.m_info.m_skill} {skill.m_level} {skill.m_accumulator}");
        File.WriteAllLines(player.GetPlayerName() + ".fch", lines);
    }
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;
    public string m_playerName = "Stranger";
    public float m_maxPlaceDistance = 5f;
    public Skills m_skills = null!;

    public string GetPlayerName() => m_playerName;

    public Skills GetSkills() => m_skills;

    /// <summary>Whether the player's keys move it: not while a GUI has the keyboard.</summary>
    private bool TakeInput() =>
        !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() &&
        !Minimap.IsOpen() && !StoreGui.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) &&
        !GameCamera.InFreeFly();
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite? m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        /// <summary>How far toward the next level, 0-1.</summary>
        public float GetLevelPercentage() =>
            m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / (Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f));
    }

    public readonly List<Skill> m_skills = new List<Skill>();

    public List<Skill> GetSkillList() => new List<Skill>(m_skills);
}

public class Localization
{
    public static Localization? instance;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["skill_swords"] = "Swords", ["skill_jump"] = "Jump", ["skill_run"] = "Run",
    };

    /// <summary>Replaces each $token with its text; an unknown one shows as [token].</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : "[" + m.Groups[1].Value + "]");
}

public class ZNetView : MonoBehaviour
{
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        // Prefabs wait under an inactive holder, out of the world, as assets do.
        GameObject holder = new GameObject("_Prefabs");
        // Only these three building pieces are made, each with a box collider resting on its base,
        // while the game's scene fills its prefab list from assets.
        holder.SetActive(false);
        foreach ((string name, Vector3 size) in new[] { ("woodwall", new Vector3(2f, 2f, 0.2f)), ("stone_wall_4x2", new Vector3(4f, 2f, 1f)), ("wood_pole2", new Vector3(0.2f, 2f, 0.2f)) })
        {
            GameObject piece = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
            piece.transform.SetParent(holder.transform, false);
            piece.AddComponent<ZNetView>();
            BoxCollider box = piece.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.size = size;
            m_prefabs.Add(piece);
        }
    }

    public GameObject? GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    /// <summary>
    /// Destroys the object locally only, while the game's ZNetScene.Destroy also removes its
    /// networked object.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem? instance;

    public class ZoneLocation
    {
        public string m_prefabName = "";
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    /// <summary>Puts a location into the zone that holds its position (one per zone of 64 m).</summary>
    public void RegisterLocation(ZoneLocation location, Vector3 position) =>
        m_locationInstances[new Vector2i(Mathf.FloorToInt((position.x + 32f) / 64f), Mathf.FloorToInt((position.z + 32f) / 64f))] =
            new LocationInstance { m_location = location, m_position = position };
}
