/*
 * Untyped base for one option, holding its name, display text, store key and optional feature
 * gates, with the typed value kept in Setting<T>.
 */
using System;
using WelriFen.Extension.Contracts.Product;
using Microsoft.VisualStudio.Settings;

namespace WelriFen.Extension.Options.Models;

abstract class Setting
{
    internal const string SettingKeyPrefix = "WelriFen.Copilot.";

    public readonly string Name;

    public readonly string DisplayName;

    public readonly string Description;

    /// <summary>
    /// The same key is used to read the value from the store and to write it back.
    /// </summary>
    public readonly string SharedSetting;

    /// <summary>
    /// Optional gates checked by Setting&lt;T&gt;.GetEnabled; a null gate counts as passed.
    /// </summary>
    protected readonly Func<FeatureTogglesConfiguration, bool?> FeatureToggle;

    protected readonly Func<ProductFeaturesConfiguration, bool?> ProductFeature;

    public abstract Type ValueType { get; }

    /// <summary>
    /// The encoded value that CopilotOptionsBase.SaveToSettingsStore writes under SharedSetting.
    /// </summary>
    public abstract object SettingsStoreValue { get; }
    public Setting(string name, string displayName, string description, Func<FeatureTogglesConfiguration, bool?> featureToggle, Func<ProductFeaturesConfiguration, bool?> productFeature)
    {
        Name = name;
        DisplayName = displayName;
        Description = description;
        FeatureToggle = featureToggle;
        ProductFeature = productFeature;
        // For example, Name "Foo" gives the key "WelriFen.Copilot.Foo". This is the prefix
        // CopilotOptionsBase subscribes to, and it matches SettingKeyPrefix.
        SharedSetting = "WelriFen.Copilot." + this.Name;
    }

    /// <summary>
    /// Returns whether the in-memory state changed, which decides whether a store-driven reload
    /// raises PropertyChanged.
    /// </summary>
    public abstract bool SetFromSettingsStore(ISettingsManager settingsManager);
}
