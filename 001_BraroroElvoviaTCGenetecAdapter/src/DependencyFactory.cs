/*
 * Supplies the adapter's dependency factory, which adds the adapter's own configuration types on
 * top of what the base factory and the chained library registrations provide.
 */
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Config.Json;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.Logging.Serilog;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.TC.Libs.Rest.Microsoft;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.MemoryStorage.StackExchange;
using Braroro.Elvovia.TC.GenetecAdapter.Config;

namespace Braroro.Elvovia.TC.GenetecAdapter;

public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
{
    /// <summary>
    /// Adds only the two configuration mappings below; the other services the adapter resolves,
    /// such as the status map and message broker, are not registered here.
    /// </summary>
    protected override void OnInitialize()
    {
        // Each call pairs an interface with its concrete configuration class, so callers resolve
        // the interface without naming the implementation.
        this.RegisterConfig<IGenetecAdapterConfig, GenetecAdapterConfig>();
        this.RegisterConfig<ICameraConfig, CameraConfig>();
    }
}
