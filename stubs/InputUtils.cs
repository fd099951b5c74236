// Stand-in for the LethalCompanyInputUtils mod, which cannot be had here: LcInputActions builds an
// InputAction for each property marked [InputAction], bound to its keyboard path.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public sealed class InputActionAttribute : Attribute
{
	public readonly string KbmPath;
	public string Name { get; set; }
	public string GamepadPath { get; set; }
	public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
}

public abstract class LcInputActions
{
	protected LcInputActions()
	{
		foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			if (p.GetCustomAttribute<InputActionAttribute>() is { } a && p.PropertyType == typeof(InputAction))
				p.SetValue(this, new InputAction(a.Name ?? p.Name, a.KbmPath));
	}
}
