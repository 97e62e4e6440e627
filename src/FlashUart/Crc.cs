using System;

namespace FlashUart
{
    public partial class Sbf
    {
        /// <summary>
        /// CRC-16/CCITT as the bootloader checks it: polynomial 0x1021, initial value 0xFFFF, no
        /// reflection and no final XOR.
        /// </summary>
        public static class crc
        {
            public static UInt16 Compute16CCITT(Byte[] data, Int32 length)
            {
                UInt16 result = 0xFFFF;
                for (Int32 i = 0; i < length; i++)
                {
                    result ^= (UInt16)(data[i] << 8);
                    for (Int32 bit = 0; bit < 8; bit++)
                    {
                        result = (result & 0x8000) != 0 ? (UInt16)((result << 1) ^ 0x1021) : (UInt16)(result << 1);
                    }
                }
                return result;
            }

            /// <summary>
            /// Compares the CRC field at offset 2 of a whole frame with the CRC of the frame from
            /// crcOffset to its end.
            /// </summary>
            public static Boolean IsValid(Byte[] frame)
            {
                Byte[] crcArray = new Byte[frame.Length - crcOffset];
                Array.Copy(frame, crcOffset, crcArray, 0, crcArray.Length);
                return BitConverter.ToUInt16(frame, 2) == Compute16CCITT(crcArray, crcArray.Length);
            }
        }
    }
}
