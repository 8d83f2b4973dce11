/*
 * Thin Newtonsoft.Json wrappers that turn a JSON container or a JSON string into a typed object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        public static T ToTypeFromObject<T>(JContainer obj)
        {
            return obj.ToObject<T>();
        }

        public static T ToObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
