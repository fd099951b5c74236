// Stand-in for the Unity engine (UnityEngine), which cannot be had here. It is not the engine: it holds
// only what Lifeline, the game stand-in and the example touch, as plain C#. Objects live in one list;
// Destroy marks them so that `== null` is then true; AddComponent runs Awake; Engine.Frame advances the
// clocks by one frame and calls Update on every live behaviour, as the player loop does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Object
{
	internal static readonly List<Object> Live = new();
	internal bool Destroyed;
	public string name = "";
	public HideFlags hideFlags;

	public Object() { Live.Add(this); }

	public static void Destroy(Object obj)
	{
		if (obj is null || obj.Destroyed) return;
		obj.Destroyed = true;
		Live.Remove(obj);
		if (obj is not GameObject go) return;
		foreach (var c in go.Components.ToArray()) Destroy(c);
		// Children go with their parent, as in the engine.
		foreach (var o in Live.ToArray())
			if (o is GameObject child && ReferenceEquals(child.transform.parent, go.transform)) Destroy(child);
	}

	/// <summary>The stand-in loads no scenes, so every object is kept already.</summary>
	public static void DontDestroyOnLoad(Object target) { }

	public static T FindObjectOfType<T>() where T : Object
	{
		foreach (var o in Live)
			if (o is T t) return t;
		return null;
	}

	public static bool operator ==(Object a, Object b) =>
		(a is null || a.Destroyed) ? (b is null || b.Destroyed) : ReferenceEquals(a, b);
	public static bool operator !=(Object a, Object b) => !(a == b);
	public static implicit operator bool(Object o) => o != null;
	public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
	public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
	internal readonly List<Component> Components = new();
	public Transform transform { get; }
	public bool activeSelf { get; private set; } = true;
	public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
	public GameObject gameObject => this;

	public GameObject(string name = "GameObject")
	{
		this.name = name;
		transform = Add(new Transform());
	}

	public void SetActive(bool value) => activeSelf = value;

	public T AddComponent<T>() where T : Component, new()
	{
		var c = Add(new T());
		// The engine calls Awake as soon as the component exists.
		typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
		return c;
	}

	public T GetComponent<T>() where T : class
	{
		foreach (var c in Components)
			if (c is T t && c != null) return t;
		return null;
	}

	/// <summary>Finds a live object by name.</summary>
	public static GameObject Find(string name)
	{
		foreach (var o in Live)
			if (o is GameObject g && g.name == name) return g;
		return null;
	}

	public static GameObject CreatePrimitive(PrimitiveType type)
	{
		var go = new GameObject(type.ToString());
		go.AddComponent<MeshRenderer>();
		go.AddComponent<BoxCollider>();
		return go;
	}

	T Add<T>(T c) where T : Component
	{
		c.gameObject = this;
		Components.Add(c);
		return c;
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	/// <summary>Behaviours, renderers and colliders can be switched off; here every component can.</summary>
	public bool enabled { get; set; } = true;
	public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
}

public class Behaviour : Component { }
public class MonoBehaviour : Behaviour { }
public class ScriptableObject : Object
{
	public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class Transform : Component
{
	public Vector3 localPosition;
	public Vector3 localScale = new(1f, 1f, 1f);
	/// <summary>No rotation is kept: forward is the direction the object faces, set directly.</summary>
	public Vector3 forward { get; set; } = new(0f, 0f, 1f);
	public Transform parent { get; private set; }

	public Vector3 position
	{
		get => parent == null ? localPosition : parent.position + localPosition;
		set => localPosition = parent == null ? value : value - parent.position;
	}

	public void SetParent(Transform p, bool worldPositionStays)
	{
		var world = position;
		parent = p;
		if (worldPositionStays) position = world;
	}
}

public class RectTransform : Transform { public Vector2 anchoredPosition; }
public class Renderer : Component { public Material sharedMaterial; }
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }
public class Collider : Component { }
public class BoxCollider : Collider { }
public class CharacterController : Collider { }
public class Light : Behaviour { }
public class Camera : Behaviour { }
public class AudioSource : Behaviour { public bool isPlaying; public void Stop() => isPlaying = false; }
public class AudioLowPassFilter : Behaviour { }
public class Rigidbody : Component { public Vector3 position { get => transform.position; set => transform.position = value; } }

public class Animator : Behaviour
{
	public readonly Dictionary<string, bool> Bools = new();
	public string LastTrigger;
	public void SetBool(string name, bool value) => Bools[name] = value;
	public void SetTrigger(string name) => LastTrigger = name;
}

public sealed class Shader : Object
{
	/// <summary>The stand-in has every shader that is asked for.</summary>
	public static Shader Find(string name) => new() { name = name };
}

public sealed class Material : Object
{
	public readonly Shader shader;
	public readonly Dictionary<string, Color> Colors = new();
	public Material(Shader shader) { this.shader = shader; }
	public void SetColor(string name, Color value) => Colors[name] = value;
}

public struct RaycastHit { public Vector3 point; }

public static class Physics
{
	/// <summary>The stand-in world has no level geometry, so a ray hits nothing.</summary>
	public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
		int layerMask, QueryTriggerInteraction queryTriggerInteraction)
	{
		hitInfo = default;
		return false;
	}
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

	public static Vector3 zero => default;
	public static Vector3 up => new(0f, 1f, 0f);
	public static Vector3 down => new(0f, -1f, 0f);
	public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
	public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Color
{
	public float r, g, b, a;
	public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public static class Mathf
{
	public static int Min(int a, int b) => Math.Min(a, b);
	public static float Max(float a, float b) => Math.Max(a, b);
}

public static class Time
{
	public static float deltaTime { get; internal set; }
	public static double realtimeSinceStartupAsDouble { get; internal set; }
	public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
}

/// <summary>
/// Stand-in only: the player loop and scene loading, which the example and the tests drive.
/// </summary>
public static class Engine
{
	/// <summary>One frame: the clocks move on by seconds, then every live behaviour's Update runs.</summary>
	public static void Frame(float seconds)
	{
		Time.deltaTime = seconds;
		Time.realtimeSinceStartupAsDouble += seconds;
		foreach (var o in Object.Live.ToArray())
			if (o is MonoBehaviour b && b != null && b.enabled && b.gameObject.activeInHierarchy)
				b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
	}

	/// <summary>A fresh start of the game: every object is destroyed. The clocks go on.</summary>
	public static void Reset()
	{
		foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
	}
}
