// Stand-in for the Unity engine, which can't be had here: plain objects and components, vectors,
// and the clock and dice that the host sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public virtual string name { get; set; }

        /// <summary>Unity's null check: false for null and for a destroyed object.</summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        /// <summary>Destroys the object and its components, calling OnDestroy as Unity does.</summary>
        public static void Destroy(Object o)
        {
            // Unity defers destruction to the end of the frame and calls OnDestroy then; here the
            // object counts as destroyed, and OnDestroy runs at once, inside this call.
            if (!o) return;
            o._destroyed = true;
            if (o is GameObject go) foreach (Component c in go.Components) Destroy(c);
            o.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(o, null);
        }

        /// <summary>A copy of the object with copies of its components, each awoken with the original's field values.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The rotation is ignored, unlike Unity. Components are copied shallowly, so lists and
            // other reference fields stay shared with the original, whereas Unity gives serialized
            // fields their own copies.
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (Component c in original.Components)
            {
                if (c is Transform) continue;
                copy.Attach((Component)c.MemberwiseCloneComponent());
            }
            return copy;
        }
    }

    public class ScriptableObject : Object { }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and calls its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            // Only Awake is called; Unity also calls OnEnable at once, and Start later.
            return Attach((Component)Activator.CreateInstance(type, true));
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        internal object MemberwiseCloneComponent() => MemberwiseClone();
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour
    {
        // The engine steps a coroutine over the next frames; this stand-in runs it to its end at once.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public class Animator
    {
        public float speed = 1f;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        /// <summary>
        /// The default is all zeros, unlike Unity's identity, whose w is 1.
        /// </summary>
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>The engine's dice; a test may seed it.</summary>
    public static class Random
    {
        public static System.Random Source = new();
        /// <summary>
        /// NextDouble never returns 1, so value and Range stay below their top end, unlike Unity,
        /// whose bounds are inclusive.
        /// </summary>
        public static float value => (float)Source.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
    }

    /// <summary>The engine's clock, which the host sets.</summary>
    public static class Time
    {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
        public static float deltaTime = 0.02f;
        public static int frameCount;
    }
}
