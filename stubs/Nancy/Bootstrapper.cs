// Stand-in for the Nancy web framework (no registry serves it): bootstrapping, conventions,
// sessions, JSONP and the view location of embedded Razor views.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.TinyIoc;

namespace Nancy
{
    public static class StaticConfiguration
    {
        public static bool DisableCaches { get; set; }
        /// <summary>When false, an error page shows the stack trace too.</summary>
        public static bool DisableErrorTraces { get; set; }
    }

    /// <summary>Wraps JSON responses in callback(...) when the query names a callback.</summary>
    public static class Jsonp
    {
        public static void Enable(IPipelines pipelines)
        {
            pipelines.AfterRequest.Add(context =>
            {
                string callback = context.Request.Query.callback;
                var response = context.Response;
                if (string.IsNullOrEmpty(callback) || response.ContentType == null || !response.ContentType.StartsWith("application/json")) return;
                var json = System.Text.Encoding.UTF8.GetString(response.GetBytes());
                var wrapped = (Response) (callback + "(" + json + ");");
                response.Contents = wrapped.Contents;
                response.ContentType = "application/javascript";
            });
        }
    }

    public class DefaultNancyBootstrapper
    {
        protected virtual IEnumerable<ModuleRegistration> Modules
        {
            get
            {
                return AppDomainAssemblyTypeScanner.TypesOf<NancyModule>(ScanMode.ExcludeNancy)
                    .Select(t => new ModuleRegistration(t, GetModuleKeyGenerator().GetKeyForModuleType(t))).ToArray();
            }
        }

        protected virtual NancyInternalConfiguration InternalConfiguration
        {
            get { return NancyInternalConfiguration.Default; }
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container) { }

        protected virtual void ConfigureConventions(NancyConventions nancyConventions) { }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines) { }

        protected IModuleKeyGenerator GetModuleKeyGenerator()
        {
            return new ModuleKeyGenerator();
        }

        internal Pipelines Pipelines { get; private set; }
        internal NancyConventions Conventions { get; private set; }
        internal NancyInternalConfiguration Configuration { get; private set; }
        internal IEnumerable<ModuleRegistration> ModuleRegistrations { get; private set; }

        internal void Initialise()
        {
            var container = new TinyIoCContainer();
            ConfigureApplicationContainer(container);
            Conventions = new NancyConventions();
            ConfigureConventions(Conventions);
            Pipelines = new Pipelines();
            ApplicationStartup(container, Pipelines);
            Configuration = InternalConfiguration;
            ModuleRegistrations = Modules;
        }

        private class ModuleKeyGenerator : IModuleKeyGenerator
        {
            public string GetKeyForModuleType(Type moduleType)
            {
                return moduleType.FullName;
            }
        }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>
    /// An empty class here, whereas Nancy's TinyIoCContainer registers and resolves types.
    /// </summary>
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Conventions
{
    public class NancyConventions
    {
        public NancyConventions()
        {
            StaticContentsConventions = new List<Func<NancyContext, string, Response>>();
        }

        /// <summary>Asked in order before the routes; the first response given answers the request.</summary>
        public IList<Func<NancyContext, string, Response>> StaticContentsConventions { get; private set; }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
        AfterPipeline AfterRequest { get; }
    }

    internal class Pipelines : IPipelines
    {
        public Pipelines()
        {
            BeforeRequest = new BeforePipeline();
            AfterRequest = new AfterPipeline();
        }

        public BeforePipeline BeforeRequest { get; private set; }
        public AfterPipeline AfterRequest { get; private set; }
    }

    public interface IModuleKeyGenerator
    {
        string GetKeyForModuleType(Type moduleType);
    }

    public class ModuleRegistration
    {
        public ModuleRegistration(Type moduleType, string moduleKey)
        {
            ModuleType = moduleType;
            ModuleKey = moduleKey;
        }

        public Type ModuleType { get; private set; }
        public string ModuleKey { get; private set; }
    }

    public enum ScanMode { All, ExcludeNancy }

    public static class AppDomainAssemblyTypeScanner
    {
        /// <summary>Non-abstract types of the loaded assemblies that are, or derive from, T.</summary>
        public static IEnumerable<Type> TypesOf<T>(ScanMode mode)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (mode == ScanMode.All || a != typeof(NancyModule).Assembly))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
        }
    }

    public class NancyInternalConfiguration
    {
        public static NancyInternalConfiguration Default
        {
            // The default view location here is embedded resources, whereas Nancy's default
            // provider reads views from the file system.
            get { return new NancyInternalConfiguration {ViewLocationProvider = typeof(ViewEngines.ResourceViewLocationProvider)}; }
        }

        /// <summary>The type that finds a view's template by name.</summary>
        public Type ViewLocationProvider { get; set; }

        public static NancyInternalConfiguration WithOverrides(Action<NancyInternalConfiguration> overrides)
        {
            var configuration = Default;
            overrides(configuration);
            return configuration;
        }
    }
}

namespace Nancy.Session
{
    /// <summary>Values kept for one browser across its requests.</summary>
    public class Session
    {
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            get { object value; return _values.TryGetValue(key, out value) ? value : null; }
            set { _values[key] = value; }
        }
    }

    /// <summary>Sessions held by the server and found again by the id in a cookie.</summary>
    public static class CookieBasedSessions
    {
        private const string CookieName = "_nsid";
        private static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();

        /// <summary>
        /// Sessions here live in server memory, found by a random id in the cookie. Nancy's
        /// CookieBasedSessions instead stores the session data itself, encrypted, in the cookie.
        /// </summary>
        public static void Enable(IPipelines pipelines)
        {
            pipelines.BeforeRequest.Add(context =>
            {
                string id;
                Session session;
                if (!context.Request.Cookies.TryGetValue(CookieName, out id) || !Sessions.TryGetValue(id, out session))
                {
                    id = Guid.NewGuid().ToString("N");
                    session = Sessions.GetOrAdd(id, new Session());
                    context.Request.Cookies[CookieName] = id;
                }
                context.Request.Session = session;
                return null;
            });
            pipelines.AfterRequest.Add(context =>
            {
                string id, sent;
                context.Request.Headers.TryGetValue("Cookie", out sent);
                if (context.Request.Cookies.TryGetValue(CookieName, out id) && (sent == null || !sent.Contains(CookieName + "=" + id)))
                    context.Response.Headers["Set-Cookie"] = CookieName + "=" + id + "; path=/; HttpOnly";
            });
        }
    }
}

namespace Nancy.ViewEngines
{
    /// <summary>Finds a view among embedded resources: root namespace + "." + name with dots + ".cshtml".</summary>
    public class ResourceViewLocationProvider
    {
        public static readonly RootNamespaceMap RootNamespaces = new RootNamespaceMap();
        public static readonly IList<Assembly> Ignore = new List<Assembly>();

        public virtual string GetTemplate(string viewName)
        {
            foreach (var root in RootNamespaces.Where(r => !Ignore.Contains(r.Key)))
            {
                var stream = root.Key.GetManifestResourceStream(root.Value + "." + viewName.Replace('/', '.') + ".cshtml");
                if (stream == null) continue;
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
            throw new InvalidOperationException("View '" + viewName + "' was not found.");
        }

        /// <summary>Assembly to root namespace; adding an assembly again (a host started again) replaces its entry.</summary>
        public class RootNamespaceMap : Dictionary<Assembly, string>
        {
            /// <summary>
            /// Adding an assembly again replaces its entry here, whereas Nancy's RootNamespaces is
            /// a plain dictionary whose Add throws on a duplicate key.
            /// </summary>
            public new void Add(Assembly assembly, string rootNamespace)
            {
                this[assembly] = rootNamespace;
            }
        }
    }
}

namespace Nancy.ViewEngines.Razor
{
    /// <summary>Views are Razor templates rendered through RazorEngine.Razor.</summary>
    public class RazorViewEngine
    {
    }
}
