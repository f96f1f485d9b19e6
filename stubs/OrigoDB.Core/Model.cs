// Stand-in for the OrigoDB.Core engine library (no registry serves it): the model, command and
// query base classes that a user's model library derives from.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OrigoDB.Enterprise")]

namespace OrigoDB.Core
{
    /// <summary>The in-memory model; the engine holds one instance per location.</summary>
    [Serializable]
    public abstract class Model : MarshalByRefObject
    {
        /// <summary>Called by the engine once the model is rebuilt from disk.</summary>
        protected internal virtual void SnapshotRestored() { }
    }

    /// <summary>Changes the model; the engine journals each command it executes.</summary>
    [Serializable]
    public abstract class Command
    {
        public abstract object Execute(Model model);
    }

    /// <summary>Reads the model; never journaled.</summary>
    [Serializable]
    public abstract class Query
    {
        public abstract object Execute(Model model);
    }

    /// <summary>Settings of an engine; a model library may derive its own.</summary>
    public class EngineConfiguration
    {
    }
}
