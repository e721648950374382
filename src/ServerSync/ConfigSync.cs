/*
 * Keeps BepInEx config entries and custom values in step between a game server and its clients,
 * using one routed RPC per ConfigSync instance. Each instance registers its RPC when ZNet awakes,
 * or at construction if the RPC system already exists. The server sends every value to each new
 * peer, then pushes each local change to everybody. A client that accepts a package stops being
 * the source of truth, remembers each server value and applies it, keeping its own value in
 * LocalBaseValue. When ZNet is destroyed, those local values are put back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

#nullable enable
[PublicAPI]
public class ConfigSync
{
	/// <summary>
	/// Set while sync code itself writes values; OnLocalChange ignores changes during that time, so
	/// applying or restoring a value is never sent again or reapplied.
	/// </summary>
	public static bool ProcessingServerUpdate;

	private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");
	/// <summary>
	/// Static so the Harmony patches below can reach every instance.
	/// </summary>
	private static readonly List<ConfigSync> configSyncs = new();

	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	public bool IsSourceOfTruth { get; private set; } = true;

	private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
	private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();
	/// <summary>
	/// Last serialized value received from the server for each entry or custom value, keyed by that
	/// object; used to undo local edits on a client.
	/// </summary>
	private readonly Dictionary<object, string> serverValues = new();

	/// <summary>
	/// For example, Name "Foo" gives the RPC name "Foo ConfigSync".
	/// </summary>
	private string RpcName => Name + " ConfigSync";

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
		if (ZRoutedRpc.instance != null)
		{
			RegisterRpc();
		}
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		// Adding the same ConfigEntry twice returns the existing wrapper, so no second
		// SettingChanged handler is attached.
		if (allConfigs.FirstOrDefault(c => c.BaseConfig == configEntry) is SyncedConfigEntry<T> syncedEntry)
		{
			return syncedEntry;
		}

		syncedEntry = new SyncedConfigEntry<T>(configEntry);
		allConfigs.Add(syncedEntry);
		// SynchronizedConfig is read each time the setting changes, so switching it off later
		// stops further sends.
		configEntry.SettingChanged += (_, _) => OnLocalChange(syncedEntry, syncedEntry.SynchronizedConfig);
		return syncedEntry;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		// Identifiers are the wire keys of "custom" lines, so a duplicate would make the client's
		// lookup ambiguous.
		if (allCustomValues.Any(value => value.Identifier == customValue.Identifier))
		{
			throw new InvalidOperationException("Duplicate custom synced value identifier " + customValue.Identifier);
		}

		allCustomValues.Add(customValue);
		customValue.ValueChanged += () => OnLocalChange(customValue, true);
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
	private static class RegisterRpcPatch
	{
		[HarmonyPostfix]
		private static void Postfix()
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				configSync.RegisterRpc();
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), "OnDestroy")]
	private static class ResetOnDisconnectPatch
	{
		[HarmonyPostfix]
		private static void Postfix()
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				configSync.ResetToLocalValues();
			}
		}
	}

	/// <summary>
	/// Entries whose LocalBaseValue is null never had a server value applied and are left as they
	/// are.
	/// </summary>
	private void ResetToLocalValues()
	{
		ProcessingServerUpdate = true;
		try
		{
			foreach (OwnConfigEntryBase entry in allConfigs.Where(c => c.LocalBaseValue != null))
			{
				entry.BaseConfig.BoxedValue = entry.LocalBaseValue;
				entry.LocalBaseValue = null;
			}

			foreach (CustomSyncedValueBase customValue in allCustomValues.Where(v => v.LocalBaseValue != null))
			{
				customValue.BoxedValue = customValue.LocalBaseValue;
				customValue.LocalBaseValue = null;
			}
		}
		finally
		{
			ProcessingServerUpdate = false;
		}

		serverValues.Clear();
		IsSourceOfTruth = true;
	}

	private void RegisterRpc()
	{
		ZRoutedRpc.instance.Register<string>(RpcName, RPC_FromServer);
		// Every new peer gets the full package; SendToPeers does nothing unless this instance is
		// the server.
		ZRoutedRpc.instance.m_onNewPeer += peer => SendToPeers(peer, allConfigs, allCustomValues);
	}

	/// <summary>
	/// The server sends a change to every peer. On a client that took the server's values, its own
	/// change is kept in LocalBaseValue and the server's value stays live.
	/// </summary>
	private void OnLocalChange(object changed, bool synchronized)
	{
		if (ProcessingServerUpdate || !synchronized)
		{
			return;
		}

		if (IsSourceOfTruth)
		{
			// Only the changed item is sent, after the version line.
			SendToPeers(ZRoutedRpc.Everybody, allConfigs.Where(c => c == changed), allCustomValues.Where(v => v == changed));
			return;
		}

		// On a client, the edit has already changed the live value, so the stored server value is
		// written back and keepCurrentAsLocal moves the edit into LocalBaseValue. Items the server
		// never sent keep the edit.
		if (serverValues.TryGetValue(changed, out string? serverValue))
		{
			ApplyServerValue(changed, serverValue, true);
		}
	}

	private void SendToPeers(long target, IEnumerable<OwnConfigEntryBase> configs, IEnumerable<CustomSyncedValueBase> customValues)
	{
		if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
		{
			return;
		}

		// Lines are joined by newlines and fields by spaces, with each field URI-escaped, so a
		// section such as "A B" travels as "A%20B" and cannot break the split.
		List<string[]> lines = new() { new[] { "version", CurrentVersion ?? "", MinimumRequiredVersion ?? "" } };
		lines.AddRange(configs.Where(c => c.SynchronizedConfig)
			.Select(c => new[] { "config", c.BaseConfig.Definition.Section, c.BaseConfig.Definition.Key, c.BaseConfig.GetSerializedValue() }));
		lines.AddRange(customValues.Select(v => new[] { "custom", v.Identifier, TomlTypeConverter.ConvertToString(v.BoxedValue, v.Type) }));
		ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName, string.Join("\n", lines.Select(line => string.Join(" ", line.Select(Uri.EscapeDataString)))));
	}

	private void RPC_FromServer(long sender, string package)
	{
		if (ZNet.instance == null || ZNet.instance.IsServer())
		{
			return;
		}

		List<string[]> lines = package.Split('\n').Select(line => line.Split(' ').Select(Uri.UnescapeDataString).ToArray()).ToList();
		if (!IsVersionAccepted(lines[0][1], lines[0][2]))
		{
			return;
		}

		if (IsSourceOfTruth)
		{
			// Logged only on the first accepted package after being the source of truth.
			Log.LogInfo($"{DisplayName ?? Name}: took {lines.Count - 1} synced values from the server.");
		}

		IsSourceOfTruth = false;
		foreach (string[] line in lines.Skip(1))
		{
			// Both line shapes carry the value as their last field, hence line[^1]. Items this
			// client does not know are skipped.
			object? target = line[0] == "config"
				? allConfigs.FirstOrDefault(c => c.SynchronizedConfig && c.BaseConfig.Definition.Section == line[1] && c.BaseConfig.Definition.Key == line[2])
				: allCustomValues.FirstOrDefault(v => v.Identifier == line[1]);
			if (target != null)
			{
				serverValues[target] = line[^1];
				ApplyServerValue(target, line[^1], false);
			}
		}
	}

	private static void ApplyServerValue(object target, string value, bool keepCurrentAsLocal)
	{
		ProcessingServerUpdate = true;
		try
		{
			if (target is OwnConfigEntryBase entry)
			{
				ConfigFile configFile = entry.BaseConfig.ConfigFile;
				// File saving is suspended so the server value is not written into the local
				// config file, and the previous setting is restored afterwards.
				bool saveOnConfigSet = configFile.SaveOnConfigSet;
				configFile.SaveOnConfigSet = false;
				// With keepCurrentAsLocal false, an existing LocalBaseValue is kept. Across
				// repeated server updates it therefore still holds the client's first own value,
				// not an earlier server value.
				entry.LocalBaseValue = keepCurrentAsLocal ? entry.BaseConfig.BoxedValue : entry.LocalBaseValue ?? entry.BaseConfig.BoxedValue;
				entry.BaseConfig.SetSerializedValue(value);
				configFile.SaveOnConfigSet = saveOnConfigSet;
			}
			else if (target is CustomSyncedValueBase customValue)
			{
				customValue.LocalBaseValue = keepCurrentAsLocal ? customValue.BoxedValue : customValue.LocalBaseValue ?? customValue.BoxedValue;
				customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
			}
		}
		finally
		{
			ProcessingServerUpdate = false;
		}
	}

	private bool IsVersionAccepted(string serverVersion, string serverMinimumVersion)
	{
		string name = DisplayName ?? Name;
		// Missing or unparsable versions count as 0.0. For example, a null CurrentVersion against
		// a server minimum of "1.2.0" is rejected, while both unset compare equal and are
		// accepted.
		if (ParseVersion(CurrentVersion) < ParseVersion(serverMinimumVersion))
		{
			Log.LogError($"{name} {CurrentVersion} is older than the server's minimum required version {serverMinimumVersion}. No settings were taken from the server.");
			return false;
		}

		if (ParseVersion(serverVersion) < ParseVersion(MinimumRequiredVersion))
		{
			Log.LogError($"The server's {name} {serverVersion} is older than this client's minimum required version {MinimumRequiredVersion}. No settings were taken from the server.");
			return false;
		}

		return true;
	}

	private static Version ParseVersion(string? version) => Version.TryParse(version, out Version? parsed) ? parsed : new Version(0, 0);
}

[PublicAPI]
public abstract class CustomSyncedValueBase
{
	public object? LocalBaseValue;

	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;

	private readonly ConfigSync configSync;
	private object? boxedValue;

	protected bool localIsOwner => configSync.IsSourceOfTruth;

	public event Action? ValueChanged;

	/// <summary>
	/// Every assignment raises ValueChanged, even with an equal value, and each one reaches
	/// OnLocalChange.
	/// </summary>
	public object? BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		this.configSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		// Registration happens before the derived constructor sets Value, so that first assignment
		// already goes through OnLocalChange.
		configSync.AddCustomValue(this);
	}
}

[PublicAPI]
public abstract class OwnConfigEntryBase
{
	/// <summary>
	/// When false, the entry is left out of packages and is never matched by a client.
	/// </summary>
	public bool SynchronizedConfig = true;

	public abstract ConfigEntryBase BaseConfig { get; }

	/// <summary>
	/// Non-null only while a server value is in effect; it holds the value restored on disconnect.
	/// </summary>
	public object? LocalBaseValue = null;
}

[PublicAPI]
public class SyncedConfigEntry<T>(ConfigEntry<T> sourceConfig) : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig = sourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// Writes the live value only when no server value is in effect; otherwise it changes the value
	/// that will be restored.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (LocalBaseValue is null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

[PublicAPI]
public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value!;
	}

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority)
	{
		Value = value;
	}

	/// <summary>
	/// Unlike the config entry version, this decides by whether this instance is still the source
	/// of truth, not by LocalBaseValue.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly] public bool? ReadOnly = false;
}
