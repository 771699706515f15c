// Stand-in for the Unity engine (UnityEngine): the types the plug-in and the game's classes use, run on a
// simulated clock that the host advances a frame at a time (Time.Step).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;
    public override string ToString() => $"{name} ({GetType().Name})";
}

public class Sprite : Object;

public class Transform
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    /// <summary>
    /// Unlike Unity, where forward follows the rotation, forward here is a separate field that
    /// stays (0, 0, 1) unless it is set.
    /// </summary>
    public Vector3 forward = Vector3.forward;
}

public class GameObject : Object
{
    public readonly Transform transform = new();
    /// <summary>
    /// Unity's activeSelf is read-only. Here it is a field that can be set directly, and setting it
    /// wakes no component; only SetActive and AddComponent do.
    /// </summary>
    public bool activeSelf = true;
    private readonly List<Component> components = new();

    public GameObject()
    {
    }

    public GameObject(string name) => this.name = name;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // As in Unity, Awake runs as the component is added, or when its inactive GameObject is activated.
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        // In Unity a component's name is always its GameObject's name. This stub copies the name
        // once, so a later rename of the object leaves the component's name unchanged.
        component.name = name;
        components.Add(component);
        (component as MonoBehaviour)?.Wake();
        return component;
    }

    /// <summary>
    /// Unlike Unity, activating only runs Awake on components not yet awake and never calls
    /// OnEnable. Deactivating calls no OnDisable.
    /// </summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
        foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
            behaviour.Wake();
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInParent<T>() => GetComponent<T>(); // no hierarchy here: each object stands alone
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class MonoBehaviour : Component
{
    private static readonly List<MonoBehaviour> Behaviours = new();
    private readonly List<Repeat> repeats = new();
    private bool awake, started;

    private record Repeat(string Method, float Rate)
    {
        public float Next;
    }

    internal void Wake()
    {
        if (awake || !gameObject.activeSelf)
            return;
        awake = true;
        Behaviours.Add(this);
        Call("Awake");
    }

    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        repeats.Add(new Repeat(methodName, repeatRate) { Next = Time.time + time });

    private void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

    // One frame: Start before a behaviour's first Update, then Update, then the repeating invokes that are due.
    internal static void RunFrame()
    {
        foreach (var behaviour in Behaviours.Where(b => b.gameObject.activeSelf).ToList())
        {
            if (!behaviour.started)
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }

            behaviour.Call("Update");
            foreach (var repeat in behaviour.repeats.Where(r => r.Next <= Time.time).ToList())
            {
                repeat.Next = Time.time + repeat.Rate;
                behaviour.Call(repeat.Method);
            }
        }
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }

    // The host runs one frame of dt seconds.
    public static void Step(float dt)
    {
        deltaTime = dt;
        time += dt;
        MonoBehaviour.RunFrame();
        Input.EndFrame();
    }
}

public static class Input
{
    private static readonly HashSet<KeyCode> Held = new(), Down = new();

    // The host presses a key and holds it, or lets it go.
    public static void SetKey(KeyCode key, bool held)
    {
        if (!held)
            Held.Remove(key);
        else if (Held.Add(key))
            Down.Add(key);
    }

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    internal static void EndFrame() => Down.Clear();
}

public enum KeyCode
{
    None = 0,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public static Quaternion identity => default;
}

public static class Mathf
{
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static int Max(int a, int b) => Math.Max(a, b);
}

public static class Random
{
    private static readonly System.Random Source = new();

    public static float value => (float)Source.NextDouble();

    // As in Unity: the int range leaves out max, the float range takes it in.
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? Source.Next(minInclusive, maxExclusive) : minInclusive;
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
}

public class AssetBundle : Object
{
    public static AssetBundle LoadFromStream(Stream stream) => stream != null ? new AssetBundle() : throw new ArgumentNullException(nameof(stream));

    // The bundle is a blank placeholder: each asset asked for is a blank one of that name.
    public T LoadAsset<T>(string name) where T : Object, new() => new() { name = name };

    public void Unload(bool unloadAllLoadedObjects)
    {
    }
}
