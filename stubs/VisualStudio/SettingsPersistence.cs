// Stands in for Visual Studio's settings persistence manager (SVsSettingsPersistenceManager, the
// ISettingsManager that options pages store their values in): named values kept in memory; a subset
// asked for with a name pattern hears of every change to a value whose name it matches.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Settings;

namespace Stubs.VisualStudio
{
    /// <summary>
    /// Named values live only in this object's memory; isMachineLocal is ignored and nothing is
    /// persisted, unlike Visual Studio, which writes settings to its store. Setting a value stores
    /// it and then raises the change event on every subset whose pattern matches, one subset after
    /// another.
    /// </summary>
    public sealed class SettingsPersistence : ISettingsManager
    {
        private sealed class Subset : ISettingsSubset
        {
            public string Pattern;

            public event PropertyChangedAsyncEventHandler SettingChangedAsync;

            public bool Matches(string name) => Pattern.EndsWith("*", StringComparison.Ordinal)
                ? name.StartsWith(Pattern.Substring(0, Pattern.Length - 1), StringComparison.Ordinal)
                : name == Pattern;

            public Task RaiseAsync(string name) => SettingChangedAsync?.Invoke(this, new PropertyChangedEventArgs(name)) ?? Task.CompletedTask;
        }

        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly List<Subset> m_subsets = new List<Subset>();

        public async Task SetValueAsync(string name, object value, bool isMachineLocal)
        {
            List<Subset> listeners;
            lock (m_values)
            {
                m_values[name] = value;
                listeners = m_subsets.Where(s => s.Matches(name)).ToList();
            }
            foreach (var subset in listeners)
            {
                await subset.RaiseAsync(name);
            }
        }

        public GetValueResult TryGetValue<T>(string name, out T value)
        {
            value = default;
            object stored;
            lock (m_values)
            {
                if (!m_values.TryGetValue(name, out stored))
                {
                    return GetValueResult.Missing;
                }
            }
            if (stored is T typed)
            {
                value = typed;
                return GetValueResult.Success;
            }
            try
            {
                value = (T)Convert.ChangeType(stored, typeof(T));
                return GetValueResult.Success;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                return GetValueResult.IncompatibleType;
            }
        }

        public T GetValueOrDefault<T>(string name, T defaultValue = default) =>
            TryGetValue(name, out T value) == GetValueResult.Success ? value : defaultValue;

        public string[] NamesStartingWith(string prefix)
        {
            lock (m_values)
            {
                return m_values.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            }
        }

        public ISettingsSubset GetSubset(string namePattern)
        {
            var subset = new Subset { Pattern = namePattern };
            lock (m_values)
            {
                m_subsets.Add(subset);
            }
            return subset;
        }

        /// <summary>
        /// This member, like SetSharedStore and SetOnlineStore, only throws NotImplementedException
        /// here, unlike Visual Studio's settings manager, which implements them.
        /// </summary>
        public ISettingsList GetOrCreateList(string name, bool isMachineLocal) =>
            throw new NotImplementedException("The Visual Studio stand-in has no ISettingsManager.GetOrCreateList");

        public void SetSharedStore(IAsyncStringStorage store) =>
            throw new NotImplementedException("The Visual Studio stand-in has no ISettingsManager.SetSharedStore");

        public void SetOnlineStore(IAsyncStringStorage store) =>
            throw new NotImplementedException("The Visual Studio stand-in has no ISettingsManager.SetOnlineStore");
    }
}
