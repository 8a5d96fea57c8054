// Replacement for Unosquare.Labs.EmbedIO, which no registry here serves: the members that
// SCardReadService and RestApi call, over System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Unosquare.Labs.EmbedIO.Log
{
    public interface ILog
    {
        void InfoFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
        void DebugFormat(string format, params object[] args);
    }
}

namespace Unosquare.Labs.EmbedIO
{
    public enum HttpVerbs
    {
        Get
    }

    /// <summary>
    /// Handles the requests whose path and verb it has a handler for. A handler returns true when
    /// it has answered; the modules after it are then skipped.
    /// </summary>
    public abstract class WebModuleBase
    {
        private readonly Dictionary<string, Func<HttpListenerContext, bool>> handlers = new Dictionary<string, Func<HttpListenerContext, bool>>();

        public void AddHandler(string path, HttpVerbs verb, Func<HttpListenerContext, bool> handler)
        {
            handlers[verb.ToString().ToUpperInvariant() + " " + path] = handler;
        }

        public virtual bool Handle(HttpListenerContext context)
        {
            return handlers.TryGetValue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, out var handler) && handler(context);
        }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<WebModuleBase> modules = new List<WebModuleBase>();

        public WebServer(string urlPrefix)
        {
            listener.Prefixes.Add(urlPrefix);
        }

        public void RegisterModule(WebModuleBase module)
        {
            modules.Add(module);
        }

        /// <summary>
        /// Starts listening at once, then serves each request on a task of its own until Dispose.
        /// </summary>
        public Task RunAsync()
        {
            listener.Start();
            return Task.Run(() =>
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
                    Task.Run(() => Serve(context));
                }
            });
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                if (!modules.Any(module => module.Handle(context)))
                    context.Response.StatusCode = 404;
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}

namespace Unosquare.Labs.EmbedIO.Modules
{
    /// <summary>
    /// Gives each client a session cookie.
    /// </summary>
    public class LocalSessionModule : WebModuleBase
    {
        public const string CookieName = "__session";

        public override bool Handle(HttpListenerContext context)
        {
            if (context.Request.Cookies[CookieName] == null)
                context.Response.SetCookie(new Cookie(CookieName, Guid.NewGuid().ToString("N"), "/"));
            return false;
        }
    }

    /// <summary>
    /// Adds the CORS headers to the answers for the origins given ("*" all, else a comma-separated
    /// list), and answers the OPTIONS preflight itself.
    /// </summary>
    public class CorsModule : WebModuleBase
    {
        private readonly string origins, headers, methods;

        public CorsModule(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public override bool Handle(HttpListenerContext context)
        {
            string origin = context.Request.Headers["Origin"];
            if (origins == "*" || origins.Split(',').Select(o => o.Trim()).Contains(origin))
            {
                context.Response.AddHeader("Access-Control-Allow-Origin", origins == "*" ? origins : origin);
                context.Response.AddHeader("Access-Control-Allow-Headers", headers);
                context.Response.AddHeader("Access-Control-Allow-Methods", methods);
            }
            return context.Request.HttpMethod == "OPTIONS";
        }
    }
}
