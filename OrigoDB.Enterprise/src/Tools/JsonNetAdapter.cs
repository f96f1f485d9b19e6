/*
 * Wraps parsed JSON dictionaries for dynamic access: JsonObject answers member reads from its
 * dictionary, and JsonArray turns a collection of dictionaries into JsonObjects that can be
 * enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace OrigoDB.Enterprise.Tools
{
    public class InvalidJsonException : Exception
    {
        public InvalidJsonException(string message) : base(message)
        {
        }
    }

    public interface IJson
    {
    }

    /// <summary>A JSON object whose members read as dynamic members.</summary>
    public class JsonObject : DynamicObject, IJson
    {
        private readonly IDictionary<string, object> _values;

        public JsonObject(IDictionary<string, object> values)
        {
            _values = values;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // An absent key returns false, so a dynamic member read throws rather than yielding
            // null.
            return _values.TryGetValue(binder.Name, out result);
        }
    }

    public class JsonArray : DynamicObject, IEnumerable, IJson
    {
        private readonly List<IJson> _collection;

        public JsonArray(ICollection<object> collection)
        {
            _collection = new List<IJson>(collection.Count);
            // Cast throws InvalidCastException for any element that is not a string-keyed
            // dictionary, such as a nested array or a number.
            foreach (IDictionary<string, object> v in collection.Cast<IDictionary<string, object>>())
            {
                _collection.Add(new JsonObject(v));
            }
        }


        public IEnumerator GetEnumerator()
        {
            return _collection.GetEnumerator();
        }
    }
}
