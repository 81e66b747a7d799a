// Stand-in for the game's JSON objects (Newtonsoft.Json.Linq, as the game's scripts hold them):
// a JSON object whose properties are read by name, and plain values that print as their text.
namespace Newtonsoft.Json.Linq
{
    public partial class JToken : Il2CppSystem.Object { }

    public partial class JValue : JToken
    {
        public JValue(object? value) => Value = value;
        public object? Value { get; }
        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    public partial class JObject : JToken
    {
        private readonly Dictionary<string, JToken?> _properties = new(StringComparer.Ordinal);
        public JToken? this[string name]
        {
            get => _properties.GetValueOrDefault(name);
            set => _properties[name] = value;
        }
    }
}
