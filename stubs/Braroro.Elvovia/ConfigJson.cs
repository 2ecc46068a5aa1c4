// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// configuration bound from appsettings.json with Newtonsoft.Json.
namespace Braroro.Elvovia.TC.Libs.Config.Json
{
    using System;
    using System.IO;
    using System.Reflection;
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Config;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Newtonsoft.Json.Linq;

    /// <summary>Reads sections of appsettings.json in the AppDomain base directory (never the current directory).</summary>
    public sealed class JsonConfigAdapter
    {
        private readonly JObject root;

        public JsonConfigAdapter(string path = null)
        {
            this.Path = path ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (File.Exists(this.Path))
            {
                this.root = JObject.Parse(File.ReadAllText(this.Path));
            }
            else
            {
                Logger.Warn($"configuration file {this.Path} not found");
                this.root = new JObject();
            }
        }

        public string Path { get; }

        /// <summary>Binds the section named by T's [ConfigSection] (else T's name); null when the section is missing.</summary>
        public T GetSection<T>() where T : class =>
            this.GetSection<T>(typeof(T).GetCustomAttribute<ConfigSectionAttribute>()?.Name ?? typeof(T).Name);

        public T GetSection<T>(string name) where T : class =>
            this.root.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var section) ? section.ToObject<T>() : null;
    }

    public static class JsonConfigDependencyFactoryExtensions
    {
        /// <summary>Registers the JsonConfigAdapter that RegisterConfig and the other modules read their sections with.</summary>
        public static IDependencyFactory UseJsonConfigAdapter(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f => f.RegisterInstance(new JsonConfigAdapter()));

        /// <summary>Binds TClass's [ConfigSection] section and registers the instance as TInterface.</summary>
        public static IDependencyFactory RegisterConfig<TInterface, TClass>(this IDependencyFactory dependencyFactory)
            where TClass : class, TInterface
        {
            var adapter = dependencyFactory.Resolve<JsonConfigAdapter>();
            var config = adapter.GetSection<TClass>()
                ?? throw new InvalidOperationException($"section for {typeof(TClass).Name} is missing from {adapter.Path}");
            return dependencyFactory.RegisterInstance<TInterface>(config);
        }
    }
}
