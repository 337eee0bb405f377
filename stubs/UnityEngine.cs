// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): the members the mod and the game
// stand-ins call. Objects live in one in-memory scene with no frames, so AddComponent runs a
// component's Awake and then its Start at once. Like Unity's own, it has no nullable annotations.
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // The scene: every object made and not yet destroyed.
        private static readonly List<Object> Live = new();

        public string name = "";

        public Object() => Live.Add(this);

        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

        // The copy gets lists of its own, as Unity's serialised copy does, so editing it leaves the
        // original alone.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            foreach (var field in copy.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType.IsGenericType && field.GetValue(copy) is IList list)
                    field.SetValue(copy, Activator.CreateInstance(field.FieldType, list));
            copy.name = original.name + "(Clone)";
            Live.Add(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => original.Copy(parent);

        public static void Destroy(Object obj)
        {
            if (!Live.Remove(obj)) return;
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.Components.ToList()) Destroy(component);
            if (obj is Component) Call(obj, "OnDestroy");
        }

        // Runs a message method such as Awake where the object's class declares one.
        internal static void Call(Object obj, string message) =>
            obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)_components[0];
        internal IEnumerable<Component> Components => _components;

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            Call(component, "Awake");
            Call(component, "Start");
            return component;
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = Instantiate(this);
            copy._components.Clear();
            foreach (var component in _components) copy.Attach(Instantiate(component));
            copy.transform.parent = parent;
            return copy;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation;
    }

    public class RectTransform : Transform { }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
    }

    public record struct Vector3(float x, float y, float z);

    public record struct Quaternion(float x, float y, float z, float w);

    public class RectOffset
    {
        public int left;
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        // In [0, 1).
        public static float value => (float)Source.NextDouble();

        // From min up to, not including, max.
        public static int Range(int min, int max) => Source.Next(min, max);
    }
}

namespace UnityEngine.UI
{
    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new(100, 100);
        public Vector2 spacing;
        public RectOffset padding = new();
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public static class LayoutRebuilder
    {
        // Unity lays the grid out again on the next frame; with no frames or renderer here, the
        // grid's own values are the layout.
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public class Button : MonoBehaviour { }
}
