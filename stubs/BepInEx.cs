// Stand-in for the BepInEx mod loader (a host program), which cannot be had here: the plug-in base class and
// attributes, the loaded plug-ins' list, a console log source, and a config file that a user can edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute
	{
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; }
		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
	}

	public static class Paths
	{
		/// <summary>Where plug-ins' .cfg files live; here the working folder unless set.</summary>
		public static string ConfigPath { get; set; } = Directory.GetCurrentDirectory();
	}

	public class PluginInfo
	{
		public BepInPlugin Metadata { get; set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(meta.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		/// <summary>The loaded plug-ins by GUID; the example fills it as the loader would.</summary>
		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		public string SourceName { get; }
		/// <summary>Every line logged through any source: its level and text.</summary>
		public static event Action<string, string> LogEvent;

		public ManualLogSource(string sourceName) { SourceName = sourceName; }

		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);

		void Write(string level, object data)
		{
			Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
			LogEvent?.Invoke(level, data?.ToString());
		}
	}
}

namespace BepInEx.Configuration
{
	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }
		public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
		public override object Clamp(object value) =>
			MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public sealed class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}
	}

	public abstract class ConfigEntryBase
	{
		public string Section { get; protected init; }
		public string Key { get; protected init; }
		public ConfigDescription Description { get; protected init; }
		public abstract string GetSerializedValue();
		/// <summary>What a user types, parsed as the entry's type and held to its range.</summary>
		public abstract void SetSerializedValue(string value);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		readonly ConfigFile _file;
		T _value;

		internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
		{
			_file = file;
			Section = section;
			Key = key;
			Description = description;
			_value = Held(value);
		}

		public T Value
		{
			get => _value;
			set { _value = Held(value); _file.Save(); }
		}

		T Held(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

		public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

		public override void SetSerializedValue(string value) => Value = typeof(T).IsEnum
			? (T)Enum.Parse(typeof(T), value.Trim(), true)
			: (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A .cfg file: "[Section]" headers and "Key = Value" lines. Bind takes the file's value where it has
	/// one, and the file is written again with every bound entry.
	/// </summary>
	public sealed class ConfigFile
	{
		readonly string _path;
		readonly Dictionary<(string, string), string> _read = new();
		readonly List<ConfigEntryBase> _entries = new();

		public ConfigFile(string configPath, bool saveOnInit)
		{
			_path = configPath;
			if (!File.Exists(_path)) return;
			var section = "";
			foreach (var raw in File.ReadAllLines(_path))
			{
				var line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
				else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
					_read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
			}
		}

		public ConfigEntryBase this[string section, string key] => _entries.First(e => e.Section == section && e.Key == key);

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
			_entries.Add(entry);
			// A value the file holds but cannot be read as T leaves the default.
			if (_read.TryGetValue((section, key), out var text))
				try { entry.SetSerializedValue(text); } catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
			Save();
			return entry;
		}

		public void Save()
		{
			var lines = new List<string>();
			foreach (var group in _entries.GroupBy(e => e.Section))
			{
				lines.Add($"[{group.Key}]");
				foreach (var e in group)
					lines.AddRange(new[] { "", "## " + e.Description.Description, $"{e.Key} = {e.GetSerializedValue()}" });
				lines.Add("");
			}
			File.WriteAllLines(_path, lines);
		}
	}
}
