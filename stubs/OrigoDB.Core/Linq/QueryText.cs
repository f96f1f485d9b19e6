// Stand-in for the OrigoDB.Core engine library (no registry serves it): a query given as C# text,
// compiled at run time and run against the engine's model.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CSharp;

namespace OrigoDB.Core.Linq
{
    public static class QueryText
    {
        private static readonly Dictionary<string, Func<Model, object[], object>> Compiled =
            new Dictionary<string, Func<Model, object[], object>>();

        /// <summary>
        /// Runs query, a C# expression in which "model" is the model (of modelType) and arg0, arg1…
        /// are the arguments, typed as their values are. Returns the expression's value.
        /// </summary>
        public static object Execute(this Engine engine, Type modelType, string query, params object[] args)
        {
            var run = Compile(modelType, query, args);
            return engine.Execute<Model, object>(m => run(m, args));
        }

        private static Func<Model, object[], object> Compile(Type modelType, string query, object[] args)
        {
            var code = new StringBuilder("using System; using System.Linq; using System.Collections.Generic;\n");
            code.Append("public static class QueryTextRunner { public static object Run(OrigoDB.Core.Model m, object[] args) {\n");
            code.AppendFormat("var model = ({0}) m;\n", TypeName(modelType));
            for (int i = 0; i < args.Length; i++)
                code.AppendFormat("var arg{0} = ({1}) args[{0}];\n", i, args[i] == null ? "object" : TypeName(args[i].GetType()));
            code.AppendFormat("return (object)({0}\n);\n}} }}", query);
            var source = code.ToString();

            lock (Compiled)
            {
                Func<Model, object[], object> run;
                if (Compiled.TryGetValue(source, out run)) return run;

                var parameters = new CompilerParameters {GenerateInMemory = true};
                parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && a.GetName().Name != "mscorlib")
                    .GroupBy(a => a.GetName().Name).Select(g => g.First().Location).ToArray());
                var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
                var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
                if (errors.Count > 0)
                    throw new ArgumentException(string.Join(Environment.NewLine, errors.Select(e => e.ErrorText)));
                var method = results.CompiledAssembly.GetType("QueryTextRunner").GetMethod("Run");
                run = (Func<Model, object[], object>) Delegate.CreateDelegate(typeof(Func<Model, object[], object>), method);
                Compiled[source] = run;
                return run;
            }
        }

        private static string TypeName(Type type)
        {
            return new CSharpCodeProvider().GetTypeOutput(new System.CodeDom.CodeTypeReference(type));
        }
    }
}
