using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace BridaNo
{
    [JsonSerializable(typeof(WasmUpdateInfo))]
    [JsonSerializable(typeof(WasmManifest))]
    public partial class WasmJsonContext : JsonSerializerContext
    {
    }
}
