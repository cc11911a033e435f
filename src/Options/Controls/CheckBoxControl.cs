/*
 * Shows one BoolSetting as a WPF check box whose label is the display name, with an info icon
 * whose tooltip is the description. Reset loads the shown state from CopilotOptions or from the
 * default, and Apply copies the box back into the setting and into CopilotOptions without saving.
 * The inherited hasUserValue flag records whether the user touched the box, and the inherited
 * resetting flag keeps programmatic changes made during Reset from setting it. The label turns
 * bold whenever the box differs from the setting's default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriFen.Extension.Options.Models;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;

namespace WelriFen.Extension.Options.Controls;

class CheckBoxControl : SettingControl
{
    private readonly BoolSetting BoolSetting;

    private readonly CheckBox CheckBox = new System.Windows.Controls.CheckBox();

    public override Setting Setting => BoolSetting;

    public override UIElement Content => CheckBox;

    /// <summary>
    /// 各个设置的展示
    /// </summary>
    /// <param name="setting"></param>
    public CheckBoxControl(BoolSetting setting)
    {
        this.BoolSetting = setting;
        // Starts from the setting's own flag, so applying an untouched box keeps whatever override
        // state it already had.
        this.hasUserValue = setting.HasUserValue;
        this.CheckBox = new System.Windows.Controls.CheckBox
        {
            Margin = new Thickness(5.0),
            Content = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = setting.DisplayName,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new CrispImage
                    {
                        Moniker = KnownMonikers.StatusInformationOutline,
                        Width = 14.0,
                        Height = 14.0,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = setting.Description
                    }
                }
            }
        };
        // Checked and Unchecked share one handler, so a toggle either way refreshes the bold label
        // and counts as a user edit.
        this.CheckBox.Checked += new System.Windows.RoutedEventHandler(OnChecked);
        this.CheckBox.Unchecked += new System.Windows.RoutedEventHandler(OnChecked);
    }

    public override void Apply()
    {
        BoolSetting.HasUserValue = hasUserValue;
        // An indeterminate (null) IsChecked is stored as false.
        BoolSetting.userValue = CheckBox.IsChecked.GetValueOrDefault();
        // saveToStore is false because OptionsControl.OnApply saves all settings in one batch
        // after every control has applied.
        CopilotOptions.Instance.SetUserValue(BoolSetting.Name, hasUserValue, BoolSetting.userValue, saveToStore: false);
    }

    private void OnChecked(object sender, RoutedEventArgs e)
    {
        ChangeFontWeight();
        // Setting IsChecked in Reset raises Checked or Unchecked too; the resetting flag keeps
        // those programmatic changes from being taken as user edits.
        if (!resetting)
        {
            hasUserValue = true;
        }
    }

    private void ChangeFontWeight()
    {
        var panel = CheckBox.Content as StackPanel;
        // Relies on the TextBlock being the first child of the panel built in the constructor.
        var label = panel.Children[0] as TextBlock;
        // For example, with a default of true an unchecked box gives differsFromDefault true, and
        // the label turns bold.
        var differsFromDefault = !BoolSetting.defaultValue.Equals(CheckBox.IsChecked.GetValueOrDefault());
        label.FontWeight = differsFromDefault ? FontWeights.Bold : FontWeights.Normal;
    }

    public override void Reset(bool ignoreUserValue)
    {
        var visible = BoolSetting.GetEnabled(CopilotOptions.Instance);
        // Hidden, unlike Collapsed, keeps the layout space of a disabled setting.
        CheckBox.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        // With ignoreUserValue the box shows the default; otherwise it shows the effective value,
        // which BoolSetting.GetValue forces to false when the setting is disabled.
        CheckBox.IsChecked = new bool?(ignoreUserValue ? BoolSetting.defaultValue : CopilotOptions.Instance.GetValue<bool>(BoolSetting.Name));
        // Each opening starts from the stored flag, so OK with nothing touched keeps the user's value.
        if (!ignoreUserValue) hasUserValue = CopilotOptions.Instance.GetSetting<bool>(BoolSetting.Name).HasUserValue;
        ChangeFontWeight();
    }
}
