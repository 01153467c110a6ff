namespace BridaNo
{
    /// <summary>
    /// Json serializable classes for fw_updates
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BridaNo.FirmwareUpdateInfo))]
    public partial class FwJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
