// Stand-in for the Nancy web framework (no registry serves it): requests, responses and the
// dynamic values that forms, queries and route captures read as.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Nancy
{
    public class Url
    {
        public string Path { get; set; }
    }

    public class HttpFile
    {
        public string Name { get; set; }
        public Stream Value { get; set; }
    }

    public class Request
    {
        public Request()
        {
            Form = new DynamicDictionary();
            Query = new DynamicDictionary();
            Files = new List<HttpFile>();
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Cookies = new Dictionary<string, string>();
            Body = new MemoryStream();
            Session = new Session.Session();
        }

        public string Method { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// The Url here carries only Path, copied from Request.Path; in Nancy, Url also holds the
        /// scheme, host name, port, base path and query.
        /// </summary>
        public Url Url { get { return new Url {Path = Path}; } }
        public dynamic Form { get; set; }
        public dynamic Query { get; set; }
        public IEnumerable<HttpFile> Files { get; set; }
        public Stream Body { get; set; }
        public string UserHostAddress { get; set; }
        public IDictionary<string, string> Headers { get; private set; }
        public IDictionary<string, string> Cookies { get; private set; }
        public Session.Session Session { get; set; }
    }

    public class Response
    {
        public Response()
        {
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/html; charset=utf-8";
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Contents = stream => { };
        }

        public HttpStatusCode StatusCode { get; set; }
        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public Action<Stream> Contents { get; set; }

        public static implicit operator Response(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            return new Response {Contents = stream => stream.Write(bytes, 0, bytes.Length)};
        }

        internal byte[] GetBytes()
        {
            var buffer = new MemoryStream();
            Contents(buffer);
            return buffer.ToArray();
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
        internal Bootstrapper.NancyInternalConfiguration Configuration { get; set; }
    }

    /// <summary>Form, query and route values by name, case-insensitive; a missing name reads as an empty value.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { object value; return _values.TryGetValue(name, out value) ? value : null; }
            set { _values[name] = value; }
        }

        public IEnumerable<string> Keys { get { return _values.Keys; } }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = new DynamicDictionaryValue(this[binder.Name]);
            return true;
        }

    }

    /// <summary>A form, query or route value: equal to null when absent, converting to string, bool and other types.</summary>
    public class DynamicDictionaryValue : DynamicObject
    {
        private readonly object _value;

        public DynamicDictionaryValue(object value)
        {
            _value = value;
        }

        public static implicit operator string(DynamicDictionaryValue value)
        {
            return value == null || value._value == null ? null : value._value.ToString();
        }

        public static implicit operator bool(DynamicDictionaryValue value)
        {
            if (value == null || value._value == null) return false;
            if (value._value is bool) return (bool) value._value;
            var text = value._value.ToString().Trim();
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator ==(DynamicDictionaryValue value, object other)
        {
            var present = !ReferenceEquals(value, null) && value._value != null;
            if (other == null) return !present;
            return present && value._value.ToString() == other.ToString();
        }

        public static bool operator !=(DynamicDictionaryValue value, object other)
        {
            return !(value == other);
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            return _value == null ? 0 : _value.GetHashCode();
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            var type = Nullable.GetUnderlyingType(binder.Type) ?? binder.Type;
            if (_value == null || type.IsInstanceOfType(_value)) result = _value;
            else if (type.IsEnum) result = Enum.Parse(type, _value.ToString(), true);
            else result = Convert.ChangeType(_value, type);
            return true;
        }

        public override string ToString()
        {
            return _value == null ? null : _value.ToString();
        }
    }

    public interface IResponseFormatter
    {
        Response AsRedirect(string location, Responses.RedirectResponse.RedirectType type = Responses.RedirectResponse.RedirectType.SeeOther);
        Response AsJson(object model);
    }

    internal class ResponseFormatter : IResponseFormatter
    {
        public Response AsRedirect(string location, Responses.RedirectResponse.RedirectType type = Responses.RedirectResponse.RedirectType.SeeOther)
        {
            return new Responses.RedirectResponse(location, type);
        }

        public Response AsJson(object model)
        {
            Response response = JsonConvert.SerializeObject(model);
            response.ContentType = "application/json; charset=utf-8";
            return response;
        }
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public enum RedirectType { Permanent, Temporary, SeeOther }

        public RedirectResponse(string location, RedirectType type = RedirectType.SeeOther)
        {
            StatusCode = type == RedirectType.Permanent ? HttpStatusCode.MovedPermanently
                : type == RedirectType.Temporary ? HttpStatusCode.TemporaryRedirect : HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }

    /// <summary>Serves the resource resourcePath + "." + name of assembly, or 404.</summary>
    public class EmbeddedFileResponse : Response
    {
        public EmbeddedFileResponse(System.Reflection.Assembly assembly, string resourcePath, string name)
        {
            var stream = assembly.GetManifestResourceStream(resourcePath + "." + name);
            if (stream == null)
            {
                StatusCode = HttpStatusCode.NotFound;
                return;
            }
            ContentType = System.Web.MimeMapping.GetMimeMapping(name);
            Contents = output => { using (stream) stream.CopyTo(output); };
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    /// <summary>A rendered view.</summary>
    public class Negotiator : Response
    {
    }
}

namespace Nancy.Extensions
{
    public static class RequestExtensions
    {
        public static bool IsAjaxRequest(this Request request)
        {
            string value;
            return request.Headers.TryGetValue("X-Requested-With", out value) && value == "XMLHttpRequest";
        }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string text)
        {
            return WebUtility.UrlDecode(text);
        }
    }
}
