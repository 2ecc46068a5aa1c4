// Replacement for EmbedIO as GenetecVideoManager uses it, on System.Net.HttpListener.
// This file: EmbedIO.WebServer, HttpVerbs and EmbedIO.Routing.RouteAttribute.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.WebApi;

namespace EmbedIO
{
    public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

    /// <summary>Serves its Web API modules on one HttpListener URL prefix, each request on its own task.</summary>
    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<WebApiModule> modules = new List<WebApiModule>();

        public WebServer(string urlPrefix)
        {
            this.listener.Prefixes.Add(urlPrefix.EndsWith("/") ? urlPrefix : urlPrefix + "/");
        }

        public WebServer WithWebApi(string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule(baseRoute);
            configure?.Invoke(module);
            this.modules.Add(module);
            return this;
        }

        /// <summary>Listens until the token is cancelled, then stops listening.</summary>
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            this.listener.Start();
            using (cancellationToken.Register(() => { try { this.listener.Stop(); } catch (ObjectDisposedException) { } }))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await this.listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (cancellationToken.IsCancellationRequested || !this.listener.IsListening)
                    {
                        break;
                    }

                    _ = Task.Run(() => this.HandleAsync(context));
                }
            }

            if (this.listener.IsListening) this.listener.Stop();
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            int status = 404;
            string body = "{\"error\":\"Not found\"}";
            try
            {
                foreach (var module in this.modules)
                {
                    var answer = await module.TryHandleAsync(context.Request).ConfigureAwait(false);
                    if (answer != null)
                    {
                        (status, body) = (200, answer);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                (status, body) = (500, Newtonsoft.Json.JsonConvert.SerializeObject(new { error = ex.Message }));
            }

            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is System.IO.IOException)
            {
                // the client went away
            }
        }

        public void Dispose()
        {
            ((IDisposable)this.listener).Dispose();
        }
    }
}

namespace EmbedIO.Routing
{
    /// <summary>Binds a controller method to a verb and a path template such as "/video/stop/{userID}/{fileName}".</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            // This stub stores the route text without any check, whereas EmbedIO parses the route
            // when the attribute is built and rejects one that is not valid.
            this.Verb = verb;
            this.Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}
