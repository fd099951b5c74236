using System.Collections.Generic;
using UnityEngine;

namespace Lifeline;

/// Visible markers for the dead, on every client. A dead player without a
/// body leaves nothing to aim at; the tomb gives the reviver a target.
internal static class Tombs
{
	/// <summary>
	/// A destroyed marker can linger as a Unity-null entry; TryGet and Show treat it as absent.
	/// </summary>
	private static readonly Dictionary<int, GameObject> Placed = new();
	private static Material? _material;

	internal static bool TryGet(int slot, out Vector3 pos)
	{
		pos = default;
		if (!Placed.TryGetValue(slot, out var t) || t == null)
			return false;
		pos = t.transform.position;
		return true;
	}

	internal static void Show(int slot, Vector3 deathPos)
	{
		// Showing a tomb that already stands does nothing, so this is safe to call every frame.
		if (Placed.TryGetValue(slot, out var existing) && existing != null)
			return;

		var pos = deathPos;
		var sor = StartOfRound.Instance;
		var mask = sor != null ? sor.collidersAndRoomMaskAndDefault : -1;
		// The ray starts 1.5 m above the death point and goes 30 m down, ignoring triggers, so it
		// finds ground up to 28.5 m below. Without a hit the tomb stands at the death point. With
		// no round, every layer is tested.
		if (Physics.Raycast(deathPos + Vector3.up * 1.5f, Vector3.down, out var hit, 30f, mask, QueryTriggerInteraction.Ignore))
			pos = hit.point;

		var root = new GameObject("LifelineTomb" + slot);
		root.transform.position = pos;
		Part(root, new Vector3(0f, 0.45f, 0f), new Vector3(0.55f, 0.9f, 0.14f));
		Part(root, new Vector3(0f, 0.04f, 0f), new Vector3(0.75f, 0.08f, 0.3f));

		Placed[slot] = root;
	}

	internal static void Remove(int slot)
	{
		if (!Placed.TryGetValue(slot, out var t))
			return;
		Placed.Remove(slot);
		// The entry is removed even when its object is already destroyed.
		if (t != null)
			Object.Destroy(t);
	}

	internal static void Clear()
	{
		foreach (var t in Placed.Values)
		{
			if (t != null)
				Object.Destroy(t);
		}
		Placed.Clear();
	}

	private static void Part(GameObject root, Vector3 local, Vector3 scale)
	{
		var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
		// A tomb should not block anyone.
		Object.Destroy(c.GetComponent<Collider>());
		// false keeps the local offsets relative to the root.
		c.transform.SetParent(root.transform, false);
		c.transform.localPosition = local;
		c.transform.localScale = scale;

		var mat = Material();
		if (mat != null)
			c.GetComponent<Renderer>().sharedMaterial = mat;
	}

	private static Material? Material()
	{
		if (_material != null)
			return _material;
		// The game renders with HDRP, so the tomb uses its lit shader.
		var shader = Shader.Find("HDRP/Lit");
		// Without the shader the cubes keep their default material, and the lookup is tried again
		// for the next cube.
		if (shader == null)
			return null;
		_material = new Material(shader);
		_material.SetColor("_BaseColor", new Color(0.42f, 0.42f, 0.45f));
		return _material;
	}
}
