// Stand-in for the Unity engine's JsonUtility, handed on to Newtonsoft.Json: the fields of
// [Serializable] classes, never properties; a field missing from the text keeps its class's value.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Fields = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false },
        };

        public static string ToJson(object obj, bool prettyPrint)
            => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Fields);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Fields);
    }
}
