using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Serializers
{
    /// <summary>
    /// Shopbot ISerializer that emits the supplied data as indented JSON via Newtonsoft.Json.
    /// </summary>
    public class PathJsonSerializer : ISerializer
    {
        public PathJsonSerializer() { }

        /// <summary>
        /// Uses Newtonsoft's default settings apart from indentation.
        /// </summary>
        public string Serialize(object data)
        {
            return JsonConvert.SerializeObject(data, Formatting.Indented);
        }
    }
}
