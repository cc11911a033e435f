/*
 * Holds every setting from Groups and keeps them in step with the Visual Studio settings store.
 * The constructor starts a background task that gets the settings manager, subscribes to changes
 * under the WelriFen.Copilot. prefix and loads the stored values; reads through Setting.GetValue
 * block until that task ends. SetUserValue changes a setting in memory, raises PropertyChanged
 * when the effective value moves and can queue a store write. Changes made in the store by others
 * trigger a reload that raises PropertyChanged for each setting that changed. One semaphore
 * serializes loads and saves, and m_settingSettings keeps this object's own writes from triggering
 * a reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelriFen.Extension.Options.Models;
using Microsoft.Internal.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Services.RemoteSettings;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace WelriFen.Extension.Options;

abstract class CopilotOptionsBase : INotifyPropertyChanged
{
    private ProductConfig.IProductionConfigurationManager m_productionConfigurationManager;

    /// <summary>
    /// Count of one in stack reentrancy mode, so a refresh and a save never run against the store
    /// at the same time.
    /// </summary>
    private readonly ReentrantSemaphore ManagerSemaphore;

    /// <summary>
    /// Started by the constructor; IsInitialized, EnsureInitialized and EnsureInitializedAsync all
    /// observe this one task.
    /// </summary>
    private readonly JoinableTask Initializing;

    /// <summary>
    /// Read from the base constructor through GenerateSettings, so a derived class must be able to
    /// return it before its own constructor body runs.
    /// </summary>
    internal abstract IReadOnlyList<SettingsGroup> Groups { get; }

    private readonly IReadOnlyList<Setting> Settings;

    private ISettingsManager m_settingsManager;

    private ISettingsSubset m_mySettings;

    /// <summary>
    /// True while SaveToSettingsStore writes, so change notifications raised during that time are
    /// skipped by OnSettingChangedAsync.
    /// </summary>
    private bool m_settingSettings;

    internal JoinableTaskFactory JoinableTaskFactory => ThreadHelper.JoinableTaskFactory;

    public event PropertyChangedEventHandler PropertyChanged;

    public CopilotOptionsBase()
    {
        // ToList runs the lazy iterator now, so Settings is a fixed snapshot of the groups as they
        // are at construction.
        Settings = GenerateSettings().ToList();
        ManagerSemaphore = ReentrantSemaphore.Create(1, JoinableTaskFactory.Context, ReentrantSemaphore.ReentrancyMode.Stack);
        Initializing = JoinableTaskFactory.RunAsync(async delegate
        {
            // alwaysYield moves the service lookups onto the thread pool, so the constructor
            // returns without doing them on the caller's thread.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            // Any failure is swallowed, so the task still completes; m_settingsManager can then
            // stay null, which SaveToSettingsStore checks before writing.
            try
            {
                m_settingsManager = await AsyncServiceProvider.GlobalProvider.GetServiceAsync<SVsSettingsPersistenceManager, ISettingsManager>(throwOnFailure: true);
                // The wildcard covers every key built by the Setting constructor, so store changes
                // to any of them reach OnSettingChangedAsync.
                m_mySettings = m_settingsManager.GetSubset("WelriFen.Copilot.*");
                m_mySettings.SettingChangedAsync += OnSettingChangedAsync;
                // A null set on the first load means no PropertyChanged events are raised for the
                // initial values.
                await RefreshSettingsManagerAsync(null, VsShellUtilities.ShutdownToken);
                await AsyncServiceProvider.GlobalProvider.GetServiceAsync<SVsRemoteSettingsProvider, IVsRemoteSettingsProvider>(throwOnFailure: false);
            }
            catch (Exception)
            {
            }
        });
    }

    public bool IsInitialized()
    {
        return Initializing.IsCompleted;
    }

    internal ProductConfig.IProductionConfigurationManager ProductConfigurationManager
    {
        get
        {
            if (m_productionConfigurationManager == null)
            {
                // Fetched on first use and then cached in the field.
                m_productionConfigurationManager = CopilotPackage.GetComponentModel().GetService<ProductConfig.IProductionConfigurationManager>();
            }
            return m_productionConfigurationManager;
        }
    }

    public void EnsureInitialized()
    {
        if (!Initializing.IsCompleted)
        {
            // JoinableTaskFactory.Run lets a main-thread caller wait without deadlocking if the
            // task needs the main thread.
            JoinableTaskFactory.Run(async () => await Initializing);
        }
    }

    internal async Task EnsureInitializedAsync()
    {
        await Initializing;
    }

    /// <summary>
    /// Yields the settings group by group in list order; a name repeated across groups yields both
    /// entries, and GetSetting returns the first.
    /// </summary>
    private IEnumerable<Setting> GenerateSettings()
    {
        var groupEnumerator = Groups.GetEnumerator();
        try
        {
            while (groupEnumerator.MoveNext())
            {
                SettingsGroup settingsGroup = groupEnumerator.Current;
                var settingEnumerator = settingsGroup.Settings.GetEnumerator();
                try
                {
                    while (settingEnumerator.MoveNext())
                    {
                        var setting= settingEnumerator.Current;
                        yield return setting;
                    }
                }
                finally
                {
                    settingEnumerator.Dispose();
                }
            }
        }
        finally
        {
            groupEnumerator.Dispose();
        }
    }

    private Task OnSettingChangedAsync(object sender, PropertyChangedEventArgs args)
    {
        if (!m_settingSettings)
        {
            // Runs without being awaited, so the handler returns at once and the reload happens
            // later.
            JoinableTaskFactory.RunAsync(async () =>
            {
                var changedSettings = new HashSet<Setting>();
                await this.RefreshSettingsManagerAsync(changedSettings, VsShellUtilities.ShutdownToken);
                if (changedSettings.Count > 0)
                {
                    // PropertyChanged is raised on the main thread, once for each setting whose
                    // state changed.
                    await this.JoinableTaskFactory.SwitchToMainThreadAsync(VsShellUtilities.ShutdownToken);
                    foreach (Setting item in changedSettings)
                    {
                        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(item.Name));
                    }
                }
            });
        }
        return Task.CompletedTask;
    }

    private Task RefreshSettingsManagerAsync(HashSet<Setting> changedSettings, CancellationToken cancel)
    {
        return ManagerSemaphore.ExecuteAsync(() =>
        {
            foreach (Setting setting in Settings)
            {
                if (setting.SharedSetting != null)
                {
                    cancel.ThrowIfCancellationRequested();
                    // changedSettings is null on the first load, so changes are then only applied
                    // and not collected.
                    if (setting.SetFromSettingsStore(m_settingsManager) && changedSettings != null)
                    {
                        changedSettings.Add(setting);
                    }
                }
            }
            return Task.CompletedTask;
        });
    }

    public Models.Setting<T> GetSetting<T>(string name)
    {
        foreach (Setting setting in Settings)
        {
            if (setting.Name == name)
            {
                // A matching name with a different T stops the search; for example,
                // GetSetting<int> on the name of a BoolSetting throws.
                if (setting is Models.Setting<T> typedSetting)
                {
                    return typedSetting;
                }
                break;
            }
        }
        // Thrown both for an unknown name and for a type mismatch.
        throw new ArgumentException("name");
    }

    public T GetValue<T>(string name)
    {
        return GetSetting<T>(name).GetValue(this);
    }

    /// <summary>
    /// Skips the action during shutdown and swallows its exceptions, so a failing PropertyChanged
    /// subscriber cannot break SetUserValue.
    /// </summary>
    private static void GuardedOperation(Action action)
    {
        try
        {
            if (!VsShellUtilities.ShutdownToken.IsCancellationRequested)
            {
                action();
            }
        }
        catch (Exception)
        {
        }
    }

    public void SetUserValue<T>(string name, bool hasUserValue, T value, bool saveToStore = true)
    {
        Models.Setting<T> setting = GetSetting<T>(name);
        // Returns early when both the flag and the stored user value are unchanged, so nothing is
        // raised or saved.
        if (setting.HasUserValue == hasUserValue && object.Equals(setting.userValue, value))
        {
            return;
        }
        // The effective values are compared, not the raw fields: turning HasUserValue on with a
        // userValue equal to the default gives the same value before and after, so no event is
        // raised, but the store is still written.
        T previousValue = setting.GetValue(this);
        setting.HasUserValue = hasUserValue;
        setting.userValue = value;
        if (!object.Equals(previousValue, setting.GetValue(this)))
        {
            GuardedOperation(delegate
            {
                PropertyChangedEventHandler propertyChanged = PropertyChanged;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(name));
                }
            });
        }
        // CheckBoxControl.Apply passes false here and leaves saving to OptionsControl.OnApply,
        // which saves all settings at once.
        if (saveToStore)
        {
            SaveToSettingsStore(new Models.Setting[] { setting });
        }
    }

    public void SaveToSettingsStore(IEnumerable<Models.Setting> settings)
    {
        // Not awaited, so callers return before the write finishes; writes queued this way still
        // run one at a time through the semaphore.
        JoinableTaskFactory.RunAsync(async () =>
        {
            await ManagerSemaphore.ExecuteAsync(async () =>
            {
                // Null when initialization failed or has not finished, and then nothing is
                // written.
                if (m_settingsManager != null)
                {
                    try
                    {
                        m_settingSettings = true;
                        foreach (Setting setting in settings)
                        {
                            VsShellUtilities.ShutdownToken.ThrowIfCancellationRequested();
                            // Writes SettingsStoreValue, the encoded form that
                            // SetFromSettingsStore later reads back.
                            await m_settingsManager.SetValueAsync(setting.SharedSetting, setting.SettingsStoreValue, isMachineLocal: true);
                        }
                    }
                    finally
                    {
                        m_settingSettings = false;
                    }
                }
            });
        });
    }
}
