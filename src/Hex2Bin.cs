using System.Linq;
using System.IO;
using hexfile_reader;

namespace hipro2_update
{
    public class Hex2Bin_class
    {
        uint Flash_base;
        uint[] Config_pages;
        uint[] Exclude_pages;
        uint min_search_add;
        uint max_search_add;

        string path;

        int Skip_lines;

        uint flash_page_size;


        public Hex2Bin_class(string path, uint Flash_base, uint[] Config_pages, uint[] Exclude_pages, uint Min_add, uint Max_add, uint flash_page_size, int Skip_lines)
        {
            this.path = path;
            this.Flash_base = Flash_base;
            this.Config_pages = Config_pages;
            this.Exclude_pages = Exclude_pages;
            this.min_search_add = Min_add;
            this.max_search_add = Max_add;
            this.flash_page_size = flash_page_size;
            this.Skip_lines = Skip_lines;
        }

        public Flash_mirror_class Read_file()
        {
            // To change from a the user specified addresses to the min max that is actually in the file

            StreamReader HexFile = new StreamReader(path);

            for (int i = 0; i < Skip_lines; ++i)
                HexFile.ReadLine();
            uint min_add, max_add;
            Search_min_max_address(HexFile, out min_add, out max_add);
            HexFile.Close();

            Flash_mirror_class Flash = new Flash_mirror_class(Flash_base, Config_pages, Exclude_pages);
            Flash.Add_offset = min_add;
            Flash.Min_add = min_add;
            Flash.Max_add = max_add;
            uint numadd = Flash.Max_add | (flash_page_size - 1u);

            Flash.Flash_page_size = flash_page_size;
            Flash.Flash = new byte[(numadd - min_add + 1u)];

            Flash.Flash_page_used = new bool[(Flash.Flash.Length + Flash.Flash_page_size - 1) / Flash.Flash_page_size];
            uint i1;
            for (i1 = 0; i1 < Flash.Flash.Length; ++i1)
                Flash.Flash[i1] = 0xff;
            for (i1 = 0; i1 < Flash.Flash_page_used.Length; ++i1)
                Flash.Flash_page_used[i1] = false;


            HexFile = new StreamReader(path);
            for (int i = 0; i < Skip_lines; ++i)
                HexFile.ReadLine();
            IHexErrors ret = Load_hex(HexFile, ref Flash);
            HexFile.Close();
            if (ret != IHexErrors.IHEX_NO_ERROR)
                return null;
            return Flash;
        }

        private IHexErrors Load_hex(StreamReader HexFile, ref Flash_mirror_class Flash)
        {

            Read_intel_hex IntelHexFile = new Read_intel_hex(HexFile);
            Single_line_memory line;
            IHexErrors ret;

            flash_blocked_split Flash_blocks = new flash_blocked_split(Flash);

            do
            {
                ret = IntelHexFile.read_line(out line);

                bool search=false;
                int region = 0;
                for (; region < Flash_blocks.Block_start.Length; ++region)
                    if (line.Address + line.length >= Flash_blocks.Block_start[region] && line.Address <= Flash_blocks.Block_end[region])
                    { search = true; break; }


                if (line.record_type == e_record_type.DATA_RECORD)
                {
                    if (search)
                    {
                        for (uint i = 0; i < line.length; ++i)
                        {
                            uint add = line.Address + i;

                            if (add >= Flash_blocks.Block_start[region] && add <= Flash_blocks.Block_end[region])
                            {
                                Flash.Flash[add - Flash.Min_add] = line.Data[i];
                                Flash.Flash_page_used[(add - Flash.Min_add) / Flash.Flash_page_size] = true;
                            }
                        }
                    }
                }
            } while (line.record_type != e_record_type.FILE_END && (HexFile.EndOfStream == false && ret == IHexErrors.IHEX_NO_ERROR));


            return ret;
        }

        private IHexErrors Search_min_max_address(StreamReader HexFile, out uint min_add, out uint max_add)
        {
            min_add = 0;
            max_add = 0;

            Read_intel_hex IntelHexFile = new Read_intel_hex(HexFile);
            Single_line_memory line;
            IHexErrors ret;


            do
            {
                ret = IntelHexFile.read_line(out line);
                

                uint add = line.Address;
                uint length = line.length;
                if (ret == IHexErrors.IHEX_NO_ERROR && add >= min_search_add && add + length - 1 <= max_search_add)
                {
                    if ((min_add == 0) || (add < min_add))
                    {
                        min_add = add;
                    }
                    if ((max_add == 0) || ((add + length - 1) > max_add))
                    {
                        max_add = add + length - 1;
                    }
                }
            } while (line.record_type != e_record_type.FILE_END && HexFile.EndOfStream == false && ret == IHexErrors.IHEX_NO_ERROR);

            if (min_add != 0)
                min_add = min_add & 0xfffffffc;
            if (max_add != 0)
                max_add = max_add | 3;

            return ret;
        }





        
    }
    public class flash_blocked_split
    {
        public uint[] Block_start;
        public uint[] Block_end;

        // To split FLASH page to blocks of the data that only belong to the program (i.e. not config or other typs of data)
        public flash_blocked_split(Flash_mirror_class Flash)
        {
            uint Min_add = Flash.Min_add;
            uint Max_add = Flash.Max_add;
            uint[] exclude = Flash.exclude_pages;
            uint Flash_page_size = Flash.Flash_page_size;

            if (exclude == null)
            {
                Block_start = new uint[1];
                Block_end = new uint[1];

                Block_start[0] = Min_add;
                Block_end[0] = Max_add;
                return;
            }

            int count;
            for (int search_loop = 0; search_loop < 2; ++search_loop)
            {

                uint int_min_add = Min_add;
                uint int_max_add = exclude[0] - 1;
                count = 0;

                int i = 0;
                for (; ; )
                {
                    if (int_max_add > int_min_add)
                    {
                        if (search_loop == 1)
                        {
                            Block_start[count] = int_min_add;
                            Block_end[count] = int_max_add;
                        }
                        ++count;
                    }

                    if (i >= exclude.Length)
                        break;
                    int_min_add = exclude[i++] + Flash_page_size;
                    if (i < exclude.Length)
                        int_max_add = exclude[i] - 1;
                    else
                        int_max_add = Max_add;
                }

                if (search_loop == 0)
                {
                    Block_start = new uint[count];
                    Block_end = new uint[count];

                }
            }
        }
    }
}
