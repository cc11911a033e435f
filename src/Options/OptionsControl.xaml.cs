/*
 * Builds the options page from CopilotOptions.Instance.Groups, with one group box per non-empty
 * group, one CheckBoxControl per setting and a button at the end that restores the defaults.
 * Controls holds every control in group order and is what reset, defaults and apply walk. OnReset
 * shows stored values, OnUseDefaultsClick shows defaults and clears the override flags, and
 * OnApply copies each control into its setting and then saves them all in one batch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WelriFen.Extension.Options.Controls;
using WelriFen.Extension.Options.Models;
using Microsoft.VisualStudio.Shell;

namespace WelriFen.Extension.Options;

public partial class OptionsControl
{
    /// <summary>
    /// A flat list across all groups, in display order.
    /// </summary>
    private readonly List<SettingControl> Controls = new List<SettingControl>();

    private readonly IReadOnlyList<SettingsGroup> Groups;

    internal OptionsControl()
    {
        InitializeComponent();
        Groups = CopilotOptions.Instance.Groups;
        foreach (SettingsGroup group in Groups)
        {
            var controls = new List<SettingControl>(group.Settings.Count);
            var groupStackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
            foreach (Setting setting in group.Settings)
            {
                // Every setting is cast to BoolSetting, so a setting of any other type throws
                // here.
                SettingControl settingControl = new CheckBoxControl((BoolSetting)setting);
                controls.Add(settingControl);
                Controls.Add(settingControl);
            }
            // A group with no settings gets no group box.
            if (controls.Count > 0)
            {
                foreach (SettingControl control in controls)
                {
                    var nestedPanel = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal
                    };
                    // The 9-unit-wide border indents each check box inside its group.
                    nestedPanel.Children.Add(new System.Windows.Controls.Border { Width = 9.0 });
                    nestedPanel.Children.Add(control.Content);
                    groupStackPanel.Children.Add(nestedPanel);
                }
                var groupBox = new System.Windows.Controls.GroupBox
                {
                    Header = group.DisplayName,
                    Margin = new Thickness(0.0, OptionsStackPanel.Children.Count == 0 ? 0.0 : 5.0, 0.0, 0.0)
                };
                groupBox.Foreground = System.Windows.SystemColors.WindowTextBrush;
                groupBox.Content = groupStackPanel;
                OptionsStackPanel.Children.Add(groupBox);
            }
        }
        var resetDefaultButton = new System.Windows.Controls.Button()
        {
            Content = "使用默认值(_U)",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Gives the button the Visual Studio dialog button style.
        resetDefaultButton.Style = (System.Windows.Style)resetDefaultButton.FindResource(VsResourceKeys.ButtonStyleKey);
        resetDefaultButton.Click += OnUseDefaultsClick;
        OptionsStackPanel.Children.Add(resetDefaultButton);
    }

    private void OnUseDefaultsClick(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnUseDefaultsClick");
        foreach (SettingControl control in Controls)
        {
            // resetting is not set here, so the Checked handler marks the control as edited; the
            // next line clears that, and Apply then stores the setting as following its default.
            control.Reset(ignoreUserValue: true);
            control.hasUserValue = false;
        }
    }

    public void OnReset()
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnReset");
        foreach (SettingControl control in Controls)
        {
            // Marks the change as programmatic for CheckBoxControl.OnChecked; finally clears it
            // even if Reset throws.
            control.resetting = true;
            try
            {
                control.Reset(ignoreUserValue: false);
            }
            finally
            {
                control.resetting = false;
            }
        }
    }

    public void OnApply()
    {
        ThreadHelper.ThrowIfNotOnUIThread("OnApply");
        foreach (SettingControl control in Controls)
        {
            control.Apply();
        }
        // Saves every setting, changed or not, in a single background store write after all
        // controls have applied.
        CopilotOptions.Instance.SaveToSettingsStore(Controls.Select((SettingControl c) => c.Setting));
    }
}
