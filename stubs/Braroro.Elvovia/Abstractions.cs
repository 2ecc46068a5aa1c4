// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// the abstractions (config attribute, service hosting, crypter, clock, logging, helpers).
namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    using System;
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Util;
    using Braroro.Elvovia.TC.Libs.Config.Json;

    /// <summary>New unique identifiers.</summary>
    public static class UidGenerator
    {
        /// <summary>Gets a new unique string (a Guid, 32 lower-case hex digits without dashes).</summary>
        public static string New => Guid.NewGuid().ToString("N");
    }

    public static class AbstractionsDependencyFactoryExtensions
    {
        /// <summary>Registers ICrypter (AES, key and IV from the "Crypter" section).</summary>
        public static IDependencyFactory UseAbstractions(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f => f.RegisterSingleton<ICrypter>(
                d => new Crypter(d.Resolve<JsonConfigAdapter>().GetSection<CrypterConfig>())));
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    using System;

    /// <summary>Names the appsettings.json section a config class is bound from.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ConfigSectionAttribute : Attribute
    {
        public ConfigSectionAttribute(string name) => this.Name = name;

        public string Name { get; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    using System;
    using System.Threading;
    using Braroro.Elvovia.Libs.DependencyInjection;

    /// <summary>A background service started by StartServices; it stops when the token is cancelled.</summary>
    public interface IHostedService
    {
        void Start(CancellationToken cancellationToken);
    }

    public static class ServiceHostingExtensions
    {
        /// <summary>Starts every registered IHostedService (e.g. the message broker's receiving loop).</summary>
        public static IDependencyFactory StartServices(this IDependencyFactory dependencyFactory, CancellationToken cancellationToken)
        {
            if (!dependencyFactory.IsInitialized)
            {
                throw new InvalidOperationException("Initialize() must run before StartServices().");
            }

            foreach (var service in dependencyFactory.ResolveAll<IHostedService>())
            {
                service.Start(cancellationToken);
            }

            return dependencyFactory;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Braroro.Elvovia.TC.Libs.Abstractions.Config;

    /// <summary>Decrypts secrets kept encrypted in the configuration.</summary>
    public interface ICrypter
    {
        string Decrypt(string value);
    }

    /// <summary>The "Crypter" section: AES key (64 hex digits for AES-256) and IV (32 hex digits).</summary>
    [ConfigSection("Crypter")]
    public class CrypterConfig
    {
        public string Key { get; set; }

        public string IV { get; set; }
    }

    /// <summary>
    /// AES-CBC with PKCS7 padding; input Base64, output UTF-8. Same as
    /// <c>printf %s 'secret' | openssl enc -aes-256-cbc -K KEYHEX -iv IVHEX -base64 -A</c>.
    /// </summary>
    public sealed class Crypter : ICrypter
    {
        private readonly CrypterConfig config;

        public Crypter(CrypterConfig config) => this.config = config;

        public string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (string.IsNullOrWhiteSpace(this.config?.Key) || string.IsNullOrWhiteSpace(this.config?.IV))
            {
                throw new InvalidOperationException("Decrypt needs Key and IV (hex) in the \"Crypter\" section of appsettings.json.");
            }

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = FromHex(this.config.Key);
                aes.IV = FromHex(this.config.IV);
                using (var decryptor = aes.CreateDecryptor())
                {
                    var cipher = Convert.FromBase64String(value.Trim());
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }

        private static byte[] FromHex(string hex) =>
            Enumerable.Range(0, hex.Trim().Length / 2).Select(i => Convert.ToByte(hex.Trim().Substring(2 * i, 2), 16)).ToArray();
    }

    /// <summary>The time source.</summary>
    public static class Clock
    {
        /// <summary>Gets the current local time.</summary>
        public static DateTime Now => DateTime.Now;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    using System;
    using System.IO;
    using System.Reflection;

    public enum LogLevel { Debug, Info, Warn, Error }

    /// <summary>Static logger; UseSerilog routes it to Serilog (console plus a log file), else it writes to the console.</summary>
    public static class Logger
    {
        /// <summary>Gets or sets where log entries go.</summary>
        public static Action<LogLevel, string, Exception> Writer { get; set; } =
            (level, message, exception) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");

        /// <summary>Gets the base name of the log files: the entry assembly's name, or "service" under a host such as mono-service.</summary>
        public static string ApplicationName { get; } = GetApplicationName();

        /// <summary>Gets the main log file: &lt;AppDomain base directory&gt;/&lt;ApplicationName&gt;.log.</summary>
        public static string LogFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApplicationName + ".log");

        public static void Debug(string message, Exception exception = null) => Write(LogLevel.Debug, message, exception);

        public static void Info(string message, Exception exception = null) => Write(LogLevel.Info, message, exception);

        public static void Warn(string message, Exception exception = null) => Write(LogLevel.Warn, message, exception);

        public static void Error(string message, Exception exception = null) => Write(LogLevel.Error, message, exception);

        private static void Write(LogLevel level, string message, Exception exception)
        {
            try { Writer?.Invoke(level, message, exception); }
            catch { /* logging never breaks the caller */ }
        }

        private static string GetApplicationName()
        {
            var name = Assembly.GetEntryAssembly()?.GetName().Name;
            return string.IsNullOrEmpty(name) || name.StartsWith("mono-service", StringComparison.OrdinalIgnoreCase) ? "service" : name;
        }
    }

    /// <summary>Appends lines to one log file per category, beside the main log: &lt;ApplicationName&gt;-&lt;category&gt;.log.</summary>
    public static class FileLogger
    {
        private static readonly object Sync = new object();

        public static void Write(string text, string category)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{Logger.ApplicationName}-{category ?? "GENERAL"}.log");
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
                }
            }
            catch (Exception exception)
            {
                Logger.Warn($"cannot write to {file}", exception);
            }
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public static class CollectionExtensions
    {
        /// <summary>A Select that skips null items, items whose selector throws, and null results.</summary>
        public static IEnumerable<TResult> SelectSafe<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            foreach (var item in source ?? Enumerable.Empty<TSource>())
            {
                if (item == null)
                {
                    continue;
                }

                TResult result;
                try { result = selector(item); }
                catch { continue; }

                if (result != null)
                {
                    yield return result;
                }
            }
        }

        /// <summary>Adds the value, or replaces the equal item already in the list (so each value is held once).</summary>
        public static void AddOrUpdate<T>(this IList<T> list, T value)
        {
            var index = list.IndexOf(value);
            if (index < 0)
            {
                list.Add(value);
            }
            else
            {
                list[index] = value;
            }
        }

        /// <summary>Sets the value for the key, adding or replacing.</summary>
        public static void AddOrUpdate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value) =>
            dictionary[key] = value;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Mapping
{
    using System.Collections;
    using System.Linq;

    /// <summary>Text dumps of objects for logs.</summary>
    public static class ObjectDumper
    {
        /// <summary>Returns "Name=value, Name=value" for the public readable properties (one level deep).</summary>
        public static string Dump(object value)
        {
            if (value == null)
            {
                return "null";
            }

            return string.Join(", ", value.GetType().GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => $"{p.Name}={Format(p.GetValue(value))}"));
        }

        private static string Format(object value) =>
            value == null ? "null"
            : value is string s ? s
            : value is IEnumerable e ? "[" + string.Join(", ", e.Cast<object>().Select(x => x?.ToString() ?? "null")) + "]"
            : value.ToString();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference
{
    using System.Linq;
    using Braroro.Elvovia.TC.Libs.DataModels.Geography;

    public static class GeometryExtensions
    {
        /// <summary>Gets the point of a Point geometry (its first coordinate), or null for none or another shape.</summary>
        public static GeoPoint GetPoint(this Geometry geometry) =>
            geometry?.Type == GeometryType.Point ? geometry.Coordinates?.FirstOrDefault() : null;
    }
}
