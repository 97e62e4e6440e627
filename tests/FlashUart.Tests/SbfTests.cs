/*
 * Tests the serial link of Sbf. A port path that does not exist makes Connect throw with a message
 * naming the path. A port that never answers yields a parameter block whose DataValid is false.
 */
using System;
using Xunit;

namespace FlashUart.Tests
{
    public class SbfTests
    {
        [Fact]
        public void ConnectToAMissingPortSaysItDoesNotExist()
        {
            var sbf = new Sbf { Port = "/dev/ttyACM99" };
            // Assert.Throws requires the exact type Exception, not a subclass of it.
            var error = Assert.Throws<Exception>(() => sbf.Connect());
            Assert.Equal("/dev/ttyACM99 does not exist.", error.Message);
            sbf.Dispose();
        }

        [Fact]
        public void GetParametersWhereNothingAnswersIsNotValid()
        {
            using (var silent = StubProcess.SilentPort())
            {
                var sbf = new Sbf { Port = silent.Port };
                Assert.False(sbf.GetParameters().DataValid);
                sbf.Dispose();
            }
        }

        [Fact]
        public void SetParametersThenGetParametersReadsBackTheBlock()
        {
            using (var unit = StubProcess.Unit())
            {
                var sbf = new Sbf { Port = unit.Port };
                sbf.Connect();
                var block = new Sbf.InfoEcuBlock_t
                {
                    SerialNr = 4711, Manufacturer = 1846, Function = 132, DeviceClass = 6, IndustryGroup = 2,
                    SelfConfigurableAddress = 1, LastSa = 0x84, EcuType = 5, BlockSize = 512, HwVersion = 3,
                    FlashEcu = 0xAA, Info = 9, StartAddressEcu = 0x10000, BootloaderVersion = 0x2104,
                };

                Assert.True(sbf.SetParameters(block));
                // A successful read sets DataValid, so it is set on the written block before the
                // two blocks are compared.
                block.DataValid = true;
                Assert.Equal(block, sbf.GetParameters());
                sbf.Dispose();
            }
        }
    }
}
