/*
 * Stores a boolean setting as a three-state integer: 0 means no user value, 1 means the user chose
 * true, 2 means the user chose false. When the setting's feature gates are off, its effective
 * value is always false, whatever the default.
 */
using WelriFen.Extension.Contracts.Product;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Options.Models;

class BoolSetting : Models.Setting<bool>
{
    public BoolSetting(string name, bool defaultValue, string displayName, string description, System.Func<FeatureTogglesConfiguration, bool?> featureToggle = null, System.Func<ProductFeaturesConfiguration, bool?> productFeature = null)
       : base(name, defaultValue, displayName, description, featureToggle: featureToggle, productFeature: productFeature)
    {
    }

    /// <summary>
    /// Boxed once, so the SettingsStoreValue getter does not allocate on every call.
    /// </summary>
    private static readonly object Boxed0 = 0;
    private static readonly object Boxed1 = 1;
    private static readonly object Boxed2 = 2;

    public override object SettingsStoreValue
    {
        get
        {
            if (HasUserValue)
            {
                if (userValue)
                {
                    return Boxed1;
                }
                return Boxed2;
            }
            return Boxed0;
        }
    }

    public override bool GetValue(CopilotOptionsBase options, bool ignoreUserValue = false)
    {
        // Checks the gates against CopilotOptions.Instance rather than the options argument, and
        // returns false without waiting for initialization.
        if (!GetEnabled(CopilotOptions.Instance))
        {
            return false;
        }
        return base.GetValue(options, ignoreUserValue);
    }

    public override bool SetFromSettingsStore(ISettingsManager settingsManager)
    {
        int value;
        var result = settingsManager.TryGetValue(SharedSetting, out value);
        // A missing key leaves the current state as it is and reports no change.
        if (result == GetValueResult.Missing)
        {
            return false;
        }
        var previousHasUserValue = HasUserValue;
        var previousUserValue = userValue;
        switch (value)
        {
            case 1:
                userValue = true;
                HasUserValue = true;
                break;

            case 2:
                userValue = false;
                HasUserValue = true;
                break;

            // Any other stored number, 0 included, clears the override but keeps userValue.
            default:
                HasUserValue = false;
                break;
        }
        // For example, reading 2 when there was no override sets the flag and userValue to false
        // and returns true, which makes CopilotOptionsBase raise PropertyChanged.
        return previousHasUserValue != HasUserValue || previousUserValue != userValue;
    }
}
