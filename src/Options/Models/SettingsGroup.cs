/*
 * Named list of settings shown together in one group box and flattened into
 * CopilotOptionsBase.Settings.
 */
using System.Collections.Generic;

namespace WelriFen.Extension.Options.Models;

class SettingsGroup
{
    public readonly string DisplayName;

    public readonly IReadOnlyList<Setting> Settings;

    public SettingsGroup(string displayName, IReadOnlyList<Setting> settings)
    {
        DisplayName = displayName;
        Settings = settings;
    }
}
