// Stand-in for the Nancy web framework (no registry serves it): modules, their routes, hooks,
// views and model binding.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;

namespace Nancy
{
    public class RouteBuilder
    {
        internal readonly List<KeyValuePair<string, Func<dynamic, dynamic>>> Routes = new List<KeyValuePair<string, Func<dynamic, dynamic>>>();

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes.Add(new KeyValuePair<string, Func<dynamic, dynamic>>(path, value)); }
        }
    }

    /// <summary>Hooks run in order before a handler; the first that returns a response answers the request.</summary>
    public class BeforePipeline : List<Func<NancyContext, Response>>
    {
        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> hook)
        {
            pipeline.Add(hook);
            return pipeline;
        }

        internal Response Invoke(NancyContext context)
        {
            return this.Select(hook => hook(context)).FirstOrDefault(response => response != null);
        }
    }

    /// <summary>Hooks run in order on the response.</summary>
    public class AfterPipeline : List<Action<NancyContext>>
    {
        public static AfterPipeline operator +(AfterPipeline pipeline, Action<NancyContext> hook)
        {
            pipeline.Add(hook);
            return pipeline;
        }

        internal void Invoke(NancyContext context)
        {
            ForEach(hook => hook(context));
        }
    }

    public abstract class NancyModule
    {
        protected NancyModule(string modulePath)
        {
            ModulePath = modulePath;
            Get = new RouteBuilder();
            Post = new RouteBuilder();
            Before = new BeforePipeline();
            After = new AfterPipeline();
            Response = new ResponseFormatter();
            View = new ViewRenderer(this);
        }

        public string ModulePath { get; private set; }
        /// <summary>
        /// Only Get and Post route builders exist in this stub; Nancy's module also offers Put,
        /// Delete, Patch, Head and Options.
        /// </summary>
        public RouteBuilder Get { get; private set; }
        public RouteBuilder Post { get; private set; }
        public BeforePipeline Before { get; protected set; }
        public AfterPipeline After { get; protected set; }
        public NancyContext Context { get; set; }
        public Request Request { get { return Context.Request; } }
        public Session.Session Session { get { return Context.Request.Session; } }
        public IResponseFormatter Response { get; private set; }
        public ViewRenderer View { get; private set; }
    }

    /// <summary>View[name] and View[name, model]: the embedded Razor view rendered with the model.</summary>
    public class ViewRenderer
    {
        private readonly NancyModule _module;

        internal ViewRenderer(NancyModule module)
        {
            _module = module;
        }

        public Negotiator this[string name]
        {
            get { return this[name, null]; }
        }

        /// <summary>
        /// This stub renders the template with RazorEngine at once and returns the finished bytes;
        /// in Nancy, View returns a Negotiator that the pipeline renders later, through its view
        /// engines and content negotiation.
        /// </summary>
        public Negotiator this[string name, object model]
        {
            get
            {
                var provider = (ViewEngines.ResourceViewLocationProvider) Activator.CreateInstance(
                    _module.Context.Configuration.ViewLocationProvider);
                var template = provider.GetTemplate(name);
                if (model != null && !model.GetType().IsPublic) model = new MemberReader(model);
                var html = RazorEngine.Razor.Parse<object>(template, model);
                var bytes = System.Text.Encoding.UTF8.GetBytes(html);
                return new Negotiator {Contents = stream => stream.Write(bytes, 0, bytes.Length)};
            }
        }

        /// <summary>Lets a view read the members of a model whose type it cannot see (an anonymous one).</summary>
        private class MemberReader : DynamicObject
        {
            private readonly object _target;

            public MemberReader(object target)
            {
                _target = target;
            }

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                var property = _target.GetType().GetProperty(binder.Name);
                result = property == null ? null : property.GetValue(_target, null);
                return property != null;
            }
        }
    }
}

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        /// <summary>A new T whose public properties are filled from a JSON body, the form and the query.</summary>
        public static T Bind<T>(this NancyModule module)
        {
            return (T) Bind(module, typeof(T));
        }

        /// <summary>Binds to the type that the result is assigned to.</summary>
        public static dynamic Bind(this NancyModule module)
        {
            return new Binder(module);
        }

        private static object Bind(NancyModule module, Type type)
        {
            var instance = Activator.CreateInstance(type, true);
            var request = module.Request;
            string contentType;
            if (request.Headers.TryGetValue("Content-Type", out contentType) && contentType.Contains("json"))
            {
                request.Body.Position = 0;
                var json = new StreamReader(request.Body).ReadToEnd();
                request.Body.Position = 0;
                if (json.Trim().Length > 0) JsonConvert.PopulateObject(json, instance);
            }
            foreach (DynamicDictionary values in new[] {request.Form, request.Query})
            {
                foreach (var key in values.Keys)
                {
                    var property = type.GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property == null || !property.CanWrite) continue;
                    var text = values[key].ToString();
                    try
                    {
                        property.SetValue(instance, property.PropertyType == typeof(bool)
                            ? (bool) new DynamicDictionaryValue(text)
                            : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text), null);
                    }
                    catch (Exception)
                    {
                        // a value that does not convert leaves the property as it was
                    }
                }
            }
            return instance;
        }

        private class Binder : DynamicObject
        {
            private readonly NancyModule _module;

            public Binder(NancyModule module)
            {
                _module = module;
            }

            public override bool TryConvert(ConvertBinder binder, out object result)
            {
                result = Bind(_module, binder.Type);
                return true;
            }
        }
    }
}
