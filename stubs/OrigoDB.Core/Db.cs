// Stand-in for the OrigoDB.Core engine library (no registry serves it): an embedded engine behind
// a proxy of the model, whose void methods run as journaled commands and others as queries.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization.Formatters.Binary;

namespace OrigoDB.Core
{
    public static class Db
    {
        /// <summary>connectionString: "mode=embedded;location=DIR".</summary>
        public static T For<T>(string connectionString) where T : Model
        {
            var settings = connectionString.Split(';').Select(p => p.Split(new[] {'='}, 2))
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p.Length > 1 ? p[1].Trim() : "");
            // Only the location setting is read: mode is ignored, so every call opens an embedded
            // engine. OrigoDB itself can also connect to a remote server when mode=remote.
            var engine = Engine.LoadOrCreate(settings["location"], typeof(T));
            return (T) new ModelProxy(engine, typeof(T)).GetTransparentProxy();
        }

        private class ModelProxy : RealProxy
        {
            private readonly Engine _engine;

            public ModelProxy(Engine engine, Type type) : base(type)
            {
                _engine = engine;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage) message;
                var method = (MethodInfo) call.MethodBase;
                try
                {
                    object result = method.ReturnType == typeof(void)
                        ? _engine.Execute(new ProxyCommand {MethodName = method.Name, Arguments = call.Args})
                        : Copy(_engine.Execute<Model, object>(m => method.Invoke(m, call.Args)));
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e)
                {
                    return new ReturnMessage(e.InnerException, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }

        /// <summary>A query's result is a copy, so changing it leaves the model as it was.</summary>
        private static object Copy(object result)
        {
            if (result == null || !result.GetType().IsSerializable) return result;
            var buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, result);
            buffer.Position = 0;
            return new BinaryFormatter().Deserialize(buffer);
        }

        [Serializable]
        private class ProxyCommand : Command
        {
            public string MethodName { get; set; }
            public object[] Arguments { get; set; }

            public override object Execute(Model model)
            {
                var method = model.GetType().GetMethods()
                    .Single(m => m.Name == MethodName && m.GetParameters().Length == Arguments.Length);
                return method.Invoke(model, Arguments);
            }
        }
    }
}
