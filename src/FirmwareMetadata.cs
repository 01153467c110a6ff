/*
 * Plain data shapes for firmware update JSON: a string-keyed map of firmware entries, each with
 * AVR programming settings and a list of downloadable versions.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BridaNo
{
    public class FirmwareVersionDetail
    {
        public string version { get; set; }
        public string changelog { get; set; }
        public string downloadUrl { get; set; }
    }

    public class FirmwareDetail
    {
        public string avrMcu { get; set; }
        public string avrProtocol { get; set; }
        /// <summary>
        /// Held as a string, so a JSON number here fails to deserialize under default serializer
        /// options.
        /// </summary>
        public string avrBaudRate { get; set; }
        public List<FirmwareVersionDetail> versions { get; set; }
    }

    public class FirmwareUpdateInfo
    {
        public Dictionary<string, FirmwareDetail> firmwares { get; set; }
    }
}
