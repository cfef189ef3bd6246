/*
 * Turns a JSON string into an object of the requested type, using Newtonsoft.Json's JsonConvert.
 */
using Newtonsoft.Json;

namespace Brilenor.UnityKit.Core
{
    public static class BrilenorJsonUtils
    {
        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
