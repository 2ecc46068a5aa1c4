// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers).
// Do-nothing modules: no caller resolves anything from them, so each Use* method below keeps its
// name for UseMicroserviceDefaults and registers nothing (the config adapter, status map and
// broker use Newtonsoft.Json and StackExchange.Redis directly).
namespace Braroro.Elvovia.Libs.IO
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class IODependencyFactoryExtensions
    {
        public static IDependencyFactory UseIO(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.Libs.Serialization
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class SerializationDependencyFactoryExtensions
    {
        public static IDependencyFactory UseSerialization(this IDependencyFactory dependencyFactory) => dependencyFactory;
        public static IDependencyFactory UseProtocolSerializer(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Protobuf
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class ProtobufDependencyFactoryExtensions
    {
        public static IDependencyFactory UseProtobuf(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Mapping.AutoMapper
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class AutoMapperDependencyFactoryExtensions
    {
        public static IDependencyFactory UseAutoMapper(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Rest.Microsoft
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class RestDependencyFactoryExtensions
    {
        public static IDependencyFactory UseMicrosoftRestClient(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class PubSubDependencyFactoryExtensions
    {
        public static IDependencyFactory UsePubSub(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.MemoryStorage
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class MemoryStorageDependencyFactoryExtensions
    {
        public static IDependencyFactory UseMemoryStorage(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}

namespace Braroro.Elvovia.TC.Libs.Json.Newtonsoft
{
    using Braroro.Elvovia.Libs.DependencyInjection;

    public static class JsonNewtonsoftDependencyFactoryExtensions
    {
        public static IDependencyFactory UseJsonNewtonsoft(this IDependencyFactory dependencyFactory) => dependencyFactory;
    }
}
