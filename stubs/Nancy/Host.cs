// Stand-in for Nancy's self host (no registry serves it): serves a bootstrapper's modules over
// HttpListener, a new module per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Nancy.Bootstrapper;

namespace Nancy.Hosting.Self
{
    public class NancyHost
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly Uri _baseUri;
        private readonly List<Route> _routes = new List<Route>();
        private HttpListener _listener;

        public NancyHost(DefaultNancyBootstrapper bootstrapper, Uri baseUri)
        {
            _bootstrapper = bootstrapper;
            _baseUri = baseUri;
        }

        /// <summary>Starts serving; throws HttpListenerException when the address cannot be taken.</summary>
        public void Start()
        {
            _bootstrapper.Initialise();
            foreach (var registration in _bootstrapper.ModuleRegistrations)
            {
                var module = (NancyModule) Activator.CreateInstance(registration.ModuleType);
                // Only Get and Post routes are collected here. Nancy modules also route Put,
                // Delete, Patch, Options and Head.
                foreach (var builder in new[] {Tuple.Create("GET", module.Get), Tuple.Create("POST", module.Post)})
                    foreach (var route in builder.Item2.Routes)
                        _routes.Add(new Route(builder.Item1, registration.ModuleType, module.ModulePath, route.Key));
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add(_baseUri.ToString());
            try
            {
                _listener.Start();
            }
            catch (SocketException e)
            {
                throw new HttpListenerException(e.ErrorCode, e.Message);
            }
            var listener = _listener;
            new Thread(() => Listen(listener)) {IsBackground = true}.Start();
        }

        public void Stop()
        {
            if (_listener == null) return;
            _listener.Close();
            _listener = null;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext listenerContext)
        {
            var context = new NancyContext {Configuration = _bootstrapper.Configuration};
            try
            {
                context.Request = RequestReader.Read(listenerContext.Request);
                // Static content conventions always get "/" as the root path here, whereas Nancy
                // passes the root path from its root path provider. Here the application's
                // BeforeRequest hooks also run before static content.
                context.Response = _bootstrapper.Pipelines.BeforeRequest.Invoke(context)
                                   ?? _bootstrapper.Conventions.StaticContentsConventions.Select(c => c(context, "/")).FirstOrDefault(r => r != null)
                                   ?? Dispatch(context);
                _bootstrapper.Pipelines.AfterRequest.Invoke(context);
            }
            catch (Exception e)
            {
                context.Response = ErrorResponse(e);
            }
            Write(context.Response, listenerContext.Response);
        }

        private Response Dispatch(NancyContext context)
        {
            var segments = Route.Split(context.Request.Path);
            var matches = _routes.Where(r => r.Matches(segments)).ToList();
            // The method must equal GET or POST exactly, so a HEAD request gets 405 here. Nancy
            // answers HEAD from the GET routes.
            var route = matches.Where(r => r.Method == context.Request.Method).OrderByDescending(r => r.Literals).FirstOrDefault();
            if (route == null)
                return new Response {StatusCode = matches.Any() ? HttpStatusCode.MethodNotAllowed : HttpStatusCode.NotFound};

            var module = (NancyModule) Activator.CreateInstance(route.ModuleType);
            module.Context = context;
            var response = module.Before.Invoke(context);
            if (response == null)
            {
                var builder = route.Method == "GET" ? module.Get : module.Post;
                var handler = builder.Routes.First(r => r.Key == route.Path).Value;
                var result = (object) handler(route.Capture(segments));
                response = result as Response ?? (Response) Convert.ToString(result);
            }
            context.Response = response;
            module.After.Invoke(context);
            return context.Response;
        }

        private static Response ErrorResponse(Exception e)
        {
            var text = StaticConfiguration.DisableErrorTraces ? e.Message : e.ToString();
            Response response = "<html><body><h1>500 Internal Server Error</h1><pre>" + WebUtility.HtmlEncode(text) + "</pre></body></html>";
            response.StatusCode = HttpStatusCode.InternalServerError;
            return response;
        }

        private static void Write(Response response, HttpListenerResponse output)
        {
            try
            {
                var bytes = response.GetBytes();
                output.StatusCode = (int) response.StatusCode;
                output.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                    output.AddHeader(header.Key, header.Value);
                output.ContentLength64 = bytes.Length;
                output.OutputStream.Write(bytes, 0, bytes.Length);
                output.Close();
            }
            catch (Exception)
            {
                output.Abort();
            }
        }

        private class Route
        {
            private readonly string[] _segments;

            public Route(string method, Type moduleType, string modulePath, string path)
            {
                Method = method;
                ModuleType = moduleType;
                Path = path;
                _segments = Split(modulePath).Concat(Split(path)).ToArray();
                Literals = _segments.Count(s => !s.StartsWith("{"));
            }

            public string Method { get; private set; }
            public Type ModuleType { get; private set; }
            public string Path { get; private set; }
            public int Literals { get; private set; }

            public static string[] Split(string path)
            {
                return path.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            }

            public bool Matches(string[] segments)
            {
                return segments.Length == _segments.Length && _segments.Zip(segments, (pattern, segment) =>
                    pattern.StartsWith("{") || string.Equals(pattern, segment, StringComparison.OrdinalIgnoreCase)).All(m => m);
            }

            public DynamicDictionary Capture(string[] segments)
            {
                var captures = new DynamicDictionary();
                for (int i = 0; i < segments.Length; i++)
                    if (_segments[i].StartsWith("{")) captures[_segments[i].Trim('{', '}')] = segments[i];
                return captures;
            }
        }
    }

    /// <summary>Turns an HttpListenerRequest into a Request: query, urlencoded and multipart forms, files, cookies.</summary>
    internal static class RequestReader
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public static Request Read(HttpListenerRequest source)
        {
            var request = new Request
            {
                Method = source.HttpMethod.ToUpperInvariant(),
                Path = Uri.UnescapeDataString(source.Url.AbsolutePath),
                UserHostAddress = source.RemoteEndPoint.Address.ToString()
            };
            foreach (string name in source.Headers.AllKeys) request.Headers[name] = source.Headers[name];
            foreach (Cookie cookie in source.Cookies) request.Cookies[cookie.Name] = cookie.Value;
            ReadPairs(source.Url.Query.TrimStart('?'), request.Query);

            var body = new MemoryStream();
            if (source.HasEntityBody) source.InputStream.CopyTo(body);
            request.Body = body;
            var contentType = source.ContentType ?? "";
            if (contentType.StartsWith("application/x-www-form-urlencoded"))
                ReadPairs(Encoding.UTF8.GetString(body.ToArray()), request.Form);
            else if (contentType.StartsWith("multipart/form-data"))
                ReadMultipart(Latin1.GetString(body.ToArray()), contentType, request);
            body.Position = 0;
            return request;
        }

        private static void ReadPairs(string text, DynamicDictionary values)
        {
            foreach (var pair in text.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] {'='}, 2)))
                values[WebUtility.UrlDecode(pair[0])] = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
        }

        private static void ReadMultipart(string body, string contentType, Request request)
        {
            var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"');
            var files = new List<HttpFile>();
            foreach (var part in body.Split(new[] {boundary}, StringSplitOptions.None).Skip(1))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                var headers = part.Substring(0, split);
                var content = part.Substring(split + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                var name = HeaderValue(headers, "name");
                var fileName = HeaderValue(headers, "filename");
                // Uploaded files get only Name and Value here. Nancy's HttpFile also carries the
                // part's content type and its form field key.
                if (fileName == null)
                    ((DynamicDictionary) request.Form)[name] = Encoding.UTF8.GetString(Latin1.GetBytes(content));
                else if (fileName.Length > 0)
                    files.Add(new HttpFile
                    {
                        Name = Encoding.UTF8.GetString(Latin1.GetBytes(fileName)),
                        Value = new MemoryStream(Latin1.GetBytes(content))
                    });
            }
            request.Files = files;
        }

        private static string HeaderValue(string headers, string key)
        {
            var marker = " " + key + "=\"";
            var start = headers.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            start += marker.Length;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }
    }
}
