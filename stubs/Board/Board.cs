/*
 * Stand-in for the weather board (a device, not rebuilt here): a Modbus RTU slave at address 1 on
 * the serial port named by its argument, one end of the socat pty pair that stubs/board makes.
 * Its tables live in memory: 04 input registers 0–24 (the 20 channels, heartbeat at 24), 03
 * holding registers 0–65 (0–16 settings, config word at 14, calibration 34–65), 01 coils 0–3 (the
 * relays) and 02 discrete inputs 0–3. Writes with 05/06/15/16 change the tables. A request outside
 * a table gets exception 02, an unknown function exception 01, a bad CRC no answer. A frame ends
 * when the line has been silent for 20 ms. Frames and CRC come from src/ModbusCore.cs.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace WelvoNex
{
    internal static class Board
    {
        const int HEARTBEAT = 24;

        static readonly int[] input = {
            4000, 8000, 12000, 16000, 20000, 0, 65383, 1210, 253, 456,
            1, 40000, 10132, 4150, 12, 35, 32, 30, 248, 241, 0, 0, 0, 0, 0 };
        static readonly int[] holding = new int[66];
        static readonly int[] coils = { 1, 0, 0, 0 };
        static readonly int[] discrete = { 1, 0, 1, 0 };

        static void Main(string[] args)
        {
            int[] settings = { 0, 1, 9600, 0, 2, 9600, 0, 3, 9600, 0, 4, 9600, 0, 100, 10, 100, 101 };
            settings.CopyTo(holding, 0);
            for (int i = 35; i < 66; i += 2) holding[i] = 10000;
            holding[34] = 65000; holding[35] = 7539;

            SerialPort sp = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 20 };
            sp.Open();
            List<byte> req = new List<byte>();
            while (true)
            {
                try { req.Add((byte)sp.ReadByte()); continue; }
                catch (TimeoutException) { }
                if (req.Count == 0) continue;
                byte[] f = req.ToArray();
                req.Clear();
                if (f.Length < 4 || f[0] != 1 || !ModbusCore.CrcOk(f)) continue;
                byte[] reply = Answer(f);
                sp.Write(reply, 0, reply.Length);
            }
        }

        static int Word(byte[] f, int i) => f[i] << 8 | f[i + 1];

        static byte[] Answer(byte[] f)
        {
            int fc = f[1];
            int[] table = fc == 1 || fc == 5 || fc == 15 ? coils : fc == 2 ? discrete : fc == 4 ? input : holding;
            if (fc < 1 || fc > 6 && fc != 15 && fc != 16) return Exception(fc, 1);
            if (f.Length < 8) return Exception(fc, 3);
            int addr = Word(f, 2), qty = fc == 5 || fc == 6 ? 1 : Word(f, 4);
            if (qty < 1 || addr + qty > table.Length) return Exception(fc, 2);

            List<byte> body = new List<byte> { 1, (byte)fc };
            switch (fc)
            {
                case 1: case 2:
                    byte[] bits = new byte[(qty + 7) / 8];
                    for (int i = 0; i < qty; i++) if (table[addr + i] != 0) bits[i / 8] |= (byte)(1 << (i % 8));
                    body.Add((byte)bits.Length);
                    body.AddRange(bits);
                    return ModbusCore.Frame(body);
                case 3: case 4:
                    if (fc == 4) input[HEARTBEAT] = (input[HEARTBEAT] + 1) & 0xFFFF;
                    body.Add((byte)(qty * 2));
                    for (int i = 0; i < qty; i++) { body.Add((byte)(table[addr + i] >> 8)); body.Add((byte)table[addr + i]); }
                    return ModbusCore.Frame(body);
                case 5:
                    if (Word(f, 4) != 0xFF00 && Word(f, 4) != 0) return Exception(fc, 3);
                    table[addr] = Word(f, 4) == 0xFF00 ? 1 : 0;
                    break;
                case 6:
                    table[addr] = Word(f, 4);
                    break;
                case 15:
                    for (int i = 0; i < qty; i++) table[addr + i] = (f[7 + i / 8] >> (i % 8)) & 1;
                    break;
                case 16:
                    for (int i = 0; i < qty; i++) table[addr + i] = Word(f, 7 + 2 * i);
                    break;
            }
            for (int i = 2; i < 6; i++) body.Add(f[i]);
            return ModbusCore.Frame(body);
        }

        static byte[] Exception(int fc, int code) => ModbusCore.Frame(new List<byte> { 1, (byte)(fc | 0x80), (byte)code });
    }
}
