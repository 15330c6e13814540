// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform,
// RectTransform, Behaviour and MonoBehaviour. GameObjects keep their transforms, parents, active
// state and components, so FindObjectsOfType and GetComponent find them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;
        internal bool Destroyed => WasCollected;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u && u == this;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, where Unity delays it until the end of the frame.
        /// A Transform passed in is dropped from its object's components but left alive, where
        /// Unity refuses to destroy it and logs an error.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            if (o is GameObject go) { foreach (var t in go.transform.Children.ToArray()) Destroy(t.gameObject); go.transform.SetParent(null); foreach (var c in go.Components.ToArray()) if (c is not Transform) Destroy(c); Scene.Live.Remove(go); }
            else if (o is Component c) { c.gameObject.Components.Remove(c); if (c is Transform) return; }
            o.WasCollected = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T[] FindObjectsOfType<T>() where T : class =>
            Scene.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            Scene.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).Where(c => type.Managed.IsInstanceOfType(c)).Cast<Object>().ToArray();
        public static T FindObjectOfType<T>() where T : class => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>copies the object, its components' fields and its children, under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer };
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original.Components)
            {
                if (c is Transform) continue;
                var n = copy.AddComponent(c.GetType());
                // Every instance field is copied shallowly, private and non-serialized ones too,
                // while Unity's Instantiate copies only serialized state.
                for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.Name != "<gameObject>k__BackingField") f.SetValue(n, f.GetValue(c));
            }
            foreach (var child in original.transform.Children.ToArray()) Instantiate(child.gameObject, copy.transform);
            return copy;
        }
        /// <summary>
        /// Anything that is not a GameObject is returned as the same object, where Unity would make
        /// a copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => original is GameObject g ? Instantiate(g, null) as T : original;
    }

    /// <summary>every live GameObject, standing in for the loaded scenes.</summary>
    public static class Scene
    {
        public static readonly List<GameObject> Live = new();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform(); t.gameObject = this; Components.Add(t);
            Scene.Live.Add(this);
        }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when a tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => _active = on;

        public Component AddComponent(Type type)
        {
            var c = type.GetConstructor(Type.EmptyTypes) != null ? (Component)Activator.CreateInstance(type)
                : (Component)Activator.CreateInstance(type, (nint)0);
            if (c is RectTransform rt) { rt.CopyFrom(transform); Components[0] = rt; }
            else Components.Add(c);
            c.gameObject = this;
            (c as Behaviour)?.Started();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.Below(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// Inactive objects are searched too, unlike Unity, where GetComponentInParent skips
        /// inactive GameObjects by default.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        /// <summary>
        /// Matches the whole name only; Unity also accepts a path with slashes and walks the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.Live.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public string tag => gameObject.tag;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
        internal virtual void Started() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    /// <summary>a perspective camera at its transform, looking along its forward; it renders nothing.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, aspect = 16f / 9f;
        // A viewport point (0..1 each way) as a ray from the camera through it.
        public Ray ViewportPointToRay(Vector3 p)
        {
            float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), w = h * aspect;
            var t = transform;
            // The ray starts at the camera's position, where Unity's starts on the near clip
            // plane.
            return new Ray(t.position, t.forward + t.right * ((p.x * 2 - 1) * w) + t.up * ((p.y * 2 - 1) * h));
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public Transform root => parent == null ? this : parent.root;
        internal void CopyFrom(Transform t)
        {
            localPosition = t.localPosition; localRotation = t.localRotation; localScale = t.localScale;
            parent = t.parent; Children.AddRange(t.Children);
            if (parent != null) parent.Children[parent.Children.IndexOf(t)] = this;
            foreach (var c in Children) c.parent = this;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Only position and rotation are kept when worldPositionStays is true; Unity also adjusts
        /// localScale so that the world scale stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position; var rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 p) { var l = localRotation * Vector3.Scale(localScale, p) + localPosition; return parent == null ? l : parent.TransformPoint(l); }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var l = parent == null ? w : parent.InverseTransformPoint(w);
            var r = Quaternion.Inverse(localRotation) * (l - localPosition);
            return new(r.x / localScale.x, r.y / localScale.y, r.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        internal IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return gameObject;
            foreach (var c in Children.ToArray()) foreach (var g in c.Below(includeInactive)) yield return g;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 min => new(x, y);
        public Vector2 max => new(x + width, y + height);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        /// <summary>
        /// Maps straight onto localPosition, which matches Unity only when the anchors sit at the
        /// parent's pivot; Unity measures it from the anchor reference point.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        /// <summary>the size from sizeDelta and, where anchors spread, the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                var ps = p != null ? p.rect.size : Vector2.zero;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        /// <summary>
        /// Sets sizeDelta to the size as given; Unity subtracts the parent's size times the anchor
        /// spread, so the two agree only when the anchors on that axis coincide.
        /// </summary>
        public void SetSizeWithCurrentAnchors(int axis, float size) => sizeDelta = axis == 0 ? new(size, sizeDelta.y) : new(sizeDelta.x, size);
    }
}
