using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using hipro2_update;
using Xunit;

namespace Tests
{
    // one class, so that the tests that share the simulated device run one at a time
    public class Bootloader_tests
    {
        Simulated_STM32 device = Simulated_STM32.Device = new Simulated_STM32();

        static FTDI_control Open_device()
        {
            FTDI_control control = new FTDI_control();
            Assert.False(control.Open(0));
            return control;
        }

        void Fill(uint address, uint length, byte value)
        {
            Array.Fill(device.Flash, value, (int)(address - Simulated_STM32.Flash_start), (int)length);
        }

        byte[] Device_flash(uint address, int length)
        {
            return device.Flash.Skip((int)(address - Simulated_STM32.Flash_start)).Take(length).ToArray();
        }

        static Jaltatec_firmware_file_info Test_info(uint device_ID)
        {
            Jaltatec_firmware_file_info info = new Jaltatec_firmware_file_info();
            info.Version = "1.2.3";
            info.valid_devices = new uint[] { device_ID };
            info.CRC_start = 0x08000000;
            info.CRC_end = 0x0800200F;
            info.CRC_value = 0x12345678;
            return info;
        }

        [Fact]
        public void Connects_to_the_bootloader_only_when_the_device_is_in_it()
        {
            STM32_bootloader bootloader = new STM32_bootloader(Open_device(), 0, null);
            Assert.True(bootloader.bootloader_mode);
            Assert.Equal(0x0414, bootloader.Product_ID);

            FTDI_control control = Open_device();
            Assert.False(control.Start_main_program());
            Assert.False(new STM32_bootloader(control, null).bootloader_mode);
        }

        [Fact]
        public void Unprotect_leaves_the_bootloader_answering()
        {
            FTDI_control control = Open_device();
            STM32_bootloader bootloader = new STM32_bootloader(control, 0, null);

            Assert.False(bootloader.UnprotectFlash_Option());
            // Get ID
            Assert.False(control.write(new byte[] { 0x02, 0xFD }));
            Assert.Equal(new byte[] { 0x79, 0x01, 0x04, 0x14, 0x79 }, control.read(5, 100));
        }

        [Fact]
        public void Download_writes_the_image_keeps_the_configuration_and_starts_the_program()
        {
            Fill(0x08001000, 0x800, 0x11);
            Fill(0x0805F000, 0x800, 0x22);
            Fill(0x0805F800, 0x800, 0x33);
            byte[] before = (byte[])device.Flash.Clone();
            Flash_mirror_class Flash = Firmware_file_tests.Read_image(Firmware_file_tests.Test_file);
            Jaltatec_firmware_file_info info = Test_info(0x0414);
            List<int> counts = new List<int>();
            STM32_bootloader bootloader = new STM32_bootloader(Open_device(), 0, (procents, Comments) => counts.Add(procents));

            Assert.False(bootloader.Download_flash_block(info, Flash, true));

            Assert.Equal(Flash.Flash.Take(0x1000), Device_flash(0x08000000, 0x1000));
            Assert.Equal(Flash.Flash.Skip(0x2000), Device_flash(0x08002000, 0x800));
            Assert.Equal(before.Skip(0x1000).Take(0x800), Device_flash(0x08001000, 0x800));
            Assert.Equal(before.Skip(0x5F800), Device_flash(0x0805F800, 0x800));

            byte[] config = Device_flash(0x0805F000, 0x800);
            Assert.Equal(Encoding.ASCII.GetBytes("1.2\0"), config.Take(4));
            Assert.Equal(Encoding.ASCII.GetBytes("1.2.3\0"), config.Skip(8).Take(6));
            Assert.Equal(info.CRC_start, BitConverter.ToUInt32(config, 20));
            Assert.Equal(info.CRC_end, BitConverter.ToUInt32(config, 24));
            Assert.Equal(info.CRC_value, BitConverter.ToUInt32(config, 28));
            Assert.Equal(before.Skip(0x5F000 + 32).Take(0x800 - 32), config.Skip(32));

            Assert.True(device.Running_program);
            Assert.Equal(Enumerable.Range(1, counts.Count), counts);
        }

        [Fact]
        public void Download_to_a_device_not_in_the_file_changes_nothing()
        {
            Fill(0x08000000, 0x800, 0x44);
            Fill(0x0805F000, 0x800, 0x22);
            byte[] before = (byte[])device.Flash.Clone();
            STM32_bootloader bootloader = new STM32_bootloader(Open_device(), 0, null);

            Assert.True(bootloader.Download_flash_block(Test_info(0x0410), Firmware_file_tests.Read_image(Firmware_file_tests.Test_file), true));
            Assert.Equal(before, device.Flash);
        }
    }
}
