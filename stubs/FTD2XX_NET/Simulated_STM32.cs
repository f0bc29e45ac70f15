// Stand-in for the device behind the stand-in FTDI driver: an STM32 with 384 KB of flash at
// 0x08000000 in 2 KB pages and product ID 0x0414, whose ROM bootloader answers the USART
// commands that the updater sends (ST's AN3155): sync 0x7F, Get, Get ID, Read Memory,
// Write Memory, Erase and Write Unprotect. Tests reach it through the static Device.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class Simulated_STM32
    {
        public static Simulated_STM32 Device = new Simulated_STM32();

        public const uint Flash_start = 0x08000000;
        public const uint Flash_page_size = 0x800;

        const byte ACK = 0x79;
        const byte NACK = 0x1F;

        // Get: bootloader version 2.2 and the commands it lists (Get Version, 0x01, is NACKed here)
        static readonly byte[] Get_reply = { 0x22, 0x00, 0x01, 0x02, 0x11, 0x31, 0x43, 0x73 };

        // Get ID: the product ID 0x0414
        static readonly byte[] Get_ID_reply = { 0x04, 0x14 };

        enum e_state { Program, Wait_sync, Command, Read_address, Read_count, Write_address, Write_data, Erase_list }

        e_state state = e_state.Wait_sync;
        uint address;
        List<byte> input = new List<byte>();

        public byte[] Flash = new byte[192 * Flash_page_size];

        // bytes on their way to the host
        public Queue<byte> Output = new Queue<byte>();

        // RTS: the BOOT0 pin
        public bool BOOT0 = false;

        public Simulated_STM32()
        {
            Array.Fill(Flash, (byte)0xFF);
        }

        public bool Running_program
        {
            get { return state == e_state.Program; }
        }

        // the reset is released: the ROM bootloader starts with BOOT0 high, else the program
        public void Reset()
        {
            input.Clear();
            state = BOOT0 ? e_state.Wait_sync : e_state.Program;
        }

        public void Receive(byte data)
        {
            if (state == e_state.Program)
                return;

            input.Add(data);

            if (input.Count < Bytes_needed())
                return;

            Execute();
            input.Clear();
        }

        int Bytes_needed()
        {
            switch (state)
            {
                case e_state.Read_address:
                case e_state.Write_address:
                    return 5;
                case e_state.Write_data:
                case e_state.Erase_list:
                    return input[0] + 3;
                case e_state.Wait_sync:
                    return 1;
                default:
                    return 2;
            }
        }

        // the last byte is the XOR of those before it
        bool Checksum_ok()
        {
            byte sum = 0;

            foreach (byte b in input)
                sum ^= b;
            return sum == 0;
        }

        bool In_flash(uint start, int length)
        {
            return start >= Flash_start && start - Flash_start + length <= Flash.Length;
        }

        void Answer(bool ok, e_state next)
        {
            Output.Enqueue(ok ? ACK : NACK);
            state = ok ? next : e_state.Command;
        }

        void Execute()
        {
            switch (state)
            {
                case e_state.Wait_sync:
                    if (input[0] == 0x7F)
                        Answer(true, e_state.Command);
                    break;

                case e_state.Command:
                    Execute_command(input[0], input[1]);
                    break;

                case e_state.Read_address:
                case e_state.Write_address:
                    address = (uint)((input[0] << 24) | (input[1] << 16) | (input[2] << 8) | input[3]);
                    Answer(Checksum_ok() && In_flash(address, 1), state == e_state.Read_address ? e_state.Read_count : e_state.Write_data);
                    break;

                case e_state.Read_count:
                    bool read_ok = input[1] == (byte)~input[0] && In_flash(address, input[0] + 1);
                    Answer(read_ok, e_state.Command);
                    for (int i = 0; read_ok && i <= input[0]; i++)
                        Output.Enqueue(Flash[address - Flash_start + i]);
                    break;

                case e_state.Write_data:
                    bool write_ok = Checksum_ok() && In_flash(address, input[0] + 1);
                    // flash is written by clearing bits
                    for (int i = 0; write_ok && i <= input[0]; i++)
                        Flash[address - Flash_start + i] &= input[1 + i];
                    Answer(write_ok, e_state.Command);
                    break;

                case e_state.Erase_list:
                    bool erase_ok = Checksum_ok();
                    for (int i = 1; i <= input[0] + 1; i++)
                        erase_ok &= input[i] < Flash.Length / Flash_page_size;
                    for (int i = 1; erase_ok && i <= input[0] + 1; i++)
                        Array.Fill(Flash, (byte)0xFF, (int)(input[i] * Flash_page_size), (int)Flash_page_size);
                    Answer(erase_ok, e_state.Command);
                    break;
            }
        }

        void Execute_command(byte command, byte complement)
        {
            if (complement != (byte)~command)
            {
                Answer(false, e_state.Command);
                return;
            }

            switch (command)
            {
                case 0x00:
                    Reply(Get_reply);
                    break;
                case 0x02:
                    Reply(Get_ID_reply);
                    break;
                case 0x11:
                    Answer(true, e_state.Read_address);
                    break;
                case 0x31:
                    Answer(true, e_state.Write_address);
                    break;
                case 0x43:
                    Answer(true, e_state.Erase_list);
                    break;
                case 0x73:
                    // Write Unprotect: a second ACK when done, then the device restarts in its bootloader
                    Answer(true, e_state.Wait_sync);
                    Output.Enqueue(ACK);
                    break;
                default:
                    Answer(false, e_state.Command);
                    break;
            }
        }

        // ACK, the number of bytes less one, the bytes, ACK
        void Reply(byte[] data)
        {
            Output.Enqueue(ACK);
            Output.Enqueue((byte)(data.Length - 1));
            foreach (byte b in data)
                Output.Enqueue(b);
            Output.Enqueue(ACK);
        }
    }
}
