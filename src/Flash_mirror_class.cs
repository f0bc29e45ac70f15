/*
 * Holds an in-memory flash image: public fields for the bytes, address offset, address bounds,
 * page size and the Flash_page_used array, which callers fill in, plus the flash start address and
 * the configuration and excluded page lists, which only the constructor sets and the properties
 * expose read-only.
 */
using System;

namespace hipro2_update
{
    public class Flash_mirror_class
    {
        UInt32 Flash_start_add;
        UInt32[] config_pages_list;
        UInt32[] exclude_pages_list;

        public byte[] Flash;

        public UInt32 Add_offset;

        public UInt32 Min_add;
        public UInt32 Max_add;

        public UInt32 Flash_page_size;


        public bool[] Flash_page_used;


        public Flash_mirror_class(UInt32 Flash_start_add, UInt32[] config_pages_list, UInt32[] exclude_flash_pages)
        {
            this.Flash_start_add = Flash_start_add;
            this.config_pages_list = config_pages_list;
            this.exclude_pages_list = exclude_flash_pages;
        }



        public UInt32 Flash_start { get { return Flash_start_add; } }

        public UInt32[] config_pages { get { return config_pages_list; } }
        public UInt32[] exclude_pages { get { return exclude_pages_list; } }
    }
}
