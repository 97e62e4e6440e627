/*
 * Parses generated S-record files and compares each block that GetNextDataStruct returns, as an
 * address and its hex bytes. The tests check that blocks split at the maximum size and at address
 * gaps, that odd end addresses are handled, that address widths follow the record type, that the
 * S0 text is read back, and that bad input is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FlashUart.Tests
{
    public class SrecParserTests
    {
        /// <summary>
        /// Parse must report NoError before any block is read. GetNextDataStruct returns null after
        /// the last block, which ends the loop.
        /// </summary>
        private static List<Tuple<uint, string>> Blocks(string file, uint maximum)
        {
            var parser = new SrecParser(file, maximum);
            Assert.Equal(SrecParser.SrecParserErrorType.NoError, parser.Parse());
            var blocks = new List<Tuple<uint, string>>();
            for (var block = parser.GetNextDataStruct(); block != null; block = parser.GetNextDataStruct())
            {
                blocks.Add(Tuple.Create(block.FlashAddress, string.Concat(block.FlashData.Select(b => b.ToString("X2")))));
            }
            return blocks;
        }

        [Fact]
        public void BlocksSplitAtTheMaximumSizeAndAtAGap()
        {
            string file = Srec.Write("blocks.srec", null,
                Srec.Record('1', "1000", "000102030405060708090A0B"),
                Srec.Record('1', "2000", "A0A1A2A3"));

            // With a maximum of 8, the 12 bytes at 0x1000 split into 8 bytes and then 4 bytes at
            // 0x1008. The gap before 0x2000 starts a third block.
            Assert.Equal(new[]
            {
                Tuple.Create(0x1000u, "0001020304050607"),
                Tuple.Create(0x1008u, "08090A0B"),
                Tuple.Create(0x2000u, "A0A1A2A3"),
            }, Blocks(file, 8));
        }

        [Fact]
        public void ABlockEndingOnAnOddAddressTakesItsNeighboursFirstByte()
        {
            string file = Srec.Write("odd.srec", null, Srec.Record('1', "0101", "111213141516"));

            // The maximum is 4, yet the first block holds 5 bytes, 0x101 to 0x105, so the next
            // block starts on the even address 0x106 and keeps the one byte left over.
            Assert.Equal(new[] { Tuple.Create(0x101u, "1112131415"), Tuple.Create(0x106u, "16") }, Blocks(file, 4));
        }

        [Fact]
        public void S1S2AndS3RecordsCarryTwoThreeAndFourAddressBytesAndS5NoData()
        {
            string file = Srec.Write("widths.srec", null,
                Srec.Record('1', "1234", "01"),
                Srec.Record('2', "123456", "02"),
                Srec.Record('3', "12345678", "03"),
                Srec.Record('5', "0003", ""));

            // The S5 record carries only a count and adds no block.
            Assert.Equal(new[]
            {
                Tuple.Create(0x1234u, "01"),
                Tuple.Create(0x123456u, "02"),
                Tuple.Create(0x12345678u, "03"),
            }, Blocks(file, 512));
        }

        [Fact]
        public void GetFileInfoReturnsTheS0TextOrNothing()
        {
            Assert.Equal("IMU application", SrecParser.GetFileInfo(Srec.Write("a.srec", "IMU application")));
            Assert.Equal(string.Empty, SrecParser.GetFileInfo(Srec.Write("b.srec", null, Srec.Record('1', "1000", "01"))));
        }

        [Fact]
        public void BadInputIsRefused()
        {
            string unsupported = Srec.Write("s4.srec", null, Srec.Record('4', "1000", "01"));
            Assert.Equal(SrecParser.SrecParserErrorType.UnsupportedSrecRecordType, new SrecParser(unsupported, 512).Parse());

            // A maximum of 511 is refused when the parser is constructed, while 512 is accepted. A
            // missing file also throws at construction, before Parse.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SrecParser(unsupported, 511));
            Assert.Throws<FileNotFoundException>(() => new SrecParser(unsupported + ".missing", 512));
        }
    }
}
