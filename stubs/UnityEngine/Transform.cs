// Stand-in for UnityEngine's Transform: a hierarchy of local positions, rotations and scales, with the
// world values and the Transform/InverseTransform Point/Direction/Vector that Unity derives from them.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    private Transform? _parent;
    internal readonly List<Transform> Children = new List<Transform>();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform? parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// Only world position and rotation are kept here; Unity also changes localScale so that the
    /// world scale stays.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays = true)
    {
        Vector3 p = position;
        Quaternion r = rotation;
        _parent?.Children.Remove(this);
        _parent = newParent;
        newParent?.Children.Add(this);
        if (!worldPositionStays) return;
        position = p;
        rotation = r;
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        position = p;
        rotation = r;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
        return _parent == null ? inParent : _parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
        return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
    }

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
    public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);

    private static Vector3 Divide(Vector3 v, Vector3 scale) =>
        new Vector3(scale.x == 0f ? 0f : v.x / scale.x, scale.y == 0f ? 0f : v.y / scale.y, scale.z == 0f ? 0f : v.z / scale.z);
}
