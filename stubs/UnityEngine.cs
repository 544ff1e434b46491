// Stand-in for the Unity engine (UnityEngine): only the objects, components and clock that the plug-in and the
// Valheim stand-in use. Written here from their callers; no rendering, physics or scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // Copies the object with its components and children; references between them point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent = null, bool worldPositionStays = false)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, parent, map);
            copy.name = original.name + "(Clone)";
            // The copy is made active whatever the original's state. Unity gives the copy the
            // original's active state, so an inactive prefab would yield an inactive copy.
            copy.activeSelf = true;
            var components = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList();
            foreach (var component in components)
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
                        else if (value is Object[] array)
                        {
                            var remapped = (Object[])array.Clone();
                            for (int i = 0; i < remapped.Length; i++)
                                if (remapped[i] != null && map.TryGetValue(remapped[i], out mapped)) remapped[i] = mapped;
                            field.SetValue(component, remapped);
                        }
                    }
            // Awake runs here on every copied component, even those under inactive children. Unity
            // wakes only components whose objects are active in the hierarchy.
            foreach (var component in components) component.Wake();
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            map[original] = copy; map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.parent = parent;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy; copy.components.Add(clone); map[component] = clone;
            }
            foreach (var child in original.transform.children.ToList()) Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        // Destroys at once (Unity waits for the end of the frame), calling each component's OnDestroy.
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToList()) Destroy(component);
                gameObject.transform.parent = null; gameObject.destroyed = true;
            }
            else if (target is Component component && !component.destroyed)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                component.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }
        /// <summary>
        /// Activating here wakes nothing. Unity runs a component's pending Awake when its object
        /// first becomes active.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // Like Unity, an active object wakes the new component at once.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            if (activeSelf) component.Wake();
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal void Wake() => GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }
    public sealed class ParticleSystem : Component { }

    // No rotation or scale: a child's position is its parent's plus its local offset.
    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }
        public Vector3 forward => new Vector3(0f, 0f, 1f);
        public Transform parent
        {
            get => parentTransform;
            // The local position is kept, so the world position moves with the new parent. Unity's
            // parent setter keeps the world position instead.
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + new Vector3((b.x - a.x) * t, (b.y - a.y) * t, (b.z - a.z) * t);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public static class Time
    {
        // The engine's clock; the Valheim stand-in moves it on with each second that the host lets pass.
        public static float unscaledTime { get; internal set; }
    }
}
