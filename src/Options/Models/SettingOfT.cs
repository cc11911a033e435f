/*
 * Keeps a typed default together with an optional user override. GetValue returns the override
 * only while HasUserValue is set, and otherwise returns the default. GetEnabled requires both
 * optional gates to pass, and a gate that is set but has no configuration to read counts as
 * failing.
 */
using System;
using WelriFen.Extension.Contracts.Product;
using Microsoft.VisualStudio.Services.RemoteSettings;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Options.Models;

abstract class Setting<T> : Setting
{
    private bool m_hasUserValue;

    public bool HasUserValue
    {
        get
        {
            return m_hasUserValue;
        }
        set
        {
            m_hasUserValue = value;
        }
    }

    public override Type ValueType
    {
        get
        {
            return typeof(T);
        }
    }


    /// <summary>
    /// Kept even while HasUserValue is false, so turning the flag on again brings back the old
    /// override.
    /// </summary>
    public T userValue;

    public T defaultValue;

    protected Setting(string name, T defaultValue, string displayName, string description, Func<FeatureTogglesConfiguration, bool?> featureToggle = null, Func<ProductFeaturesConfiguration, bool?> productFeature = null)
       : base(name, displayName, description, featureToggle: featureToggle, productFeature: productFeature)
    {
        this.defaultValue = defaultValue;
        // Starts equal to the default, so a later HasUserValue with no value set gives the
        // default.
        userValue = defaultValue;
    }

    public virtual T GetValue(CopilotOptionsBase options, bool ignoreUserValue = false)
    {
        // During shutdown the default is returned without waiting for initialization.
        if (VsShellUtilities.ShutdownToken.IsCancellationRequested)
        {
            return defaultValue;
        }
        // May block until the background load of stored values has finished.
        options.EnsureInitialized();
        if (HasUserValue && !ignoreUserValue)
        {
            return userValue;
        }
        return defaultValue;
    }

    public bool GetEnabled(CopilotOptionsBase copilotOptionsBase)
    {
        var productConfigurationManager = copilotOptionsBase.ProductConfigurationManager;
        // The product feature config is fetched only when the toggle passes; a null manager gives
        // null configs, which fail any gate that is set.
        if (GetFeatureToggleEnable(productConfigurationManager?.GetFeatureTogglesConfig()))
        {
            return GetProductFeatureEnable(productConfigurationManager?.GetFeaturesConfig());
        }
        return false;
    }

    private bool GetFeatureToggleEnable(FeatureTogglesConfiguration featureTogglesConfiguration)
    {
        if (FeatureToggle != null)
        {
            if (featureTogglesConfiguration == null)
            {
                return false;
            }
            // A null answer from the gate counts as off.
            return FeatureToggle(featureTogglesConfiguration) ?? false ;
        }
        return true;
    }

    private bool GetProductFeatureEnable(ProductFeaturesConfiguration productConfiguration)
    {
        if (ProductFeature != null)
        {
            if (productConfiguration == null)
            {
                return false;
            }
            return ProductFeature(productConfiguration) ?? false;
        }
        return true;
    }
}
