// Stand-in for the Unity engine's Transform and RectTransform: a parent/child tree with local position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine {
public class Transform : Component {
    internal Transform parentTransform;
    internal List<Transform> children = new List<Transform>();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root => parentTransform == null ? this : parentTransform.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform newParent) => SetParent(newParent, true);
    public void SetParent(Transform newParent, bool worldPositionStays) {
        Vector3 p = position; Quaternion r = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        // Only world position and rotation are kept. Unity also adjusts localScale so the world
        // scale stays the same.
        if (worldPositionStays) { position = p; rotation = r; }
    }
    public void SetAsLastSibling() { if (parentTransform != null) { parentTransform.children.Remove(this); parentTransform.children.Add(this); } }

    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
    public Vector3 position {
        get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }
    public Quaternion rotation {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);
    public Vector3 InverseTransformPoint(Vector3 world) {
        Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (world - position);
        return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
    }
    public bool IsChildOf(Transform other) {
        for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
        return false;
    }
}

public sealed class RectTransform : Transform {
    public Vector2 anchorMin, anchorMax, pivot, sizeDelta;
    public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
    public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
    /// <summary>A canvas root measures the screen; everything else its own size.</summary>
    public Rect rect => GetComponent<Canvas>() != null && parentTransform == null ? new Rect(0, 0, Screen.width, Screen.height) : new Rect(0, 0, sizeDelta.x, sizeDelta.y);
}
}
