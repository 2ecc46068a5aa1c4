// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// the Redis connection (StackExchange.Redis) and the status map read from it.
namespace Braroro.Elvovia.TC.Libs.MemoryStorage.StackExchange
{
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Config;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.Config.Json;
    using global::StackExchange.Redis;

    /// <summary>The "Redis" section: a StackExchange.Redis configuration string, e.g. "127.0.0.1:6379".</summary>
    [ConfigSection("Redis")]
    public class RedisConfig
    {
        public string Configuration { get; set; } = "127.0.0.1:6379";
    }

    public static class StackExchangeDependencyFactoryExtensions
    {
        /// <summary>Registers one shared IConnectionMultiplexer (connects on first use, keeps retrying when Redis is down).</summary>
        public static IDependencyFactory UseStackExchange(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f => f.RegisterSingleton<IConnectionMultiplexer>(d =>
            {
                var config = d.Resolve<JsonConfigAdapter>().GetSection<RedisConfig>() ?? new RedisConfig();
                var options = ConfigurationOptions.Parse(config.Configuration);
                options.AbortOnConnectFail = false;
                Logger.Info($"connecting to Redis at {config.Configuration}");
                return ConnectionMultiplexer.Connect(options);
            }));
    }
}

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.DataModels.Queries;
    using global::StackExchange.Redis;
    using Newtonsoft.Json;

    /// <summary>The central system's current state, read from Redis.</summary>
    public interface IStatusMap
    {
        IAssetStatusMap Asset { get; }
    }

    public interface IAssetStatusMap
    {
        /// <summary>All assets of the type (empty when none or Redis is unreachable).</summary>
        IList<Asset> GetAll(AssetType type);

        /// <summary>The asset with this ExternalId (case-insensitive), SystemUid (case-insensitive) and type, or null.</summary>
        Asset Get(AssetExternalKey key);
    }

    /// <summary>
    /// Key layout: one Redis hash per asset type, "statusmap:assets:&lt;AssetType&gt;" (e.g. statusmap:assets:Cctvcam);
    /// field = the asset's Uid, value = the asset as JSON (Asset's property names; enums as names or numbers).
    /// </summary>
    public sealed class RedisStatusMap : IStatusMap, IAssetStatusMap
    {
        public const string KeyPrefix = "statusmap:assets:";

        private readonly IConnectionMultiplexer redis;

        public RedisStatusMap(IConnectionMultiplexer redis) => this.redis = redis;

        public IAssetStatusMap Asset => this;

        public static string KeyOf(AssetType type) => KeyPrefix + type;

        public IList<Asset> GetAll(AssetType type)
        {
            var assets = new List<Asset>();
            HashEntry[] entries;
            try
            {
                entries = this.redis.GetDatabase().HashGetAll(KeyOf(type));
            }
            catch (Exception exception)
            {
                Logger.Warn($"status map: cannot read {KeyOf(type)}", exception);
                return assets;
            }

            foreach (var entry in entries)
            {
                try
                {
                    var asset = JsonConvert.DeserializeObject<Asset>(entry.Value);
                    if (asset != null)
                    {
                        asset.Uid = asset.Uid ?? entry.Name;
                        asset.Type = type;
                        assets.Add(asset);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Warn($"status map: bad asset {entry.Name} in {KeyOf(type)}", exception);
                }
            }

            return assets;
        }

        public Asset Get(AssetExternalKey key) =>
            key == null ? null : this.GetAll(key.Type).FirstOrDefault(a =>
                string.Equals(a.ExternalId, key.ExternalId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.SystemUid, key.SystemUid, StringComparison.OrdinalIgnoreCase));
    }

    public static class StatusMapDependencyFactoryExtensions
    {
        /// <summary>Registers IStatusMap over the connection UseStackExchange registers.</summary>
        public static IDependencyFactory UseStatusMap(this IDependencyFactory dependencyFactory) =>
            dependencyFactory.AddRegistration(f => f.RegisterSingleton<IStatusMap>(d => new RedisStatusMap(d.Resolve<IConnectionMultiplexer>())));
    }
}
