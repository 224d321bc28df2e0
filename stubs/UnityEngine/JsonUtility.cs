// Stand-in for the Unity engine's JsonUtility, handed on to Newtonsoft.Json: the fields of
// [Serializable] classes, never properties; a field missing from the text keeps its class's value.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Fields = new JsonSerializerSettings { ContractResolver = new FieldsResolver() };

        public static string ToJson(object obj, bool prettyPrint)
            => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Fields);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Fields);

        private class FieldsResolver : DefaultContractResolver
        {
            public FieldsResolver() { IgnoreSerializableAttribute = false; }

            /// <summary>Objects are made with their class's constructor, which sets the fields'
            /// own values; Newtonsoft.Json would skip it for [Serializable] classes.</summary>
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                return contract;
            }
        }
    }
}
