/*
 * Deserialises sample JSON through the program's source-generated JSON contexts for firmware, WASM
 * and program updates and checks that each field is filled from the property of the same name,
 * then marshals RPN_Command_Struct into raw memory to check the fixed 256-byte block the simulator
 * reads.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BridaNo.Tests;

/// <summary>What the firmware, WASM and update pages read from the server and disk, and what goes to the simulator.</summary>
public class ServerDataTests
{
    [Fact]
    public void FirmwareManifestGivesEachDeviceItsChipSettingsAndVersionsNewestFirst()
    {
        // Inside the raw string, \\n reaches the JSON as an escaped backslash, so changelog holds
        // a backslash and an n, not a line break; the baud rate stays a string.
        const string json = """
            {"firmwares": {
              "A320_402VU": {"avrMcu": "atmega32u4", "avrProtocol": "avr109", "avrBaudRate": "57600",
                "versions": [
                  {"version": "1.3.0", "changelog": "fix\\nmore", "downloadUrl": "https://fw.example/402vu-1.3.0.hex"},
                  {"version": "1.2.0", "changelog": "first", "downloadUrl": "https://fw.example/402vu-1.2.0.hex"}]},
              "B737_LIGHT_OVHD": {"avrMcu": "atmega2560", "avrProtocol": "wiring", "avrBaudRate": "115200", "versions": []}}}
            """;
        var info = JsonSerializer.Deserialize(json, FwJsonContext.Default.FirmwareUpdateInfo)!;

        var panel = info.firmwares["A320_402VU"];
        Assert.Equal(("atmega32u4", "avr109", "57600"), (panel.avrMcu, panel.avrProtocol, panel.avrBaudRate));
        // Versions keep the order of the JSON; nothing sorts them.
        Assert.Equal(new[] { "1.3.0", "1.2.0" }, panel.versions.Select(v => v.version));
        Assert.Equal("https://fw.example/402vu-1.3.0.hex", panel.versions[0].downloadUrl);
        Assert.Equal("fix\\nmore", panel.versions[0].changelog);
        // An empty array gives an empty list rather than null.
        Assert.Empty(info.firmwares["B737_LIGHT_OVHD"].versions);
    }

    [Fact]
    public void WasmVersionListAndLocalManifestAreRead()
    {
        var list = JsonSerializer.Deserialize(
            """{"versions": [{"version": "2.1.0", "changelog": "new", "downloadUrl": "https://wasm.example/2.1.0.zip"}, {"version": "2.0.0", "changelog": "old", "downloadUrl": "https://wasm.example/2.0.0.zip"}]}""",
            WasmJsonContext.Default.WasmUpdateInfo)!;
        Assert.Equal(new[] { "2.1.0", "2.0.0" }, list.versions.Select(v => v.version));
        Assert.Equal("https://wasm.example/2.1.0.zip", list.versions[0].downloadUrl);

        var manifest = JsonSerializer.Deserialize(
            """{"dependencies": [], "content_type": "MISC", "title": "wasm", "package_version": "2.0.0", "minimum_game_version": "1.37.19"}""",
            WasmJsonContext.Default.WasmManifest)!;
        // The manifest's other properties are read without error; only package_version is checked.
        Assert.Equal("2.0.0", manifest.package_version);
    }

    [Fact]
    public void ProgramUpdateInfoIsRead()
    {
        var info = JsonSerializer.Deserialize(
            """{"latestVersion": "1.4.2", "changelog": "a\\nb", "downloadUrl": "https://updates.example/setup.exe"}""",
            UpdateInfoContext.Default.UpdateInfo)!;
        Assert.Equal(("1.4.2", "a\\nb", "https://updates.example/setup.exe"), (info.latestVersion, info.changelog, info.downloadUrl));
    }

    [Fact]
    public void RpnCommandFillsTheSimulatorsFixedInputArea()
    {
        Assert.Equal(256, Marshal.SizeOf<RPN_Command_Struct>());

        byte[] Marshalled(string rpn)
        {
            // AllocHGlobal does not clear the memory, so the short command is checked only up to
            // its terminator.
            IntPtr block = Marshal.AllocHGlobal(256);
            try
            {
                // fDeleteOld is false because the fresh block holds no earlier structure to free.
                Marshal.StructureToPtr(new RPN_Command_Struct { rpnCode = rpn }, block, false);
                var bytes = new byte[256];
                Marshal.Copy(block, bytes, 0, 256);
                return bytes;
            }
            finally { Marshal.FreeHGlobal(block); }
        }

        var bytes = Marshalled("1 (>L:S_MIP_GEAR)");
        Assert.Equal("1 (>L:S_MIP_GEAR)", Encoding.ASCII.GetString(bytes, 0, 17));
        // 17 ASCII characters, one byte each, then a zero byte.
        Assert.Equal(0, bytes[17]);

        // A longer command is cut to 255 characters and still ends in a terminator.
        bytes = Marshalled(new string('9', 300));
        Assert.All(bytes.Take(255), b => Assert.Equal((byte)'9', b));
        Assert.Equal(0, bytes[255]);
    }
}
