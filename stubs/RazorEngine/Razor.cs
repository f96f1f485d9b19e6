// Stand-in for the RazorEngine template library: parses a Razor template with
// Microsoft.AspNet.Razor, compiles it with CodeDom and runs it against a model.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;
using RazorEngine.Templating;

namespace RazorEngine
{
    /// <summary>
    /// Values are appended without HTML encoding, unlike RazorEngine, which by default encodes what
    /// Write receives.
    /// </summary>
    public static class Razor
    {
        private static readonly Dictionary<string, Type> Compiled = new Dictionary<string, Type>();

        /// <summary>Renders template with Model typed as T (dynamic when T is object).</summary>
        public static string Parse<T>(string template, T model)
        {
            var instance = (TemplateBase<T>) Activator.CreateInstance(Compile(template, typeof(T)));
            instance.Model = model;
            instance.Execute();
            return instance.Output.ToString();
        }

        private static Type Compile(string template, Type modelType)
        {
            var provider = new CSharpCodeProvider();
            var modelName = modelType == typeof(object)
                ? "dynamic"
                : provider.GetTypeOutput(new System.CodeDom.CodeTypeReference(modelType));
            var key = modelName + "\n" + template;
            lock (Compiled)
            {
                Type type;
                if (Compiled.TryGetValue(key, out type)) return type;

                var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
                {
                    DefaultBaseClass = "RazorEngine.Templating.TemplateBase<" + modelName + ">",
                    DefaultClassName = "Template",
                    DefaultNamespace = "RazorEngine.Compiled",
                    GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral")
                };
                foreach (var name in new[] {"System", "System.Linq", "System.Collections.Generic"})
                    host.NamespaceImports.Add(name);
                var generated = new RazorTemplateEngine(host).GenerateCode(new StringReader(template));
                if (!generated.Success)
                    throw new InvalidOperationException(string.Join(Environment.NewLine,
                        generated.ParserErrors.Select(e => e.Message + " " + e.Location)));

                var parameters = new CompilerParameters {GenerateInMemory = true};
                AppDomain.CurrentDomain.Load(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly.GetName());
                parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && a.GetName().Name != "mscorlib")
                    .GroupBy(a => a.GetName().Name).Select(g => g.First().Location).ToArray());
                var results = provider.CompileAssemblyFromDom(parameters, generated.GeneratedCode);
                var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
                if (errors.Count > 0)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, errors.Select(e => e.ErrorText)));
                type = results.CompiledAssembly.GetType("RazorEngine.Compiled.Template");
                Compiled[key] = type;
                return type;
            }
        }
    }
}

namespace RazorEngine.Templating
{
    /// <summary>Base class of a compiled template; Write emits values as they are, unencoded.</summary>
    public abstract class TemplateBase<T>
    {
        internal readonly StringBuilder Output = new StringBuilder();

        public T Model { get; set; }

        public abstract void Execute();

        public void Write(object value)
        {
            Output.Append(value);
        }

        public void WriteLiteral(string value)
        {
            Output.Append(value);
        }

        /// <summary>
        /// An attribute with code in its value: values are Tuple(Tuple(prefix, position),
        /// Tuple(value, position), literal).
        /// </summary>
        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params object[] values)
        {
            Output.Append(prefix.Item1);
            // Each value's prefix and text are written even when the value is null or false, and
            // the literal flag in Item3 is ignored, unlike RazorEngine, which skips null or false
            // values, drops the whole attribute when none remain, and encodes values that are not
            // literal.
            foreach (dynamic value in values)
            {
                Output.Append((object) value.Item1.Item1);
                Output.Append((object) value.Item2.Item1);
            }
            Output.Append(suffix.Item1);
        }
    }
}
