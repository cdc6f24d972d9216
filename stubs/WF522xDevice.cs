// Stand-in for the WF522x device, which is not here: a Modbus RTU slave (address 1) on the far
// end of a serial link, for the tests. It answers functions 3, 4, 5 and 16 from its own holding
// registers, input registers and coils, keeps what is written, and ignores frames for another
// address or with a bad CRC. The tests set and read its registers and coils directly.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Modbus.Device;

namespace WF522x_ConfigTool.Tests
{
    /// <summary>
    /// A WF522x device answering as Modbus slave 1 on the serial port it is given.
    /// </summary>
    public class WF522xDevice : IDisposable
    {
        private const byte SlaveAddress = 1;

        // RTU frames end with a silence; 20 ms is far above 3.5 characters at 115200 baud and
        // leaves room for the scheduler.
        private const int FrameGapMs = 20;

        private readonly SerialPort _serialPort;
        private readonly Thread _thread;
        private volatile bool _running = true;

        public ushort[] HoldingRegisters { get; } = new ushort[65536];
        public ushort[] InputRegisters { get; } = new ushort[65536];
        public bool[] Coils { get; } = new bool[65536];

        public WF522xDevice(string portName)
        {
            _serialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            _serialPort.Open();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            _serialPort.Dispose();
        }

        private void Serve()
        {
            while (_running)
            {
                byte[]? reply = Answer(ReadFrame());
                if (reply != null)
                    _serialPort.Write(reply, 0, reply.Length);
            }
        }

        private byte[] ReadFrame()
        {
            var frame = new List<byte>();
            try
            {
                // Waits in short steps for the first byte, so Dispose is not held up.
                _serialPort.ReadTimeout = 100;
                frame.Add((byte)_serialPort.ReadByte());
                _serialPort.ReadTimeout = FrameGapMs;
                while (true)
                    frame.Add((byte)_serialPort.ReadByte());
            }
            catch (TimeoutException)
            {
                return frame.ToArray();
            }
        }

        private byte[]? Answer(byte[] request)
        {
            if (request.Length < 4 || request[0] != SlaveAddress)
                return null;
            if (ModbusSerialMaster.Crc16(request, request.Length - 2) != (request[^2] | (request[^1] << 8)))
                return null;

            byte function = request[1];
            try
            {
                int address = Word(request, 2);
                int count = Word(request, 4);
                switch (function)
                {
                    case 3:
                        return Reply(function, RegisterBytes(HoldingRegisters, address, count));
                    case 4:
                        return Reply(function, RegisterBytes(InputRegisters, address, count));
                    case 5:
                        Coils[address] = Word(request, 4) == 0xFF00;
                        return Reply(function, request[2..6]);
                    case 16:
                        for (int i = 0; i < count; i++)
                            HoldingRegisters[address + i] = Word(request, 7 + i * 2);
                        return Reply(function, request[2..6]);
                    default:
                        // Exception code 1: illegal function.
                        return Reply((byte)(function | 0x80), new byte[] { 1 });
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Exception code 2: illegal data address.
                return Reply((byte)(function | 0x80), new byte[] { 2 });
            }
        }

        private static byte[] RegisterBytes(ushort[] registers, int address, int count)
        {
            byte[] data = new byte[1 + count * 2];
            data[0] = (byte)(count * 2);
            for (int i = 0; i < count; i++)
            {
                data[1 + i * 2] = (byte)(registers[address + i] >> 8);
                data[2 + i * 2] = (byte)registers[address + i];
            }
            return data;
        }

        private static byte[] Reply(byte function, byte[] data)
        {
            return ModbusSerialMaster.Frame(SlaveAddress, function, data);
        }

        private static ushort Word(byte[] frame, int offset)
        {
            return (ushort)((frame[offset] << 8) | frame[offset + 1]);
        }
    }
}
