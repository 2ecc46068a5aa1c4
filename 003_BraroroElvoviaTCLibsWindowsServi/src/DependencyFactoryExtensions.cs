/*
 * Applies the service chassis's default setup to an IDependencyFactory through a single extension
 * method, UseMicroserviceDefaults. It runs sixteen Use extension calls in a fixed order and then
 * hands the factory back, so callers can keep chaining further registrations.
 */
using Braroro.Elvovia.TC.Libs.Config.Json;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Protobuf;
using Braroro.Elvovia.TC.Libs.Json.Newtonsoft;
using Braroro.Elvovia.TC.Libs.Logging.Serilog;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.MemoryStorage;
using Braroro.Elvovia.TC.Libs.MemoryStorage.StackExchange;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Rest.Microsoft;

namespace Braroro.Elvovia.TC.Libs.WindowsServiceChassis
{
    /// <summary>
    /// <see cref="IDependencyFactory"/> Extensions of the chassis.
    /// </summary>
    public static class DependencyFactoryExtensions
    {
        /// <summary>
        /// Initializes the microservice defaults of the service chassis.
        /// </summary>
        /// <param name="dependencyFactory">The dependency factory.</param>
        /// <returns>The used dependency factory for chaining.</returns>
        public static IDependencyFactory UseMicroserviceDefaults(this IDependencyFactory dependencyFactory)
        {
            // Each call in this chain runs on whatever the previous call returned, in the order
            // written. The chain's final result is discarded.
            dependencyFactory
                .UseSerilog()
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
            // The caller gets back the factory that was passed in, not the value the last call in
            // the chain returned, so chaining continues on the original instance.
            return dependencyFactory;
        }
    }
}
