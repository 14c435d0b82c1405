// Stand-in for UnityEngine's humanoid avatar, muscles and Animator: bone mapping, layers, clips, parameters
// and the muscle space of HumanPoseHandler. There is no animation sampling: the Animator never moves bones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine;

public enum HumanBodyBones
{
    Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
    Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
    LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20,
    LeftEye = 21, RightEye = 22, Jaw = 23,
    LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26,
    LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
    LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32,
    LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
    LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
    RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
    RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44,
    RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
    RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
    RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
    UpperChest = 54, LastBone = 55,
}

public struct HumanBone
{
    public string boneName;
    public string humanName;
}

public struct HumanDescription
{
    public HumanBone[] human;
}

public class Avatar : Object
{
    internal readonly Dictionary<HumanBodyBones, string> BoneNames = new Dictionary<HumanBodyBones, string>();
    internal readonly Dictionary<HumanBodyBones, Quaternion> Rest = new Dictionary<HumanBodyBones, Quaternion>();

    internal Avatar()
    {
    }

    public bool isHuman => Rest.ContainsKey(HumanBodyBones.Hips);

    /// <summary>The first of <paramref name="root"/> and its descendants (depth first) named <paramref name="name"/>.</summary>
    internal static Transform? Find(Transform root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform? found = Find(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    internal Transform? Find(Transform root, HumanBodyBones bone) =>
        BoneNames.TryGetValue(bone, out string? name) ? Find(root, name) : null;
}

public static class AvatarBuilder
{
    public static Avatar BuildHumanAvatar(GameObject go, HumanDescription description)
    {
        Avatar avatar = new Avatar { name = go.name };
        foreach (HumanBone bone in description.human ?? Array.Empty<HumanBone>())
        {
            // Enum names ("LeftThumbProximal") and Unity's spaced names ("Left Thumb Proximal") both map.
            if (bone.humanName == null || bone.boneName == null ||
                !Enum.TryParse(bone.humanName.Replace(" ", ""), out HumanBodyBones human) ||
                human < 0 || human >= HumanBodyBones.LastBone) continue;
            avatar.BoneNames[human] = bone.boneName;
            Transform? found = Avatar.Find(go.transform, bone.boneName);
            if (found != null) avatar.Rest[human] = found.localRotation;
        }
        return avatar;
    }
}

public sealed class AnimationClip : Object
{
    /// <summary>Stand-in only: how to make a clip (Unity's come from assets). It holds no curves.</summary>
    public AnimationClip(string name, float length, bool loop)
    {
        this.name = name;
        this.length = length;
        isLooping = loop;
    }

    public float length { get; }
    public bool isLooping { get; }
}

public class RuntimeAnimatorController : Object
{
    /// <summary>Stand-in only: one layer of a controller, playing a single clip at a speed.</summary>
    public sealed class Layer
    {
        public string name;
        public AnimationClip? clip;
        public float weight; // the base layer (0) always reads 1, as in Unity
        public float speed;

        public Layer(string name, AnimationClip? clip, float weight = 1f, float speed = 1f)
        {
            this.name = name;
            this.clip = clip;
            this.weight = weight;
            this.speed = speed;
        }
    }

    internal readonly Layer[] Layers;
    internal readonly AnimatorControllerParameter[] Parameters;
    private readonly AnimationClip[] _clips;

    /// <summary>Stand-in only: how to make a controller (Unity's come from assets).</summary>
    public RuntimeAnimatorController(string name, Layer[]? layers, AnimatorControllerParameter[]? parameters = null,
        AnimationClip[]? clips = null)
    {
        this.name = name;
        Layers = layers ?? Array.Empty<Layer>();
        Parameters = parameters ?? Array.Empty<AnimatorControllerParameter>();
        _clips = Layers.Select(l => l.clip).Concat(clips ?? Array.Empty<AnimationClip>())
            .OfType<AnimationClip>().Distinct().ToArray();
    }

    public AnimationClip[] animationClips => (AnimationClip[])_clips.Clone();
}

public enum AnimatorControllerParameterType
{
    Float = 1,
    Int = 3,
    Bool = 4,
    Trigger = 9,
}

public class AnimatorControllerParameter
{
    public string name { get; set; } = "";
    public int nameHash => Animator.StringToHash(name);
    public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    public float defaultFloat { get; set; }
    public int defaultInt { get; set; }
    public bool defaultBool { get; set; }
}

public struct AnimatorStateInfo
{
    internal AnimatorStateInfo(float speed, bool loop, float normalizedTime, float length)
    {
        this.speed = speed;
        this.loop = loop;
        this.normalizedTime = normalizedTime;
        this.length = length;
    }

    public float speed { get; }
    public bool loop { get; }
    public float normalizedTime { get; }
    public float length { get; }
}

public struct AnimatorClipInfo
{
    internal AnimatorClipInfo(AnimationClip clip, float weight)
    {
        this.clip = clip;
        this.weight = weight;
    }

    public AnimationClip clip { get; }
    public float weight { get; }
}

public enum AnimatorUpdateMode
{
    Normal,
    AnimatePhysics,
    UnscaledTime,
}

public enum AnimatorCullingMode
{
    AlwaysAnimate,
    CullUpdateTransforms,
    CullCompletely,
}

public sealed class Animator : Behaviour
{
    private RuntimeAnimatorController? _controller;
    private float[] _layerTime = Array.Empty<float>();
    private Dictionary<int, object> _values = new Dictionary<int, object>();

    public Avatar? avatar { get; set; }
    public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
    public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

    /// <summary>Setting a controller starts its layers from time 0 and its parameters from their defaults.</summary>
    public RuntimeAnimatorController? runtimeAnimatorController
    {
        get => _controller;
        set
        {
            _controller = value;
            _layerTime = new float[value?.Layers.Length ?? 0];
            _values.Clear();
        }
    }

    public bool isHuman => avatar != null && avatar.isHuman;

    public Transform? GetBoneTransform(HumanBodyBones humanBoneId)
    {
        if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException(nameof(humanBoneId));
        return avatar == null ? null : avatar.Find(transform, humanBoneId);
    }

    public int layerCount => _layerTime.Length;

    private RuntimeAnimatorController.Layer? LayerAt(int layer) =>
        _controller != null && layer >= 0 && layer < _layerTime.Length ? _controller.Layers[layer] : null;

    public string GetLayerName(int layerIndex) => LayerAt(layerIndex)?.name ?? "";

    public float GetLayerWeight(int layerIndex) => layerIndex == 0 && layerCount > 0 ? 1f : LayerAt(layerIndex)?.weight ?? 0f;

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
    {
        RuntimeAnimatorController.Layer? layer = LayerAt(layerIndex);
        if (layer == null) return default;
        float length = layer.clip?.length ?? 0f;
        return new AnimatorStateInfo(layer.speed, layer.clip?.isLooping ?? false,
            length > 0f ? _layerTime[layerIndex] / length : 0f, length);
    }

    public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
    {
        AnimationClip? clip = LayerAt(layerIndex)?.clip;
        return clip == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo(clip, 1f) };
    }

    // Called each frame by the engine loop: only the layers' clocks run, no bone moves.
    private void Update()
    {
        if (_controller == null) return;
        for (int i = 0; i < _layerTime.Length; i++) _layerTime[i] += Time.deltaTime * _controller.Layers[i].speed;
    }

    public AnimatorControllerParameter[] parameters =>
        _controller == null ? Array.Empty<AnimatorControllerParameter>() : (AnimatorControllerParameter[])_controller.Parameters.Clone();

    /// <summary>
    /// The value is kept under the name's hash even when the controller has no such parameter, or
    /// there is no controller, so GetFloat returns it afterwards. Unity instead logs a warning and
    /// keeps nothing.
    /// </summary>
    public void SetFloat(string name, float value) => _values[StringToHash(name)] = value;

    public float GetFloat(int id) => Get(id, p => p.defaultFloat);
    public int GetInteger(int id) => Get(id, p => p.defaultInt);
    public bool GetBool(int id) => Get(id, p => p.defaultBool);

    /// <summary>The value last set under this hash, else the controller parameter's default, else 0/false.</summary>
    private T Get<T>(int id, Func<AnimatorControllerParameter, T> fallback) where T : struct
    {
        if (_values.TryGetValue(id, out object? value) && value is T typed) return typed;
        AnimatorControllerParameter? parameter = _controller?.Parameters.FirstOrDefault(p => p.nameHash == id);
        return parameter == null ? default : fallback(parameter);
    }

    /// <summary>32-bit FNV-1a of the UTF-8 bytes: stable across runs (Unity's own hash differs).</summary>
    public static int StringToHash(string name)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) hash = unchecked((hash ^ b) * 16777619);
        return unchecked((int)hash);
    }
}

public struct HumanPose
{
    public Vector3 bodyPosition;
    public Quaternion bodyRotation;
    public float[] muscles;
}

/// <summary>
/// Muscles: three per body bone, one per local axis (X, Y, Z in that order). A bone's rotation from its rest,
/// delta = Inverse(rest) * localRotation = R_s1(a) * R_t(b) * R_s2(c), with t the bone's twist axis in the
/// middle and s1, s2 the other two axes in x, y, z order; a muscle reads angle / max above 0, angle / -min below.
/// </summary>
public static class HumanTrait
{
    internal readonly struct Muscle
    {
        public readonly HumanBodyBones Bone;
        public readonly int Axis;
        public readonly float Min, Max;

        public Muscle(HumanBodyBones bone, int axis, float min, float max)
        {
            Bone = bone;
            Axis = axis;
            Min = min;
            Max = max;
        }
    }

    internal static readonly List<Muscle> Muscles = new List<Muscle>();
    internal static readonly List<(HumanBodyBones bone, int twist)> Bones = new List<(HumanBodyBones, int)>();
    private static readonly List<string> Names = new List<string>();
    private static readonly string[] NameArray;

    static HumanTrait()
    {
        const int X = 0, Y = 1, Z = 2;
        void Add(HumanBodyBones bone, string label, int twist, string x, float x0, float x1, string y, float y0, float y1,
            string z, float z0, float z1)
        {
            Bones.Add((bone, twist));
            Muscles.Add(new Muscle(bone, X, x0, x1));
            Muscles.Add(new Muscle(bone, Y, y0, y1));
            Muscles.Add(new Muscle(bone, Z, z0, z1));
            Names.Add($"{label} {x}");
            Names.Add($"{label} {y}");
            Names.Add($"{label} {z}");
        }

        foreach ((HumanBodyBones b, string l) in new[]
                 { (HumanBodyBones.Spine, "Spine"), (HumanBodyBones.Chest, "Chest"), (HumanBodyBones.UpperChest, "Upper Chest") })
            Add(b, l, Y, "Front-Back", -30, 40, "Twist Left-Right", -30, 30, "Left-Right", -30, 30);
        foreach ((HumanBodyBones b, string l) in new[] { (HumanBodyBones.Neck, "Neck"), (HumanBodyBones.Head, "Head") })
            Add(b, l, Y, "Nod Down-Up", -40, 40, "Turn Left-Right", -50, 50, "Tilt Left-Right", -40, 40);
        Add(HumanBodyBones.LeftShoulder, "Left Shoulder", X, "Twist In-Out", -30, 30, "Front-Back", -20, 20, "Down-Up", -20, 20);
        Add(HumanBodyBones.RightShoulder, "Right Shoulder", X, "Twist In-Out", -30, 30, "Front-Back", -20, 20, "Down-Up", -20, 20);
        Add(HumanBodyBones.LeftUpperArm, "Left Arm", X, "Twist In-Out", -90, 90, "Front-Back", -40, 110, "Down-Up", -110, 100);
        Add(HumanBodyBones.RightUpperArm, "Right Arm", X, "Twist In-Out", -90, 90, "Front-Back", -110, 40, "Down-Up", -100, 110);
        Add(HumanBodyBones.LeftLowerArm, "Left Forearm", X, "Twist In-Out", -90, 90, "Stretch", -10, 150, "Down-Up", -100, 100);
        Add(HumanBodyBones.RightLowerArm, "Right Forearm", X, "Twist In-Out", -90, 90, "Stretch", -150, 10, "Down-Up", -100, 100);
        Add(HumanBodyBones.LeftHand, "Left Hand", X, "Twist In-Out", -60, 60, "In-Out", -40, 40, "Down-Up", -80, 80);
        Add(HumanBodyBones.RightHand, "Right Hand", X, "Twist In-Out", -60, 60, "In-Out", -40, 40, "Down-Up", -80, 80);
        Add(HumanBodyBones.LeftUpperLeg, "Left Upper Leg", Y, "Front-Back", -120, 40, "Twist In-Out", -45, 45, "In-Out", -50, 30);
        Add(HumanBodyBones.RightUpperLeg, "Right Upper Leg", Y, "Front-Back", -120, 40, "Twist In-Out", -45, 45, "In-Out", -30, 50);
        Add(HumanBodyBones.LeftLowerLeg, "Left Lower Leg", Y, "Stretch", -10, 155, "Twist In-Out", -60, 60, "In-Out", -60, 60);
        Add(HumanBodyBones.RightLowerLeg, "Right Lower Leg", Y, "Stretch", -10, 155, "Twist In-Out", -60, 60, "In-Out", -60, 60);
        Add(HumanBodyBones.LeftFoot, "Left Foot", Z, "Up-Down", -40, 50, "In-Out", -30, 30, "Twist In-Out", -30, 30);
        Add(HumanBodyBones.RightFoot, "Right Foot", Z, "Up-Down", -40, 50, "In-Out", -30, 30, "Twist In-Out", -30, 30);
        Add(HumanBodyBones.LeftToes, "Left Toes", Z, "Up-Down", -50, 50, "In-Out", -20, 20, "Twist In-Out", -20, 20);
        Add(HumanBodyBones.RightToes, "Right Toes", Z, "Up-Down", -50, 50, "In-Out", -20, 20, "Twist In-Out", -20, 20);
        NameArray = Names.ToArray();
    }

    /// <summary>
    /// Each of the 21 bones added in the static constructor gets three muscles, so there are 63 in
    /// all and none for eyes, jaw or fingers. Muscle indices and names therefore do not line up
    /// with Unity's, whose HumanTrait.MuscleCount is 95.
    /// </summary>
    public static int MuscleCount => Muscles.Count;
    public static string[] MuscleName => NameArray;
    public static int BoneFromMuscle(int i) => (int)Muscles[i].Bone;

    /// <summary>The axes (s1, t, s2) of a bone whose twist axis is <paramref name="twist"/>.</summary>
    internal static (int i, int j, int k) Order(int twist) => twist == 0 ? (1, 0, 2) : twist == 1 ? (0, 1, 2) : (0, 2, 1);

    internal static Vector3 Unit(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

    /// <summary>Degrees about the x, y and z axes such that delta = R_s1 * R_t * R_s2.</summary>
    internal static void ToAngles(Quaternion delta, int twist, double[] angles)
    {
        (int i, int j, int k) = Order(twist);
        double n = Math.Sqrt((double)delta.x * delta.x + (double)delta.y * delta.y + (double)delta.z * delta.z + (double)delta.w * delta.w);
        if (n < 1e-12) n = 1;
        double x = delta.x / n, y = delta.y / n, z = delta.z / n, w = delta.w / n;
        double[,] m =
        {
            { 1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y) },
            { 2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x) },
            { 2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y) },
        };
        double s = (j - i + 3) % 3 == 1 ? 1 : -1;
        double b = Math.Asin(Math.Max(-1, Math.Min(1, s * m[i, k])));
        double a = Math.Atan2(-s * m[j, k], m[k, k]);
        // c = atan2(-s m[i][j], m[i][i]) mathematically; taken from what is left after R_s1(a) R_t(b) instead,
        // which gives the same angle but stays exact near gimbal lock (b = +-90) where a is ill-determined.
        const double deg = 180 / Math.PI;
        Quaternion rest = Quaternion.AngleAxis((float)(-b * deg), Unit(j)) * Quaternion.AngleAxis((float)(-a * deg), Unit(i)) * delta;
        double rk = k == 0 ? rest.x : k == 1 ? rest.y : rest.z, rw = rest.w;
        if (rw < 0) { rk = -rk; rw = -rw; }
        double c = 2 * Math.Atan2(rk, rw);
        angles[i] = a * deg;
        angles[j] = b * deg;
        angles[k] = c * deg;
    }

    internal static Quaternion FromAngles(int twist, double[] angles)
    {
        (int i, int j, int k) = Order(twist);
        return Quaternion.AngleAxis((float)angles[i], Unit(i)) * Quaternion.AngleAxis((float)angles[j], Unit(j)) *
               Quaternion.AngleAxis((float)angles[k], Unit(k));
    }
}

public class HumanPoseHandler : IDisposable
{
    private readonly Avatar _avatar;
    private readonly Transform? _hips;
    private readonly Transform?[] _bones; // per HumanTrait.Bones entry

    public HumanPoseHandler(Avatar avatar, Transform root)
    {
        _avatar = avatar ?? throw new ArgumentNullException(nameof(avatar));
        _hips = avatar.Find(root, HumanBodyBones.Hips);
        _bones = HumanTrait.Bones.Select(b => avatar.Rest.ContainsKey(b.bone) ? avatar.Find(root, b.bone) : null).ToArray();
    }

    public void GetHumanPose(ref HumanPose humanPose)
    {
        if (humanPose.muscles == null || humanPose.muscles.Length != HumanTrait.MuscleCount)
            humanPose.muscles = new float[HumanTrait.MuscleCount];
        // The stub takes bodyPosition and bodyRotation straight from the hips transform in world
        // space. Unity instead gives the body's centre of mass relative to the avatar root, scaled
        // by the human scale.
        humanPose.bodyPosition = _hips != null ? _hips.position : Vector3.zero;
        humanPose.bodyRotation = _hips != null ? _hips.rotation : Quaternion.identity;
        double[] angles = new double[3], other = new double[3];
        for (int b = 0; b < _bones.Length; b++)
        {
            Transform? bone = _bones[b];
            if (bone != null)
                HumanTrait.ToAngles(Quaternion.Inverse(_avatar.Rest[HumanTrait.Bones[b].bone]) * bone.localRotation,
                    HumanTrait.Bones[b].twist, angles);
            // The same turn is also (a + 180, 180 - b, c + 180): the bone reads the one with the smaller muscles.
            (int i, int j, int k) = HumanTrait.Order(HumanTrait.Bones[b].twist);
            other[i] = angles[i] > 0 ? angles[i] - 180 : angles[i] + 180;
            other[j] = angles[j] > 0 ? 180 - angles[j] : -180 - angles[j];
            other[k] = angles[k] > 0 ? angles[k] - 180 : angles[k] + 180;
            if (Size(b, other) < Size(b, angles)) Array.Copy(other, angles, 3);
            for (int axis = 0; axis < 3; axis++)
            {
                HumanTrait.Muscle muscle = HumanTrait.Muscles[b * 3 + axis];
                double angle = angles[axis];
                humanPose.muscles[b * 3 + axis] = bone == null ? 0f : (float)(angle >= 0 ? angle / muscle.Max : angle / -muscle.Min);
            }
        }
    }

    private static double Size(int b, double[] angles) => Enumerable.Range(0, 3).Sum(axis =>
        Math.Abs(angles[axis]) / (angles[axis] >= 0 ? HumanTrait.Muscles[b * 3 + axis].Max : -HumanTrait.Muscles[b * 3 + axis].Min));

    // The engine frees the handler's native memory here; the stand-in holds none.
    public void Dispose()
    {
    }

    /// <summary>Turns each mapped bone to the muscles' angles, each held within its range, from its rest rotation; the hips are not moved.</summary>
    public void SetHumanPose(ref HumanPose humanPose)
    {
        if (humanPose.muscles == null || humanPose.muscles.Length < HumanTrait.MuscleCount)
            throw new ArgumentException("HumanPose.muscles must have HumanTrait.MuscleCount values.");
        double[] angles = new double[3];
        for (int b = 0; b < _bones.Length; b++)
        {
            Transform? bone = _bones[b];
            if (bone == null) continue;
            for (int axis = 0; axis < 3; axis++)
            {
                HumanTrait.Muscle muscle = HumanTrait.Muscles[b * 3 + axis];
                double value = Math.Max(-1, Math.Min(1, humanPose.muscles[b * 3 + axis]));
                angles[axis] = value >= 0 ? value * muscle.Max : value * -muscle.Min;
            }
            bone.localRotation = _avatar.Rest[HumanTrait.Bones[b].bone] * HumanTrait.FromAngles(HumanTrait.Bones[b].twist, angles);
        }
    }
}
