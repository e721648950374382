using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

#nullable enable
[PublicAPI]
public class ConfigSync
{
	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	public bool IsSourceOfTruth { get; private set; } = true;

	private readonly HashSet<OwnConfigEntryBase> allConfigs = new();
	private readonly HashSet<CustomSyncedValueBase> allCustomValues = new();

	public ConfigSync(string name)
	{
		Name = name;
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		if (allConfigs.FirstOrDefault(c => c.BaseConfig == configEntry) is SyncedConfigEntry<T> syncedEntry)
		{
			return syncedEntry;
		}

		syncedEntry = new SyncedConfigEntry<T>(configEntry);
		allConfigs.Add(syncedEntry);
		return syncedEntry;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		if (allCustomValues.Any(value => value.Identifier == customValue.Identifier))
		{
			throw new InvalidOperationException("Duplicate custom synced value identifier " + customValue.Identifier);
		}

		allCustomValues.Add(customValue);
	}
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
		configSync.AddCustomValue(this);
	}
}

[PublicAPI]
public abstract class OwnConfigEntryBase
{
	public bool SynchronizedConfig = true;

	public abstract ConfigEntryBase BaseConfig { get; }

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
	/// Writes through to the config only while LocalBaseValue is null. Otherwise the value is kept
	/// in LocalBaseValue and the live value stays as it is.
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
	/// Only the owner changes the live value; other clients just record it in LocalBaseValue.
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
