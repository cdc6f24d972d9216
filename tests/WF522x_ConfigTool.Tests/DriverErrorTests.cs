/*
 * Checks, with no serial link, how the settings types convert to and from raw bytes and register
 * words at their limits: an SSID too long for its block, buffers one byte short of what each type
 * reads, and an IP with only three parts.
 */
using System;
using Xunit;

namespace WF522x_ConfigTool.Tests
{
    /// <summary>
    /// The driver's conversions where the data does not fit the device's blocks.
    /// </summary>
    public class DriverErrorTests
    {
        [Fact]
        public void SsidOverThirtyTwoBytesIsRefused()
        {
            // "é" takes two bytes in UTF-8: 17 of them are 34 bytes.
            var settings = new COMSettings { IP = "10.0.0.1", SSID = new string('é', 17), WifiPwd = "" };

            // ThrowsAny also accepts a subclass of ArgumentException, so the test passes whichever
            // kind the conversion throws.
            Assert.ThrowsAny<ArgumentException>(() => WF522X_ConfigDriver.COMToUShortArray(settings));
        }

        [Fact]
        public void ShortBuffersAreRefused()
        {
            // Each length is one byte under the block the driver reads for that type: 35 registers
            // are 70 bytes, 42 are 84, 27 are 54 and 2 are 4.
            Assert.Throws<ArgumentException>(() => ProductionData.FromBytes(new byte[69]));
            Assert.Throws<ArgumentException>(() => COMSettings.FromBytes(new byte[83]));
            Assert.Throws<ArgumentException>(() => RTDData.FromBytes(new byte[53]));
            Assert.Throws<ArgumentException>(() => ModuleSettings.FromBytes(new byte[3]));
        }

        [Fact]
        public void IpOfFewerThanFourPartsIsPaddedWithZeros()
        {
            var settings = new COMSettings { IP = "10.1.2", SSID = "", WifiPwd = "" };

            // The round trip goes from settings to words, to bytes, and back through FromBytes, so
            // the IP is checked as it comes back from the register layout.
            byte[] bytes = WF522X_ConfigDriver.UShortArrayToByteArray(WF522X_ConfigDriver.COMToUShortArray(settings));

            Assert.Equal("10.1.2.0", COMSettings.FromBytes(bytes).IP);
        }
    }
}
