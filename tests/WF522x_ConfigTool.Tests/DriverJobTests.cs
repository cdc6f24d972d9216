/*
 * Runs the driver's connect, read, measure and save jobs against a WF522xDevice over a socat pair
 * of pseudo-terminals. Each test then checks both what the driver returns and what the device's
 * registers and coils hold. xUnit builds a new instance for each test, so each test gets its own
 * folder, socat process and device. Dispose tears these down in order. Put and Text lay out data
 * in the device's registers in the same layout the driver's conversions read back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace WF522x_ConfigTool.Tests
{
    /// <summary>
    /// The driver's jobs over a serial link to the device stand-in: a socat pair of
    /// pseudo-terminals, the driver on one end and the device on the other.
    /// </summary>
    public class DriverJobTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("wf522x").FullName;
        private readonly Process _socat;
        private readonly string _toolPort;
        private readonly WF522xDevice _device;
        private readonly WF522X_ConfigDriver _driver = new WF522X_ConfigDriver(1);

        public DriverJobTests()
        {
            _toolPort = Path.Combine(_folder, "tool");
            string devicePort = Path.Combine(_folder, "device");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_toolPort} pty,raw,echo=0,link={devicePort}");
            // Waits up to 100 × 50 ms, which is 5 s, for socat to create both links, because the
            // device opens its end on the next line.
            for (int i = 0; i < 100 && !(File.Exists(_toolPort) && File.Exists(devicePort)); i++)
                Thread.Sleep(50);
            _device = new WF522xDevice(devicePort);
        }

        public void Dispose()
        {
            _driver.Dispose();
            _device.Dispose();
            // WaitForExit makes sure socat has ended before the folder that holds its links is
            // deleted.
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConnectSetsToolCoilAndDisconnectClearsIt()
        {
            _driver.Connect(_toolPort);
            Assert.True(_driver.IsConnected);
            // Connect sets coil 666 on the device and Disconnect clears it. The save job uses coil
            // 667.
            Assert.True(_device.Coils[666]);
            Assert.Throws<InvalidOperationException>(() => _driver.Connect(_toolPort));

            _driver.Disconnect();
            Assert.False(_driver.IsConnected);
            Assert.False(_device.Coils[666]);
        }

        [Fact]
        public void ConnectKeepsThePortOpenWhenTheDeviceDoesNotAnswer()
        {
            // With the device gone, nothing answers the driver on connect, yet the driver must
            // still report a connection.
            _device.Dispose();

            _driver.Connect(_toolPort);
            Assert.True(_driver.IsConnected);
        }

        [Fact]
        public void ReadsDeviceInformation()
        {
            // The field widths are 8+10+8+10+10+10+6+8 = 70 bytes, which fill 35 registers from
            // 5000 to 5034. The next block therefore starts at 5035.
            Put(5000, Text("FW000123", 8), Text("1.4.2", 10), Text("AC0291", 8), Text("B", 10),
                Text("SN4711", 10), Text("2026-03-02", 10), new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0xEF },
                Text("WF5221", 8));
            // Four uints of 4 bytes each, two strings of 32 bytes and 4 IP bytes make 84 bytes.
            // That is 42 registers, from 5035 to 5076.
            Put(5035, BitConverter.GetBytes(1u), BitConverter.GetBytes(57600u), BitConverter.GetBytes(1u),
                BitConverter.GetBytes(502u), Text("plant", 32), Text("secret", 32), new byte[] { 10, 0, 3, 21 });
            // Six doubles of 8 bytes and 6 mode bytes make 54 bytes, or 27 registers. The mode
            // bytes {1,0,0,0,1,0} read back as the ushorts 1, 0 and 1.
            Put(5077, new[] { 3950.0, 3435.0, 4100.5, 10000.0, 4700.0, 100000.0 }.SelectMany(BitConverter.GetBytes).ToArray(),
                new byte[] { 1, 0, 0, 0, 1, 0 });
            _device.HoldingRegisters[5105] = 4;
            _device.HoldingRegisters[5106] = 2;
            _driver.Connect(_toolPort);

            // The blocks and addresses of MainWindow.ReadDeviceInformation.
            ProductionData prodData = _driver.ReadProdData(5000, 35);
            COMSettings comData = _driver.ReadComData(5035, 42);
            RTDData rtdData = _driver.ReadRTDData(5077, 27);
            ModuleSettings modSettings = _driver.ReadModuleData(5105, 2);

            Assert.Equal(("FW000123", "1.4.2", "AC0291", "B"), (prodData.FwProdNbr, prodData.FWVersion, prodData.HWProdNbr, prodData.HWVersion));
            Assert.Equal(("SN4711", "2026-03-02", "WF5221"), (prodData.SerialNbr, prodData.ProdDate, prodData.ProdID));
            Assert.Equal("00:1A:2B:3C:4D:EF", prodData.EthMAC);
            Assert.Equal((1u, 57600u, 1u, 502u), (comData.Bus, comData.Baud, comData.DHCP, comData.Port));
            Assert.Equal(("plant", "secret", "10.0.3.21"), (comData.SSID, comData.WifiPwd, comData.IP));
            Assert.Equal(new[] { 3950.0, 3435.0, 4100.5 }, rtdData.Beta);
            Assert.Equal(new[] { 10000.0, 4700.0, 100000.0 }, rtdData.R25);
            Assert.Equal(new ushort[] { 1, 0, 1 }, rtdData.rtdMode);
            Assert.Equal((4, 2), (modSettings.UsedModules, modSettings.ADCMode));
        }

        [Fact]
        public void MeasuresVoltageInThousandths()
        {
            // The raw count 12345 in input register 8002 is expected back as 12.345.
            _device.InputRegisters[8002] = 12345;
            _driver.Connect(_toolPort);

            Assert.Equal(12.345, _driver.ReadVoltMeas());
        }

        [Fact]
        public void SavesConfigurationThenDisconnects()
        {
            var written = new COMSettings { Bus = 2, Baud = 19200, DHCP = 0, Port = 8080, IP = "10.0.0.9", SSID = "line-2", WifiPwd = "pa55" };
            _driver.Connect(_toolPort);

            // The order of MainWindow.SaveButton_Click, with one RTD row copied to three as the window does.
            _driver.WriteModuleData(new ModuleSettings { UsedModules = 7, ADCMode = 3 });
            _driver.WriteRTDData(new RTDData(new[] { 3977.0, 3977.0, 3977.0 }, new[] { 2252.0, 2252.0, 2252.0 }, new ushort[] { 1, 1, 1 }));
            _driver.WriteComData(written);
            _driver.WriteSaveFlag();

            // The save flag sets coil 667, and the driver then closes the link itself.
            // Reconnecting shows what the device kept.
            Assert.True(_device.Coils[667]);
            Assert.False(_driver.IsConnected);

            _driver.Connect(_toolPort);
            Assert.Equal(written, _driver.ReadComData(5035, 42));
            RTDData rtdData = _driver.ReadRTDData(5077, 27);
            Assert.Equal(new[] { 3977.0, 3977.0, 3977.0 }, rtdData.Beta);
            Assert.Equal(new[] { 2252.0, 2252.0, 2252.0 }, rtdData.R25);
            Assert.Equal(new ushort[] { 1, 1, 1 }, rtdData.rtdMode);
            ModuleSettings modSettings = _driver.ReadModuleData(5105, 2);
            Assert.Equal((7, 3), (modSettings.UsedModules, modSettings.ADCMode));

            // A save coil that the device does not answer is no success: the caller is told, and
            // the link stays open for it to close.
            _device.Dispose();
            Assert.Throws<TimeoutException>(() => _driver.WriteSaveFlag());
            Assert.True(_driver.IsConnected);
        }

        /// <summary>
        /// Puts the bytes into the device's holding registers, two a register, low byte first.
        /// </summary>
        private void Put(ushort address, params byte[][] fields)
        {
            // The fields are joined first, so a field may straddle two registers. Bytes 0x00 and
            // 0x1A become 0x1A00.
            byte[] bytes = fields.SelectMany(f => f).ToArray();
            for (int i = 0; i < bytes.Length; i += 2)
                _device.HoldingRegisters[address + i / 2] = (ushort)(bytes[i] | (bytes[i + 1] << 8));
        }

        /// <summary>
        /// The text is zero-padded to the field width. Text longer than the width makes CopyTo
        /// throw.
        /// </summary>
        private static byte[] Text(string text, int width)
        {
            byte[] field = new byte[width];
            Encoding.UTF8.GetBytes(text).CopyTo(field, 0);
            return field;
        }
    }
}
