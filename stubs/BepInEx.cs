// Stand-in for the BepInEx mod loader, which runs only inside the game: the plugin attribute and
// base class, the loader's paths under a game folder, a console logger, and the plugin's .cfg
// settings file (written by Bind and Save with each entry's description, read back by Reload).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    public string GUID { get; }
    public string Name { get; }
    /// <summary>
    /// The Version argument is dropped in this stub, whereas BepInEx keeps it as the attribute's
    /// Version.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
  }

  public static class Paths
  {
    public static string ConfigPath { get; private set; } = "";
    public static string CachePath { get; private set; } = "";
    // The host sets the game folder before it loads any plugin.
    public static void SetGamePath(string gameFolder)
    {
      ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
      CachePath = Path.Combine(gameFolder, "BepInEx", "cache");
    }
  }

  public sealed class ManualLogSource
  {
    readonly string source;
    public ManualLogSource(string source) { this.source = source; }
    public void LogInfo(object data) { Write("Info", data); }
    public void LogWarning(object data) { Write("Warning", data); }
    void Write(string level, object data) { Console.WriteLine("[" + level + ": " + source + "] " + data); }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    public BepInEx.Configuration.ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
    protected BaseUnityPlugin()
    {
      var info = GetType().GetCustomAttribute<BepInPlugin>();
      Config = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
      Logger = new ManualLogSource(info.Name);
    }
  }
}

namespace BepInEx.Configuration
{
  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
    public abstract string Describe();
  }

  public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public T MinValue { get; }
    public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public override object Clamp(object value)
    {
      var v = (T)value;
      return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }
    public override string Describe() => FormattableString.Invariant($"{MinValue} to {MaxValue}");
  }

  public sealed class ConfigDescription
  {
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
      Description = description; AcceptableValues = acceptableValues;
    }
  }

  public abstract class ConfigEntryBase
  {
    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
    {
      Section = section; Key = key; DefaultValue = defaultValue; Description = description;
    }
    internal abstract string Text { get; }
    internal abstract void Parse(string text);
  }

  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    T value;
    public T Value
    {
      get => value;
      // Setting Value here neither raises SettingChanged nor saves the file, whereas in BepInEx
      // the setter raises the event and, by default, saves.
      set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
    internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
      : base(section, key, defaultValue, description) { Value = defaultValue; }
    internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    // A text that isn't a value of the type leaves the entry as it is.
    internal override void Parse(string text)
    {
      try
      {
        Value = (T)(typeof(T) == typeof(string) ? text : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
          : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
      }
      catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { }
    }
  }

  public sealed class ConfigFile
  {
    readonly string path;
    readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    public ConfigFile(string path) { this.path = path; Load(); }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));
    // A value already in the file wins over the default.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      // Binding the same section and key twice adds a second entry in this stub, whereas BepInEx
      // returns the entry already bound.
      var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
      if (stored.TryGetValue((section, key), out var text)) entry.Parse(text);
      entries.Add(entry);
      Save();
      return entry;
    }

    public void Save()
    {
      var sb = new StringBuilder();
      foreach (var section in entries.GroupBy(e => e.Section))
      {
        sb.Append('[').Append(section.Key).Append("]\n\n");
        foreach (var e in section)
        {
          sb.Append("# ").Append(e.Description.Description).Append('\n');
          if (e.Description.AcceptableValues != null) sb.Append("# Range: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
          sb.Append("# Default: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
          sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
        }
      }
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, sb.ToString());
    }

    // Reads the file again; each bound entry takes the value that the file now holds.
    public void Reload()
    {
      Load();
      foreach (var e in entries)
        if (stored.TryGetValue((e.Section, e.Key), out var text)) e.Parse(text);
    }

    void Load()
    {
      stored.Clear();
      if (!File.Exists(path)) return;
      string section = "";
      foreach (var raw in File.ReadAllLines(path))
      {
        var line = raw.Trim();
        if (line.Length == 0 || line[0] == '#') continue;
        if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2); continue; }
        int eq = line.IndexOf('=');
        if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
      }
    }
  }
}
