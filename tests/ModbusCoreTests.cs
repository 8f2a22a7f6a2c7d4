/*
 * Checks ModbusCore's frame builders against fixed frames, and ParseResponse against good replies
 * and one broken reply for each check it makes.
 */
using System.Collections.Generic;
using Xunit;

namespace WelvoNex.Tests
{
    public class ModbusCoreTests
    {
        /// <summary>
        /// Splits on single spaces, so an empty string or a double space gives an empty part that
        /// Convert.ToByte rejects with an exception.
        /// </summary>
        static byte[] Bytes(string hex)
        {
            string[] parts = hex.Split(' ');
            byte[] b = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++) b[i] = System.Convert.ToByte(parts[i], 16);
            return b;
        }

        [Fact]
        public void Builders_GiveKnownFrames()
        {
            Assert.Equal("01 03 00 00 00 0A C5 CD", ModbusCore.Hex(ModbusCore.BuildRead(1, 3, 0, 10)));
            Assert.Equal("01 06 00 01 00 03 98 0B", ModbusCore.Hex(ModbusCore.BuildWriteReg(1, 1, 3)));
            Assert.Equal("01 05 00 00 FF 00 8C 3A", ModbusCore.Hex(ModbusCore.BuildWriteCoil(1, 0, true)));
            Assert.Equal("01 10 00 01 00 02 04 00 0A 01 02 92 30",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiRegs(1, 1, new[] { 10, 258 })));
            // Coils 1,0,1,1,0,0,1,1 pack low bit first into 1+4+8+64+128 = 0xCD, and the last two
            // into 0x01.
            Assert.Equal("01 0F 00 13 00 0A 02 CD 01 72 CB",
                ModbusCore.Hex(ModbusCore.BuildWriteMultiCoils(1, 0x13, new[] { 1, 0, 1, 1, 0, 0, 1, 1, 1, 0 })));
        }

        [Fact]
        public void ParseResponse_GoodReplies()
        {
            List<int> v; string err;
            Assert.True(ModbusCore.ParseResponse(Bytes("01 04 04 00 FD FF 67 6A 6E"), 4, out v, out err));
            Assert.Equal(new[] { 253, 65383 }, v);
            // A reply byte of 0x05 expands to all eight bits, 1,0,1,0,0,0,0,0, not just the
            // requested count.
            Assert.True(ModbusCore.ParseResponse(Bytes("01 02 01 05 61 8B"), 2, out v, out err));
            Assert.Equal(new[] { 1, 0, 1, 0, 0, 0, 0, 0 }, v);
            Assert.True(ModbusCore.ParseResponse(Bytes("01 10 00 01 00 02 10 08"), 16, out v, out err));
            Assert.Equal(new[] { 1, 2 }, v);
        }

        /// <summary>
        /// The cases hit an exception reply, a changed last CRC byte, a function code mismatch, and
        /// a byte count of 6 against 4 data bytes (9 ≠ 6 + 5) with a valid CRC.
        /// </summary>
        [Theory]
        [InlineData("01 83 02 C0 F1", 3, "02：非法数据地址")]
        [InlineData("01 04 04 00 FD FF 67 6A 6F", 4, "CRC")]
        [InlineData("01 02 01 05 61 8B", 1, "功能码不符")]
        [InlineData("01 04 06 00 FD FF 67 13 AE", 4, "字节计数")]
        public void ParseResponse_Failures(string frame, int fc, string expected)
        {
            List<int> v; string err;
            Assert.False(ModbusCore.ParseResponse(Bytes(frame), fc, out v, out err));
            Assert.Contains(expected, err);
            Assert.Null(v);
        }
    }
}
