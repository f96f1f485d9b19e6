/*
 * Sets up the admin Nancy host so that Razor views and static js, img and css files come from
 * resources embedded in this assembly. ConfigureApplicationContainer registers the assembly's view
 * namespace with ResourceViewLocationProvider. InternalConfiguration makes that provider the view
 * locator. ConfigureConventions adds a static-content rule that maps request directories to
 * embedded resource namespaces. ApplicationStartup enables cookie sessions and JSONP, disables
 * caches and leaves error traces on.
 */
#region

using System;
using System.IO;
using System.Reflection;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Conventions;
using Nancy.Session;
using Nancy.TinyIoc;
using Nancy.ViewEngines;
using Nancy.ViewEngines.Razor;

#endregion

namespace OrigoDB.Enterprise.Administration
{
  /// <summary>
  ///   Custom bootstrapping logic for Nancy.
  ///   Driven by Nancy.Hosting.Self
  /// </summary>
  public class CustomBootstrapper : DefaultNancyBootstrapper
  {
   


    /// <summary>
    ///   Setup the programmatic configuration
    /// </summary>
    /// <param name="container">Container instance for resolving types.</param>
    protected override void ConfigureApplicationContainer(TinyIoCContainer container)
    {
      base.ConfigureApplicationContainer(container);

      //when in embedded mode we need to remove then reinstall the ResourceViewLocationProvider
      //so views can be resolved

      var asm = GetType().Assembly;
      // The Razor engine's own assembly is left out of the resource view search, and this
      // assembly's view resources are named relative to OrigoDB.Enterprise.Web.Views.
      ResourceViewLocationProvider.Ignore.Add(typeof (RazorViewEngine).Assembly);
      ResourceViewLocationProvider.RootNamespaces.Add(asm, "OrigoDB.Enterprise.Web.Views");
    }

    /// <summary>
    ///   Configure Nancy's global pipeline
    /// </summary>
    protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
    {
      CookieBasedSessions.Enable(pipelines);
      StaticConfiguration.DisableCaches = true;
      // With traces not disabled, error responses include trace details.
      StaticConfiguration.DisableErrorTraces = false;

      Nancy.Jsonp.Enable(pipelines);
      base.ApplicationStartup(container, pipelines);
    }

    protected override void ConfigureConventions(NancyConventions nancyConventions)
    {
      base.ConfigureConventions(nancyConventions);
      nancyConventions.StaticContentsConventions.Add((ctx, rootPath) =>
      {
        // The prefix checks below expect backslash separators, which Path.GetDirectoryName returns
        // on Windows; for example "/js/lib/app.js" gives "\js\lib".
        string dir = Path.GetDirectoryName(ctx.Request.Url.Path) ?? string.Empty;

        if (dir.StartsWith(@"\js", System.StringComparison.OrdinalIgnoreCase))
        {
          // Example: "\js\lib" becomes ".js.lib", so the file is read from namespace
          // "OrigoDB.Enterprise.Web.Content.js.lib"; img and css always use one fixed namespace.
          string folder = dir.Replace(@"\", ".");
          return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content" + folder);
        }
        if (dir.StartsWith(@"\img", System.StringComparison.OrdinalIgnoreCase))
        {
          return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content.img");
        }
        if (dir.StartsWith(@"\css", System.StringComparison.OrdinalIgnoreCase))
        {
          return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content.css");
        }
        // Null means this convention doesn't handle the request, so Nancy tries other conventions
        // and routes.
        return null;
      });
    }

    Nancy.Responses.EmbeddedFileResponse GetEmbeddedFileResponse(NancyContext ctx, string path)
    {
      // The resource is located by the requested file name inside the namespace the caller chose.
      return new Nancy.Responses.EmbeddedFileResponse(GetType().Assembly, path, Path.GetFileName(ctx.Request.Url.Path));
    }

    protected override NancyInternalConfiguration InternalConfiguration
    {
      get
      {
        return NancyInternalConfiguration.WithOverrides(x =>
        {
          // Swaps Nancy's default view lookup for resource-based lookup, so views registered in
          // ConfigureApplicationContainer are found in the assembly.
          x.ViewLocationProvider = typeof (ResourceViewLocationProvider);
        });
      }
    }

    /// <summary>
    /// Applies the same directory-to-namespace mapping as the convention registered in
    /// ConfigureConventions.
    /// </summary>
    Response ContentProcessor(NancyContext ctx, string rootPath)
    {
      string dir = Path.GetDirectoryName(ctx.Request.Url.Path) ?? string.Empty;

      if (dir.StartsWith(@"\js", System.StringComparison.OrdinalIgnoreCase))
      {
        string folder = dir.Replace(@"\", ".");
        return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content" + folder);
      }
      if (dir.StartsWith(@"\img", System.StringComparison.OrdinalIgnoreCase))
      {
        return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content.img");
      }
      if (dir.StartsWith(@"\css", System.StringComparison.OrdinalIgnoreCase))
      {
        return GetEmbeddedFileResponse(ctx, "OrigoDB.Enterprise.Web.Content.css");
      }
      return null;
    }

  }
}
