/*
 * Reads a server-info JSON object into ServerInfo for Newtonsoft.Json, using only its Version
 * entry; it never writes. RpcClientImpl.OpenConnection passes it when deserializing the string
 * returned at connect, catches anything it throws, logs it and sets RpcServerInfo to null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixvevo.Bridge.Client
{
    public class ServerInfoConverter : JsonConverter
    {
        private const string VersionKey = "Version";

        public const string NotSupportedException = "ServerInfoConverter can only convert json objects to type ServerInfo";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException("WriteJson not implemented");
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            ServerInfo serverInfo = new ServerInfo();
            // Only an object being read as ServerInfo is accepted; any other token, such as an
            // array or bare string, throws.
            if (reader.TokenType == JsonToken.StartObject && CanConvert(objectType))
            {
                var jsonObject = serializer.Deserialize<Dictionary<string, string>>(reader);
                // For {"Version":"1.2.3"} this gives ServerVersion 1.2.3; without that key
                // ServerVersion stays null.
                if (jsonObject.TryGetValue(VersionKey, out string versionString))
                {
                    serverInfo = new ServerInfo(versionString);
                }
            }
            else
            {
                throw new Exception(NotSupportedException);
            }
            return serverInfo;
        }

        public override bool CanWrite
        {
            get
            {
                // Returning false keeps the serializer from calling WriteJson.
                return false;
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(ServerInfo));
        }
    }
}
