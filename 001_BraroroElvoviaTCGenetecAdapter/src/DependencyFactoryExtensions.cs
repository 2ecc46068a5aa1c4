/*
 * Bundles the standard set of library registrations into one extension call. A dependency factory
 * gains logging, IO, JSON configuration, serialization, messaging, pub/sub, memory storage, status
 * map, mapping and REST client support in a single chained step.
 */
namespace Braroro.Elvovia.TC.GenetecAdapter
{
    using Braroro.Elvovia.Libs.DependencyInjection;
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.Config.Json;
    using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
    using Braroro.Elvovia.TC.Libs.Logging.Serilog;
    using Braroro.Elvovia.TC.Libs.Messaging;
    using Braroro.Elvovia.Libs.IO;
    using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
    using Braroro.Elvovia.TC.Libs.Rest.Microsoft;
    using Braroro.Elvovia.Libs.Serialization;
    using Braroro.Elvovia.TC.Libs.MemoryStorage;
    using Braroro.Elvovia.TC.Libs.DataModels;
    using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;
    using Braroro.Elvovia.TC.Libs.PubSub;
    using Braroro.Elvovia.TC.Libs.StatusMap;
    using Braroro.Elvovia.TC.Libs.MemoryStorage.StackExchange;

    public static class DependencyFactoryExtensions
    {
        /// <summary>
        /// Declared on the interface so it can sit between other chained factory calls that return
        /// IDependencyFactory.
        /// </summary>
        public static IDependencyFactory UseMicroserviceDefaults(this IDependencyFactory dependencyFactory)
        {
            // Each Use call hands the factory back, which lets the calls chain. The registrations
            // run in the order written here, so reordering the chain changes the order in which
            // they are made.
            dependencyFactory.UseSerilog()
                             .UseIO()
                             .UseJsonConfigAdapter()
                             .UseJsonNewtonsoft()
                             .UseProtocolSerializer()
                             .UseAbstractions()
                             .UsePubSub()
                             .UseMessageBroker()
                             .UseSerialization()
                             .UseMemoryStorage()
                             .UseStackExchange()
                             .UseStatusMap()
                             .UseProtobuf()
                             .UseAutoMapper()
                             .UseMicrosoftRestClient();
            // Returns the same instance it was given, so callers can keep chaining, for example
            // straight into Initialize.
            return dependencyFactory;
        }
    }
}
