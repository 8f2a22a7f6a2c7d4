/*
 * Builds Modbus RTU request frames and checks the replies that MainForm receives. Every frame ends
 * in the Modbus CRC-16 (init 0xFFFF, polynomial 0xA001), low byte first. ParseResponse takes one
 * whole reply frame as ReceiveFrame returns it and turns it into values: one unsigned 16-bit value
 * per register for 03/04, one 0/1 per bit (low bit first) for 01/02, and the echoed address and
 * value or count for 05/06/15/16. Any failure is reported as Chinese text for the log.
 */
using System;
using System.Collections.Generic;

namespace WelvoNex
{
    /// <summary>Modbus RTU 组帧、CRC 校验与应答解析。</summary>
    internal static class ModbusCore
    {
        /// <summary>标准异常码含义，下标即异常码。</summary>
        static readonly string[] ExNames = {
            "", "非法功能", "非法数据地址", "非法数据值", "从站设备故障", "确认",
            "从站设备忙", "", "存储奇偶性差错", "", "网关路径不可用", "网关目标设备响应失败" };

        internal static ushort Crc16(byte[] data, int len)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>整帧末尾两字节（低字节在前）是否等于其前面内容的 CRC。</summary>
        internal static bool CrcOk(byte[] f) => Crc16(f, f.Length - 2) == (f[f.Length - 2] | f[f.Length - 1] << 8);

        /// <summary>给帧体追加 CRC（低字节在前），返回完整帧。</summary>
        internal static byte[] Frame(List<byte> body)
        {
            ushort crc = Crc16(body.ToArray(), body.Count);
            body.Add((byte)crc); body.Add((byte)(crc >> 8));
            return body.ToArray();
        }

        /// <summary>从站地址、功能码和两个大端 16 位字段，01~06 的请求都是这个形状。</summary>
        static List<byte> Head(int slave, int fc, int a, int b)
        {
            return new List<byte> { (byte)slave, (byte)fc, (byte)(a >> 8), (byte)a, (byte)(b >> 8), (byte)b };
        }

        public static byte[] BuildRead(int slave, int fc, int start, int qty) => Frame(Head(slave, fc, start, qty));

        public static byte[] BuildWriteReg(int slave, int addr, int value) => Frame(Head(slave, 6, addr, value));

        public static byte[] BuildWriteCoil(int slave, int addr, bool on) => Frame(Head(slave, 5, addr, on ? 0xFF00 : 0));

        public static byte[] BuildWriteMultiRegs(int slave, int addr, int[] values)
        {
            List<byte> f = Head(slave, 16, addr, values.Length);
            f.Add((byte)(values.Length * 2));
            foreach (int v in values) { f.Add((byte)(v >> 8)); f.Add((byte)v); }
            return Frame(f);
        }

        public static byte[] BuildWriteMultiCoils(int slave, int addr, int[] values)
        {
            List<byte> f = Head(slave, 15, addr, values.Length);
            byte[] bits = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++) if (values[i] != 0) bits[i / 8] |= (byte)(1 << (i % 8));
            f.Add((byte)bits.Length);
            f.AddRange(bits);
            return Frame(f);
        }

        /// <summary>大写十六进制，字节间空格分隔，如 "01 03 00 00"。</summary>
        public static string Hex(byte[] data) => BitConverter.ToString(data).Replace('-', ' ');

        /// <summary>与功能码下拉框相同的文字，如 "04 读输入寄存器"。</summary>
        public static string FcLabel(int fc)
        {
            switch (fc)
            {
                case 1: return "01 读线圈";
                case 2: return "02 读离散输入";
                case 3: return "03 读保持寄存器";
                case 4: return "04 读输入寄存器";
                case 5: return "05 写单个线圈";
                case 6: return "06 写单个寄存器";
                case 15: return "15 写多个线圈";
                case 16: return "16 写多个寄存器";
                default: return fc.ToString("D2") + " 未知功能码";
            }
        }

        /// <summary>
        /// Checks, in order, the length, the CRC, an exception reply, the function code and the
        /// byte count. Returns false with err set at the first failure and values left null.
        /// </summary>
        public static bool ParseResponse(byte[] raw, int fc, out List<int> values, out string err)
        {
            values = null;
            err = null;
            if (raw == null || raw.Length < 5) { err = "响应帧过短"; return false; }
            if (!CrcOk(raw)) { err = "CRC 校验失败"; return false; }
            int n = raw.Length;
            if (raw[1] == (fc | 0x80))
            {
                int code = raw[2];
                string name = code < ExNames.Length && ExNames[code].Length > 0 ? ExNames[code] : "未知异常";
                err = "设备异常码 " + code.ToString("X2") + "：" + name;
                return false;
            }
            if (raw[1] != fc) { err = "功能码不符（请求 " + fc.ToString("D2") + "，应答 " + raw[1].ToString("D2") + "）"; return false; }
            if (n != (fc <= 4 ? raw[2] + 5 : 8)) { err = "帧长度与字节计数不符"; return false; }

            values = new List<int>();
            if (fc == 3 || fc == 4)
                for (int i = 3; i + 1 < n - 2; i += 2) values.Add(raw[i] << 8 | raw[i + 1]);
            else if (fc == 1 || fc == 2)
                for (int i = 3; i < n - 2; i++)
                    for (int k = 0; k < 8; k++) values.Add((raw[i] >> k) & 1);
            else
            {
                values.Add(raw[2] << 8 | raw[3]);
                values.Add(raw[4] << 8 | raw[5]);
            }
            return true;
        }
    }
}
