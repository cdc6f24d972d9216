/*
 * Configures a device over Modbus RTU on a serial port. WF522X_ConfigDriver opens the port, builds
 * an RTU master on it and reads or writes register blocks holding the device's settings. Reads
 * turn registers into bytes with UShortArrayToByteArray and pass them to the FromBytes parser of
 * ProductionData, COMSettings, RTDData or ModuleSettings. Writes go the other way, through the
 * static packers, to fixed register addresses. Connect must come first, because every read and
 * write goes through the master it creates. Disconnect, Dispose and WriteSaveFlag release that
 * master, after which Connect can be called again.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Modbus.Device;

namespace WF522x_ConfigTool
{
    /// <summary>
    /// Owns one serial port and one Modbus master at a time, both created in Connect and set back
    /// to null in Disconnect, and talks only to the slave id fixed at construction.
    /// </summary>
    public class WF522X_ConfigDriver : IDisposable
    {
        private SerialPort _serialPort;
        private IModbusSerialMaster? _modbusMaster;
        private readonly byte _slaveId;

        /// <summary>
        /// False before the first Connect and after Disconnect, because both leave the port null.
        /// </summary>
        public bool IsConnected => _serialPort?.IsOpen ?? false;

        public WF522X_ConfigDriver(byte slaveId = 1)
        {
            _slaveId = slaveId;
        }

        /// <summary>
        /// Throws InvalidOperationException while a port is still open, so a second Connect needs a
        /// Disconnect first.
        /// </summary>
        public void Connect(string portName, int baudRate = 115200,
                          Parity parity = Parity.None, int dataBits = 8,
                          StopBits stopBits = StopBits.One)
        {
            if (IsConnected)
                throw new InvalidOperationException("Already connected.");

            _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                Handshake = Handshake.RequestToSend,
                RtsEnable = true,
                DtrEnable = true
            };

            _serialPort.Open();

            _modbusMaster = ModbusSerialMaster.CreateRtu(_serialPort);
            try
            {
                // Sets coil 666 right after the port opens. Any exception from this write is
                // dropped, so the connection stays open even if the device did not accept it.
                _modbusMaster.WriteSingleCoil(_slaveId, 666, true);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Clears coil 666 before disposing the master, because the coil write needs the live
        /// master. Errors from that write are ignored so the port is still closed. It does nothing
        /// harmful when called twice or before Connect, since every step is null-guarded.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _modbusMaster?.WriteSingleCoil(_slaveId, 666, false);
            }
            catch (Exception)
            {
                
            }

            _modbusMaster?.Dispose();

            if (_serialPort?.IsOpen ?? false)
            {
                _serialPort.Close();
            }

            // Nulling both fields makes IsConnected false and lets Connect build a fresh port and
            // master.
            _modbusMaster = null;
            _serialPort = null;
        }

        /// <summary>
        /// Call only after Connect. The input register holds thousandths, so a raw value of 3300
        /// gives 3.3.
        /// </summary>
        public double ReadVoltMeas()
        {
            ushort[] buffer = _modbusMaster!.ReadInputRegisters(_slaveId, 8002, 1);      // Start: 0x1F42

            double dValue = buffer[0] / 1000.0;

            return dValue;
        }

        /// <summary>
        /// The caller picks the address and count; FromBytes needs at least 70 bytes, so count must
        /// be 35 or more or an ArgumentException follows.
        /// </summary>
        public ProductionData ReadProdData(ushort startAddress, ushort count)
        {
            ushort[] buffer = _modbusMaster!.ReadHoldingRegisters(_slaveId, startAddress, count);

            byte[] bytes = UShortArrayToByteArray(buffer);
            ProductionData prodData = ProductionData.FromBytes(bytes);

            return prodData;
        }

        /// <summary>
        /// Count must be at least 42 registers (84 bytes), the size COMToUShortArray also produces.
        /// </summary>
        public COMSettings ReadComData(ushort startAddress, ushort count)
        {
            ushort[] buffer = _modbusMaster!.ReadHoldingRegisters(_slaveId, startAddress, count);

            byte[] bytes = UShortArrayToByteArray(buffer);
            COMSettings comData = COMSettings.FromBytes(bytes);

            return comData;
        }

        public void WriteComData(COMSettings comData)
        {
            ushort[] comBuffer = COMToUShortArray(comData);
            // Writes the 42 registers at 5035 (5055 - 20), in the same byte order ReadComData
            // parses.
            _modbusMaster!.WriteMultipleRegisters(_slaveId, 5055 - 20, comBuffer);
        }

        /// <summary>
        /// Count must be at least 27 registers (54 bytes): 12 each for Beta and R25 plus 3 for
        /// rtdMode.
        /// </summary>
        public RTDData ReadRTDData(ushort startAddress, ushort count)
        {
            ushort[] buffer = _modbusMaster!.ReadHoldingRegisters(_slaveId, startAddress, count);

            byte[] bytes = UShortArrayToByteArray(buffer);
            RTDData rtdData = RTDData.FromBytes(bytes);

            return rtdData;
        }

        public void WriteRTDData(RTDData rtdData)
        {
            ushort[] rtdDataBuffer = RTDToUShortArray(rtdData);
            // Writes at 5077 (5097 - 20). With three values in each array the block is 27
            // registers.
            _modbusMaster!.WriteMultipleRegisters(_slaveId, 5097 - 20, rtdDataBuffer);
        }

        public ModuleSettings ReadModuleData(ushort startAddress, ushort count)
        {
            ushort[] buffer = _modbusMaster!.ReadHoldingRegisters(_slaveId, startAddress, count);
            
            byte[] bytes = UShortArrayToByteArray(buffer);
            ModuleSettings modSettings = ModuleSettings.FromBytes(bytes);

            return modSettings;
        }

        public void WriteModuleData(ModuleSettings modSettings)
        {
            ushort[] modDataBuffer = ModToUShortArray(modSettings);
            // Writes two registers at 5105 (5125 - 20), UsedModules first and ADCMode second.
            _modbusMaster?.WriteMultipleRegisters(_slaveId, 5125 - 20, modDataBuffer);
        }

        public void WriteSaveFlag()
        {
            try
            {
                _modbusMaster?.WriteSingleCoil(_slaveId, 667, true);
                // Disconnects right after the save coil is written, so the driver must be
                // reconnected before further reads or writes. A failed save coil reaches the
                // caller with the link still open, so the caller knows nothing was saved and
                // disconnects itself.
                Disconnect();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Each register becomes two bytes in BitConverter order, which is low byte first on a
        /// little-endian host, so register 0x1234 yields 0x34, 0x12.
        /// </summary>
        public static byte[] UShortArrayToByteArray(ushort[] ushortArray)
        {
            byte[] byteArray = new byte[ushortArray.Length * 2];
            for (int i = 0; i < ushortArray.Length; i++)
            {
                byte[] temp = BitConverter.GetBytes(ushortArray[i]);
                byteArray[i * 2] = temp[0];
                byteArray[i * 2 + 1] = temp[1];
            }
            return byteArray;
        }

        /// <summary>
        /// Packs 4 uints (16 bytes), SSID and password padded to 32 bytes each, and 4 IP bytes: 84
        /// bytes, which pair into 42 registers, low byte first. A UTF-8 SSID or password longer
        /// than 32 bytes makes CopyTo throw.
        /// </summary>
        public static ushort[] COMToUShortArray(COMSettings settings)
        {
            List<byte> buffer = new List<byte>();

            buffer.AddRange(BitConverter.GetBytes(settings.Bus));       // 4 bytes
            buffer.AddRange(BitConverter.GetBytes(settings.Baud));      // 4 bytes
            buffer.AddRange(BitConverter.GetBytes(settings.DHCP));      // 4 bytes
            buffer.AddRange(BitConverter.GetBytes(settings.Port));      // 4 bytes

            byte[] ssid = new byte[32];
            Encoding.UTF8.GetBytes(settings.SSID ?? "").CopyTo(ssid, 0);
            buffer.AddRange(ssid);

            byte[] pwd = new byte[32];
            Encoding.UTF8.GetBytes(settings.WifiPwd ?? "").CopyTo(pwd, 0);
            buffer.AddRange(pwd);

            // Each dotted part that fails to parse as a byte becomes 0, so "10.0.x.5" packs as 10,
            // 0, 0, 5.
            byte[] ip = settings.IP
                .Split('.')
                .Select(s => byte.TryParse(s, out var b) ? b : (byte)0)
                .ToArray();

            // Falls weniger als 4 Bytes, mit 0 auffüllen
            if (ip.Length != 4)
                Array.Resize(ref ip, 4);

            // Array.Resize pads short input with zeros and cuts longer input to its first four
            // parts, so "10.0.1" packs as 10, 0, 1, 0.
            buffer.AddRange(ip);

            // Byte-Liste in ushort[] umwandeln (immer mindestens 1 ushort)
            ushort[] ushortArray = new ushort[(buffer.Count + 1) / 2];

            for (int i = 0; i < ushortArray.Length; i++)
            {
                int index = i * 2;
                byte low = index < buffer.Count ? buffer[index] : (byte)0;
                byte high = (index + 1) < buffer.Count ? buffer[index + 1] : (byte)0;
                // A trailing odd byte would go in the low half with a zero high half; the 84-byte
                // layout here is even, so it never does.
                ushortArray[i] = (ushort)(low | (high << 8));
            }

            return ushortArray;
        }

        /// <summary>
        /// Each double is cut into four 16-bit words taken in BitConverter byte order. The word
        /// count therefore follows the array lengths, and RTDData.FromBytes reads only three values
        /// per array.
        /// </summary>
        public static ushort[] RTDToUShortArray(RTDData data)
        {
            List<ushort> list = new List<ushort>();

            // Convert double[] Beta to ushort[]
            foreach (var value in data.Beta)
            {
                var bytes = BitConverter.GetBytes(value);
                for (int i = 0; i < 8; i += 2)
                    list.Add(BitConverter.ToUInt16(bytes, i));
            }

            // Convert double[] R25 to ushort[]
            foreach (var value in data.R25)
            {
                var bytes = BitConverter.GetBytes(value);
                for (int i = 0; i < 8; i += 2)
                    list.Add(BitConverter.ToUInt16(bytes, i));
            }

            // The mode words are appended as they are, after all Beta and R25 words, matching the
            // read layout at byte 48.
            list.AddRange(data.rtdMode);
            return list.ToArray();
        }

        public static ushort[] ModToUShortArray(ModuleSettings settings)
        {
            ushort[] ushortArray = new ushort[] { settings.UsedModules, settings.ADCMode };
            return ushortArray;
        }

    }

    public struct ProductionData
    {
        public string FwProdNbr;
        public string FWVersion;
        public string HWProdNbr;
        public string HWVersion;
        public string SerialNbr;
        public string ProdDate;
        public string EthMAC;
        public string ProdID;

        /// <summary>
        /// Fixed layout of 70 bytes. Text fields are cut at their width and stripped of NUL
        /// padding, and the MAC is taken as raw bytes 56 to 61.
        /// </summary>
        public static ProductionData FromBytes(byte[] buffer)
        {
            if (buffer.Length < 70)
                throw new ArgumentException("Invalid buffer size");

            return new ProductionData
            {
                FwProdNbr = Encoding.UTF8.GetString(buffer, 0, 8).Trim('\0'),
                FWVersion = Encoding.UTF8.GetString(buffer, 8, 10).Trim('\0'),
                HWProdNbr = Encoding.UTF8.GetString(buffer, 18, 8).Trim('\0'),
                HWVersion = Encoding.UTF8.GetString(buffer, 26, 10).Trim('\0'),
                SerialNbr = Encoding.UTF8.GetString(buffer, 36, 10).Trim('\0'),
                ProdDate = Encoding.UTF8.GetString(buffer, 46, 10).Trim('\0'),
                EthMAC = GetEthMAC(buffer.Skip(56).Take(6).ToArray()),
                ProdID = Encoding.UTF8.GetString(buffer, 62, 8).Trim('\0')
            };
        }

        private static string GetEthMAC(byte[] data)
        {
            if (data.Length < 6)
                return "NO MAC";

            // Formats each byte as two uppercase hex digits, so 0x0A, 0xFF, ... becomes
            // "0A:FF:...".
            return string.Join(":", data.Select(b => b.ToString("X2")));
        }
    }

    public struct COMSettings
    {
        public uint Bus;
        public uint DHCP;
        public uint Port;
        public uint Baud;
        public string IP;
        public string SSID;
        public string WifiPwd;

        /// <summary>
        /// Offsets match COMToUShortArray: Bus at 0, Baud at 4, DHCP at 8, Port at 12, SSID at 16,
        /// password at 48 and IP at 80.
        /// </summary>
        public static COMSettings FromBytes(byte[] buffer)
        {
            if (buffer.Length < 84)
                throw new ArgumentException("Invalid buffer size");

            return new COMSettings
            {
                Bus = BitConverter.ToUInt32(buffer, 0),
                DHCP = BitConverter.ToUInt32(buffer, 8),
                Port = BitConverter.ToUInt32(buffer, 12),
                Baud = BitConverter.ToUInt32(buffer, 4),
                IP = GetIP(buffer.Skip(80).Take(4).ToArray()),
                SSID = Encoding.UTF8.GetString(buffer, 16, 32).Trim('\0'),
                WifiPwd = Encoding.UTF8.GetString(buffer, 48, 32).Trim('\0')
            };
        }

        private static string GetIP(byte[] data)
        {
            if (data.Length < 4)
                return "NO IP";

            return string.Join(".", data.Select(b => b.ToString("")));
        }
    }

    public struct RTDData
    {
        public double[] Beta;
        public double[] R25;
        public ushort[] rtdMode;

        public RTDData(double[] beta, double[] r25, ushort[] rtdMode)
        {
            this.Beta = beta;
            this.R25 = r25;
            this.rtdMode = rtdMode;
        }

        /// <summary>
        /// Shorter buffers are rejected before parsing, so the helpers below always find their 24-
        /// and 6-byte slices complete.
        /// </summary>
        public static RTDData FromBytes(byte[] buffer)
        {
            if (buffer.Length < 54)
                throw new ArgumentException("Invalid buffer size");

            return new RTDData
            {
                // Beta values are at buffer[0-24]
                Beta = ByteArrayToDouble(buffer, 0),

                // R25 values are at buffer[24-48]
                R25 = ByteArrayToDouble(buffer, 24),

                // RTD Mode values are at buffer[48-54]
                rtdMode = ByteArrayToUShort(buffer, 48)
            };
        }

        /// <summary>
        /// Reads exactly three doubles at offsets 0, 8 and 16 of the 24-byte slice.
        /// </summary>
        private static double[] ByteArrayToDouble(byte[] byteArray, int startIndex)
        {
            var doubleBytes = byteArray.Skip(startIndex).Take(24).ToArray();
            double[] doubles = new double[3];
            for (int i = 0; i < 3; i++)
            {
                doubles[i] = BitConverter.ToDouble(doubleBytes, i * 8);
            }
            return doubles;
        }

        /// <summary>
        /// Reads three 16-bit values at offsets 0, 2 and 4 of the 6-byte slice.
        /// </summary>
        private static ushort[] ByteArrayToUShort(byte[] byteArray, int startIndex)
        {
            var ushortBytes = byteArray.Skip(startIndex).Take(6).ToArray();
            ushort[] ushorts = new ushort[3];
            for (int i = 0; i < 3; i++)
            {
                ushorts[i] = BitConverter.ToUInt16(ushortBytes, i * 2);
            }
            return ushorts;
        }
    }

    public struct ModuleSettings
    {

        public ushort UsedModules;
        public ushort ADCMode;

        /// <summary>
        /// Needs two registers. The bytes are read in the order UShortArrayToByteArray wrote them,
        /// so each value comes back equal to its register.
        /// </summary>
        public static ModuleSettings FromBytes(byte[] buffer)
        {
            if (buffer.Length < 4)
                throw new ArgumentException("Invalid buffer size");

            return new ModuleSettings
            {
                UsedModules = BitConverter.ToUInt16(buffer, 0),
                ADCMode = BitConverter.ToUInt16(buffer, 2)
            };
        }
    }

    public enum BusType
    {
        Unknown = 0x00,
        EtherCAT = 0x01,
        USBMBus = 0x02
    }
}
