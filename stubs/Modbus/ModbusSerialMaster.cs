// Stand-in for the serial RTU master of the NModbus4 package (namespace Modbus.Device), which the
// registry here does not serve. Only the members WF522X_ConfigDriver calls are here; it speaks
// real Modbus RTU over the SerialPort it is given.
using System;
using System.IO.Ports;

namespace Modbus.Device
{
    /// <summary>
    /// A Modbus master on a serial line.
    /// </summary>
    public interface IModbusSerialMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    /// <summary>
    /// Modbus RTU master: each request is framed with the slave address and the CRC-16, and each
    /// reply is checked before its values are returned.
    /// </summary>
    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private readonly SerialPort _serialPort;

        private ModbusSerialMaster(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        /// <summary>
        /// Creates an RTU master on a port that the caller has already opened.
        /// </summary>
        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            // On the wire a coil is 0xFF00 for on and 0x0000 for off.
            Transact(slaveAddress, 5, Words(coilAddress, (ushort)(value ? 0xFF00 : 0x0000)), 4);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] request = new byte[5 + data.Length * 2];
            Words(startAddress, (ushort)data.Length).CopyTo(request, 0);
            request[4] = (byte)(data.Length * 2);
            Words(data).CopyTo(request, 5);
            Transact(slaveAddress, 16, request, 4);
        }

        public void Dispose()
        {
            // The master owns the link it was created on.
            _serialPort.Dispose();
        }

        /// <summary>
        /// The Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of the first count bytes; it is
        /// sent low byte first.
        /// </summary>
        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        private ushort[] ReadRegisters(byte slaveAddress, byte function, ushort startAddress, ushort numberOfPoints)
        {
            // The reply's data is a byte count followed by the registers, big-endian.
            byte[] data = Transact(slaveAddress, function, Words(startAddress, numberOfPoints), 1 + numberOfPoints * 2);
            if (data[0] != numberOfPoints * 2)
                throw new InvalidOperationException($"Reply holds {data[0]} bytes, expected {numberOfPoints * 2}.");

            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)((data[1 + i * 2] << 8) | data[2 + i * 2]);
            }
            return registers;
        }

        /// <summary>
        /// Sends one request and returns the data of its reply, between the function code and the
        /// CRC. A reply that does not arrive within the port's ReadTimeout throws TimeoutException.
        /// </summary>
        private byte[] Transact(byte slaveAddress, byte function, byte[] requestData, int replyDataLength)
        {
            byte[] request = Frame(slaveAddress, function, requestData);
            _serialPort.Write(request, 0, request.Length);

            // The third byte tells an exception reply (five bytes) from a normal one.
            byte[] reply = new byte[replyDataLength + 4];
            ReadExactly(reply, 0, 3);
            bool isException = reply[1] == (function | 0x80);
            int length = isException ? 5 : reply.Length;
            ReadExactly(reply, 3, length - 3);

            if (Crc16(reply, length - 2) != (reply[length - 2] | (reply[length - 1] << 8)))
                throw new InvalidOperationException("Reply has a bad CRC.");
            if (reply[0] != slaveAddress)
                throw new InvalidOperationException($"Reply from slave {reply[0]}, expected {slaveAddress}.");
            if (isException)
                throw new InvalidOperationException($"Slave {slaveAddress} answered function {function} with exception code {reply[2]}.");
            if (reply[1] != function)
                throw new InvalidOperationException($"Reply to function {reply[1]}, expected {function}.");

            return reply.AsSpan(2, replyDataLength).ToArray();
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = _serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// An RTU frame: slave address, function code, data and CRC-16.
        /// </summary>
        public static byte[] Frame(byte slaveAddress, byte function, byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            frame[0] = slaveAddress;
            frame[1] = function;
            data.CopyTo(frame, 2);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        private static byte[] Words(params ushort[] values)
        {
            byte[] bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[i * 2] = (byte)(values[i] >> 8);
                bytes[i * 2 + 1] = (byte)values[i];
            }
            return bytes;
        }
    }
}
