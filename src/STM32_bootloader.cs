/*
 * Drives the serial STM32 bootloader protocol over an FTDI_control link to replace firmware. A
 * constructor prepares the device, sends the 0x7F sync byte and reads the command list and product
 * ID; bootloader_mode tells whether that worked. Download_flash_block then checks the device ID,
 * saves and erases the configuration page, erases, programs and reads back every data block, and
 * finally writes the version and checksum header into the configuration page. Each command is a
 * byte followed by its complement, addresses and data end with an XOR checksum, and each step
 * waits for an ACK byte. Almost every bool method returns true on error, and steps run only while
 * no error has occurred.
 */
using System;
using System.Linq;
using System.Threading;

namespace hipro2_update
{
    public class STM32_bootloader
    {
        /// <summary>
        /// Any reply byte other than ACK counts as failure; NACK is not told apart from other
        /// bytes.
        /// </summary>
        const byte ACK = 0x79;
        const byte NACK = 0x1f;


        /// <summary>
        /// Running count of progress events since construction, passed to the callback as its first
        /// argument; it is a count, not a computed percentage.
        /// </summary>
        int evnet_procents;


        byte    bootloaderversion;
        /// <summary>
        /// Command codes taken from the GET reply; the erase request picks its variant from this
        /// list, and it is refreshed after each reconnect.
        /// </summary>
        byte[]  Valid_commands;
        UInt16  Product_ID_;
        bool    in_bootloader_mode;

        /// <summary>
        /// Approximate byte count of the image, set by Download_flash_block and used only to space
        /// out progress events.
        /// </summary>
        int     Total_code_size = 0;



        FTDI_control STM32_device;



        public delegate void progressBar_event_type(int procents, string Comments);

        /// <summary>
        /// May be null, in which case progress is only counted.
        /// </summary>
        progressBar_event_type progressBar_event = null;

        void Update_progressBar(string commens)
        {
            evnet_procents++;

            if (progressBar_event != null)
            {
                progressBar_event(evnet_procents, commens);
            }
        }




        #region Download auxilary functions




        /// <summary>
        /// Writes a command and waits for a single ACK byte; returns true if the write fails or the
        /// reply is not ACK.
        /// </summary>
        private bool Write_wait_ACK(byte[] command)
        {
            bool write_error = STM32_device.write(command);

            if (write_error)
                return true;


            if (!write_error)
                write_error = receive_bootloader_Ack_reply();

            if (write_error)
                return true;


            return write_error;
        }

        /// <summary>
        /// Sends the data, then one byte that is the XOR of all data bytes, and waits for ACK; e.g.
        /// address bytes 08 00 10 00 are followed by 0x18.
        /// </summary>
        private bool WriteXor_wait_ACK(byte[] data)
        {
            bool write_error = STM32_device.write(data);

            if (write_error)
                return true;



            byte[] commnd = new byte[1];

            commnd[0] = 0x00;

            for (uint i = 0; i < data.Length; i++)
                commnd[0] ^= data[i];


            return Write_wait_ACK(commnd);
        }

        #endregion

        #region STM32 Bootloader commands


        #region GET command


        /// <summary>
        /// The reply is the version byte, then the supported command codes; the first three codes
        /// must be 0x00, 0x01 and 0x02 and the version at least 0x10, or the reply is rejected.
        /// </summary>
        bool execute_GET_request()
        {
            bool reply_error = false;


            byte[] request_cmd = { 0x00, 0xff };

            reply_error = STM32_device.write(request_cmd);


            if (!reply_error)
            {
                byte[] outbuf;
                uint reply_size;


                outbuf = null;
                reply_size = 0;

                reply_error = receive_bootloader_reply(ref outbuf, ref reply_size);




                // outbuf ends with the closing ACK, so reply_size bytes of payload sit in indexes
                // 0 to reply_size-1.
                if (reply_error ||
                        outbuf == null ||
                        reply_size < 4 ||
                        outbuf[0] < 0x10 ||
                        outbuf[1] != 0x00 ||
                        outbuf[2] != 0x01 ||
                        outbuf[3] != 0x02)
                {
                    reply_error = true;
                }
                else
                {
                    bootloaderversion = outbuf[0];

                    // Copies indexes 1 to reply_size-1, dropping the version byte and the trailing
                    // ACK.
                    Valid_commands = new byte[reply_size - 1];

                    for (int i = 0; i < (reply_size - 1); i++)
                        Valid_commands[i] = outbuf[i + 1];
                }

            }



            return reply_error;
        }

        /// <summary>
        /// Reads the two-byte product ID; the reply is the ID, high byte first, then ACK.
        /// </summary>
        bool execute_GET_ID_request()
        {

            byte[] request_cmd = { 0x02, 0xfd };

            bool write_error = STM32_device.write(request_cmd);


            // The connected event fires once the request is written, whether or not that write
            // failed.
            Update_progressBar(PROCESS_EVENT_CONNECTED);


            if (!write_error)
            {
                byte[] outbuf;
                uint reply_size;


                outbuf = null;
                reply_size = 0;

                write_error = receive_bootloader_reply(ref outbuf, ref reply_size);




                // A missing reply or a second byte below 2 is treated as failure.
                if (outbuf == null || outbuf[1] < 2)
                {
                    write_error = true;
                }
                else
                {
                    // Example: bytes 0x04 and 0x10 give product ID 0x0410, compared later against
                    // the file's valid device list.
                    Product_ID_ = (UInt16)((outbuf[0] << 8) | outbuf[1]);
                }
            }


            return write_error;
        }

        #endregion


        #region Erase memory


        /// <summary>
        /// Erases the listed pages with the 0x43 command; if the GET reply lists only 0x44, or
        /// neither, nothing is sent and failure is returned.
        /// </summary>
        bool execute_EraseMemory_request(byte[] Erase_PageList)
        {
            bool error_reply = false;

            byte Erase_command_header = 0x00;

            // The first erase code found in the command list wins.
            for (byte i = 0; (i < Valid_commands.Length) && (Erase_command_header == 0x00); i++)
            {
                if ((Valid_commands[i] == 0x43) || (Valid_commands[i] == 0x44))
                {
                    Erase_command_header = Valid_commands[i];
                }
            }



            if (Erase_command_header == 0x43)
            {
                byte[] request_cmd = { 0x43, 0xbc };
                error_reply = Write_wait_ACK(request_cmd);

                if (error_reply)
                    return true;


                if (!error_reply)
                {
                    byte[] erase_request = new byte[Erase_PageList.Length + 1];

                    // The count byte is the number of pages minus one; pages {4, 5} are sent as 01
                    // 04 05 with XOR checksum 0x00.
                    erase_request[0] = (byte)(Erase_PageList.Length - 1);

                    for (byte i = 0; i < Erase_PageList.Length; i++)
                        erase_request[i + 1] = Erase_PageList[i];

                    error_reply = WriteXor_wait_ACK(erase_request);

                    if (error_reply)
                        error_reply = true;
                }

            }
            else if (Erase_command_header == 0x44)
            {
                error_reply = true; // no not supported yet
            }
            else
            {
                error_reply = true;
            }



            return error_reply;

        }

        #endregion

        #region UnProtect and Protect commands


        /// <summary>
        /// Sends the readout unprotect command, which resets the device, so the link is flushed and
        /// the sync and GET exchange is repeated before more commands are sent.
        /// </summary>
        bool Execute_UnProtect_command()
        {
            // unprotect command
            byte[] request_cmd = { 0x73, 0x8c };
            bool write_error = Write_wait_ACK(request_cmd);

            if (write_error)
                return true;


            // This command answers with a second ACK after the first, and both must arrive before
            // the device resets.
            if (!write_error)
                write_error = receive_bootloader_Ack_reply();


            if (write_error)
                return true;


            // The short pause and flush come before reconnecting, so the device has time to
            // restart and leftover bytes are dropped.
            Thread.Sleep(50);
            write_error = STM32_device.flush();

            if (!write_error)
                write_error = boot_loader_connect();

            if (write_error)
                return true;

            if (!write_error)
                write_error = execute_GET_request();

            if (write_error)
                return true;

            return write_error;
        }




        /// <summary>
        /// Sends the write protect command for the given page list, then, as after unprotect,
        /// flushes, resyncs and reruns GET.
        /// </summary>
        bool Protect_Flash(byte[] Page_liset)
        {
            // protect command

            byte[] request_cmd = { 0x63, 0x9c };
            bool write_error = Write_wait_ACK(request_cmd);

            if (write_error)
                return true;



            byte[] data_ = new byte[1 + Page_liset.Length];

            // Same count-minus-one and XOR framing as the erase list.
            data_[0] = (byte)( Page_liset.Length - 1);

            for (uint i = 0; i < Page_liset.Length; i++)
                data_[1 + i] = Page_liset[i];



            if (!write_error)
                write_error = WriteXor_wait_ACK(data_);


            if (write_error)
                return true;


            // The device restarts after this command, so the link has to be synced again.
            Thread.Sleep(5);
            write_error = STM32_device.flush();

            if (!write_error)
                write_error = boot_loader_connect();

            if (write_error)
                return true;

            if (!write_error)
                write_error = execute_GET_request();

            if (write_error)
                return true;


            return write_error;
        }



        #endregion


        #endregion


        #region write code into flash




        /// <summary>
        /// Reads the configuration page (and a second page, if listed) into buffers, erases the
        /// first page, then writes back its old contents with the first 32 bytes blanked; on
        /// success ConfigPage_0 holds the page as written.
        /// </summary>
        bool Erase_Config_page_info(Flash_mirror_class Flash, out byte[] ConfigPage_0, out byte[] ConfigPage_1)
        {
            ConfigPage_0 = ConfigPage_1 = null;

            // A null page list, or a first page equal to the address tested below, is reported as
            // failure, which stops Download_flash_block before any program page is erased.
            if (Flash.config_pages == null)
                return true;

            // no page to erase - all pages are exclude



            if (Flash.config_pages[0] == 0x8005F000)
                return true;




            // read memory block
            bool error = Read_memory_block(Flash.config_pages[0], Flash.Flash_page_size, out ConfigPage_0);

            // The second page is only read here; Update_config_pages later compares the device
            // against this copy.
            if (!error && (Flash.config_pages.Length > 1))
            {
                error = Read_memory_block(Flash.config_pages[1], Flash.Flash_page_size, out ConfigPage_1);
            }




            // Erase flash page
            if (!error)
            {
                byte[] Data = new byte[1];

                // Page index from the flash start; with start 0x08000000, page 0x0805F000 and page
                // size 0x800 this gives 190.
                Data[0] = (byte)((Flash.config_pages[0] - Flash.Flash_start) / Flash.Flash_page_size);

                error = execute_EraseMemory_request(Data);
            }




            if (!error)
            {
                // if the block to write is byte[0xff] - then no need to program flash
                bool non_empty_flash = false;

                // Blanks the 32-byte header (version text, checksum range and value) so it stays
                // erased until Update_config_pages writes it after programming.
                for (uint i = 0; i < 32; i++)
                {
                    ConfigPage_0[i] = 0xff;
                }

                // If the rest of the page was blank too, nothing is written, because erased flash
                // already reads 0xFF.
                for (uint i = 0; i < ConfigPage_0.Length; i++)
                {
                    if (ConfigPage_0[i] != 0xff)
                        non_empty_flash = true;
                }



                //write flash block
                if (non_empty_flash && !error)
                    error = Program_flash_block(Flash.config_pages[0], (uint)ConfigPage_0.Length, 0, ConfigPage_0, false);

                //Verify
                if (non_empty_flash && !error)
                    error = Verify_falsh_block(Flash.config_pages[0], (uint)ConfigPage_0.Length, 0, ConfigPage_0, false);
            }

            return error;
        }

        /// <summary>
        /// Stores the value little-endian: 0x0805F000 at index 20 becomes 00 F0 05 08 at bytes 20
        /// to 23.
        /// </summary>
        void Save_32bit_in_byte_block(UInt32 Value, uint index, ref byte[] Block)
        {
            Block[index] = (byte)(0xff & Value);
            Block[1 + index] = (byte)(0xff & (Value >> 8));
            Block[2 + index] = (byte)(0xff & (Value >> 16));
            Block[3 + index] = (byte)(0xff & (Value >> 24));
        }

        /// <summary>
        /// Writes the header into the first 32 bytes of the erased configuration page: short
        /// version at 0, full version at 8, checksum start, end and value at 20, 24 and 28. It then
        /// verifies the whole page against ConfigPage_0 and the second page against its saved copy.
        /// </summary>
        bool Update_config_pages(Jaltatec_firmware_file_info info, Flash_mirror_class Flash, byte[] ConfigPage_0, byte[] ConfigPage_1)
        {
            // back up - 2 page are not exclude and was erase before

            // program version
            string str = "";

            // Keeps the first two dot-separated parts; "1.23.4" gives "1.23". A version with no
            // dot makes NodeData[1] throw.
            string[] NodeData = info.Version.Split('.');
            str = NodeData[0] + '.' + NodeData[1];

            int data_lenght = str.Length;

            if (data_lenght > 4)
                data_lenght = 4;

            // Writes up to four characters, then a zero byte at index data_lenght, so bytes 0 to 4
            // are used at most.
            for (int i = 0; i <= data_lenght; i++)
            {
                if (i < data_lenght)
                {
                    ConfigPage_0[i] = Convert.ToByte(str[i]);
                }
                else
                {
                    ConfigPage_0[i] = 0x00;
                }
            }


            // Fimware verstion
            data_lenght = info.Version.Length;

            if (data_lenght > 11)
                data_lenght = 11;

            // The full version takes up to 11 characters at offsets 8 to 18, with its zero byte no
            // later than offset 19.
            for (int i = 0; i <= data_lenght; i++)
            {
                if (i < data_lenght)
                {
                    ConfigPage_0[8 + i] = Convert.ToByte(info.Version[i]);
                }
                else
                {
                    ConfigPage_0[8 + i] = 0x00;
                }
            }




            // start address
            Save_32bit_in_byte_block(info.CRC_start, 20, ref ConfigPage_0);


            // end address
            Save_32bit_in_byte_block(info.CRC_end, 24, ref ConfigPage_0);


            // CRC
            Save_32bit_in_byte_block(info.CRC_value, 28, ref ConfigPage_0);



            // Only the 32 header bytes are programmed; the rest of the page was written back in
            // Erase_Config_page_info, and the second page is checked, not written.
            bool error = Program_flash_block(Flash.config_pages[0], 32, 0, ConfigPage_0, false);

            //Verify
            if (!error)
                error = Verify_falsh_block(Flash.config_pages[0], (uint)ConfigPage_0.Length, 0, ConfigPage_0, false);


            // back up second page if it exists
            if (!error && (Flash.config_pages.Length > 1))
                error = Verify_falsh_block(Flash.config_pages[1], (uint)ConfigPage_1.Length, 0, ConfigPage_1, false);


            return error;
        }


        /// <summary>
        /// Returns false (no error) when the product ID read from the device matches any ID listed
        /// in the file, and true otherwise.
        /// </summary>
        bool Check_Valid_device(Jaltatec_firmware_file_info info)
        {
            for (int i = 0; i < info.valid_devices.Length; i++)
                if (Product_ID_ == info.valid_devices[i])
                    return false; // hipro device

            return true;
        }


        /// <summary>
        /// Erases every page covered by the split blocks in a single erase request; returns true if
        /// the request fails.
        /// </summary>
        bool Erase_program_flash_block(Flash_mirror_class Flash)
        {
            flash_blocked_split split = new flash_blocked_split(Flash);

            // calculate how many page need to be erase
            byte erase_list_size = 0;

            for (int index = 0; index < split.Block_start.Length; index++)
            {
                // Pages per block round up: an inclusive block from 0x08002000 to 0x08003FFF is
                // 0x2000 bytes, which is 4 pages of 0x800.
                erase_list_size += (byte)((1 + split.Block_end[index] - split.Block_start[index] + (Flash.Flash_page_size - 1)) / Flash.Flash_page_size);
            }


            if (erase_list_size > 0)
            {
                byte[] erase_list = new byte[erase_list_size];

                // build the page list
                byte num_erase_pages = 0;

                for (int index = 0; index < split.Block_start.Length; index++)
                {
                    byte num_pages = (byte)((1 + split.Block_end[index] - split.Block_start[index] + (Flash.Flash_page_size - 1)) / Flash.Flash_page_size);
                    // The same example starts at page (0x2000 / 0x800) = 4, so pages 4, 5, 6 and 7
                    // are listed.
                    uint first_page = (split.Block_start[index] - Flash.Flash_start) / Flash.Flash_page_size;

                    for (uint i = 0; i < num_pages; i++)
                    {
                        erase_list[num_erase_pages++] = (byte)(first_page + i);
                    }
                }

                // No request is sent when no page needs erasing.
                if (execute_EraseMemory_request(erase_list))
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Programs Length bytes from Block_Address in chunks of up to 256, taking data from Data
        /// at the address's offset into the block plus Add_offset.
        /// </summary>
        bool Program_flash_block(uint Block_Address, uint Length, uint Add_offset, byte[] Data, bool ProcessBar_update)
        {
            bool result_error = false;




            // number of updates
            int NumOfUpdates = 1;

            // With progress enabled, one event fires every NumOfUpdates chunks, about 47 over the
            // whole image: 245760 bytes give 1 + 245760/12032 = 21, and 960 chunks give 46 events.
            if (Total_code_size != 0)
            {
                if (ProcessBar_update)
                    NumOfUpdates = 1 + Total_code_size / (256 * 47);
            }



            // program flash in 256 block
            int procentUpdate = 1;

            // The chunk loop starts at the 256-byte boundary at or below the block address and
            // stops at the first failed write.
            for (uint address = Block_Address & 0xffffff00; (address < (Block_Address + Length)) && !result_error; address += 256)
            {
                // update progress bar
                --procentUpdate;

                if (procentUpdate <= 0)
                {
                    if (ProcessBar_update)
                    {
                        Update_progressBar(PROCESS_EVENT_FLASH_WRITE);
                        procentUpdate = NumOfUpdates;
                    }
                }


                uint LocalBytesToWrite = 256;

                // The last chunk is cut to the bytes left; a 0x1F0-byte block gives chunks of 256
                // and 0xF0 bytes.
                if (address + LocalBytesToWrite >= (Block_Address + Length))
                    LocalBytesToWrite = (Block_Address + Length) - address;




                // Chunks that are all 0xFF are skipped, since freshly erased flash already holds
                // that value.
                bool block_not_empty = false;

                for (int index = 0; index < LocalBytesToWrite && !block_not_empty; index++)
                {
                    if (Data[index + address + Add_offset - Block_Address] != 0xff)
                        block_not_empty = true;
                }


                if (block_not_empty)
                    result_error = execute_WritteMemory_request(address, address + Add_offset - Block_Address, LocalBytesToWrite, Data);



                if (result_error)
                    return true;
            }

            return result_error;

        }

        bool Program_all_falsh_blocks(Flash_mirror_class Flash)
        {
            flash_blocked_split split = new flash_blocked_split(Flash);

            bool result_error = false;

            for (int index = 0; index < split.Block_start.Length; index++)
            {
                // Each block's data starts at its distance from Min_add in the image array; every
                // block is attempted even after one fails.
                if (Program_flash_block(split.Block_start[index], 1 + split.Block_end[index] - split.Block_start[index], split.Block_start[index] - Flash.Min_add, Flash.Flash, true))
                    result_error = true;
            }

            return result_error;
        }



        /// <summary>
        /// Reads back each 256-byte chunk and compares it with Expected_data at the same offsets
        /// Program_flash_block used; returns true at the first mismatch or read failure.
        /// </summary>
        bool Verify_falsh_block(UInt32 Start_Address, UInt32 Length, uint Data_index_offset, byte[] Expected_data, bool ProcessBar_update)
        {
            bool result_error = false;

            // number of updates
            int NumOfUpdates = 1;

            // Without progress mode, a single verify event fires here and none inside the loop.
            if (Total_code_size != 0 && ProcessBar_update != false)
            {
                NumOfUpdates = 1 + Total_code_size / (256 * 47);
            }
            else
            {
                Update_progressBar(PROCESS_EVENT_FLASH_VERIFY);
            }


            // verify flash in 256 block
            int procentUpdate = 1;

            for (uint address = Start_Address & 0xffffff00; (address < (Start_Address + Length)) && !result_error; address += 256)
            {
                // update progress bar
                --procentUpdate;

                if (procentUpdate <= 0)
                {
                    if (ProcessBar_update)
                    {
                        Update_progressBar(PROCESS_EVENT_FLASH_VERIFY);

                        procentUpdate = NumOfUpdates;
                    }
                }



                uint LocalBytesToVerify = 256;

                if (address + LocalBytesToVerify >= (Start_Address + Length))
                    LocalBytesToVerify = (Start_Address + Length) - address;



                byte[] read_jaltatec_data = null;



                // A full 256 bytes are always read, but only LocalBytesToVerify of them are
                // compared.
                result_error = Execute_ReadMemory_request(address, out read_jaltatec_data);

                for (uint i = 0; i < LocalBytesToVerify && !result_error; i++)
                {
                    if (read_jaltatec_data[i] != Expected_data[i + address + Data_index_offset - Start_Address])
                        result_error = true;
                }
            }

            return result_error;
        }


        bool Verify_all_program_falsh_blocks(Flash_mirror_class Flash)
        {
            flash_blocked_split split = new flash_blocked_split(Flash);

            bool result_error = false;

            for (int index = 0; index < split.Block_start.Length; index++)
            {
                // Uses the same block split and image offsets as Program_all_falsh_blocks, so
                // verification covers exactly what was written.
                if (Verify_falsh_block(split.Block_start[index], 1 + split.Block_end[index] - split.Block_start[index], split.Block_start[index] - Flash.Min_add, Flash.Flash, true))
                    result_error = true;
            }

            return result_error;
        }

        #endregion





        #region STM32 Bootloader commands



        /// <summary>
        /// Reads Read_Size bytes from Start_add into a new buffer in 256-byte reads; the start
        /// address must be a multiple of 4, or it fails before reading.
        /// </summary>
        bool Read_memory_block(UInt32 Start_add, UInt32 Read_Size, out byte[] memory_block)
        {
            Update_progressBar(PROCESS_EVENT_ERASE_FLASH);

            memory_block = new byte[Read_Size];

            if (0 != (Start_add & 0x0003))
                return true;



            bool Error = false;


            // Each read returns 256 bytes; only the part inside the requested range is copied, so
            // the last read may fetch more than needed.
            for (uint address = Start_add; address < (Start_add + Read_Size) && !Error; address += 256)
            {
                uint LocalBytesToRead = 256;
                if ((address + LocalBytesToRead) > (Start_add + Read_Size))
                    LocalBytesToRead = (Start_add + Read_Size) - address;


                byte[] outbuf = null;
                Error = Execute_ReadMemory_request(address, out outbuf);


                for (uint i = 0; i < LocalBytesToRead && !Error; i++)
                {
                    memory_block[i + (address - Start_add)] = outbuf[i];
                }

                if (Error)
                {
                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Writes ProgSize bytes from Flash starting at index to the device at Address, padding the
        /// count up to a multiple of 4 with the following bytes in the array.
        /// </summary>
        bool execute_WritteMemory_request(uint Address, uint index, uint ProgSize, byte[] Flash)
        {
            // Example: 0xF0 stays 0xF0, while 0xF1 becomes 0xF4.
            if (0 != (ProgSize % 4))
                ProgSize += (4 - (ProgSize % 4));




            // send write command header
            byte[] request_cmd = { 0x31, 0xce };
            bool write_error = Write_wait_ACK(request_cmd);

            if (write_error)
                return true;



            // send address
            if (!write_error)
            {
                byte[] request_write_address = new byte[4];

                // The address is sent high byte first, followed by its XOR checksum.
                request_write_address[0] = (byte)(0xff & (Address >> 24));
                request_write_address[1] = (byte)(0xff & (Address >> 16));
                request_write_address[2] = (byte)(0xff & (Address >> 8));
                request_write_address[3] = (byte)(0xff & (Address));

                write_error = WriteXor_wait_ACK(request_write_address);
            }


            if (write_error)
                return true;



            // send data
            if (!write_error)
            {
                byte[] request_write_mem = new byte[ProgSize + 1];

                // The count byte is size minus one, so a full 256-byte chunk is sent as 0xFF.
                request_write_mem[0] = (byte)(ProgSize - 1);

                for (int i = 0; i < ProgSize; i++)
                    request_write_mem[i + 1] = Flash[i + index];


                write_error = WriteXor_wait_ACK(request_write_mem);
            }

            if (write_error)
                return true;


            return write_error;
        }




        /// <summary>
        /// Reads 256 bytes from Address; memory always holds 256 bytes, even when a step fails.
        /// </summary>
        bool Execute_ReadMemory_request(uint Address, out byte[] memory)
        {

            memory = new byte[256];


            // send ther read command
            byte[] request_cmd = { 0x11, 0xee };
            bool write_error = Write_wait_ACK(request_cmd);

            if (write_error)
                return true;



            // send address
            if (!write_error)
            {
                byte[] request_write_address = new byte[4];

                request_write_address[0] = (byte)(0xff & (Address >> 24));
                request_write_address[1] = (byte)(0xff & (Address >> 16));
                request_write_address[2] = (byte)(0xff & (Address >> 8));
                request_write_address[3] = (byte)(0xff & (Address));

                write_error = WriteXor_wait_ACK(request_write_address);

                if (write_error)
                    return true;
            }





            if (!write_error)
            {
                // The byte count (0xFF, i.e. 256) and its complement form a pair like a command,
                // so the plain ACK wait fits.
                byte[] Data = { 0xff, 0x00 };

                write_error = Write_wait_ACK(Data);


                if (write_error)
                    write_error = true;
            }




            if (!write_error)
            {
                // Asks for exactly the buffer length, 256 bytes, with the longer read wait used
                // for data.
                uint returned_lenght = (uint)memory.Length;

                write_error = receive_bootloader_data(ref memory, ref returned_lenght);

                if (write_error)
                    write_error = true;
            }


            return write_error;
        }



        /// <summary>
        /// Sends the 0x7F sync byte the bootloader needs before any command, and waits for ACK.
        /// </summary>
        bool boot_loader_connect()
        {
            // send first connect header

            byte[] connect = { 0x7f };

            return Write_wait_ACK(connect);
        }




        #endregion









        #region Bootloader device access


        bool receive_bootloader_Ack_reply()
        {
            bool error_reply = false;

            // Reads one byte with a wait of 10000 in the units FTDI_control.read uses; anything
            // other than a single ACK is failure.
            byte[] reply = STM32_device.read(1, 10000);

            if (reply == null || reply.Length != 1 || reply[0] != ACK)
            {
                error_reply = true;
            }

            return error_reply;
        }

        /// <summary>
        /// Returns true if fewer than reply_size bytes arrive; outbuf is whatever read returned.
        /// </summary>
        bool receive_bootloader_data(ref byte[] outbuf, ref uint reply_size)
        {
            outbuf = STM32_device.read(reply_size, 20000);

            return (outbuf == null || outbuf.Length < reply_size);
        }


        /// <summary>
        /// Reads a framed reply: ACK and a length byte N, then N+1 payload bytes and a closing ACK;
        /// on success outbuf holds the payload plus that ACK.
        /// </summary>
        bool receive_bootloader_reply(ref byte[] outbuf, ref uint reply_size)
        {
            bool error_reply = false;



            reply_size = 0;
            // Both reads here use a short wait of 10, unlike the ACK and data waits.
            byte[] reply = STM32_device.read(2, 10);

            if (reply == null || reply.Length != 2 || reply[0] != ACK)
            {
                error_reply = true;
            }
            else
            {
                // N is the payload size minus one, so N = 1 gives reply_size 2, as in the product
                // ID reply.
                reply_size = (uint)(1 + reply[1]);
            }




            if (!error_reply)
            {
                // One extra byte is read for the closing ACK, which must sit at index reply_size.
                reply = STM32_device.read(reply_size + 1, 10);


                if (reply == null || reply.Length != (reply_size + 1) || reply[reply_size] != ACK)
                {
                    error_reply = true;
                }


                if (!error_reply)
                {
                    outbuf = reply;
                }
            }


            return error_reply;
        }

        #endregion




        #region public functions




        /// <summary>
        /// Initialize Bootloader
        /// </summary>
        /// <param name="Open_device">the device is already opened</param>
        /// <param name="delay">delay in ms before prepering the device</param>
        public STM32_bootloader(FTDI_control Open_device, int delay, progressBar_event_type progressBar_event)
        {
            // The progress callback is stored first, so the connect event below reaches it.
            this.progressBar_event = progressBar_event;

            STM32_device = Open_device;
            evnet_procents = 0;


            bool failed;



            // prepare device for update
            failed = STM32_device.Prepare_download(delay);
            
            Update_progressBar(PROCESS_EVENT_CONNECT);



            // Sync, GET and GET ID run in order, each only if the previous step succeeded; GET
            // must come first, since it fills the command list later commands rely on.
            if (!failed)
                failed = boot_loader_connect();

            if (!failed)
                failed = execute_GET_request();

            if (!failed)
                failed = execute_GET_ID_request();


            // Failures are not thrown; callers must check bootloader_mode before using the object.
            in_bootloader_mode = !failed;
        }


        /// <summary>
        /// Initialize Bootloader
        /// </summary>
        /// <param name="Open_device">the device is already opened. doesn't required STM32 reset</param>
        public STM32_bootloader(FTDI_control Open_device, progressBar_event_type progressBar_event)
        {
            // Same sequence as the other constructor, but Prepare_download is called without a
            // delay argument.
            this.progressBar_event = progressBar_event;

            STM32_device = Open_device;
            evnet_procents = 0;


            bool failed;



            // prepare device for update
            failed = STM32_device.Prepare_download();

            Update_progressBar(PROCESS_EVENT_CONNECT);


            if (!failed)
                failed = boot_loader_connect();

            if (!failed)
                failed = execute_GET_request();

            if (!failed)
                failed = execute_GET_ID_request();


            // As above, bootloader_mode is true only if preparation, sync, GET and GET ID all
            // succeeded.
            in_bootloader_mode = !failed;
        }




        /// <summary>
        /// Returns true on failure; on success the device has been unprotected and reconnected, and
        /// the command list reread.
        /// </summary>
        public bool UnprotectFlash_Option()
        {
            //   recommended to first enable Unprotect flash command - such operation would cause to reset the device

            if (Execute_UnProtect_command())
                return true;




            return false;  // all OK
        }







        /// <summary>
        /// Progress texts come from StringResources and are passed to the callback with each event.
        /// </summary>
        private string PROCESS_EVENT_CONNECT = StringResources.strConnect;
        private string PROCESS_EVENT_CONNECTED = StringResources.strConnected;


        private string PROCESS_EVENT_UNPROTECT = StringResources.strUnprotectFlash;

        private string PROCESS_EVENT_ERASE_FLASH = StringResources.strEraseFlash;
        private string PROCESS_EVENT_FLASH_WRITE = StringResources.strWriteFlash;
        private string PROCESS_EVENT_FLASH_VERIFY = StringResources.strVerifyFlash;


        private string PROCESS_EVENT_UPDATE_VERSON = StringResources.strUpdateVersion;
        private string PROCESS_EVENT_PROTECT_PROGRAM = StringResources.strProtectFlash;
        private string PROCESS_EVENT_START_PROGRAM = StringResources.strStartProgram;








        public bool Download_flash_block(Jaltatec_firmware_file_info info, Flash_mirror_class Flash, bool Start_Download_Program)
        {
            bool error = false;


            // Only scales progress events: the image address span minus one page size for each
            // excluded page.
            Total_code_size = (int)(Flash.Max_add - Flash.Min_add);

            if (Flash.exclude_pages != null)
            {
                Total_code_size -= (int)(Flash.exclude_pages.Length * Flash.Flash_page_size);
            }


            // verify that this
            error = Check_Valid_device(info);



            // Erase configuration page
            byte[] ConfigPage_0, ConfigPage_1;
            // Both buffers are filled by Erase_Config_page_info and passed on to
            // Update_config_pages.
            ConfigPage_0 = ConfigPage_1 = null;

            // The configuration page is erased before the program pages and its header is
            // rewritten last, so if the download stops in between, the header bytes stay 0xFF.
            if (!error)
                error = Erase_Config_page_info(Flash, out ConfigPage_0, out ConfigPage_1);


            // erase and write flash page before updating firmware version
            if (!error)
            {
                Update_progressBar(PROCESS_EVENT_ERASE_FLASH);

                // Program pages are erased only after the configuration page has been saved and
                // erased.
                error = Erase_program_flash_block(Flash);
            }

            // program flash
            if (!error)
                error = Program_all_falsh_blocks(Flash);

            // verify flash
            if (!error)
                error = Verify_all_program_falsh_blocks(Flash);

            // update configuration block info
            if (!error)
            {
                Update_progressBar(PROCESS_EVENT_UPDATE_VERSON);

                // Runs only after every block has been programmed and read back without error.
                error = Update_config_pages(info, Flash, ConfigPage_0, ConfigPage_1);
            }





            // extit programer, and press on reset
            if (!error)
            {
                if (Start_Download_Program)
                {
                    Update_progressBar(PROCESS_EVENT_START_PROGRAM);

                    // Starting the program is optional and happens only after everything else has
                    // succeeded.
                    error = STM32_device.Start_main_program();
                }
            }

            return error;
        }







        /// <summary>
        /// connection was established - is in Bootloader
        /// </summary>
        public bool bootloader_mode
        {
            get
            {
                // Set once by the constructor; no later call changes it.
                return in_bootloader_mode;
            }
        }

        /// <summary>
        /// Product ID read in from the bootloader
        /// </summary>
        public UInt16 Product_ID
        {
            get
            {
                // Zero unless the GET ID request in the constructor succeeded.
                return Product_ID_;
            }
        }

 
        #endregion

    }
}
