// Part of the analyzer stand-in: its factory memory image, built from ChemistStruct's own layout
// (its structs, marshalled by CopyStruct, at the addresses its constants give, with the block CRCs
// that its Read methods check), plus the data that the instrument sends by command: languages,
// fuels of a language, sensors and the analyses of the three stored plants.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Galrelia;

namespace AnalyzerSim
{
    public static class FactoryImage
    {
        public const int MemorySize = 0x20000;
        /// <summary>The key of the block CRCs, as ChemistStruct computes them.</summary>
        private const string BlockKey = "anewznfbes";

        public static readonly string[] Languages = { "ITALIANO", "ENGLISH" };
        private static readonly string[][] FuelNames =
        {
            new[] { "Metano", "GPL", "Propano", "Butano", "Gasolio", "Olio combustibile", "Gas di citta", "Legna", "Pellet", "Carbone" },
            new[] { "Natural gas", "LPG", "Propane", "Butane", "Diesel oil", "Fuel oil", "Town gas", "Wood", "Pellet", "Coal" },
        };
        /// <summary>Per fuel: CO2 max %, A1, A2, B, heating value (lower, higher) and air mass.</summary>
        private static readonly double[][] FuelCoefficients =
        {
            new[] { 11.7, 0.66, 0.38, 0.010, 34020, 37780, 9.5 },
            new[] { 13.9, 0.63, 0.42, 0.008, 92430, 100500, 24.0 },
            new[] { 13.7, 0.63, 0.42, 0.008, 88000, 95800, 23.8 },
            new[] { 14.1, 0.63, 0.42, 0.008, 116100, 125800, 30.9 },
            new[] { 15.5, 0.68, 0.50, 0.007, 42700, 45500, 14.3 },
            new[] { 15.9, 0.68, 0.52, 0.007, 41100, 43500, 13.9 },
            new[] { 10.5, 0.63, 0.36, 0.011, 16700, 18600, 4.3 },
            new[] { 19.2, 0.76, 0.70, 0.009, 15300, 16700, 5.0 },
            new[] { 19.6, 0.76, 0.70, 0.009, 17300, 18700, 5.4 },
            new[] { 18.6, 0.71, 0.68, 0.008, 30200, 31400, 10.2 },
        };

        /// <summary>An address constant of ChemistStruct's memory map.</summary>
        private static int Address(string name)
        {
            return Convert.ToInt32(typeof(ChemistStruct).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(null));
        }

        private static int F24Value(double value, F24.F24TYPE type, int resol)
        {
            return F24.DoubleToF24(value, F24.F24STATE.MEAS_OK, type, resol);
        }

        /// <summary>Puts the little-endian CRC of prefix and block (less its last two bytes) at the block's end.</summary>
        private static byte[] WithCrc(byte[] block, byte[] prefix = null)
        {
            prefix = prefix ?? new byte[0];
            byte[] data = new byte[prefix.Length + block.Length - 2];
            Array.Copy(prefix, data, prefix.Length);
            Array.Copy(block, 0, data, prefix.Length, block.Length - 2);
            ushort crc = CRC.CalcCRC(data, BlockKey);
            block[block.Length - 2] = (byte)crc;
            block[block.Length - 1] = (byte)(crc >> 8);
            return block;
        }

        public static byte[] Build(out Dictionary<int, byte[]> calculations)
        {
            byte[] memory = new byte[MemorySize];
            for (int i = 0; i < memory.Length; i++)
                memory[i] = 0xFF;
            ChemistStruct c = new ChemistStruct();

            c.pattern = 160;
            c.version = 3;
            c.password = "1234";
            c.nseriale = "A2612345";
            c.model = "Chemist 400B";
            c.firmware = "1.08";
            c.protocol = "2.01";
            c.trademark = 127;
            c.PresGalrelia = 1;
            c.hardware = 2;
            c._ConfigNoOperator.retailer = 1;
            c._ConfigNoOperator.gas_pos = 0x0F;
            byte[] identity = CopyStruct<ChemistStruct.ConfigNoOperator>.StructToByte(c._ConfigNoOperator);
            Array.Copy(identity, 0, memory, Address("ADDRESS_START_ConfigNoOperator"), identity.Length);

            ChemistStruct.ConfigOperator op = c._ConfigOperator;
            op.contrast = 5;
            op.clock_EU = 1;
            op.buzzer = 1;
            op.autozero = 60;
            op.memory = 4;
            op.memory_last = 3;
            op.type_gas1 = (byte)F24.F24TYPE.TYPE_O2;
            op.type_gas2 = (byte)F24.F24TYPE.TYPE_CO;
            op.type_gas3 = (byte)F24.F24TYPE.TYPE_NO;
            op.type_gas4 = (byte)F24.F24TYPE.TYPE_NO2;
            op.O2ref_CO = 30;
            op.O2ref_NO2 = 30;
            op.O2ref_SO2 = 30;
            op.O2ref_CxHy = 30;
            op.O2ref_CO2IR = 30;
            op.NOx_fact = 500;
            op.report_model = 1;
            op.report_number = 1;
            op.auto_time_uni = 120;
            op.altitude = 2;
            op.rh_air = 50;
            op.diluitor_thres = 2000;
            c._ConfigOperator = op;
            byte[] config = WithCrc(CopyStruct<ChemistStruct.ConfigOperator>.StructToByte(op), identity);
            int configAddress = Address("ADDRESS__ConfigOperator");
            Array.Copy(config, 0, memory, configAddress, config.Length);

            // 32 fuel slots after the operator block: the fixed ones in the first language, two user fuels
            int fuelAddress = configAddress + config.Length;
            byte[] fuels = Fuels(0);
            Array.Copy(fuels, 0, memory, fuelAddress, fuels.Length);
            Array.Copy(Fuel(16, "Biogas", new[] { 9.8, 0.60, 0.34, 0.012, 20000, 22200, 5.6 }, 0.92), 0, memory, fuelAddress + 16 * 0x80, 0x80);
            Array.Copy(Fuel(17, "Idrogeno 20%", new[] { 10.6, 0.64, 0.36, 0.011, 30100, 33600, 8.1 }, 0.60), 0, memory, fuelAddress + 17 * 0x80, 0x80);

            ChemistStruct.ConfAllAllarm alarms = c._ConfAllAllarm;
            ChemistStruct.ConfAllarm_PAR_NAME[] parameters = { ChemistStruct.ConfAllarm_PAR_NAME.CO, ChemistStruct.ConfAllarm_PAR_NAME.O2, ChemistStruct.ConfAllarm_PAR_NAME.NO, ChemistStruct.ConfAllarm_PAR_NAME.Tf, ChemistStruct.ConfAllarm_PAR_NAME.P };
            int[] thresholds = { 100, 21, 200, 250, 50 };
            for (int i = 0; i < alarms.Conf_Allarm.Length; i++)
            {
                alarms.Conf_Allarm[i].param = parameters[i];
                alarms.Conf_Allarm[i].enable = (byte)(i < 2 ? 1 : 0);
                alarms.Conf_Allarm[i].threshold = thresholds[i];
            }
            Place(memory, "ADDRESS_ConfALLAllarm", WithCrc(CopyStruct<ChemistStruct.ConfAllAllarm>.StructToByte(alarms)));

            c.SetStringHeaderPrint(1, "CENTRO ASSISTENZA");
            c.SetStringHeaderPrint(2, "CALDAIE ROSSI");
            c.SetStringHeaderPrint(3, "VIA ROMA 1");
            c.SetStringHeaderPrint(4, "TEL 0123 456789");
            Place(memory, "ADDRESS_StringHeaderPrint", CopyStruct<ChemistStruct.StringHeaderPrint>.StructToByte(c._StringHeaderPrint));
            c.SetOperators(1, "LUCA NERI");
            c.SetOperators(2, "ANNA BIANCHI");
            c.SetOperators(3, "PAOLO VERDI");
            Place(memory, "ADDRES_StringOperator", CopyStruct<ChemistStruct.StringOperator>.StructToByte(c._StringOperator));
            c.SetStringInfoService(1, "ASSISTENZA TECNICA");
            c.SetStringInfoService(2, "TEL 0123 987654");
            c.SetStringInfoService(3, "service@example.com");
            Place(memory, "ADDRESS_StringService", CopyStruct<ChemistStruct.StringService>.StructToByte(c._StringService));
            string[] presentation = { "ANALIZZATORE", "DI COMBUSTIONE", "UNI 10389-1", "", "", "", "", "" };
            for (int i = 0; i < presentation.Length; i++)
                c.SetStringPresentationNorm(i, presentation[i]);
            Place(memory, "ADDRESS_StringPresentationNorm", CopyStruct<ChemistStruct.StringPresentationNorm>.StructToByte(c._StringPresentationNorm));
            c.SetStringPresentationMagg(0, "BENVENUTO");
            Place(memory, "ADDRESS_StringPresentationMagg", CopyStruct<ChemistStruct.StringPresentationMagg>.StructToByte(c._StringPresentationMagg));

            c.Maintenance_LastDay = 15;
            c.Maintenance_LastMth = 6;
            c.Maintenance_LastYrs = 26;
            c._Maintenance.pattern = 0xA0;
            c._Maintenance.work_time = 1234567;
            c._Maintenance.status = 0x0003;
            Place(memory, "ADDRESS_Maintenance", CopyStruct<ChemistStruct.Maintenance>.StructToByte(c._Maintenance));

            calculations = new Dictionary<int, byte[]>();
            Plant(memory, calculations, 1, new DateTime(2026, 11, 20, 9, 15, 0), "ROSSI MARIO", 3.5, 25, 40);
            Plant(memory, calculations, 2, new DateTime(2026, 11, 28, 14, 40, 0), "BIANCHI SRL", 4.2, 61, 52);
            Plant(memory, calculations, 3, new DateTime(2026, 12, 5, 11, 5, 0), "CONDOMINIO VERDI", 6.1, 112, 35);
            return memory;
        }

        private static void Place(byte[] memory, string address, byte[] block)
        {
            Array.Copy(block, 0, memory, Address(address), block.Length);
        }

        private static byte[] Fuel(int number, string name, double[] k, double rho)
        {
            ChemistStruct c = new ChemistStruct();
            ChemistStruct.CoefUNI10389 fuel = c._CoefUNI10389[number];
            fuel.number = (byte)number;
            fuel.pattern = 0xA2;
            fuel.version = ChemistStruct.COMB_VERSION;
            ChemistStruct.StringToBuffer(name, fuel.nome);
            F24.F24TYPE t = F24.F24TYPE.TYPE_DUMMY;
            fuel.CO2t = F24Value(k[0], t, -2);
            fuel.A1 = F24Value(k[1], t, -4);
            fuel.A2 = F24Value(k[2], t, -4);
            fuel.B = F24Value(k[3], t, -4);
            fuel.CO_conv = F24Value(1.25, t, -3);
            fuel.NO_conv = F24Value(1.34, t, -3);
            fuel.NO2_conv = F24Value(2.05, t, -3);
            fuel.SO2_conv = F24Value(2.86, t, -3);
            fuel.LHV = F24Value(k[4] / 10, t, 0);
            fuel.HHV = F24Value(k[5] / 10, t, 0);
            fuel.m_H2O = F24Value(1.6, t, -3);
            fuel.m_aria = F24Value(k[6], t, -2);
            fuel.Vgas_dry = F24Value(k[6] * 0.9, t, -2);
            fuel.rho = F24Value(rho, t, -2);
            fuel.phase = (byte)(number >= 4 && number <= 5 ? ChemistStruct.COMB_PHASE_ENUM.COMB_PHASE_LIQUID
                : number >= 7 && number <= 9 ? ChemistStruct.COMB_PHASE_ENUM.COMB_PHASE_SOLID : ChemistStruct.COMB_PHASE_ENUM.COMB_PHASE_GAS);
            return WithCrc(CopyStruct<ChemistStruct.CoefUNI10389>.StructToByte(fuel));
        }

        /// <summary>The 16 fixed fuels with their names in the given language; unused slots are empty.</summary>
        public static byte[] Fuels(int language)
        {
            string[] names = FuelNames[Math.Min(language, FuelNames.Length - 1)];
            byte[] fuels = new byte[16 * 0x80];
            for (int i = 0; i < fuels.Length; i++)
                fuels[i] = 0xFF;
            for (int i = 0; i < names.Length; i++)
                Array.Copy(Fuel(i, names[i], FuelCoefficients[i], 0.8), 0, fuels, i * 0x80, 0x80);
            return fuels;
        }

        public static byte[] Sensor(int index)
        {
            string[] firm = { "O2-A3", "CO-AF", "NO-AE", "NO2-A1" };
            ChemistStruct.SENSOR_GAS_TYPE[] gas = { ChemistStruct.SENSOR_GAS_TYPE.SENS_GAS_NAME_O2, ChemistStruct.SENSOR_GAS_TYPE.SENS_GAS_NAME_CO, ChemistStruct.SENSOR_GAS_TYPE.SENS_GAS_NAME_NO, ChemistStruct.SENSOR_GAS_TYPE.SENS_GAS_NAME_NO2 };
            ChemistStruct.Sensori sensor = new ChemistStruct.Sensori();
            sensor.firm = new byte[10];
            ChemistStruct.StringToBuffer(firm[index], sensor.firm);
            sensor.sensor_type = 1;
            sensor.gas_type = (byte)gas[index];
            sensor.table_type = 1;
            sensor.meas_type = 1;
            sensor.date_code = 2612;
            sensor.sensor_revision = 3;
            sensor.hw_revision = 2;
            sensor.prd_day = 10;
            sensor.prd_month = 3;
            sensor.prd_year = 26;
            sensor.cal_day = 2;
            sensor.cal_month = 4;
            sensor.cal_year = 26;
            sensor.sernum = (uint)(260310 + index);
            sensor.position = (byte)index;
            return CopyStruct<ChemistStruct.Sensori>.StructToByte(sensor);
        }

        /// <summary>A stored plant with three analyses and their average.</summary>
        private static void Plant(byte[] memory, Dictionary<int, byte[]> calculations, int id, DateTime date, string customer, double o2, double co, double no)
        {
            ChemistStruct c = new ChemistStruct();
            ChemistStruct.PLANT plant = c._plant[id];
            plant.number = (ushort)id;
            plant.date = Date(date);
            plant.client = (uint)id;
            plant.prev = (ushort)(id - 1);
            plant.succ = (ushort)(id + 1);
            ChemistStruct.StringToBuffer(customer, plant.name);
            ChemistStruct.StringToBuffer("LUCA NERI", plant.oper);
            plant.comb = 0;
            plant.altitude = 2;
            plant.rh_air = 50;
            plant.nero1 = 1;
            plant.nero2 = 1;
            plant.nero3 = 2;
            plant.draft.P = F24Value(-12.5, F24.F24TYPE.TYPE_P_DIFF, -1);
            plant.draft.t = F24Value(-1, F24.F24TYPE.TYPE_DUMMY, 0);
            plant.draft.sernum = new byte[9];
            plant.ambient_gas.CO = F24Value(2, F24.F24TYPE.TYPE_CO, 0);
            plant.ambient_gas.NO = F24Value(0, F24.F24TYPE.TYPE_NO, 0);
            plant.ion.sernum = new byte[9];
            plant.ion.C = F24Value(0, F24.F24TYPE.TYPE_Iion, 0) | 7;
            plant.speed_gas.V = F24Value(0, F24.F24TYPE.TYPE_SPEED_GAS, 0) | 7;
            plant.thermal_power = 2450;

            ChemistStruct.ANALYSIS[] analyses = new ChemistStruct.ANALYSIS[4];
            // the marshalled sizes: an analysis and its calculation, four times after the record
            int analysisSize = Marshal.SizeOf(typeof(ChemistStruct.ANALYSIS));
            int setSize = analysisSize + Marshal.SizeOf(typeof(ChemistStruct.CALCULATION));
            byte[] extra = new byte[4 * setSize];
            for (int i = 0; i < 4; i++)
            {
                // three analyses a minute apart, then their average
                double k = i < 3 ? 1 + (i - 1) * 0.02 : 1;
                ChemistStruct.ANALYSIS a = new ChemistStruct.ANALYSIS();
                a.number = (byte)i;
                a.date = Date(date.AddMinutes(i < 3 ? i : 2));
                a.uni10389 = 1;
                a.Tair = F24Value(20.5, F24.F24TYPE.TYPE_T_RTD, -1);
                a.Tgas = F24Value(Math.Round(148.3 * k, 1), F24.F24TYPE.TYPE_T_TcK, -1);
                a.gas1 = F24Value(Math.Round(o2 * k, 1), F24.F24TYPE.TYPE_O2, -1);
                a.gas2 = F24Value(Math.Round(co * k), F24.F24TYPE.TYPE_CO, 0);
                a.gas3 = F24Value(Math.Round(no * k), F24.F24TYPE.TYPE_NO, 0);
                a.gas4 = F24Value(2, F24.F24TYPE.TYPE_NO2, 0);
                analyses[i] = a;

                double lambda = 21 / (21 - o2 * k);
                double referred = (21 - 3) / (21 - o2 * k);
                ChemistStruct.CALCULATION calc = new ChemistStruct.CALCULATION();
                F24.F24TYPE t = F24.F24TYPE.TYPE_DUMMY;
                calc.gasO2 = a.gas1;
                calc.gas1_ref0 = a.gas1;
                calc.gas2_ref0 = F24Value(Math.Round(co * k * lambda), F24.F24TYPE.TYPE_CO, 0);
                calc.gas3_ref0 = F24Value(Math.Round(no * k * lambda), F24.F24TYPE.TYPE_NO, 0);
                calc.gas4_ref0 = F24Value(Math.Round(2 * lambda), F24.F24TYPE.TYPE_NO2, 0);
                calc.gas1_refO2 = a.gas1;
                calc.gas2_refO2 = F24Value(Math.Round(co * k * referred), F24.F24TYPE.TYPE_CO, 0);
                calc.gas3_refO2 = F24Value(Math.Round(no * k * referred), F24.F24TYPE.TYPE_NO, 0);
                calc.gas4_refO2 = F24Value(Math.Round(2 * referred), F24.F24TYPE.TYPE_NO2, 0);
                calc.gasNOx = F24Value(Math.Round(no * k * 1.05), F24.F24TYPE.TYPE_CalcNOx, 0);
                calc.gasNOx_ref0 = F24Value(Math.Round(no * k * 1.05 * lambda), F24.F24TYPE.TYPE_CalcNOx, 0);
                calc.gasNOx_refO2 = F24Value(Math.Round(no * k * 1.05 * referred), F24.F24TYPE.TYPE_CalcNOx, 0);
                calc.gasCO2 = F24Value(Math.Round(11.7 / lambda, 1), t, -1);
                calc.lambda = F24Value(Math.Round(lambda, 2), t, -2);
                calc.exc_air = F24Value(Math.Round((lambda - 1) * 100, 1), t, -1);
                calc.dT = F24Value(Math.Round(148.3 * k - 20.5, 1), t, -1);
                calc.Qs = F24Value(Math.Round(6.2 * k, 1), t, -1);
                calc.Es = F24Value(Math.Round(100 - 6.2 * k, 1), t, -1);
                calc.Ec = F24Value(0, t, -1);
                calc.Et = F24Value(Math.Round(100 - 6.2 * k, 1), t, -1);
                calc.Tdew = F24Value(52.4, t, -1);
                byte[] bytes = CopyStruct<ChemistStruct.ANALYSIS>.StructToByte(a);
                int offset = i * setSize;
                Array.Copy(bytes, 0, extra, offset, bytes.Length);
                bytes = CopyStruct<ChemistStruct.CALCULATION>.StructToByte(calc);
                Array.Copy(bytes, 0, extra, offset + analysisSize, bytes.Length);
            }
            plant.analysis_0 = analyses[0];
            plant.analysis_1 = analyses[1];
            plant.analysis_2 = analyses[2];
            plant.anal_last = 2;
            byte[] record = CopyStruct<ChemistStruct.PLANT>.StructToByte(plant);
            Array.Copy(record, 0, memory, ChemistStruct.ADDRESS_PLANT + id * ChemistStruct.STRUCT_LEN_PLANT, record.Length);
            calculations[id] = extra;
        }

        private static ChemistStruct.DATE Date(DateTime date)
        {
            return new ChemistStruct.DATE { min = (byte)date.Minute, hrs = (byte)date.Hour, day = (byte)date.Day, mth = (byte)date.Month, yer = (byte)(date.Year - 2000) };
        }
    }
}
