// Replacement for EmbedIO as GenetecVideoManager uses it, on System.Net.HttpListener and Newtonsoft.Json.
// This file: EmbedIO.WebApi.WebApiModule and WebApiController: route matching, parameter conversion, JSON answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using EmbedIO.Routing;
using Newtonsoft.Json;

namespace EmbedIO.WebApi
{
    /// <summary>Base of the controllers; a new instance answers each request.</summary>
    public abstract class WebApiController
    {
    }

    /// <summary>Answers requests below its base route with the Route-marked methods of its controllers.</summary>
    public class WebApiModule
    {
        private readonly string[] baseSegments;
        private readonly List<Route> routes = new List<Route>();

        public WebApiModule(string baseRoute)
        {
            this.BaseRoute = baseRoute ?? "/";
            this.baseSegments = Split(this.BaseRoute);
        }

        public string BaseRoute { get; }

        public WebApiModule WithController<T>()
            where T : WebApiController, new()
        {
            foreach (var method in typeof(T).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var attribute in method.GetCustomAttributes<RouteAttribute>())
                {
                    // Each request gets a new T through its parameterless constructor. The base
                    // class is empty in this stub, unlike EmbedIO's WebApiController, which gives
                    // a controller HttpContext, Request and Response, so a controller here sees
                    // only its route parameters.
                    this.routes.Add(new Route(attribute.Verb, Split(attribute.Route), method, () => new T()));
                }
            }

            return this;
        }

        /// <summary>The JSON answer, or null when no route matches (or a parameter does not convert).</summary>
        internal async Task<string> TryHandleAsync(HttpListenerRequest request)
        {
            var rawPath = request.RawUrl ?? "/";
            int query = rawPath.IndexOfAny(new[] { '?', '#' });
            if (query >= 0) rawPath = rawPath.Substring(0, query);
            if (rawPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rawPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                rawPath = new Uri(rawPath).AbsolutePath;
            }

            var segments = Split(rawPath);
            if (segments.Length < this.baseSegments.Length
                || !this.baseSegments.SequenceEqual(segments.Take(this.baseSegments.Length), StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            segments = segments.Skip(this.baseSegments.Length).Select(Uri.UnescapeDataString).ToArray();
            foreach (var route in this.routes)
            {
                if (!route.Matches(request.HttpMethod, segments, out var arguments)) continue;

                object result;
                try
                {
                    result = route.Method.Invoke(route.Create(), arguments);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    var resultProperty = task.GetType().GetProperty("Result");
                    result = route.Method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
                }

                // This stub serializes results with Newtonsoft.Json, whereas EmbedIO's default
                // response serializer uses Swan's JSON formatter, so property names and value
                // formats can differ.
                return JsonConvert.SerializeObject(result);
            }

            return null;
        }

        private static string[] Split(string path) =>
            (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        private sealed class Route
        {
            private readonly HttpVerbs verb;
            private readonly string[] template;
            private readonly ParameterInfo[] parameters;

            public Route(HttpVerbs verb, string[] template, MethodInfo method, Func<WebApiController> create)
            {
                this.verb = verb;
                this.template = template;
                this.Method = method;
                this.Create = create;
                this.parameters = method.GetParameters();
            }

            public MethodInfo Method { get; }

            public Func<WebApiController> Create { get; }

            public bool Matches(string httpMethod, string[] segments, out object[] arguments)
            {
                arguments = null;
                if (segments.Length != this.template.Length) return false;
                if (this.verb != HttpVerbs.Any && !string.Equals(this.verb.ToString(), httpMethod, StringComparison.OrdinalIgnoreCase)) return false;

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < segments.Length; i++)
                {
                    var part = this.template[i];
                    if (part.Length > 1 && part[0] == '{' && part[part.Length - 1] == '}')
                    {
                        values[part.Substring(1, part.Length - 2).TrimEnd('?')] = segments[i];
                    }
                    else if (!string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                var args = new object[this.parameters.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    var p = this.parameters[i];
                    if (!values.TryGetValue(p.Name, out var text))
                    {
                        if (!p.HasDefaultValue) return false;
                        args[i] = p.DefaultValue;
                        continue;
                    }

                    if (!TryConvert(text, p.ParameterType, out args[i])) return false;
                }

                arguments = args;
                return true;
            }

            private static bool TryConvert(string text, Type type, out object value)
            {
                value = null;
                var target = Nullable.GetUnderlyingType(type) ?? type;
                try
                {
                    if (target.IsEnum) value = Enum.Parse(target, text, true);
                    else if (target == typeof(Guid)) value = Guid.Parse(text);
                    else value = Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                {
                    return false;
                }
            }
        }
    }
}
