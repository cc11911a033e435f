/*
 * Stores strings and JSON-serialized objects in one named collection of Visual Studio's user
 * settings store, through a single instance created on first use. Init must hand over the package
 * and output window before any read or write, because the shell settings manager is built from
 * that package the first time a store is needed. Every public method switches to the main thread
 * before it touches the store. Failures are logged to the output window and not rethrown, so
 * writes simply do nothing and reads fall back to an empty string or the type's default.
 */
using System;
using System.Threading.Tasks;
using WelriFen.Extension.Logging;
using WelriFen.Extension.Utilities;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;

namespace WelriFen.Extension.SettingsStorage
{
    /// <summary>
    /// Property names used with the methods below; all of them live inside the single collection
    /// named by CollectionName.
    /// </summary>
    public class StorageKeys
    {
        public const string ChatModel = "ChatModel";
        //待办对话框是否弹出
        public const string SingleUseNotify = "SingleUseNotify";
        public const string ModelSetting = "modelSetting";
    }

    public class SettingsStorageManager
    {
        private ShellSettingsManager m_settingsManager;
        private AsyncPackage m_package;
        private ICopilotOutputWindow m_outputWindow;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode is thread-safe, so concurrent first callers still
        /// share one instance.
        /// </summary>
        private static readonly Lazy<SettingsStorageManager> LazyInstance = new Lazy<SettingsStorageManager>(() =>
        {
            return new SettingsStorageManager();
        });

        public static SettingsStorageManager Instance
        {
            get { return LazyInstance.Value; }
        }

        /// <summary>
        /// All keys sit under this one collection, so renaming it leaves values written under the
        /// old name unread.
        /// </summary>
        private readonly string CollectionName = $"{WelriFen.Resources.CopilotResource.CredentialTargetName}.Settings";
        private SettingsStorageManager() { }

        /// <summary>
        /// Only keeps references; if Init runs again later, a settings manager already built from
        /// the earlier package stays cached.
        /// </summary>
        public void Init(AsyncPackage package, ICopilotOutputWindow outputWindow)
        {
            m_package = package;
            m_outputWindow = outputWindow;
        }

        public async Task SetStringValueAsync(string key, string value)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                WritableSettingsStore userSettingsStore = GetWritableSettingsStore();
                // The collection is created on the first write, so later reads that check
                // CollectionExists find it.
                if (!userSettingsStore.CollectionExists(CollectionName))
                {
                    userSettingsStore.CreateCollection(CollectionName);
                }

                // Writing an existing key replaces its value.
                userSettingsStore.SetString(CollectionName, key, value);
            }
            catch (Exception exception)
            {
                await m_outputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exception), true, nameof(SettingsStorageManager));
            }
        }

        public async Task SetObjectValueAsync<T>(string key, T obj)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                WritableSettingsStore userSettingsStore = GetWritableSettingsStore();
                if (!userSettingsStore.CollectionExists(CollectionName))
                {
                    userSettingsStore.CreateCollection(CollectionName);
                }

                // The JSON text shares the key space with plain strings, so GetStringValueAsync on
                // this key returns the raw JSON.
                var value = JsonUtilities.SerializeObject(obj, false);
                userSettingsStore.SetString(CollectionName, key, value);
            }
            catch (Exception exception)
            {
                await m_outputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exception), true, nameof(SettingsStorageManager));
            }
        }

        public async Task<string> GetStringValueAsync(string key)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                SettingsStore settingsStore = GetReadOnlySettingsStore();
                // A missing collection or key returns "", so to callers a stored empty string and
                // an absent key look the same.
                if (settingsStore.CollectionExists(CollectionName) && settingsStore.PropertyExists(CollectionName, key))
                {
                    return settingsStore.GetString(CollectionName, key);
                }

                return "";
            }
            catch (Exception exception)
            {
                await m_outputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exception), true, nameof(SettingsStorageManager));
                return "";
            }
        }

        public async Task<T> GetObjectValueAsync<T>(string key)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Reads through GetStringValueAsync, so a missing key or a failed read reaches the
                // deserializer as "".
                string value = await GetStringValueAsync(key);
                return JsonUtilities.DeserializeObject<T>(value);
            }
            catch (Exception exception)
            {
                await m_outputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exception), true, nameof(SettingsStorageManager));
                // On failure the result is null for reference types and zero or false for value
                // types.
                return default;
            }
        }

        public async Task DeleteValueAsync(string key)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                WritableSettingsStore userSettingsStore = GetWritableSettingsStore();
                // Deleting a key that isn't there does nothing and logs nothing.
                if (userSettingsStore.CollectionExists(CollectionName) && userSettingsStore.PropertyExists(CollectionName, key))
                {
                    userSettingsStore.DeleteProperty(CollectionName, key);
                }
            }
            catch (Exception exception)
            {
                await m_outputWindow.LogMessageAsync(ExceptionUtilities.GetExceptionMessageSimple(exception), true, nameof(SettingsStorageManager));
            }
        }

        /// <summary>
        /// Made on first use: the package reaches the settings manager only once Visual Studio has
        /// sited it, after InitializeAsync.
        /// </summary>
        private ShellSettingsManager SettingsManager => m_settingsManager ??= new ShellSettingsManager(m_package);

        /// <summary>
        /// Both stores use the per-user scope, so values follow the user and not the solution.
        /// </summary>
        private WritableSettingsStore GetWritableSettingsStore()
        {
            return SettingsManager.GetWritableSettingsStore(SettingsScope.UserSettings);
        }

        private SettingsStore GetReadOnlySettingsStore()
        {
            return SettingsManager.GetReadOnlySettingsStore(SettingsScope.UserSettings);
        }
    }
}
