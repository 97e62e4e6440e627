/*
 * Reads a Motorola S-record text file and turns its data records into FlashDataStruct blocks of
 * contiguous bytes, each capped at the block size given to the constructor. Parse walks the file
 * line by line, decodes an S0 header into the static theHeaderRecord, and starts a new block
 * whenever a record's address jumps or the current block is full. It then sorts the blocks by
 * address and moves single bytes so that a block directly followed by another never ends on an odd
 * address. After Parse succeeds, ResetDataList, GetNextDataStruct and GetDataSize read the result
 * through a shared cursor. GetFileInfo is static, reads only the first line, and overwrites the
 * same header field that every instance uses.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FlashUart
{
    public class SrecParser
    {
        /// <summary>
        /// Parse reports its outcome with one of these values.
        /// </summary>
        public enum SrecParserErrorType
        {
            NoError = 0,
            UnsupportedFileType,
            UnsupportedSrecRecordType,
            NoConsecutiveAddressesInFile
        };

        /// <summary>
        /// Each value equals the hex digit after the leading 'S', so the switch in Parse can cast
        /// that digit directly; digits 4, 6 and A to F have no member and fall to the default
        /// branch.
        /// </summary>
        private enum RecordType
        {
            S0BlockHeader2 = 0,
            S1DataSequence2,//data addresese are 2 bytes
            S2DataSequence3,//data addresese are 3 bytes
            S3DataSequence4,//data addresese are 4 bytes
            S5RecordCount2 = 5,
            S7EndOfBlock4 = 7,
            S8EndOfBlock3,
            S9EndOfBlock2,
        }

        /// <summary>
        /// One run of bytes: the byte at index k belongs to address FlashAddress + k, so the next
        /// contiguous address is FlashAddress + FlashData.Count.
        /// </summary>
        public class FlashDataStruct
        {
            public FlashDataStruct()
            {
                FlashData = new List<byte>();
            }

            public uint FlashAddress;
            public List<byte> FlashData;
        }        

        /// <summary>
        /// Static, so it is shared by all parser instances and by GetFileInfo, and each header
        /// decode replaces it.
        /// </summary>
        private static string theHeaderRecord { get; set; }
        /// <summary>
        /// Upper limit of bytes per block; the constructor only accepts even values.
        /// </summary>
        private uint maxDataBytesPerAddress = 0;        
        /// <summary>
        /// Index of the next block GetNextDataStruct hands out; ResetDataList sets it back to 0.
        /// </summary>
        private uint currentIndex = 0;
        /// <summary>
        /// Set only when Parse reaches its end; ResetDataList and GetDataSize return false or 0
        /// until then.
        /// </summary>
        private bool bfileParsed = false;
        private string fileName;
        private List<FlashDataStruct> flashDataList = new List<FlashDataStruct>();
        /// <summary>
        /// Counts every data byte added to a block during Parse, after the reset at its start.
        /// </summary>
        private uint totalDataSize;

        /// <summary>
        /// Throws FileNotFoundException if the path does not exist, and ArgumentOutOfRangeException
        /// for an odd block size (5 throws, 256 is accepted); 0 passes the even check.
        /// </summary>
        public SrecParser(string file, uint aMaxDataBytesPerAddress)
        {
            if (File.Exists(file))
            {
                this.fileName = file;

                this.maxDataBytesPerAddress = aMaxDataBytesPerAddress;
                if (aMaxDataBytesPerAddress % 2 != 0)//only even alignments are supported
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                throw new FileNotFoundException(file);
            }
        }

        /// <summary>
        /// Returns an empty string when the first line is not an S0 record; an empty file makes
        /// ReadLine return null, and the ToUpper call then throws a NullReferenceException.
        /// </summary>
        public static String GetFileInfo(String fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                String firstLine = reader.ReadLine();

                theHeaderRecord = String.Empty;

                if (firstLine.ToUpper().StartsWith("S"))
                {
                    byte sType = Convert.ToByte(firstLine.Substring(1, 1), 16);
                    if (sType == (byte)RecordType.S0BlockHeader2)
                    {
                        // The 8 removed characters are the record type, the 2-digit byte count and
                        // the 4-digit address, so only the header bytes and the checksum remain.
                        firstLine = firstLine.Remove(0, 8);
                        firstLine = firstLine.Remove(firstLine.Length - 2);  //Remove checksum
                        parseBlockHeader(firstLine);
                    }
                }
            }

            return theHeaderRecord;
        }

        public SrecParserErrorType Parse()
        {
            string line;
            bool bNeedsAddition;
            using (StreamReader file = new StreamReader(this.fileName))
            {
                FlashDataStruct currentData = new FlashDataStruct();
                uint dataAddress;
                // Declared outside the loop, so the width set by the last data record stays in
                // place for the following lines.
                byte bytesPerAddress = 0;

                totalDataSize = 0;
                while ((line = file.ReadLine()) != null)
                {                
                    bNeedsAddition = true;

                    /* Some basic checking. */
                    if (line.ToUpper().StartsWith("S"))
                    {
                        byte sType = Convert.ToByte(line.Substring(1, 1), 16);                    
                        byte byteCount = Convert.ToByte(line.Substring(2, 2), 16);

                        // An unknown type returns at once: blocks added so far stay in
                        // flashDataList and bfileParsed stays false.
                        switch ((RecordType)sType)
                        {
                            case RecordType.S0BlockHeader2:
                            {
                                line = line.Remove(0, 8);
                                line = line.Remove(line.Length - 2);  //Remove checksum
                                parseBlockHeader(line);
                                bNeedsAddition = false;
                            }
                                break;
                            case RecordType.S1DataSequence2:
                                {
                                    // The address width is only set by a data record and stays the
                                    // same for the whole record. S0, S5, S7, S8 and S9 leave
                                    // bNeedsAddition false, so the width is not used for them.
                                    bytesPerAddress = 2;
                                }
                                break;
                            case RecordType.S2DataSequence3:
                                {
                                    bytesPerAddress = 3;
                                }
                                break;
                            case RecordType.S3DataSequence4:
                                {
                                    bytesPerAddress = 4;
                                }
                                break;
                            case RecordType.S5RecordCount2:
                                {
                                    // The record count carries no data.
                                    bNeedsAddition = false;
                                }
                                break;
                            case RecordType.S7EndOfBlock4:
                            case RecordType.S8EndOfBlock3:
                            case RecordType.S9EndOfBlock2:
                                {                                
                                    // An end record closes the open block by adding it to the
                                    // list.
                                    flashDataList.Add(currentData);                                
                                    bNeedsAddition = false;
                                }
                                break;
                            default:
                                return SrecParserErrorType.UnsupportedSrecRecordType;                            
                        }

                        if(bNeedsAddition)
                        {
                            // The address follows the 4 characters of type and count and takes 2
                            // hex digits per address byte: for an S1 line "S1130100..." it is
                            // "0100", giving 0x100.
                            dataAddress = Convert.ToUInt32(line.Substring(4, bytesPerAddress * 2), 16);
                            line = line.Remove(0, bytesPerAddress * 2 + 4);
                            line = line.Remove(line.Length - 2);  //Remove checksum

                            // A block grows only while records are contiguous: a block at 0x100
                            // holding 16 bytes continues with a record at 0x110, while a record at
                            // 0x200 closes it and starts a new one.
                            if (currentData.FlashData.Count > 0 && dataAddress != (currentData.FlashAddress + currentData.FlashData.Count))
                            {
                                flashDataList.Add(currentData);
                                currentData = new FlashDataStruct();
                            }

                            // Also overwrites the address preset after a full block, because a
                            // record that does not follow on directly skips the contiguity check
                            // above when the block is empty.
                            if (currentData.FlashData.Count == 0)
                            {
                                currentData.FlashAddress = dataAddress;
                            }

                            for (ushort i = 0; i < line.Length; i += 2)
                            {
                                // Each pair of hex characters is one byte; when a block reaches
                                // the cap it is closed and the next block starts right after it,
                                // so with a cap of 256 a block at 0x1000 is followed by one at
                                // 0x1100.
                                if (currentData.FlashData.Count != maxDataBytesPerAddress)
                                {
                                    currentData.FlashData.Add(Convert.ToByte(line.Substring(i, 2), 16));
                                    totalDataSize++;
                                }
                                if (currentData.FlashData.Count == maxDataBytesPerAddress)
                                {
                                    uint dataAddressTemp = currentData.FlashAddress;
                                    flashDataList.Add(currentData);
                                    currentData = new FlashDataStruct();
                                    currentData.FlashAddress = dataAddressTemp + maxDataBytesPerAddress;
                                }
                            }
                        }
                    }
                }

                // Without an end record the last block is still open and is closed here.
                if (!flashDataList.Contains(currentData))
                {
                    // Contains compares references, as FlashDataStruct does not override Equals,
                    // so this only checks whether this exact block object was already added.
                    flashDataList.Add(currentData);
                }
            }

            // Only the last entry is checked; it is empty, for example, when the final record
            // filled a block exactly to the cap and left a new empty block open.
            if (flashDataList.Count > 0 && flashDataList[flashDataList.Count - 1].FlashData.Count == 0)
            {
                flashDataList.RemoveAt(flashDataList.Count - 1);
            }

            // List.Sort is not stable, so blocks with equal start addresses may end up in either
            // order.
            flashDataList.Sort(SortListByAddress);

            // When a block ends on an odd address and the next block starts exactly there, that
            // block's first byte moves back: 255 bytes at 0x1000 end at 0x10FF, and a block at
            // 0x10FF gives up one byte and then starts at 0x1100. The count is read on every pass,
            // so removing an emptied block is handled.
            for (int i = 0; i < flashDataList.Count - 1; i++)
            {
                FlashDataStruct odd = flashDataList[i];
                FlashDataStruct even = flashDataList[i + 1];

                if (((odd.FlashAddress + odd.FlashData.Count) % 2 != 0)
                    && (even.FlashAddress == odd.FlashAddress + odd.FlashData.Count))
                {
                    odd.FlashData.Add(even.FlashData[0]);
                    even.FlashData.RemoveAt(0);
                    if (even.FlashData.Count == 0)
                    {
                        flashDataList.RemoveAt(i + 1);
                    }
                    else
                    {
                        even.FlashAddress++;
                    }
                }
            }

            bfileParsed = true;

            return SrecParserErrorType.NoError;
        }

        /// <summary>
        /// Orders blocks by ascending start address.
        /// </summary>
        private static int SortListByAddress(FlashDataStruct struct1, FlashDataStruct struct2)
        {
            return struct1.FlashAddress.CompareTo(struct2.FlashAddress);
        }
        
        /// <summary>
        /// Turns each pair of hex digits into one character; an odd-length string makes Substring
        /// throw on the last digit. Always returns true.
        /// </summary>
        private static bool parseBlockHeader(string sHeaderString)
        {
            theHeaderRecord = String.Empty;
            for (int i = 0; i < sHeaderString.Length; i += 2)
            {
                theHeaderRecord += (char)Int16.Parse(sHeaderString.Substring(i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return true;
        }

        #region interface 

        /// <summary>
        /// Rewinds the cursor so GetNextDataStruct starts again from the lowest address block.
        /// </summary>
        public bool ResetDataList()
        {
            if (!bfileParsed)
            {
                return false;
            }

            currentIndex = 0;
            return true;
        }

        public uint GetDataSize()
        {
            if(!bfileParsed)
            {
                return 0;
            }

            return  totalDataSize;
        }

        /// <summary>
        /// Returns the list's own block objects, so changes made by the caller also change the
        /// parser's data; it returns null at the end and does not check bfileParsed.
        /// </summary>
        public FlashDataStruct GetNextDataStruct()
        {
            if (currentIndex >= flashDataList.Count)
            {
                return null;
            }

            return flashDataList[(int)currentIndex++];
        }

        #endregion
    }
}
