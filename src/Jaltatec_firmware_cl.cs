using System;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Globalization;



namespace hipro2_update
{
    public class Jaltatec_firmware_cl
    {
        /// <summary>
        /// Each header line must start with one of these prefixes, in the order Firmware_File_info
        /// reads them; the value after the colon is taken by extract_data.
        /// </summary>
        protected const string HEADER_COPYRIGHT = "// GN Jaltatec, all rights reserved:";
        protected const string HEADER_PRODUCT_NAME = "HIPRO 2";
        protected const string HEADER_PROGRAM_VERSION = "// Program version:";
        protected const string HEADER_VALID_DEVICES = "// Valid devices:";
        protected const string HEADER_FIRMWARE = "// Program type: Firmware";
        protected const string HEADER_STATUS = "// Version Status:";
        protected const string HEADER_LINK_DATE = "// Link date:";
        protected const string HEADER_CHECKSUM = "// Checksum:";


        /// <summary>
        /// DSA public key in the XML form accepted by FromXmlString, used only by DSAVerifyHash.
        /// </summary>
        protected const string xml_public_key = "<DSAKeyValue><P>w8og8Hv54zCH/xpFIslwobGBuwiIov7HCX7kMf088verz8tdaD67tYSutnAnNewOkadlgu//PqCs5lmJG5Fz2tTeF8UBeeMI1Tl2LohUhOlZ3KoK3pfOWAa30DQOpWmCaPROtZOlX/0NIPVCR1hbp9DTdsK0kPTZ9/gCYp6ypyE=</P><Q>ssPZ8yAMpW2VogSSliomA4hbDPk=</Q><G>rWk5wxQ+iFO3TwrjJwq6vaHrEhNjMrftPBZWMDSGZhneLPw9e1A50ECskDFJVsP5jYoMKNxnSzQpwqXA+ePDsaEaEugRYO8FscoZxIO8v9WgAoomR6ApudVv8ka/q/3dEpuLJ2YOMHyZnCwXyeNm6Au2HRAV22FQjkCCQNa7LNg=</G><Y>uE2WTfRcE77U3D+I1ioI2XkpUQ1DopNS0hUNHW6DMMiFc7ny+V2fQj/O2EZZJJDkHfrjAm/dIDn56wp6tiQ2rfuu3S+RgYhxZLSOouqhGQH+NaEGeeIcyKRPpMizwMRCGfuUWOkXDJ+f7BaCkcfpQXh+/wzsVeE9mrIXH/Ss9Ro=</Y><J>AAAAARhhQl83wElo9aKITSwnrJWK+2wP3tnYH/G/UlwdrljwDSHLpJ8EEkdLsneriqlgCeL0NNPqcBfMNdlugSdxf//1tCCN3xAitPYfQ1LlF6lPrXuGa0oHmQgrCZrssirC8OyjS1GvvRd5RsNIIA==</J><Seed>LZaWZ41Cpk3AfHhOfg19d701hDs=</Seed><PgenCounter>tg==</PgenCounter></DSAKeyValue>";

        public Jaltatec_firmware_cl()
        {

        }




        /// <summary>
        /// Returns an info object whose Valid_file is true only if the signature checks out and
        /// every header line, from the second to the eighth, matches its expected prefix and
        /// format, followed by four more readable lines; any mismatch returns early with Valid_file
        /// still false and the fields parsed so far left filled.
        /// </summary>
        public Jaltatec_firmware_file_info Firmware_File_info(string path)
        {
            Jaltatec_firmware_file_info info = new Jaltatec_firmware_file_info();

            info.Valid_file = false;


            System.IO.StreamReader file = null;

            try
            {
                // The signature is checked before any header field is trusted; this reads the
                // whole file once, and the header is then read again from the start.
                if (!Verify_authentication(path))
                {
                    // A failed signature check waits five seconds before returning the invalid
                    // info, as the catch block below also does.
                    Thread.Sleep(5000);
                    return info;
                }


                // The first line holds the signature already checked above, so it is read and
                // dropped.
                file = new System.IO.StreamReader(path);

                // copy over first line
                file.ReadLine();


                // verify copyrights
                string copyright = file.ReadLine();

                if (!copyright.StartsWith(HEADER_COPYRIGHT))
                {
                    file.Close();

                    return info;
                }

                // verify product family
                if (extract_data(copyright).ToUpper() != HEADER_PRODUCT_NAME)
                {
                    file.Close();
                    return info;
                }



                // read fimware version
                string program_version = file.ReadLine();

                // A missing line makes ReadLine return null, so StartsWith throws here or on later
                // lines and the catch block marks the file invalid.
                if (!program_version.StartsWith(HEADER_PROGRAM_VERSION))
                {
                    file.Close();
                    return info;
                }

                // Example: "// Program version: 1.2.3" stores "1.2.3"; Update_config_pages later
                // needs at least one dot in it.
                info.Version = extract_data(program_version);



                // read valid devices
                string valid_devices_line = file.ReadLine();

                if (!valid_devices_line.StartsWith(HEADER_VALID_DEVICES))
                {
                    file.Close();
                    return info;
                }


                // extract valid devices
                valid_devices_line = extract_data(valid_devices_line);

                // Device IDs are hexadecimal and separated by single spaces; doubled spaces yield
                // empty entries, which the count below skips.
                string[] valid_devices_list = valid_devices_line.Split(' ');

                if (valid_devices_list.Length < 1)
                {
                    file.Close();
                    return info;
                }


                // count number of non empty devices
                int num_of_valid_devics = 0;

                for (int i = 0; i < valid_devices_list.Length; i++)
                {
                    if (valid_devices_list[i].Length > 0)
                        num_of_valid_devics++;
                }


                // A line with no non-empty ID after the colon is rejected, so valid_devices always
                // has at least one entry on success.
                if (num_of_valid_devics < 1)
                {
                    file.Close();
                    return info;
                }



                // extract valid devices
                info.valid_devices = new uint[num_of_valid_devics];

                num_of_valid_devics = 0;

                // Second pass fills the array sized by the first; "10 2A" gives 0x10 and 0x2A, and
                // a non-hex entry throws into the catch block.
                for (int i = 0; i < valid_devices_list.Length; i++)
                {
                    if (valid_devices_list[i].Length > 0)
                        info.valid_devices[num_of_valid_devics++] = Convert.ToUInt32(valid_devices_list[i], 16);
                }




                // type of file - skip this one
                string temp = file.ReadLine();

                // This line has no value part: it must equal the full program type text after
                // trimming whitespace.
                temp = temp.Trim(new char[] { ' ', '\t', '\r', '\n' });

                if (temp != HEADER_FIRMWARE)
                {
                    file.Close();
                    return info;
                }


                // Firmware version status
                temp = file.ReadLine();

                if (!temp.StartsWith(HEADER_STATUS))
                {
                    file.Close();
                    return info;
                }


                // Only BETA and RELEASE, in any case, are accepted; any other status makes the
                // file invalid.
                temp = extract_data(temp).ToUpper();

                switch (temp)
                {
                    case "BETA":
                        info.firmware_status = e_firmware_status.Beta;
                        break;

                    case "RELEASE":
                        info.firmware_status = e_firmware_status.Release;
                        break;

                    default:
                        file.Close();
                        return info;
                }



                // link date
                string linkDate = file.ReadLine();

                if (!linkDate.StartsWith(HEADER_LINK_DATE))
                {
                    file.Close();
                    return info;
                }

                linkDate = extract_data(linkDate);
                // The date is parsed with the ru-RU culture, so day comes before month; an
                // unparseable date throws into the catch block.
                info.LinkDate = Convert.ToDateTime(linkDate, new CultureInfo("ru-RU"));



                string Session_header = file.ReadLine();

                if (!Session_header.StartsWith(HEADER_CHECKSUM))
                {
                    file.Close();
                    return info;
                }


                // Checksum - verify
                temp = extract_data(Session_header);

                // Exactly three space-separated hex fields are required: start address, end
                // address and checksum value, in that order.
                string[] Session_header_fields = temp.Split(' ');

                if (Session_header_fields.Length != 3)
                {
                    file.Close();
                    return info;
                }

                // These three values are written little-endian into the configuration page by
                // Update_config_pages after programming.
                info.CRC_start = Convert.ToUInt32(Session_header_fields[0], 16);
                info.CRC_end = Convert.ToUInt32(Session_header_fields[1], 16);
                info.CRC_value = Convert.ToUInt32(Session_header_fields[2], 16);


                // The next four lines are kept as free text with leading and trailing slashes and
                // whitespace removed; fewer than four lines throws and invalidates the file.
                info.commens = new string[4];

                for (int i = 0; i < 4; i++)
                {
                    info.commens[i] = file.ReadLine().Trim(new char[] { ' ', '\t', '/', '\r', '\n' });
                }

                info.Valid_file = true;
            }
            catch
            {
                // Any exception, including a null line, bad hex or a bad date, ends here with an
                // invalid result and the same five-second wait.
                info.Valid_file = false;

                Thread.Sleep(5000);
            }


            if (file != null)
            {
                file.Close();
            }


            return info;
        }




        /// <summary>
        /// Returns true on failure, following the error-flag convention of STM32_bootloader; on
        /// success info is valid and Flash holds the image, otherwise either may be null.
        /// </summary>
        public bool read_flash_content(string jaltatec_hexfile_path, out Jaltatec_firmware_file_info info, out Flash_mirror_class Flash)
        {
            Flash = null;
            info = null;




            bool Error = false;

            try
            {
                // The header is parsed first; the hex content is converted only when the header
                // and signature are valid.
                info = Firmware_File_info(jaltatec_hexfile_path);

                if (info.Valid_file)
                {
                    // The same file is read a second time by Hex2Bin_class, with fixed address
                    // lists and sizes passed unchanged to its constructor.
                    Flash = (new Hex2Bin_class(jaltatec_hexfile_path,
                                                        0x08000000,

                                                        new uint[] { 0x0805F000, 0x0805F800 },
                                                        new uint[] { 0x08001000, 0x08001800 },

                                                        0x08000000,
                                                        0x0805F000,
                                                        0x00000800,
                                                        12)).Read_file();


                    // A null image from Read_file counts as failure even though the header was
                    // valid.
                    if (Flash == null)
                        Error = true;
                }
                else
                    Error = true;
            }
            catch
            {
                Error = true;
            }


            return Error;
        }






        /// <summary>
        /// Returns true only when the DSA signature on the first line matches the SHA-1 hash of the
        /// rest; any exception, such as a short signature list or a non-hex token, returns false.
        /// </summary>
        private bool Verify_authentication(string file_path)
        {
            try
            {
                StreamReader file_stream = null;

                // to enable dynamic length of bin file
                FileInfo info_orign = new FileInfo(file_path);
                
                // The buffer is sized to the whole file, which always suffices because only the
                // characters after the first line are kept and line breaks are dropped.
                byte[] read_file_bytes = new byte[info_orign.Length];
                int num_of_bytes_readed = 0;


                file_stream = new System.IO.StreamReader(file_path);


                // read first line
                string first_line = file_stream.ReadLine();

                // The first line must be a comment; after trimming slashes and whitespace it must
                // hold at least 40 hex byte tokens separated by spaces or commas.
                if (!first_line.StartsWith("//"))
                {
                    file_stream.Close();
                    return false;
                }

                // extract key
                first_line = first_line.Trim(new char[] {' ', '\t', '/', '\r', '\n'});

                // Forty bytes are read as the signature; extra tokens are ignored, and an empty
                // token from a space next to a comma makes Convert throw.
                byte[] user_signature = new byte[40];
                string[] user_signature_string = first_line.Split(new char[]{' ', ','});

                for (int i = 0; i < 40; i++)
                {
                    user_signature[i] = Convert.ToByte(user_signature_string[i],16);
                }


                // end of extracting user key




                while (!file_stream.EndOfStream)
                {
                    // Each remaining line is trimmed, and only lines longer than one character go
                    // into the hash, so blank and single-character lines and all line breaks are
                    // left out.
                    string data_line = file_stream.ReadLine();
                    data_line = data_line.Trim(new char[] { ' ', '\t', '\r', '\n' });

                    if (data_line.Length > 1)
                    {
                        for (int i = 0; i < data_line.Length; i++)
                        {
                            // Each character becomes one byte; a character above 255 makes
                            // Convert.ToByte throw, so such a file fails verification.
                            read_file_bytes[num_of_bytes_readed++] = Convert.ToByte(data_line[i]);
                        }
                    }
                }


                file_stream.Close();




                // create array with all bytes
                byte[] orign_bytes = new byte[num_of_bytes_readed];

                // Copies exactly the bytes read, so the hash covers only the collected characters
                // and not the unused end of the buffer.
                for (int i = 0; i < num_of_bytes_readed; i++)
                    orign_bytes[i] = read_file_bytes[i];
                
                // The header lines after the signature are part of the hashed text, so editing any
                // of them invalidates the signature.
                SHA1 sha = new SHA1CryptoServiceProvider();
                byte[] hash = sha.ComputeHash(orign_bytes);
                bool Is_valid = DSAVerifyHash(hash, user_signature, xml_public_key);



                return Is_valid;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Checks a SHA-1 hash against a DSA signature using the XML key; a CryptographicException
        /// returns false, and other exceptions reach the caller's catch.
        /// </summary>
        static bool DSAVerifyHash(byte[] HashValue, byte[] SignedHashValue, string DSAKeyInfo_xml)
        {
            try
            {
                DSACryptoServiceProvider DSA = new DSACryptoServiceProvider();

                DSA.FromXmlString(DSAKeyInfo_xml);
                DSASignatureDeformatter DSADeformatter = new DSASignatureDeformatter(DSA);

                // Must match the algorithm used to hash the data in Verify_authentication.
                DSADeformatter.SetHashAlgorithm("SHA1");

                return DSADeformatter.VerifySignature(HashValue, SignedHashValue);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }




        /// <summary>
        /// Returns the text after the first colon with surrounding whitespace removed, e.g. "//
        /// Checksum: 0 FF 1A" gives "0 FF 1A".
        /// </summary>
        protected string extract_data(string full_line)
        {
            int index = full_line.IndexOf(':');

            // No colon (IndexOf gives -1) or a colon in the first two characters yields an empty
            // string, which then fails the caller's comparisons.
            if ((index < 2) || (index >= full_line.Length))
                return "";



            full_line = full_line.Substring(1 + index);
            full_line = full_line.Trim(new char[] { ' ', '\t', '\r', '\n' });

            return full_line;
        }
    }
}
