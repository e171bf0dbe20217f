using System.IO;
using System.Runtime.InteropServices;
using Galrelia;
using Xunit;

namespace Tests
{
    public class GalreliaSupportTests
    {
        private static byte[] Pattern(int length)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7 + 3);
            return data;
        }

        [Fact]
        public void Crc_FrameIsCheckedWithEachKey()
        {
            byte[] payload = { 0x02, 0x00, 0x40, 0x00, 0x80 };
            foreach (string key in new[] { CRC.CRC_PASSWORD_0, CRC.CRC_PASSWORD_1, CRC.CRC_PASSWORD_2, CRC.CRC_EEPROM })
            {
                ushort crc = CRC.CalcCRC(payload, key);
                byte[] frame = new byte[] { 0x02, 0x00, 0x40, 0x00, 0x80, (byte)(crc >> 8), (byte)crc };
                Assert.True(CRC.CheckCRC(frame));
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
            Assert.False(F24.F24ToDecimal(packed, out value, out state, out type, out alarm, out resol));
            Assert.Equal(-350m, value);
            Assert.Equal(F24.F24STATE.MEAS_LIM_SUP, F24.GetF24STATE(packed));
            Assert.Equal(F24.F24TYPE.TYPE_CO, F24.GetF24Type(packed));
        }

        [Fact]
        public void CopyStruct_RoundTripsTheInstrumentBlocks()
        {
            Assert.Equal(0x80, Marshal.SizeOf(typeof(ChemistStruct.ConfigOperator)));
            Assert.Equal(ChemistStruct.STRUCT_LEN_PLANT, Marshal.SizeOf(typeof(ChemistStruct.PLANT)));

            ChemistStruct.ConfigOperator config = new ChemistStruct.ConfigOperator();
            byte[] bytes = Pattern(0x80);
            CopyStruct<ChemistStruct.ConfigOperator>.ByteToStruct(ref config, bytes);
            Assert.Equal(bytes, CopyStruct<ChemistStruct.ConfigOperator>.StructToByte(config));

            ChemistStruct.PLANT plant = new ChemistStruct.PLANT();
            bytes = Pattern(ChemistStruct.STRUCT_LEN_PLANT);
            CopyStruct<ChemistStruct.PLANT>.ByteToStruct(ref plant, new BinaryReader(new MemoryStream(bytes)));
            ChemistStruct.PLANT copy = new ChemistStruct.PLANT();
            CopyStruct<ChemistStruct.PLANT>.Copy(plant, ref copy);
            Assert.True(CopyStruct<ChemistStruct.PLANT>.IsEqual(plant, copy));
            Assert.Equal(bytes, CopyStruct<ChemistStruct.PLANT>.StructToByte(copy));
            copy.number++;
            Assert.False(CopyStruct<ChemistStruct.PLANT>.IsEqual(plant, copy));
        }

        [Fact]
        public void LangID_GivesTheTextOfTheChosenLanguage()
        {
            lock (LanguageList.Items)
                if (LanguageList.Items.Count == 0)
                    LanguageList.Load();
            LangID language = new LangID();
            language.Language = 1;
            language.SetLanguage();
            Assert.Equal("Connected", language.GetTextFromID("1040"));
            language.Language = 0;
            language.SetLanguage();
            Assert.Equal("Connesso", language.GetTextFromID("1040"));
            Assert.Equal("[9999]", language.GetTextFromID("9999"));
        }

        [Fact]
        public void ConfigFile_IsReadBackAndAnotherFormatRefused()
        {
            ChemistStruct saved = new ChemistStruct();
            CopyStruct<ChemistStruct.ConfigOperator>.ByteToStruct(ref saved._ConfigOperator, Pattern(0x80));
            saved.SetOperators(1, "MARIO ROSSI");
            string file = Path.GetTempFileName();
            Assert.True(saved.SaveConfigToFile(file, true, false));

            ChemistStruct read = new ChemistStruct();
            bool timeUS = false, autoSync = true;
            Assert.True(read.ReadConfigFromFile(file, ref timeUS, ref autoSync));
            Assert.True(timeUS);
            Assert.False(autoSync);
            Assert.True(CopyStruct<ChemistStruct.ConfigOperator>.IsEqual(saved._ConfigOperator, read._ConfigOperator));
            Assert.Equal("MARIO ROSSI", read.GetOperators()[0].Trim());
            Assert.True(CopyStruct<ChemistStruct.Maintenance>.IsEqual(saved._Maintenance, read._Maintenance));

            File.WriteAllText(file, "not a configuration");
            Assert.False(new ChemistStruct().ReadConfigFromFile(file, ref timeUS, ref autoSync));
        }
    }
}
