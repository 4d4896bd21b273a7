// Stand-in for BepInEx: BaseUnityPlugin, BepInPlugin, Paths, ConfigFile/ConfigEntry, ManualLogSource and the small loader (Chainloader) that the example calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; } public string Name { get; }
		/// <summary>
		/// The version argument is ignored in this stub; BepInEx keeps it as the attribute's
		/// Version.
		/// </summary>
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
	}

	public static class Paths
	{
		public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static readonly List<BaseUnityPlugin> Plugins = new();
		// Loads a plug-in as BepInEx does: one manager object, the plug-in added as its component so that Awake runs.
		public static T LoadPlugin<T>() where T : BaseUnityPlugin
		{
			GameObject manager = new GameObject("BepInEx_Manager");
			UnityEngine.Object.DontDestroyOnLoad(manager);
			T plugin = manager.AddComponent<T>();
			Plugins.Add(plugin);
			return plugin;
		}
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigEntry<T>
	{
		internal ConfigEntry(T value) { Value = value; }
		/// <summary>
		/// Value is read-only in this stub, whereas in BepInEx it can be set, which raises
		/// SettingChanged.
		/// </summary>
		public T Value { get; }
	}

	// Reads "[Section]" and "Key = value" lines from the plug-in's .cfg file and writes every bound entry back.
	public sealed class ConfigFile
	{
		private readonly Dictionary<(string, string), string> read = new();
		private readonly List<(string Section, string Key, string Description, string Text)> entries = new();
		public string ConfigFilePath { get; }
		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			if (!File.Exists(path)) return;
			string section = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
				int eq = line.IndexOf('=');
				if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
			}
		}
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			T value = defaultValue;
			if (read.TryGetValue((section, key), out string text))
				try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch (FormatException) { }
			// Binding the same section and key twice adds a second entry and a second written line
			// in this stub; BepInEx returns the existing entry.
			entries.Add((section, key, description, value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
			Save();
			return new ConfigEntry<T>(value);
		}
		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			List<string> lines = new();
			foreach (var group in entries.GroupBy(e => e.Section))
			{
				lines.Add("[" + group.Key + "]"); lines.Add("");
				foreach (var e in group) { lines.Add("## " + e.Description); lines.Add(e.Key + " = " + e.Text); lines.Add(""); }
			}
			File.WriteAllLines(ConfigFilePath, lines);
		}
	}
}

namespace BepInEx.Logging
{
	/// <summary>
	/// BepInEx also defines None, Fatal, Message and All, which this stub leaves out.
	/// </summary>
	public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

	public sealed class ManualLogSource
	{
		// Every line written by any source; the host prints it or reads it back.
		public static event Action<LogLevel, string, string> Written;
		public static bool Echo = true;
		public string SourceName { get; }
		public ManualLogSource(string sourceName) { SourceName = sourceName; }
		public void Log(LogLevel level, object data)
		{
			string text = data?.ToString() ?? "";
			if (Echo) Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
			Written?.Invoke(level, SourceName, text);
		}
		public void LogDebug(object data) => Log(LogLevel.Debug, data);
		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogError(object data) => Log(LogLevel.Error, data);
	}
}
