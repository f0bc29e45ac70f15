using System;

namespace hipro2_update
{
    public class Jaltatec_firmware_file_info
    {
        public bool Valid_file;

        public string Version;

        public uint[] valid_devices;

        public e_firmware_status firmware_status;

        public DateTime LinkDate;

        public UInt32 CRC_start;
        public UInt32 CRC_end;
        public UInt32 CRC_value;

        public string[] commens;
    }
}
