using System;
using System.IO;
using System.Linq;
using System.Text;
using hexfile_reader;
using hipro2_update;
using Xunit;

namespace Tests
{
    public class Firmware_file_tests
    {
        public static readonly string Test_file = Path.Combine(AppContext.BaseDirectory, "data", "firmware.hex");

        // the layout that read_flash_content uses
        public static Flash_mirror_class Read_image(string path)
        {
            return new Hex2Bin_class(path, 0x08000000,
                                     new uint[] { 0x0805F000, 0x0805F800 },
                                     new uint[] { 0x08001000, 0x08001800 },
                                     0x08000000, 0x0805F000, 0x00000800, 12).Read_file();
        }

        [Fact]
        public void A_file_whose_signature_does_not_verify_is_not_valid()
        {
            Assert.False(new Jaltatec_firmware_cl().Firmware_File_info(Test_file).Valid_file);

            Jaltatec_firmware_file_info info;
            Flash_mirror_class Flash;
            Assert.True(new Jaltatec_firmware_cl().read_flash_content(Test_file, out info, out Flash));
            Assert.Null(Flash);
        }

        [Fact]
        public void Hex_file_becomes_the_flash_image_between_the_left_out_pages()
        {
            Flash_mirror_class Flash = Read_image(Test_file);

            Assert.Equal(0x08000000u, Flash.Min_add);
            Assert.Equal(0x0800200Fu, Flash.Max_add);
            // up to the end of the last page; the configuration page's data is not in it
            Assert.Equal(0x2800, Flash.Flash.Length);
            Assert.Equal(Enumerable.Range(0x10, 16).Select(b => (byte)b), Flash.Flash.Take(16));
            Assert.Equal(Enumerable.Range(0x20, 16).Select(b => (byte)b), Flash.Flash.Skip(0x2000).Take(16));
            // the left-out page and what the file does not fill stay 0xFF
            Assert.All(Flash.Flash.Skip(16).Take(0x2000 - 16), b => Assert.Equal(0xFF, b));
            Assert.All(Flash.Flash.Skip(0x2010), b => Assert.Equal(0xFF, b));
            Assert.Equal(new bool[] { true, false, false, false, true }, Flash.Flash_page_used);
        }

        [Fact]
        public void A_bad_record_makes_the_image_null()
        {
            string good = ":10200000202122232425262728292A2B2C2D2E2F58";
            string[] bad = {
                ":10200000202122232425262728292A2B2C2D2E2F59",  // checksum
                "10200000202122232425262728292A2B2C2D2E2F58",   // no ':'
                ":10200000202122232425262728292A2B2C2D2E58",    // byte count does not fit
            };
            foreach (string line in bad)
            {
                string path = Path.GetTempFileName();
                File.WriteAllText(path, File.ReadAllText(Test_file).Replace(good, line));
                Assert.Null(Read_image(path));
                File.Delete(path);
            }
        }

        [Fact]
        public void Extended_address_records_set_the_base_of_later_data_records_only()
        {
            string hex = ":020000021000EC\n:0100100011DE\n:020000040805ED\n:0100200022BD\n";
            Read_intel_hex reader = new Read_intel_hex(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(hex))));
            Single_line_memory line;

            Assert.Equal(IHexErrors.IHEX_NO_ERROR, reader.read_line(out line));
            Assert.Equal(e_record_type.EXTENDED_SEGMENT_ADDRESS, line.record_type);
            Assert.Equal(0u, line.Address);
            reader.read_line(out line);
            Assert.Equal(0x10010u, line.Address);
            Assert.Equal(new byte[] { 0x11 }, line.Data);
            reader.read_line(out line);
            Assert.Equal(0u, line.Address);
            reader.read_line(out line);
            Assert.Equal(0x08050020u, line.Address);
            Assert.Equal(IHexErrors.IHEX_NOT_A_RECORD, reader.read_line(out line));
        }
    }
}
