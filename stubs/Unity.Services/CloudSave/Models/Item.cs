// Stand-in for Unity.Services.CloudSave.Models (Unity Gaming Services): a stored key's JSON value.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Unity.Services.CloudSave.Models
{
    /// <summary>
    /// The value of one stored key.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// The stored value.
        /// </summary>
        public IDeserializable Value { get; }

        internal Item(JToken value)
        {
            Value = new JsonValue(value);
        }

        private sealed class JsonValue : IDeserializable
        {
            private readonly JToken _token;

            public JsonValue(JToken token)
            {
                _token = token;
            }

            public string GetAsString()
            {
                return _token.Type == JTokenType.String ? (string)_token : _token.ToString(Formatting.None);
            }
        }
    }

    /// <summary>
    /// A stored value that can be read back.
    /// </summary>
    public interface IDeserializable
    {
        /// <summary>
        /// The value as a string: a stored string as it is, anything else as its JSON.
        /// </summary>
        string GetAsString();
    }
}
