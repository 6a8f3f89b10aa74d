/*
 * Converts objects to form-feed-terminated camelCase JSON bytes and back, so one buffer can hold
 * several messages; both directions use the same Encoding property and settings.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblera.Windows.Messages;


public class JsonMessageSerializer {

    public Encoding Encoding { get; set; } = Encoding.UTF8;

    private const char MessageDelimiter = '\f';
    private JsonSerializerSettings settings;

    public JsonMessageSerializer() {
        this.settings = new JsonSerializerSettings {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };
    }

    public byte[] Serialize(object? data) {
        var json = JsonConvert.SerializeObject(data, Formatting.None, this.settings);
        // JSON escapes control characters inside strings, so the form feed can only appear as a
        // separator.
        return this.Encoding.GetBytes(json + MessageDelimiter);
    }

    public IEnumerable<T> Deserialize<T>(byte[] data) {
        return Encoding.GetString(data)
                .Split(MessageDelimiter)
                .Where(item => item.Length > 0)
                .Select(item => JsonConvert.DeserializeObject<T>(item, this.settings))!;
    }
}
