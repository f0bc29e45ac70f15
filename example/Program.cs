using System;
using hipro2_update;

namespace example
{
    // the whole flow, firmware file to device: dotnet run --project example -- <firmware file>
    class Program
    {
        static int Main(string[] args)
        {
            Jaltatec_firmware_file_info info;
            Flash_mirror_class Flash;

            if (args.Length != 1 || new Jaltatec_firmware_cl().read_flash_content(args[0], out info, out Flash))
            {
                Console.WriteLine("Not a valid firmware file");
                return 1;
            }

            Console.WriteLine("Firmware version " + info.Version + ", " + info.firmware_status + ", linked " + info.LinkDate.ToShortDateString());

            FTDI_control device = new FTDI_control();

            if (device.Open(0))
            {
                Console.WriteLine("No device found");
                return 1;
            }

            STM32_bootloader bootloader = new STM32_bootloader(device, 100, (procents, Comments) => Console.WriteLine(procents + ": " + Comments));

            if (!bootloader.bootloader_mode)
            {
                Console.WriteLine("The device did not start its bootloader");
                return 1;
            }

            bool error = bootloader.Download_flash_block(info, Flash, true);

            Console.WriteLine(error ? "Download failed" : "Download done");
            return error ? 1 : 0;
        }
    }
}
