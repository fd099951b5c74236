// Stand-in for Unity's Input System package (UnityEngine.InputSystem), which cannot be had here: a keyboard
// whose keys the example and the tests press and release, and actions bound to a keyboard path.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

public enum Key { None, Space, Enter, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

public sealed class KeyControl
{
	public bool isPressed { get; private set; }
	public void Press() => isPressed = true;
	public void Release() => isPressed = false;
}

public sealed class Keyboard
{
	readonly Dictionary<Key, KeyControl> _keys = new();
	public static Keyboard current { get; set; } = new();

	public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();
}

public struct InputBinding
{
	[Flags]
	public enum DisplayStringOptions { DontIncludeInteractions = 1 << 2 }
}

public sealed class InputAction
{
	public string name { get; }
	/// <summary>A keyboard path such as "&lt;Keyboard&gt;/r"; other devices are never pressed here.</summary>
	public string bindingPath { get; set; }

	public InputAction(string name, string binding) { this.name = name; bindingPath = binding; }

	Key? BoundKey => bindingPath != null && bindingPath.StartsWith("<Keyboard>/")
		&& Enum.TryParse<Key>(bindingPath.Substring("<Keyboard>/".Length), true, out var k) ? k : null;

	public bool IsPressed() => BoundKey is Key k && Keyboard.current != null && Keyboard.current[k].isPressed;

	public string GetBindingDisplayString(int bindingIndex, InputBinding.DisplayStringOptions options) =>
		BoundKey?.ToString() ?? "";
}
