using System;
using System.IO;

namespace hexfile_reader
{
    public enum e_record_type
    {
        DATA_RECORD = 0,
        FILE_END = 1,
        EXTENDED_SEGMENT_ADDRESS = 2,
        START_SEGMENT_ADDRESS = 3,
        EXTENDED_LINEAR_ADDRESS = 4,
        START_LINEAR_ADDRESS = 5,
    }

    public enum IHexErrors
    {
        IHEX_NO_ERROR = 0,
        IHEX_NOT_A_RECORD,
        IHEX_WRONG_LENGTH,
        IHEX_WRONG_CHECKSUM,
    }

    public class Single_line_memory
    {
        public uint Address;
        public uint length;
        public byte[] Data = new byte[0];
        public e_record_type record_type;
    }

    public class Read_intel_hex
    {
        StreamReader file;

        // set by extended segment (02) and extended linear (04) address records
        uint Base_address = 0;

        public Read_intel_hex(StreamReader file)
        {
            this.file = file;
        }

        public IHexErrors read_line(out Single_line_memory line)
        {
            line = new Single_line_memory();

            string text = file.ReadLine();

            if (text == null)
                return IHexErrors.IHEX_NOT_A_RECORD;

            text = text.Trim();

            if (!text.StartsWith(":"))
                return IHexErrors.IHEX_NOT_A_RECORD;

            byte[] record;

            try
            {
                record = Convert.FromHexString(text.Substring(1));
            }
            catch (FormatException)
            {
                return IHexErrors.IHEX_NOT_A_RECORD;
            }

            // byte count, 2 address bytes, record type, data, checksum
            if (record.Length < 5 || record.Length != 5 + record[0])
                return IHexErrors.IHEX_WRONG_LENGTH;

            byte sum = 0;

            for (int i = 0; i < record.Length; i++)
                sum += record[i];

            if (sum != 0)
                return IHexErrors.IHEX_WRONG_CHECKSUM;

            line.length = record[0];
            line.Address = (uint)((record[1] << 8) | record[2]);
            line.record_type = (e_record_type)record[3];
            line.Data = new byte[line.length];
            Array.Copy(record, 4, line.Data, 0, line.length);

            if (line.record_type == e_record_type.EXTENDED_SEGMENT_ADDRESS)
                Base_address = (uint)((line.Data[0] << 8) | line.Data[1]) << 4;
            else if (line.record_type == e_record_type.EXTENDED_LINEAR_ADDRESS)
                Base_address = (uint)((line.Data[0] << 8) | line.Data[1]) << 16;
            else if (line.record_type == e_record_type.DATA_RECORD)
                line.Address += Base_address;

            return IHexErrors.IHEX_NO_ERROR;
        }
    }
}
