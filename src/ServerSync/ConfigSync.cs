using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

#nullable enable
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
