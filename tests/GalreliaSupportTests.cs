/*
 * Checks three Galrelia helpers without a device: CRC frames with each of the four keys, F24
 * packing and unpacking, and the CO unit conversion with its rounding.
 */
using Galrelia;
using Xunit;

namespace Tests
{
    public class GalreliaSupportTests
    {
        [Fact]
        public void Crc_FrameIsCheckedWithEachKey()
        {
            byte[] payload = { 0x02, 0x00, 0x40, 0x00, 0x80 };
            foreach (string key in new[] { CRC.CRC_PASSWORD_0, CRC.CRC_PASSWORD_1, CRC.CRC_PASSWORD_2, CRC.CRC_EEPROM })
            {
                ushort crc = CRC.CalcCRC(payload, key);
                // The frame is the 5 payload bytes followed by the CRC, high byte first.
                byte[] frame = new byte[] { 0x02, 0x00, 0x40, 0x00, 0x80, (byte)(crc >> 8), (byte)crc };
                // CheckCRC is given only the frame and no key, yet it must accept a CRC made with
                // any of the four keys.
                Assert.True(CRC.CheckCRC(frame));
                // Flipping one bit turns the third byte from 0x40 into 0x50, and the check must
                // then fail.
                frame[2] ^= 0x10;
                Assert.False(CRC.CheckCRC(frame));
            }
            Assert.False(CRC.CheckCRC(new byte[] { 0x02, 0x00, 0x40, 0x00, 0x80, 0x12, 0x34 }));
        }

        [Fact]
        public void F24_DecodesValueStateAndType()
        {
            int packed = F24.DoubleToF24(21.5, F24.F24STATE.MEAS_OK, F24.F24TYPE.TYPE_O2, -1);
            decimal value;
            F24.F24STATE state;
            F24.F24TYPE type;
            bool alarm;
            int resol;
            Assert.True(F24.F24ToDecimal(packed, out value, out state, out type, out alarm, out resol));
            Assert.Equal(21.5m, value);
            Assert.Equal(F24.F24TYPE.TYPE_O2, type);
            Assert.Equal(-1, resol);
            Assert.False(alarm);

            packed = F24.DoubleToF24(-350, F24.F24STATE.MEAS_LIM_SUP, F24.F24TYPE.TYPE_CO, 0);
            // For the MEAS_LIM_SUP state F24ToDecimal returns false, yet it still gives -350, and
            // the state and type can be read back on their own.
            Assert.False(F24.F24ToDecimal(packed, out value, out state, out type, out alarm, out resol));
            Assert.Equal(-350m, value);
            Assert.Equal(F24.F24STATE.MEAS_LIM_SUP, F24.GetF24STATE(packed));
            Assert.Equal(F24.F24TYPE.TYPE_CO, F24.GetF24Type(packed));
        }

        [Fact]
        public void CoConversion_RoundsDilutedSensorsToTheirResolution()
        {
            int coeff = F24.DoubleToF24(1, F24.F24STATE.MEAS_OK, F24.F24TYPE.TYPE_CO, 0);
            int resol;
            // For the diluted CO type, 12345 comes back as 12300 with resol 2, a step of 100.
            Assert.Equal(12300m, Conversion.CfgUnitConv_CO(12345m, 0, coeff, 0, F24.F24TYPE.TYPE_CO_DIL, out resol));
            Assert.Equal(2, resol);
        }
    }
}
