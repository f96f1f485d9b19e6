using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace OrigoDB.Enterprise.Networking
{
    /// <summary>
    /// Limits what a peer's bytes may construct: types of the libraries the program has loaded itself
    /// (OrigoDB and the model libraries of its dbs) and, of the framework, only plain data: primitives,
    /// strings, System value types, collections, string comparers and exceptions. Any other type is refused.
    /// </summary>
    internal class MessageBinder : SerializationBinder
    {
        private static readonly string[] FrameworkAssemblies = {"mscorlib", "System", "System.Core"};

        public override Type BindToType(string assemblyName, string typeName)
        {
            var name = new AssemblyName(assemblyName).Name;
            if (FrameworkAssemblies.Contains(name))
            {
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && IsPlainData(type)) return type;
            }
            else if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name && !a.GlobalAssemblyCache))
            {
                return null; // the formatter's own binding
            }
            throw new SerializationException("A message may not hold " + typeName + ", " + assemblyName);
        }

        private static bool IsPlainData(Type type)
        {
            if (type.IsArray) return IsPlainData(type.GetElementType());
            return type.IsPrimitive || type.IsEnum || type == typeof(string)
                   || type.IsValueType && type.Namespace == "System"
                   || type.Namespace == "System.Collections" || type.Namespace == "System.Collections.Generic"
                   || typeof(StringComparer).IsAssignableFrom(type) || typeof(Exception).IsAssignableFrom(type);
        }
    }
}
