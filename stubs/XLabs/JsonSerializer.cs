// Stand-in for XLabs.Serialization's IJsonSerializer and its Json.NET implementation, as far as HybridWebView uses them.
using Newtonsoft.Json;

namespace XLabs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize<T>(T obj);
    }
}

namespace XLabs.Serialization.JsonNET
{
    public class JsonSerializer : IJsonSerializer
    {
        public string Serialize<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
