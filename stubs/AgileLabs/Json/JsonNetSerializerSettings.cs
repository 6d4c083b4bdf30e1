// Stand-in for the outside AgileLabs framework: the shared Json.NET settings (camel case, as the
// MVC answers are).
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AgileLabs.Json
{
    public static class JsonNetSerializerSettings
    {
        public static JsonSerializerSettings Instance { get; } = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
    }
}
