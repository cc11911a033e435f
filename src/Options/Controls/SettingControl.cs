/*
 * Base for a setting's options-page editor: Reset loads the shown value, Apply writes it back, and
 * both flags track user edits.
 */
using System.Windows;
using WelriFen.Extension.Options.Models;

namespace WelriFen.Extension.Options.Controls;

internal abstract class SettingControl
{
    public bool hasUserValue;

    public bool resetting;

    public abstract Setting Setting { get; }

    public abstract UIElement Content { get; }

    public abstract void Reset(bool ignoreUserValue);

    public abstract void Apply();
}
