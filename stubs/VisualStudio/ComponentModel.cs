// Stands in for Visual Studio's MEF host (SComponentModel): composes, with Visual Studio's own MEF engine,
// the extension assembly's parts that load under Mono together with the stand-in's exports of what
// Visual Studio provides (HostExports).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Composition;
using Microsoft.VisualStudio.ComponentModelHost;

namespace Stubs.VisualStudio
{
    public sealed class ComponentModel : IComponentModel, SComponentModel
    {
        private readonly Microsoft.VisualStudio.Composition.ExportProvider m_exportProvider;

        /// <summary>
        /// The extension's types that don't load under Mono (they derive from or hold WPF types).
        /// </summary>
        public IReadOnlyList<Type> Unloadable { get; }

        /// <summary>
        /// The parts that MEF rejected, with the reason (an import nothing here exports).
        /// </summary>
        public IReadOnlyList<string> Rejected { get; }

        public ComponentModel(Assembly extension, params Type[] hostParts)
        {
            var loadable = new List<Type>();
            var unloadable = new List<Type>();
            Type[] types;
            try
            {
                types = extension.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types)
            {
                (Loads(type) ? loadable : unloadable).Add(type);
            }
            Unloadable = unloadable;

            var discovery = PartDiscovery.Combine(new AttributedPartDiscoveryV1(Resolver.DefaultInstance), new AttributedPartDiscovery(Resolver.DefaultInstance, isNonPublicSupported: true));
            var parts = discovery.CreatePartsAsync(loadable.Concat(hostParts)).GetAwaiter().GetResult();
            var catalog = ComposableCatalog.Create(Resolver.DefaultInstance).AddParts(parts).WithCompositionService();
            var configuration = CompositionConfiguration.Create(catalog);
            Rejected = configuration.CompositionErrors.SelectMany(level => level).Select(e => e.Message).ToList();
            m_exportProvider = configuration.CreateExportProviderFactory().CreateExportProvider();
            DefaultExportProvider = m_exportProvider.AsExportProvider();
            DefaultCompositionService = m_exportProvider.GetExportedValue<ICompositionService>();
            DefaultCatalog = new TypeCatalog(loadable);
        }

        /// <summary>
        /// Whether an unloadable type implements the service; its interface list may itself fail to
        /// load, and then its name tells.
        /// </summary>
        private static bool Implements(Type type, Type service)
        {
            try
            {
                return service.IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return service.IsInterface && type.Name == service.Name.Substring(1);
            }
        }

        private static bool Loads(Type type)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            try
            {
                type.GetFields(all);
                type.GetProperties(all);
                type.GetMethods(all);
                type.GetConstructors(all);
                type.GetCustomAttributes(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ComposablePartCatalog DefaultCatalog { get; }

        public System.ComponentModel.Composition.Hosting.ExportProvider DefaultExportProvider { get; }

        public ICompositionService DefaultCompositionService { get; }

        public ComposablePartCatalog GetCatalog(string catalogName) => DefaultCatalog;

        public IEnumerable<T> GetExtensions<T>() where T : class => m_exportProvider.GetExportedValues<T>();

        /// <summary>
        /// The last service that could not be composed, as the reason the caller stopped.
        /// </summary>
        public string LastFailure { get; private set; }

        public T GetService<T>() where T : class
        {
            try
            {
                return m_exportProvider.GetExportedValue<T>();
            }
            catch (Exception ex)
            {
                var implementers = Unloadable.Where(t => Implements(t, typeof(T))).Select(t => t.FullName).ToList();
                LastFailure = implementers.Count == 0 ? $"{typeof(T).FullName} could not be composed: {ex.GetBaseException().Message.Split('\n')[0]}"
                    : $"{typeof(T).FullName} is implemented by {string.Join(", ", implementers)}, which holds WPF types and does not load under Mono (asked on {(System.Threading.Thread.CurrentThread.Name is string name ? "the " + name : "a background thread")})";
                throw;
            }
        }
    }
}
