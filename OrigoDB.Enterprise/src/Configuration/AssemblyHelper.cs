using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OrigoDB.Core;

namespace OrigoDB.Enterprise.Configuration
{
    /// <summary>Loads model libraries from their files, keeping their locations.</summary>
    public static class AssemblyHelper
    {
        static AssemblyHelper()
        {
            // a library loaded from a file resolves by name too, so journals and messages deserialize
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.FullName == args.Name || a.GetName().Name == args.Name);
        }

        public static Assembly LoadAssembly(string path)
        {
            return Assembly.LoadFrom(path);
        }

        /// <summary>Full names of the non-abstract types in the library at path that derive from baseType.</summary>
        public static List<string> GetTypesFromAssembly(string path, Type baseType)
        {
            return LoadAssembly(path).GetTypes().Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract)
                .Select(t => t.FullName).ToList();
        }
    }

    public static class EngineFactory
    {
        /// <summary>The engine of the configured model at the db's location, with its engine configuration if one is set.</summary>
        public static Engine CreateOrLoadEngine(DbConfiguration config)
        {
            var modelType = AssemblyHelper.LoadAssembly(config.AssemblyPath).GetType(config.ModelType, true);
            EngineConfiguration configuration = null;
            if (!string.IsNullOrEmpty(config.ConfigurationType))
                configuration = (EngineConfiguration) AssemblyHelper
                    .LoadAssembly(Path.Combine(config.BinLocation, config.ConfigurationAssembly))
                    .CreateInstance(config.ConfigurationType);
            return Engine.LoadOrCreate(config.Location, modelType, configuration);
        }
    }
}
