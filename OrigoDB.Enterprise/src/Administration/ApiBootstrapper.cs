/*
 * Serves only the ApiModule types found by scanning the loaded assemblies, excluding Nancy's own
 * assemblies. The scan runs on first access and the result is cached in _modules. At startup it
 * enables cookie sessions and JSONP and turns off Nancy's caches, then runs the default startup.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Session;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;
using OrigoDB.Enterprise.Web;

namespace OrigoDB.Enterprise.Administration
{
    public class ApiBootstrapper : DefaultNancyBootstrapper
    {
        private IEnumerable<ModuleRegistration> _modules;

        protected override IEnumerable<ModuleRegistration> Modules
        {
            // The array is built once and reused on later reads, so modules loaded after the first
            // access are not picked up.
            get { return _modules ?? (_modules = AppDomainAssemblyTypeScanner
                                                   .TypesOf<ApiModule>(ScanMode.ExcludeNancy)
                                                   .Select(t => new ModuleRegistration(t,GetModuleKeyGenerator().GetKeyForModuleType(t)))
                                                   .ToArray()); }
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            CookieBasedSessions.Enable(pipelines);
            StaticConfiguration.DisableCaches = true;
            Nancy.Jsonp.Enable(pipelines);
            base.ApplicationStartup(container, pipelines);
        }
    }
}
