/*
 * One row of the firmware catalogue, filled by CsvHelper from the CSV header names. The constants
 * are the exact cell values that the updater matches against the Device, Asset and Type columns.
 */
namespace jallano
{
    class FirmwareRecord
    {
        public const string DEVICE_FLEX = "flex";
        public const string DEVICE_ITACH = "itach";
        public const string DEVICE_GC100 = "gc100";

        public const string ASSET_WEB = "web";
        public const string ASSET_FIRMWARE = "firmware";
        public const string ASSET_INTERMEDIATEFIRMWARE = "firmwareintermediate";


        public const string TYPE_WIFI = "wifi";
        public const string TYPE_ETHERNET = "ethernet";

        public string Device { get; set; }
        public string Type { get; set; }
        public string Asset { get; set; }
        public string Oem { get; set; }
        public string Version { get; set; }
        public string Location { get; set; }
    }
}
