/*
 * Accepts HTTP requests on one listener prefix and hands each to a RequestHandler chosen by the
 * rest of its path. The constructor starts the listener and the accept loop at once, so a request
 * that comes before its RegisterHandler call gets 404, and the concurrent map lets registration
 * run alongside serving. Serve closes the response after a handler returns or throws, and Dispose
 * ends the loop by closing the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Analytics.LocalRunServer
{
    /// <summary>
    /// Serve ignores the result and errorMessage, so a handler writes its own response; one that
    /// writes nothing is closed with status 200 and an empty body.
    /// </summary>
    public delegate bool RequestHandler(string suffix, HttpListenerContext context, out string errorMessage);

    /// <summary>
    /// Serves the requests under one prefix, each on its own task, by the handler registered for
    /// the path after basePath, slashes trimmed.
    /// </summary>
    public class HttpHandler : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, RequestHandler> _handlers = new ConcurrentDictionary<string, RequestHandler>(StringComparer.OrdinalIgnoreCase);
        private readonly string _basePath;

        public HttpHandler(string uriPrefix, string basePath)
        {
            // Trimmed so that "/api/" and "api" match alike; an empty basePath lets every path
            // through, whole, as the suffix.
            _basePath = basePath.Trim('/');
            _listener.Prefixes.Add(uriPrefix);
            _listener.Start();
            Task.Run(Listen);
        }

        public void RegisterHandler(string suffix, RequestHandler handler)
        {
            // Keys are trimmed and compared without case, so registering "Jobs/" replaces an
            // earlier "jobs".
            _handlers[suffix.Trim('/')] = handler;
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stopped by Dispose.
                    return;
                }
                // Not awaited, so the loop takes the next request while this one is served.
                var _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                // For basePath "api" and the URL path "/api/jobs/", path is "api/jobs" and suffix
                // is "jobs"; a path outside basePath gives null.
                var suffix = path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase) ? path.Substring(_basePath.Length).Trim('/') : null;
                RequestHandler handler;
                string errorMessage;
                if (suffix == null || !_handlers.TryGetValue(suffix, out handler))
                {
                    CreateTextualResponse(context.Response, (int)HttpStatusCode.NotFound, "Not found: " + context.Request.Url.AbsolutePath);
                    return;
                }
                handler(suffix, context, out errorMessage);
            }
            catch (Exception)
            {
                // A handler that throws leaves the answer to the close below.
            }
            try
            {
                context.Response.Close();
            }
            catch (Exception)
            {
                // Already answered and closed.
            }
        }

        public static string GetTextualRequestBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        public static void CreateTextualResponse(HttpListenerResponse response, int statusCode, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            response.StatusCode = statusCode;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
