/*
 * Mirrors the instrument's memory in fixed-layout structs and moves each block between that memory
 * and the device through a Communication object. Most blocks follow one path: an init method
 * called from the constructor gives their byte arrays the declared lengths, a Read method fetches
 * bytes with ReadPage and unpacks them with CopyStruct.ByteToStruct, and a Write method marshals
 * the struct and sends it with WritePage. ReadPage and WritePage split transfers into chunks of at
 * most 64 bytes. Some blocks end in a CRC over all bytes but the last two, and the operator
 * block's CRC also covers the non-operator block, so that block must be in memory first. Text
 * fields are fixed byte buffers converted by GetString and StringToBuffer, and the whole
 * configuration can be copied, compared, saved to a versioned file and loaded back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galrelia
{
    /// <summary>
    /// Struttura per memorizzare le configurazioni dello strumento (Chemist, ChemistI)
    /// </summary>
    public class ChemistStruct
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")]
        private static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        private const byte STRUCT_NOME_IdentFirm = 10;

        /// <summary>
        /// Allocates the fixed-length arrays of every block so each ByValArray field has the length
        /// its SizeConst declares before any marshalling, string conversion or copy touches it;
        /// StructureToPtr throws when an embedded array's length differs from its SizeConst. An
        /// exception part-way through is logged and the remaining init calls are skipped.
        /// </summary>
        public ChemistStruct()
        {
            try
            {
                init_Sensori();
                init_ConfigNoOperator();
                init_ConfigOperator();
                init_CoefUNI10389();
                init_ConfAllarm();
                init_StringHeaderPrint();
                init_StringOperator();
                init_StringService();
                init_StringPresentationNorm();
                init_StringPresentationMagg();
                init_Maintenance();
                init_Plants();
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct init", e.Message);
            }
        }

        #region CONFIG NO OPERATOR
        /// <summary>
        /// Struttura non modificabile dall'operatore
        /// </summary>
        public ConfigNoOperator _ConfigNoOperator;
        /// <summary>
        /// The non-operator block occupies device bytes 0x00 to 0x3F; the operator block follows at
        /// 0x40.
        /// </summary>
        private const ulong ADDRESS_START_ConfigNoOperator = 0x00;
        /// <summary>
        /// The fields add up to exactly 64 bytes: pattern and version, then 5 + 9 + 20 + 5 + 7
        /// bytes of text, nine single bytes and seven filler bytes. All fields are bytes, so
        /// sequential layout adds no padding.
        /// </summary>
        private const byte STRUCT_LEN_ConfigNoOperator = 0x40;
        private const byte DUMMY_LEN_ConfigNoOperator = 7;
        /// <summary>
        /// These lengths equal the SizeConst of the matching text fields; StringToBuffer keeps at
        /// most length − 1 characters, so the last byte of each stays zero.
        /// </summary>
        private const byte PASSWORD_LEN_ConfigNoOperator = 5;
        private const byte SERNUM_LEN_ConfigNoOperator = 9;
        private const byte MODEL_LEN_ConfigNoOperator = 20;
        private const byte FIRMWARE_LEN_ConfigNoOperator = 5;
        private const byte PROTOCOL_LEN_ConfigNoOperator = 7;
        private string modello_dello_strumento;

        /// <summary>
        /// Byte image of the block at device address 0, read and written in one piece. Field order
        /// is byte order in device memory, so moving, adding or resizing a field shifts every field
        /// after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_ConfigNoOperator)]
        public struct ConfigNoOperator
        {
            public byte pattern; 
            public byte version; 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public byte[] password; // codice infotecnica
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] sernum; // numero di serie dello strumento
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] model; // modello 
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public byte[] firmware; // release firmware
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] protocol; // release protocollo di comunicazione
            public byte trademark; // codice marchio visualizzato nell'informazione di accensione
            public byte retailer;
            public byte logo;
            public byte diluitor;
            public byte evalve_zero;
            public byte gas_pos;
            public byte standard;
            public byte hardware;
            public byte bluetooth;
            /// <summary>
            /// Seven filler bytes that bring the block to 64.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DUMMY_LEN_ConfigNoOperator)]
            public byte[] dummy;
        }

        /// <summary>
        /// Gives each array field its declared length. The property setters write into these arrays
        /// in place through StringToBuffer, so the arrays must not be replaced with ones of another
        /// length.
        /// </summary>
        private void init_ConfigNoOperator()
        {
            _ConfigNoOperator = new ConfigNoOperator();
            _ConfigNoOperator.dummy = new byte[DUMMY_LEN_ConfigNoOperator];
            _ConfigNoOperator.password = new byte[PASSWORD_LEN_ConfigNoOperator];
            _ConfigNoOperator.sernum = new byte[SERNUM_LEN_ConfigNoOperator];
            _ConfigNoOperator.model = new byte[MODEL_LEN_ConfigNoOperator];
            _ConfigNoOperator.firmware = new byte[FIRMWARE_LEN_ConfigNoOperator];
            _ConfigNoOperator.protocol = new byte[PROTOCOL_LEN_ConfigNoOperator];
            modello_dello_strumento = String.Empty;
        }

        public byte pattern
        {
            get { return _ConfigNoOperator.pattern; }
            set { _ConfigNoOperator.pattern = value; }
        }
        public byte version
        {
            get { return _ConfigNoOperator.version; }
            set { _ConfigNoOperator.version = value; }
        }
        public byte hardware
        {
            get { return _ConfigNoOperator.hardware; }
            set { _ConfigNoOperator.hardware = value; }
        }
        /// <summary>
        /// The getter decodes the bytes before the first 0x00 or 0xFF. The setter passes value to
        /// StringToBuffer, which clears the 5-byte buffer and stores at most four characters
        /// followed by a zero; a null value throws before anything is written.
        /// </summary>
        public string firmware
        {
            get { return GetString(_ConfigNoOperator.firmware); }
            set
            {
                string s = value;
                if (s.Length > FIRMWARE_LEN_ConfigNoOperator - 1)
                    s = s.Substring(0, FIRMWARE_LEN_ConfigNoOperator - 1);
                StringToBuffer(value, _ConfigNoOperator.firmware);
            }
        }
        /// <summary>
        /// Same scheme on the 9-byte serial-number field: at most eight characters are stored, then
        /// a zero.
        /// </summary>
        public string nseriale
        {
            get { return GetString(_ConfigNoOperator.sernum); }
            set
            {
                string s = value;
                if (s.Length > SERNUM_LEN_ConfigNoOperator - 1)
                    s = s.Substring(0, SERNUM_LEN_ConfigNoOperator - 1);
                StringToBuffer(value, _ConfigNoOperator.sernum);
            }
        }
        /// <summary>
        /// Same scheme on the 5-byte field: at most four characters are kept.
        /// </summary>
        public string password
        {
            get { return GetString(_ConfigNoOperator.password); }
            set
            {
                string s = value;
                if (s.Length > PASSWORD_LEN_ConfigNoOperator - 1)
                    s = s.Substring(0, PASSWORD_LEN_ConfigNoOperator - 1);
                StringToBuffer(value, _ConfigNoOperator.password);
            }
        }
        /// <summary>
        /// Same scheme on the 7-byte field: at most six characters are kept.
        /// </summary>
        public string protocol
        {
            get { return GetString(_ConfigNoOperator.protocol); }
            set
            {
                string s = value;
                if (s.Length > PROTOCOL_LEN_ConfigNoOperator - 1)
                    s = s.Substring(0, PROTOCOL_LEN_ConfigNoOperator - 1);
                StringToBuffer(value, _ConfigNoOperator.protocol);
            }
        }
        /// <summary>
        /// Same scheme on the 20-byte field: at most nineteen characters are kept.
        /// </summary>
        public string model
        {
            get { return GetString(_ConfigNoOperator.model); }
            set
            {
                string s = value;
                if (s.Length > MODEL_LEN_ConfigNoOperator - 1)
                    s = s.Substring(0, MODEL_LEN_ConfigNoOperator - 1);
                StringToBuffer(value, _ConfigNoOperator.model);
            }
        }
        /// <summary>
        /// Changes only the in-memory byte; ChemistConfigNoOperatorWrite sends the whole block,
        /// while WriteTradeMark writes a byte to the device directly.
        /// </summary>
        public byte trademark
        {
            get { return _ConfigNoOperator.trademark; }
            set { _ConfigNoOperator.trademark = value; }
        }
        /// <summary>
        /// Exposes the logo byte of the block under this name; a change stays in memory until the
        /// block is written.
        /// </summary>
        public byte PresGalrelia
        {
            get { return _ConfigNoOperator.logo; }
            set { _ConfigNoOperator.logo = value; }
        }
        public byte bluetooth
        {
            get { return _ConfigNoOperator.bluetooth; }
            set { _ConfigNoOperator.bluetooth = value; }
        }

        /// <summary>
        /// Reads the 64 bytes at address 0 and unpacks them into _ConfigNoOperator. When ReadPage
        /// returns null the struct keeps its previous content. No checksum is checked here; these
        /// bytes are checked as part of the operator block's CRC in ChemistConfigRead.
        /// </summary>
        public bool ChemistConfigNoOperatorRead(Communication com)
        {
            try
            {
                byte[] arr_cfg;

                arr_cfg = ReadPage(com, (int)ADDRESS_START_ConfigNoOperator, STRUCT_LEN_ConfigNoOperator);
                if (arr_cfg != null)
                {
                    CopyStruct<ChemistStruct.ConfigNoOperator>.ByteToStruct(ref _ConfigNoOperator, arr_cfg);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, " Error in Chemist Struct ChemistConfigNoOperatorRead", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the single byte TM at device address 11 and then 0xFF at address 1, which is the
        /// offset of version in this block's layout. The non-short-circuit &amp; runs both writes
        /// even when the first fails, and the result is true only if both succeed.
        /// _ConfigNoOperator itself is not updated.
        /// </summary>
        public bool WriteTradeMark(Communication com, byte TM)
        {
            return (WritePage(com, 11, new byte[] { TM })) & (WritePage(com, 1, new byte[] { 0xFF }));
        }

        /// <summary>
        /// Marshals _ConfigNoOperator through unmanaged memory into 64 bytes and writes them at
        /// address 0. An all-zero image is taken as an uninitialised struct: nothing is written and
        /// false is returned. Because the operator block's CRC covers these bytes, a later
        /// ChemistConfigRead fails its checksum unless ChemistConfigWrite has also been run after
        /// this write.
        /// </summary>
        public bool ChemistConfigNoOperatorWrite(Communication com)
        {
            try
            {
                byte[] arr_cfg = new byte[Marshal.SizeOf(_ConfigNoOperator)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigNoOperator));

                Marshal.StructureToPtr(_ConfigNoOperator, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_ConfigNoOperator));
                Marshal.FreeHGlobal(pnt);

                // in linea di massima non serve il controllo, la struttura non può essere a 0
                bool write = false;
                for (int i = 0; i < arr_cfg.Length; i++)
                {
                    if (arr_cfg[i] != 0)
                    {
                        write = true;
                        break;
                    }
                }
                if (write == true)
                    return WritePage(com, (int)ADDRESS_START_ConfigNoOperator, arr_cfg);
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Configurazione strumento non modificabile dall'operatore", " ChemistConfigWrite: '_ConfigNoOperator == null' struttura non inizializzata impossibile scriverla  " + e.ToString());
                return false;
            }
        }
        #endregion


        #region CONFIG OPERATOR
        /// <summary>
        /// Struttura modificabile dall'operatore
        /// </summary>
        public ConfigOperator _ConfigOperator;
        /// <summary>
        /// Start of the operator block, 64, right after the non-operator block. ReadPage and
        /// WritePage also use this value as their chunk size, so changing it changes every
        /// transfer.
        /// </summary>
        private const int ADDRESS__ConfigOperator = 1 * 0x40;
        /// <summary>
        /// 128 bytes. With sequential layout every ushort falls on an even offset and crc16 ends up
        /// at offsets 126-127.
        /// </summary>
        private const byte STRUCT_LEN__ConfigOperator = 0x80;
        private const byte STRUCT_FREE1__ConfigOperator = 0x04;
        /// <summary>
        /// 52 filler bytes at offsets 74-125, which put crc16 in the last two bytes of the block,
        /// where ChemistConfigWrite stores the checksum.
        /// </summary>
        private const byte STRUCT_FREE2__ConfigOperator = 0x34;
        /// <summary>
        /// Non-operator block followed by the operator block minus its CRC, 64 + 126 = 190 bytes,
        /// as last built by ChemistConfigRead.
        /// </summary>
        private byte[] eeprom_map;

        /// <summary>
        /// Byte image of the 128-byte block at 0x40. Offsets follow declaration order: autozero at
        /// 6, the four gas types at 12-15, auto_time_uni at 34, pitot_K at 54, free_1 at 60-63,
        /// thermal_pwr_time at 72 and free_2 from 74.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN__ConfigOperator)]
        public struct ConfigOperator
        {
            public byte combustible; // combustibile utilizzato
            public byte operatore; // operatore
            public byte language; // lingua
            public byte contrast; // contrasto del display
            public byte clock_EU; // forma della data E su USA
            public byte buzzer; // livello dell'audio
            public ushort autozero;
            public ushort memory;
            public ushort memory_last; // ultimo indirizzo di memoria
            public byte type_gas1; // tipo delle sonde attaccate
            public byte type_gas2;
            public byte type_gas3;
            public byte type_gas4;
            public byte unit_CO; // portata delle sonde
            public byte unit_NO2;
            public byte unit_SO2;
            public byte unit_CxHy;
            public byte unit_T; // unità di misura della temperatura
            public byte unit_P; // unità di misura della pressione
            public byte O2ref_CO; // O2 di riferimento per i gas
            public byte O2ref_NO2;
            public byte O2ref_SO2;
            public byte O2ref_CxHy;
            public ushort NOx_fact; // fattore di conversione NO -> NO2
            public byte report_model; // modello del foglio di analisi
            public byte report_number; // numero dei fogli di analisi da stampare
            public byte analysis_page; // analisi finale (true) o articolata in pagine di analisi (false)
            public byte analysis_O2Ref; // selezione di O2 di riferimento alternativo ai combustibili
            public byte auto_analysis; // modalità di intervallo di analisi automatica
            public byte auto_printer; // abilitazione di stampante automatica con analisi automatica
            public ushort auto_time_uni; // intervallo in unità
            public ushort auto_time_bim; // intervallo in decine
            public byte altitude; // altitudine di funzionamento
            public byte rh_air; // fisso a 0%, si imposta RH
            public byte stab_7129; // per taratura 7129
            public byte stab_11137; // per taratura 11137
            public ushort volume;
            public byte gas_comb;
            public byte gas_test;
            public ushort diluitor_thres;
            public byte diluitor_mode;
            public byte DraftExtInlet;
            public byte printer_fast;
            public byte pitot_TcK; // tubo di Pitot C o K
            public byte pitot_gas; // gas di riferimento usato per il Pitot: aria o combustibile
            public byte pitot_unit; // pascal o mmH20
            public ushort pitot_K; // coefficiente di Pitot
            public byte bluetooth_on;
            public byte printer_type;
            public byte O2ref_CO2IR; // O2 di riferimento per CO2IR
            public byte printer_model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_FREE1__ConfigOperator)]
            public byte[] free_1;
            public byte stab_time_100L; // per taratura 7126
            public byte test_time_100L;
            public byte stab_time_100_200L;
            public byte test_time_100_200L;
            public byte stab_time_200L;
            public byte test_time_200L;
            public byte thermal_pwr_mode;   // modalità di gestione della misura della potenza termica
            public byte thermal_pwr_type;   // modalità di misura della potenza termica
            public ushort thermal_pwr_time;  // tempo di stabilizzazione pre-misura potenza termica (in secondi)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_FREE2__ConfigOperator)]
            public byte[] free_2;
            /// <summary>
            /// CRC over the 64 non-operator bytes followed by bytes 0-125 of this block, stored low
            /// byte first. ChemistConfigRead checks it and ChemistConfigWrite recomputes it.
            /// </summary>
            public ushort crc16;
        }

        /// <summary>
        /// Values for thermal_pwr_mode; the MAX entry equals the number of valid modes and marks
        /// the end of the range.
        /// </summary>
        public enum THERMAL_PWR_MODE_ENUM
        {
            THERMAL_PWR_MODE_MANUAL = 0,
            THERMAL_PWR_MODE_MEASURE = 1,
            THERMAL_PWR_MODE_MAX = 2,
        }

        /// <summary>
        /// Values for thermal_pwr_type; MAX again marks the end of the valid range.
        /// </summary>
        public enum THERMAL_PWR_TYPE_ENUM
        {
            THERMAL_PWR_TYPE_FLOW = 0,
            THERMAL_PWR_TYPE_COUNT = 1,
            THERMAL_PWR_TYPE_MAX = 2,
        }

        /// <summary>
        /// Modalità di analisi automatica (ConfigOperator.auto_analysis)
        /// </summary>
        public enum AUTO_ANALYSIS
        {
            NOT_USE = 0,
            INTERVAL = 1,
            TIME_AT_SET = 2,
        }

        /// <summary>
        /// Valori sì/no della configurazione (ConfigOperator.auto_printer)
        /// </summary>
        public enum ANA
        {
            NO = 0,
            YES = 1,
        }

        #region Funzioni generiche di scrittura/lettura
        /// <summary>
        /// Left-pads with '0' to at least two characters, then with spaces to at least three: "7"
        /// becomes "07" and then " 07", while "123" is returned as it is. A null s throws.
        /// </summary>
        private string padString(string s)
        {
            while (s.Length < 2)
                s = "0" + s;
            while (s.Length < 3)
                s = " " + s;
            return s;
        }
        /// <summary>
        /// Reads len bytes from address in chunks of at most 64 bytes. For len 0x80 it reads 64
        /// bytes at address and 64 at address + 64; for 0x160 (352) it reads five chunks of 64 and
        /// one of 32. A null chunk logs the start address and length and makes the whole read
        /// return null, which every caller treats as failure. Application.DoEvents between chunks
        /// lets the WinForms message loop run during long transfers.
        /// </summary>
        private byte[] ReadPage(Communication com, int address, ushort len)
        {
            byte[] answer = new byte[len];
            int count = 0;
            byte remainder = 0;

            while (count < len)
            {
                // The chunk size is a full 64 bytes, or whatever is left when less remains.
                if (len - count <= ADDRESS__ConfigOperator)
                    remainder = (byte)(len - count);
                else
                    remainder = ADDRESS__ConfigOperator;

                byte[] land;
                land = com.ReadPage(address + count, remainder);

                if (land == null)
                {
                    Logger.AddLog(true, "ReadPage", String.Format("{0:X} {1}", address, len));
                    return null;
                }

                // The copy length comes from the returned chunk, while count advances by the
                // requested size.
                Array.Copy(land, 0, answer, count, land.Length);
                Application.DoEvents();
                count += remainder;
            }

            return answer;
        }
        /// <summary>
        /// Splits buf into whole 64-byte pages plus a tail and writes them at consecutive
        /// addresses: 128 bytes go out as two pages, 41 bytes as one 41-byte write. It stops at the
        /// first page the Communication layer rejects, so earlier pages may already be on the
        /// device. Exceptions are logged and also return false.
        /// </summary>
        private bool WritePage(Communication com, int address, byte[] buf)
        {
            try
            {
                int pages, remaining;
                // For the two bytes sent by ResetErroriNMICKS, pages is 0 and remaining is 2, so
                // only the tail branch writes.
                pages = Math.DivRem(buf.Length, ADDRESS__ConfigOperator, out remaining);

                int write_address = address;
                for (int i = 0; i < pages; i++)
                {
                    byte[] write_buf = new byte[ADDRESS__ConfigOperator];
                    Array.Copy(buf, i * ADDRESS__ConfigOperator, write_buf, 0, ADDRESS__ConfigOperator);
                    if (com.WritePage(write_address, write_buf) == false)
                        return false;

                    write_address += ADDRESS__ConfigOperator;
                    Application.DoEvents();
                }

                if (remaining != 0)
                {
                    byte[] write_buf = new byte[remaining];
                    Array.Copy(buf, pages * ADDRESS__ConfigOperator, write_buf, 0, remaining);
                    if (com.WritePage(write_address, write_buf) == false)
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct WritePage Error", e.Message);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// free_1 and free_2 are the only array fields of the operator block; they must exist at
        /// their declared lengths before StructureToPtr can marshal it.
        /// </summary>
        private void init_ConfigOperator()
        {
            _ConfigOperator = new ConfigOperator();
            _ConfigOperator.free_1 = new byte[STRUCT_FREE1__ConfigOperator];
            _ConfigOperator.free_2 = new byte[STRUCT_FREE2__ConfigOperator];
        }
        /// <summary>
        /// Reads the 128-byte operator block and unpacks it, then checks its CRC. The in-memory
        /// non-operator block is marshalled again and joined with the first 126 bytes read, 190
        /// bytes in all, and the CRC of that map must equal crc16. ChemistConfigNoOperatorRead
        /// therefore has to run first, or the check uses whatever _ConfigNoOperator holds. On a
        /// mismatch the unpacked values stay in _ConfigOperator, the map stays in eeprom_map, and
        /// the method returns false.
        /// </summary>
        public bool ChemistConfigRead(Communication com)
        {
            try
            {
                byte[] arr_cfg;
                arr_cfg = ReadPage(com, ADDRESS__ConfigOperator, STRUCT_LEN__ConfigOperator);

                if (arr_cfg != null)
                {
                    CopyStruct<ChemistStruct.ConfigOperator>.ByteToStruct(ref _ConfigOperator, arr_cfg);

                    byte[] eeprom_map_NoOP;
                    eeprom_map_NoOP = new byte[Marshal.SizeOf(_ConfigNoOperator)];
                    IntPtr pntsStruct_NoOP = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigNoOperator));
                    Marshal.StructureToPtr(_ConfigNoOperator, pntsStruct_NoOP, false);
                    Marshal.Copy(pntsStruct_NoOP, eeprom_map_NoOP, 0, Marshal.SizeOf(_ConfigNoOperator));
                    Marshal.FreeHGlobal(pntsStruct_NoOP);

                    //copio il contenuto in eeprom_map, senza i 2 caratteri di crc
                    eeprom_map = new byte[eeprom_map_NoOP.Length + arr_cfg.Length - 2];
                    Buffer.BlockCopy(eeprom_map_NoOP, 0, eeprom_map, 0, eeprom_map_NoOP.Length);
                    Buffer.BlockCopy(arr_cfg, 0, eeprom_map, eeprom_map_NoOP.Length, (arr_cfg.Length - 2));

                    // Every checksummed block in this class uses the same CRC routine and string
                    // argument; the device and this code must agree on both, so a change to one
                    // call needs the same change in all of them.
                    ushort checksum = CRC.CalcCRC(eeprom_map, "anewznfbes");
                    if (checksum != _ConfigOperator.crc16)
                    {
                        Logger.AddLog(true, "ChemistConfigRead", String.Format("Errore checksum {0:X} {1:X}", checksum, _ConfigOperator.crc16));
                        return false;
                    }

                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistConfigRead Error " + ADDRESS__ConfigOperator, e.Message);
                return false;
            }
        }
        /// <summary>
        /// Marshals the operator block, builds the same 190-byte map as ChemistConfigRead from the
        /// current non-operator block and the first 126 operator bytes, computes the CRC, stores it
        /// in the last two bytes and writes all 128 bytes at 0x40. The stale crc16 in memory is
        /// left out of the map, so it cannot affect the new checksum.
        /// </summary>
        public bool ChemistConfigWrite(Communication com)
        {
            try
            {
                byte[] arr_cfg = new byte[Marshal.SizeOf(_ConfigOperator)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigOperator));

                Marshal.StructureToPtr(_ConfigOperator, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_ConfigOperator));
                Marshal.FreeHGlobal(pnt);

                byte[] eeprom_map_NoOP = new byte[Marshal.SizeOf(_ConfigNoOperator)];
                IntPtr pntsStruct_NoOP = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigNoOperator));
                Marshal.StructureToPtr(_ConfigNoOperator, pntsStruct_NoOP, false);
                Marshal.Copy(pntsStruct_NoOP, eeprom_map_NoOP, 0, Marshal.SizeOf(_ConfigNoOperator));
                Marshal.FreeHGlobal(pntsStruct_NoOP);
               
                //mi assicuro di non conteggiare il crc originale che è stato alterato
                byte[] eeprom_map_OP = new byte[eeprom_map_NoOP.Length + arr_cfg.Length - 2];
                Buffer.BlockCopy(eeprom_map_NoOP, 0, eeprom_map_OP, 0, eeprom_map_NoOP.Length);
                Buffer.BlockCopy(arr_cfg, 0, eeprom_map_OP, eeprom_map_NoOP.Length, (arr_cfg.Length - 2));

                ushort checksum = 0;

                for (int i = 0; eeprom_map != null && i < eeprom_map.Length; i++)
                {
                    byte recv_data = eeprom_map[i];
                    byte send_data = eeprom_map_OP[i];
                }

                checksum = CRC.CalcCRC(eeprom_map_OP, "anewznfbes");

                // Low byte first: a checksum of 0x1A2B is stored as 0x2B then 0x1A, which is the
                // little-endian ushort that crc16 is unpacked as on this platform.
                arr_cfg[arr_cfg.Length - 2] = (byte)(checksum & 0xFF);
                arr_cfg[arr_cfg.Length - 1] = (byte)((checksum & 0xFF00) >> 8);

                bool write = false;
                for (int i = 0; i < arr_cfg.Length; i++)
                {
                    if (arr_cfg[i] != 0)
                    {
                        write = true;
                        break;
                    }
                }
                if (write == true)
                    return WritePage(com, ADDRESS__ConfigOperator, arr_cfg);
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistConfigWrite Error ", e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Computes an 8-bit additive sum of the 64 non-operator bytes and operator bytes 0-126,
        /// keeping only the low byte; bytes that add up to 0x1F3 give 0xF3. Unlike the CRC path, it
        /// includes byte 126, the low byte of crc16, and leaves out only the last byte. The int
        /// total cannot overflow, since 191 × 255 is far below its range.
        /// </summary>
        public byte CalcConfigChecksum()
        {
            byte[] arr_cfg = new byte[Marshal.SizeOf(_ConfigOperator)];
            IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigOperator));
            Marshal.StructureToPtr(_ConfigOperator, pnt, false);
            Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_ConfigOperator));
            Marshal.FreeHGlobal(pnt);

            byte[] eeprom_map_NoOP = new byte[Marshal.SizeOf(_ConfigNoOperator)];
            IntPtr pntsStruct_NoOP = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfigNoOperator));
            Marshal.StructureToPtr(_ConfigNoOperator, pntsStruct_NoOP, false);
            Marshal.Copy(pntsStruct_NoOP, eeprom_map_NoOP, 0, Marshal.SizeOf(_ConfigNoOperator));
            Marshal.FreeHGlobal(pntsStruct_NoOP);

            int checksum = 0;

            for (int i = 0; i < eeprom_map_NoOP.Length; i++)
                checksum += eeprom_map_NoOP[i];

            for (int i = 0; i < arr_cfg.Length - 1; i++)
                checksum += arr_cfg[i];

            return (byte)(checksum & 0xFF);
        }

        /// <summary>
        /// This byte also selects the decoding that every text-block getter passes to GetString, so
        /// the operator block must be loaded before stored names are shown correctly.
        /// </summary>
        public byte language
        {
            get { return _ConfigOperator.language; }
            set { _ConfigOperator.language = value; }
        }
        public ushort Autozero
        {
            get { return _ConfigOperator.autozero; }
            set { _ConfigOperator.autozero = value; }
        }
        /// <summary>
        /// Maps to auto_time_uni; auto_time_bim is not exposed here.
        /// </summary>
        public ushort IntervalloAutoanalisi
        {
            get { return _ConfigOperator.auto_time_uni; }
            set { _ConfigOperator.auto_time_uni = value; }
        }
        #endregion


        #region 2.13 COEFFICIENTI COMBUSTIBILI PER UNI 10389
        /// <summary>
        /// Coefficenti combustibili per UNI10389
        /// </summary>
        public CoefUNI10389[] _CoefUNI10389 = null;

        /// <summary>
        /// Each fuel record is 128 bytes: 3 header bytes, an 18-byte name, 3 filler bytes, fifteen
        /// ints, the phase byte, 41 filler bytes and crc16 at 126-127.
        /// </summary>
        public const byte STRUCT_LEN_CoefUNI10389 = 0x80;
        public const byte STRUCT_NOME_CoefUNI10389 = 18;
        public const byte STRUCT_DUMMY_CoefUNI10389 = 41;
        public const byte COMB_VERSION = 3;

        /// <summary>
        /// Values of phase; COMB_PHASE_MAX marks the end of the valid range and 255 marks a record
        /// with no valid phase.
        /// </summary>
        public enum COMB_PHASE_ENUM
        {
            COMB_PHASE_GAS = 0,
            COMB_PHASE_LIQUID = 1,
            COMB_PHASE_SOLID = 2,
            COMB_PHASE_MAX = 3,
            COMB_PHASE_INVALID = 255,
        }

        /// <summary>
        /// Byte image of one fuel record; the 32 records sit back to back in device memory from
        /// 0xC0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_CoefUNI10389)]
        public struct CoefUNI10389
        {
            public byte number; // assegnazione numero fisso al combustibile
            public byte pattern;
            public byte version;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_NOME_CoefUNI10389)]
            public byte[] nome; // nome del combustibile
            /// <summary>
            /// These three bytes end the name area at offset 24, a multiple of four, so the int
            /// coefficients that follow start on 4-byte boundaries with no hidden padding.
            /// </summary>
            public byte dummy1; 
            public byte dummy2;
            public byte dummy3;
            public int CO2t;
            public int A1;
            public int A2;
            public int B;
            public int CO_conv; // Nm3/m3 * 1e6
            public int NO_conv; // Nm3/m3 * 1e6
            public int NO2_conv; // Nm3/m3 * 1e6
            public int SO2_conv; // Nm3/m3 * 1e6
            public int LHV;
            public int HHV;
            public int m_H2O;
            public int m_aria;
            public int LEL;
            public int Vgas_dry;
            public int rho; // densità, unità di misura kg/mc * 1e5 ad esempio l'aria pesa 1.26 kg/mc e nella variabile sarà memorizzato 1.26*1e5 = 126000
            public byte phase; // fase di combustibile
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_CoefUNI10389)]
            public byte[] free_0;
            /// <summary>
            /// CRC over bytes 0-125 of this record alone, stored low byte first.
            /// </summary>
            public ushort crc16;
        }

        /// <summary>
        /// 32 records of 0x80 bytes from 0xC0 end at 0x10BF, below the alarm block at 0x1100.
        /// </summary>
        private const int NUM_COMB = 32;
        /// <summary>
        /// The array already holds 32 zeroed structs because they are value types; only the name
        /// and filler arrays need allocating for marshalling.
        /// </summary>
        private void init_CoefUNI10389() {
            _CoefUNI10389 = new CoefUNI10389[NUM_COMB];

            for (int i = 0; i < NUM_COMB; i++)
            {
                _CoefUNI10389[i].nome = new byte[STRUCT_NOME_CoefUNI10389];
                _CoefUNI10389[i].free_0 = new byte[STRUCT_DUMMY_CoefUNI10389];
            }
        }
        /// <summary>
        /// Encodes text into the 18-byte name of record combustibile, keeping up to 17 characters.
        /// An index outside 0-31 throws IndexOutOfRangeException, and nothing reaches the device
        /// until ChemistCoefUNI10389Write sends that record.
        /// </summary>
        public void SetNomeCombustibile(int combustibile, string text)
        {
            StringToBuffer(text,_CoefUNI10389[combustibile].nome);
        }
        /// <summary>
        /// Builds one entry per record that has a name array: the name decoded with the configured
        /// language, or an empty string when number is 0xFF. Entries stay aligned with record
        /// indices only while every name array is allocated, as init_CoefUNI10389 does. Returns
        /// null only when the record array does not exist.
        /// </summary>
        public List<string> GetNomiCombustibili()
        {
            if (_CoefUNI10389 != null)
            {
                List<string> l = new List<string>();

                for (int i = 0; i < NUM_COMB; i++)
                {
                    if (_CoefUNI10389[i].nome != null)
                    {
                        if (_CoefUNI10389[i].number != 0xFF)
                            l.Add(GetString(_CoefUNI10389[i].nome, _ConfigOperator.language));
                        else
                            l.Add("");
                    }
                }
                return l;
            }
            return null;
        }

        /// <summary>
        /// Reads record id from 0xC0 + id × 0x80 (id 3 at 0xC0 + 0x180 = 0x240) and unpacks it. A
        /// record whose first byte, number, is 0xFF is accepted without a CRC check; otherwise the
        /// CRC of bytes 0-125 must equal crc16. The struct is updated even when the check fails and
        /// false is returned. Ids of 32 or more return false at once.
        /// </summary>
        public bool ChemistCoefUNI10389Read(Communication com, int id)
        {
            try
            {
                if (id >= NUM_COMB)
                    return false;

                byte STRUCT_LEN = 0x80;
                byte DICTIONNARY_OFFSET = 0xc0;
                // The largest offset, 0xC0 + 31 × 0x80 = 0x1040, fits well within the 16 bits of
                // the ushort cast.
                int offset = (ushort)(DICTIONNARY_OFFSET + id * STRUCT_LEN);
                byte[] arr = ReadPage(com, offset, STRUCT_LEN);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.CoefUNI10389>.ByteToStruct(ref _CoefUNI10389[id], arr);

                    if (arr[0] != 0xff)
                    {
                        //copio il contenuto in arr_mem, senza i 2 caratteri di crc
                        byte[] arr_mem = new byte[arr.Length - 2];
                        Buffer.BlockCopy(arr, 0, arr_mem, 0, arr_mem.Length);

                        ushort checksum = CRC.CalcCRC(arr_mem, "anewznfbes");
                        if (_CoefUNI10389[id].crc16 != checksum) 
                            return false;
                    }

                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistCoefUNI10389Read Error ", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Marshals record id, computes the CRC over its first 126 bytes, stores it low byte first
        /// in the last two and writes the 128 bytes at the address ChemistCoefUNI10389Read uses.
        /// 0xC0 is a multiple of 64, so the record goes out as two aligned 64-byte pages. This
        /// block has no all-zero test, so an empty record is written too.
        /// </summary>
        public bool ChemistCoefUNI10389Write(Communication com, int id)
        {
            try
            {
                if (id >= NUM_COMB)
                    return false;

                byte STRUCT_LEN = 0x80;
                byte DICTIONNARY_OFFSET = 0xc0;
                int offset = (ushort)(DICTIONNARY_OFFSET + id * STRUCT_LEN);

                byte[] arr_cfg = new byte[Marshal.SizeOf(_CoefUNI10389[id])];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_CoefUNI10389[id]));

                Marshal.StructureToPtr(_CoefUNI10389[id], pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_CoefUNI10389[id]));
                Marshal.FreeHGlobal(pnt);

                //mi assicuro di non conteggiare il crc originale che è stato alterato
                byte[] arr_mem = new byte[arr_cfg.Length - 2];
                Buffer.BlockCopy(arr_cfg, 0, arr_mem, 0, arr_mem.Length);

                ushort checksum = CRC.CalcCRC(arr_mem, "anewznfbes");

                arr_cfg[arr_cfg.Length - 2] = (byte)(checksum & 0xFF);
                arr_cfg[arr_cfg.Length - 1] = (byte)((checksum & 0xFF00) >> 8);

                return WritePage(com, offset, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistCoefUNI10389Write Error ", e.ToString());
                return false;
            }
        }
          
        #endregion
        #region CONFIG allarmi
        /// <summary>
        /// One alarm entry is 8 bytes: four single bytes and an int threshold at offset 4.
        /// </summary>
        private const byte STRUCT_LEN_ConfAllarm = 8;

        /// <summary>
        /// Byte image of the 64-byte alarm block: four header bytes, five 8-byte entries at offsets
        /// 4-43, 18 filler bytes at 44-61 and crc16 at 62-63.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_ConfALLAllarm)]
        public struct ConfAllAllarm
        {
            public byte pattern;
            public byte version;
            public byte dummy_0;
            public byte dummy_1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_CONF_ConfALLAllarm)]
            public ConfAllarm[] Conf_Allarm;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_ConfALLAllarm)]
            public byte[] free_0; // struttura deve essere da 32 byte in totale, per la versione gerarchica
            public ushort crc16;//aggiunta crc finale sui dati
        }

        /// <summary>
        /// The three bytes before threshold put the int at offset 4, so an entry has no padding and
        /// the five entries pack back to back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_ConfAllarm)]
        public struct ConfAllarm
        {
            public ConfAllarm_PAR_NAME param;
            public byte enable;
            public byte unit;
            public byte decim;
            public int threshold;
        }

        /// <summary>
        /// Byte-sized so param takes one byte of the entry. Nine parameters are defined, but the
        /// block holds only five entries.
        /// </summary>
        public enum ConfAllarm_PAR_NAME : byte
        {
            O2 = 0,
            CO = 1,
            NO = 2,
            NO2 = 3,
            SO2 = 4,
            CxHy = 5,
            P = 6,
            Tf = 7,
            Ta = 8,
        }

        private const byte STRUCT_LEN_ConfALLAllarm = 0x40;
        private const byte STRUCT_CONF_ConfALLAllarm = 5;
        private const byte STRUCT_DUMMY_ConfALLAllarm = 18;
        /// <summary>
        /// Starts just after the fuel records, which end at 0x10BF; this class does not address
        /// 0x10C0-0x10FF.
        /// </summary>
        private const int ADDRESS_ConfALLAllarm = 0x1100;

        public ConfAllAllarm _ConfAllAllarm;

        /// <summary>
        /// The five entries are zeroed value structs with no arrays, so only the entry array and
        /// the filler need allocating.
        /// </summary>
        private void init_ConfAllarm()
        {
            _ConfAllAllarm = new ConfAllAllarm();
            _ConfAllAllarm.Conf_Allarm = new ConfAllarm[STRUCT_CONF_ConfALLAllarm];
            _ConfAllAllarm.free_0 = new byte[STRUCT_DUMMY_ConfALLAllarm];
        }

        /// <summary>
        /// Reads 64 bytes at 0x1100, unpacks them and compares crc16 with the CRC of bytes 0-61.
        /// The struct keeps the values read even when false is returned for a mismatch, and a blank
        /// block gets no exemption from the check, unlike a fuel record.
        /// </summary>
        public bool ChemistConfAllarmRead(Communication com)
        {
            try
            {
                int address = ADDRESS_ConfALLAllarm;
                byte[] arr_cfg;

                arr_cfg = ReadPage(com, address, STRUCT_LEN_ConfALLAllarm);

                if (arr_cfg != null)
                {
                    CopyStruct<ChemistStruct.ConfAllAllarm>.ByteToStruct(ref _ConfAllAllarm, arr_cfg);
                    byte[] arr_mem = new byte[arr_cfg.Length - 2];
                    Buffer.BlockCopy(arr_cfg, 0, arr_mem, 0, arr_mem.Length);

                    ushort checksum = CRC.CalcCRC(arr_mem, "anewznfbes");

                    if (_ConfAllAllarm.crc16 != checksum)
                        return false;

                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistConfAllarmRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Marshals the block, stores the CRC of bytes 0-61 low byte first in bytes 62-63 and
        /// writes the 64 bytes at 0x1100 as one page.
        /// </summary>
        public bool ChemistConfAllarmWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_ConfALLAllarm;
                byte[] arr_cfg = new byte[Marshal.SizeOf(_ConfAllAllarm)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_ConfAllAllarm));

                Marshal.StructureToPtr(_ConfAllAllarm, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_ConfAllAllarm));
                Marshal.FreeHGlobal(pnt);

                byte[] arr_mem = new byte[arr_cfg.Length - 2];
                Buffer.BlockCopy(arr_cfg, 0, arr_mem, 0, arr_mem.Length);

                ushort checksum = CRC.CalcCRC(arr_mem, "anewznfbes");

                arr_cfg[arr_cfg.Length - 2] = (byte)(checksum & 0xFF);
                arr_cfg[arr_cfg.Length - 1] = (byte)((checksum & 0xFF00) >> 8);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistConfAllarmWrite Error", e.ToString());
                return false;
            }
        }
        #endregion

        #region Funzioni di conversione dati
        
        /// <summary>
        /// Decodes the bytes before the first 0x00 or 0xFF with UTF-7 and trims trailing spaces; a
        /// null or empty buffer, or one that starts with a terminator, gives an empty string. If
        /// the result equals one fixed marker string, the same buffer is decoded again through the
        /// ISO-8859-5 branch of the language overload. The non-operator property getters use this
        /// form, which does not look at the configured language.
        /// </summary>
        public static string GetString(byte[] buf)
        {
            if (buf != null && buf.Length > 0)
            {
                int end = buf.Length;
                for (int i = 0; i < buf.Length; i++)
                {
                    if (buf[i] == 0xff)
                    {
                        end = i;
                        break;
                    }
                    if (buf[i] == 0x00)
                    {
                        end = i;
                        break;
                    }
                }

                if (end > 0)
                {
                    byte[] arr = new byte[end];
                    Buffer.BlockCopy(buf, 0, arr, 0, end);
                    String s = System.Text.Encoding.UTF7.GetString(arr).Replace('\0', ' ').TrimEnd(new char[] { ' ' });

                    if ((s != null) && s.CompareTo("ÀÞááØÙáÚÞ") == 0)
                        s=GetString(buf, RUSSIAN_ID);
                    

                    return s;
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Language code that GetString compares against; a language byte of 5 selects ISO-8859-5
        /// decoding.
        /// </summary>
        public static byte RUSSIAN_ID = 5;
        /// <summary>
        /// Uses the same termination rule as the single-argument form. With language 5 the bytes
        /// decode as ISO-8859-5, where byte 0xB0 becomes U+0410; any other language decodes them as
        /// UTF-7. This is the inverse of StringToBuffer for Cyrillic text.
        /// </summary>
        public static string GetString(byte[] buf, byte language)
        {
            if (buf != null && buf.Length > 0)
            {
                int end = buf.Length;
                for (int i = 0; i < buf.Length; i++)
                {
                    if (buf[i] == 0xff)
                    {
                        end = i;
                        break;
                    }
                    if (buf[i] == 0x00)
                    {
                        end = i;
                        break;
                    }
                }

                if (end > 0)
                {
                    byte[] arr = new byte[end];
                    Buffer.BlockCopy(buf, 0, arr, 0, end);
                    string s = "";
                    if (language == RUSSIAN_ID)
                        s = System.Text.Encoding.GetEncoding("iso-8859-5").GetString(arr).Replace('\0', ' ').TrimEnd(new char[] { ' ' });
                    else
                        s = System.Text.Encoding.UTF7.GetString(arr).Replace('\0', ' ').TrimEnd(new char[] { ' ' });
                    return s;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Builds UTF-16 code units by hand instead of using an Encoding: bytes up to 0xA0 map to
        /// the same code point, and higher bytes map to 0x04xx with 0xA0 taken off, so 0xB0 becomes
        /// 0x10 with high byte 0x04, U+0410.
        /// </summary>
        public static string GetStringOld(byte[] buf)
        {
            if (buf != null && buf.Length > 0)
            {
                // occorre scandire l'array fino alla prima occorrenza del byte
                // stringa di fine impostato a 0x00
                // [ 0x00 = NULL terminator ]
                int end = buf.Length;							
                for (int i = 0; i < buf.Length; i++) {
                    if (buf[i] == 0xff) {
                        end = i - 1;
                        break;
                    }
                    if (buf[i] == 0x00) {
                        end = i;
                        break;
                    }
                }
                
                if (end > 0) 
                {
                    byte[] unicode = new byte[end * 2];
                    
                    for (int i = 0; i < end;i++ ) 
                    {
                        if (buf[i] <= 0xa0)
                            unicode[i * 2] = buf[i];
                        else
                        {
                            unicode[i * 2] = (byte)(buf[i] - 0xa0);
                            unicode[i * 2 + 1] = 0x04;
                        }
                    }

                    return System.Text.Encoding.Unicode.GetString(unicode).Replace('\0', ' ').TrimEnd(new char[] { ' ' });
                }
                else
                    return String.Empty;
            }
            else
                return String.Empty;
        }
        /// <summary>
        /// Zeroes the whole buffer, keeps at most buffer.Length − 1 characters and stores one byte
        /// per character. Code points below 255 are stored as themselves, Cyrillic U+0401-U+045F as
        /// the low byte plus 160 (U+0410 gives 0x10 + 0xA0 = 0xB0, its ISO-8859-5 byte), and
        /// anything else as '?'. The final byte is always left zero so GetString finds a
        /// terminator. A null buffer does nothing; a null s throws.
        /// </summary>
        public static void StringToBuffer(string s, byte[] buffer) {
            if (buffer != null) {
                for (int i = 0; i < buffer.Length; i++)
                    buffer[i] = 0x00;

                if (s.Length > buffer.Length - 1)
                    s=s.Substring(0, buffer.Length -1);

                byte[] lingua = System.Text.Encoding.Unicode.GetBytes(s);

                byte[] russian = new byte[lingua.Length / 2];

                for (int i=0;i<russian.Length;i++)
                {
                    // Rebuilds each UTF-16 code unit from its little-endian byte pair, high byte
                    // at the odd index.
                    ushort carattere = (ushort)(lingua[i*2+1] * 256 + lingua[i*2]);

                     russian[i]=(byte)'?';
                     if (carattere < 255)
                         russian[i] = lingua[i*2];
                     else if (carattere >= 1025 && carattere <= 1119)//da А a Я in unicode
                         russian[i] = (byte)(lingua[i * 2] + 160);
                }
                

                // s.Length equals russian.Length here, because each UTF-16 code unit gave one
                // byte.
                int len = Math.Min(s.Length, buffer.Length - 1);
                Buffer.BlockCopy(russian, 0, buffer, 0, len);
                buffer[len] = 0x00;
            }
        }
        #endregion


        #region STRUCT string Print Header
        /// <summary>
        /// Struttura metti caption  (Print Header)
        /// </summary>
        public StringHeaderPrint _StringHeaderPrint;
        /// <summary>
        /// The 128 bytes from 0x1140 to 0x11BF, right after the alarm block and before the operator
        /// names at 0x11C0.
        /// </summary>
        private const int ADDRESS_StringHeaderPrint = 0x1140;
        private const byte STRING_LEN_StringHeaderPrint = 0x80;
        /// <summary>
        /// Two 25-byte rows plus 14 filler bytes make 64, so rows 1-2 fill the first page and rows
        /// 3-4 the second; each row holds up to 24 characters.
        /// </summary>
        private const byte STRING_ROW_LEN_StringHeaderPrint = 25;
        private const byte STRING_DUMMY_StringHeaderPrint = 14;
        public void init_StringHeaderPrint()
        {
            _StringHeaderPrint = new StringHeaderPrint();
            _StringHeaderPrint.Row1 = new byte[STRING_ROW_LEN_StringHeaderPrint];
            _StringHeaderPrint.Row2 = new byte[STRING_ROW_LEN_StringHeaderPrint];
            _StringHeaderPrint.Row3 = new byte[STRING_ROW_LEN_StringHeaderPrint];
            _StringHeaderPrint.Row4 = new byte[STRING_ROW_LEN_StringHeaderPrint];
            _StringHeaderPrint.free_0 = new byte[STRING_DUMMY_StringHeaderPrint];
            _StringHeaderPrint.free_1 = new byte[STRING_DUMMY_StringHeaderPrint];
        }

        /// <summary>
        /// Struttura per memorizzare le Instestazioni da stampare 
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRING_LEN_StringHeaderPrint)]
        public struct StringHeaderPrint
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_ROW_LEN_StringHeaderPrint)]
            public byte[] Row1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_ROW_LEN_StringHeaderPrint)]
            public byte[] Row2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_DUMMY_StringHeaderPrint)]
            public byte[] free_0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_ROW_LEN_StringHeaderPrint)]
            public byte[] Row3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_ROW_LEN_StringHeaderPrint)]
            public byte[] Row4;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRING_DUMMY_StringHeaderPrint)]
            public byte[] free_1;
        }

        /// <summary>
        /// Rows are numbered 1 to 4; any other number returns an empty string. Each row is decoded
        /// with the configured language.
        /// </summary>
        public string GetStringHeaderPrint(int row)
        {
            string s = "";
            switch (row)
            {
                case 1:
                    s = GetString(_StringHeaderPrint.Row1, _ConfigOperator.language);
                    break;
                case 2:
                    s = GetString(_StringHeaderPrint.Row2, _ConfigOperator.language);
                    break;
                case 3:
                    s = GetString(_StringHeaderPrint.Row3, _ConfigOperator.language);
                    break;
                case 4:
                    s = GetString(_StringHeaderPrint.Row4, _ConfigOperator.language);
                    break;
            }
            return s;
        }
        /// <summary>
        /// Rows 1 to 4 each take up to 24 characters; other row numbers are ignored without error.
        /// </summary>
        public void SetStringHeaderPrint(int row, string text)
        {
            switch (row)
            {
                case 1: StringToBuffer(text, _StringHeaderPrint.Row1); break;
                case 2: StringToBuffer(text, _StringHeaderPrint.Row2); break;
                case 3: StringToBuffer(text, _StringHeaderPrint.Row3); break;
                case 4: StringToBuffer(text, _StringHeaderPrint.Row4); break;
            }
        }
        /// <summary>
        /// Reads all 128 bytes at 0x1140 in two chunks and unpacks them. The text blocks carry no
        /// checksum, so nothing is verified.
        /// </summary>
        public bool ChemistStringHeaderPrintRead(Communication com)
        {
            try
            {
                int address = ADDRESS_StringHeaderPrint;
                byte[] arr;

                arr = ReadPage(com, address, STRING_LEN_StringHeaderPrint);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.StringHeaderPrint>.ByteToStruct(ref _StringHeaderPrint, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistStringHeaderPrintRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the marshalled 128 bytes back as two 64-byte pages, without a checksum.
        /// </summary>
        public bool ChemistStringHeaderPrintWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_StringHeaderPrint;

                byte[] arr_cfg = new byte[Marshal.SizeOf(_StringHeaderPrint)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_StringHeaderPrint));

                Marshal.StructureToPtr(_StringHeaderPrint, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_StringHeaderPrint));
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistStringHeaderPrintWrite Error", e.ToString());
                return false;
            }
        }
        #endregion


        #region string Operator
        /// <summary>
        /// Struttura codifica OPERATORE
        /// </summary>
        public StringOperator _StringOperator;

        private const byte STRUCT_LEN_StringOperator = 0x40;
        /// <summary>
        /// Three 17-byte names and 13 filler bytes fill the 64 bytes from 0x11C0 to 0x11FF.
        /// </summary>
        private const int ADDRES_StringOperator = 0x11C0;
        private const byte STRUCT_OPERATOR_STR_StringOperator = 0x11;

        private const byte STRUCT_DUMMY_StringOperator = 13;

        public void init_StringOperator()
        {
            _StringOperator = new StringOperator();
            // OPERATOR_LEN (17), from the plant section, sizes these arrays and must stay equal to
            // the field SizeConst of 0x11.
            _StringOperator.Operator1 = new byte[OPERATOR_LEN];
            _StringOperator.Operator2 = new byte[OPERATOR_LEN];
            _StringOperator.Operator3 = new byte[OPERATOR_LEN];
            _StringOperator.free_0 = new byte[STRUCT_DUMMY_StringOperator];
        }

        /// <summary>
        /// Always returns three entries in slot order; an empty slot gives an empty string.
        /// </summary>
        public string[] GetOperators()
        {
            return new string[]{GetString(_StringOperator.Operator1, _ConfigOperator.language),
                                    GetString(_StringOperator.Operator2, _ConfigOperator.language),
                                    GetString(_StringOperator.Operator3, _ConfigOperator.language)};
        }
        /// <summary>
        /// Rows 1 to 3 take up to 16 characters each; other row numbers are ignored.
        /// </summary>
        public void SetOperators(int row, string text)
        {
            switch (row)
            {
                case 1: StringToBuffer(text, _StringOperator.Operator1); break;
                case 2: StringToBuffer(text, _StringOperator.Operator2); break;
                case 3: StringToBuffer(text, _StringOperator.Operator3); break;
            }
        }
        /// <summary>
        /// Reads the 64-byte block at 0x11C0 in a single chunk and unpacks it, with no checksum.
        /// </summary>
        public bool ChemistStringOperatorRead(Communication com)
        {
            try
            {
                int address = ADDRES_StringOperator;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_StringOperator);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.StringOperator>.ByteToStruct(ref _StringOperator, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistStringOperatorRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the 64 bytes at 0x11C0 as one page.
        /// </summary>
        public bool ChemistStringOperatorWrite(Communication com)
        {
            try
            {
                int address = ADDRES_StringOperator;

                byte[] arr_cfg = new byte[Marshal.SizeOf(_StringOperator)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_StringOperator));

                Marshal.StructureToPtr(_StringOperator, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_StringOperator));
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistStringOperatorWrite Error", e.ToString());
                return false;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_StringOperator)]
        public struct StringOperator
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_OPERATOR_STR_StringOperator)]
            public byte[] Operator1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_OPERATOR_STR_StringOperator)]
            public byte[] Operator2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_OPERATOR_STR_StringOperator)]
            public byte[] Operator3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringOperator)]
            public byte[] free_0; 
        }
        #endregion


        #region string ASSISTANCE
        /// <summary>
        /// Struttura codifica ASSISTANCE
        /// </summary>
        public StringService _StringService;

        private const byte STRUCT_LEN_StringService = 0x40;
        private const byte STRUCT_ROW_LEN_StringService = 20; 
        /// <summary>
        /// Three 20-byte rows and 4 filler bytes make up the 64 bytes from 0x1200 to 0x123F; each
        /// row holds up to 19 characters.
        /// </summary>
        private const int ADDRESS_StringService = 0x1200;
        private const byte STRUCT_DUMMY_StringService = 4;

        public void init_StringService()
        {
            _StringService = new StringService();
            _StringService.Row1 = new byte[STRUCT_ROW_LEN_StringService];
            _StringService.Row2 = new byte[STRUCT_ROW_LEN_StringService];
            _StringService.Row3 = new byte[STRUCT_ROW_LEN_StringService];
            _StringService.free_0 = new byte[STRUCT_DUMMY_StringService];
        }
        /// <summary>
        /// Rows are numbered 1 to 3; any other number gives an empty string.
        /// </summary>
        public string GetStringInfoService(int row)
        {
            string s = "";
            switch (row)
            {
                case 1:
                    s = GetString(_StringService.Row1, _ConfigOperator.language);
                    break;
                case 2:
                    s = GetString(_StringService.Row2, _ConfigOperator.language);
                    break;
                case 3:
                    s = GetString(_StringService.Row3, _ConfigOperator.language);
                    break;
            }
            return s;
        }
        /// <summary>
        /// Rows outside 1 to 3 are ignored.
        /// </summary>
        public void SetStringInfoService(int row, string text)
        {
            switch (row)
            {
                case 1: StringToBuffer(text, _StringService.Row1); break;
                case 2: StringToBuffer(text, _StringService.Row2); break;
                case 3: StringToBuffer(text, _StringService.Row3); break;
            }
        }
        /// <summary>
        /// Reads the 64 bytes at 0x1200 and unpacks them, with no checksum.
        /// </summary>
        public bool ChemistStringServiceRead(Communication com)
        {
            try
            {
                int address = ADDRESS_StringService;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_StringService);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.StringService>.ByteToStruct(ref _StringService, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistStringOperatorRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the 64 bytes at 0x1200 as one page.
        /// </summary>
        public bool ChemistStringServiceWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_StringService;

                byte[] arr_cfg = new byte[Marshal.SizeOf(_StringService)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_StringService));

                Marshal.StructureToPtr(_StringService, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_StringService));
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistStringOperatorWrite Error", e.ToString());
                return false;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_StringService)]
        public struct StringService
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringService)]
            public byte[] Row1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringService)]
            public byte[] Row2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringService)]
            public byte[] Row3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringService)]
            public byte[] free_0; 
        }
        #endregion

        #region STRUCT string Print_Norme

        public StringPresentationNorm _StringPresentationNorm;

        /// <summary>
        /// The struct marshals to 352 bytes, but its four row groups use only the first 256. A read
        /// of the full size also returns the 64-byte presentation block at 0x1340 and the first 32
        /// bytes of the maintenance block, which fall into the unnamed tail.
        /// </summary>
        private const int STRUCT_LEN_StringPresentationNorm = 0x160;
        /// <summary>
        /// Two 22-byte rows plus 20 filler bytes make 64, so row group n starts at 0x1240 + n ×
        /// 0x40; each row holds up to 21 characters.
        /// </summary>
        private const byte STRUCT_ROW_LEN_StringPresentationNorm = 22;
        private const int ADDRESS_StringPresentationNorm = 0x1240;
        private const byte STRUCT_DUMMY_StringPresentationNorm = 20;


        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_StringPresentationNorm)]
        public struct StringPresentationNorm
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringPresentationNorm)]
            public byte[] free_0;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringPresentationNorm)]
            public byte[] free_1;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row4;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row5;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringPresentationNorm)]
            public byte[] free_2;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row6;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationNorm)]
            public byte[] Row7;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringPresentationNorm)]
            public byte[] free_3;
        }

        /// <summary>
        /// Allocates eight rows and four filler arrays, one filler per 64-byte group.
        /// </summary>
        public void init_StringPresentationNorm()
        {
            _StringPresentationNorm = new StringPresentationNorm();
            _StringPresentationNorm.Row0 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row1 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row2 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row3 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row4 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row5 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row6 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.Row7 = new byte[STRUCT_ROW_LEN_StringPresentationNorm];
            _StringPresentationNorm.free_0 = new byte[STRUCT_DUMMY_StringPresentationNorm];
            _StringPresentationNorm.free_1 = new byte[STRUCT_DUMMY_StringPresentationNorm];
            _StringPresentationNorm.free_2 = new byte[STRUCT_DUMMY_StringPresentationNorm];
            _StringPresentationNorm.free_3 = new byte[STRUCT_DUMMY_StringPresentationNorm];
        }
        /// <summary>
        /// Rows are numbered 0 to 7, unlike the header rows, which start at 1; other numbers give
        /// an empty string.
        /// </summary>
        public string GetStringPresentationNorm(int row)
        {
            string s = "";
            switch (row)
            {
                case 0:
                    s = GetString(_StringPresentationNorm.Row0, _ConfigOperator.language);
                    break;
                case 1:
                    s = GetString(_StringPresentationNorm.Row1, _ConfigOperator.language);
                    break;
                
                case 2:
                    s = GetString(_StringPresentationNorm.Row2, _ConfigOperator.language);
                    break;
                case 3:
                    s = GetString(_StringPresentationNorm.Row3, _ConfigOperator.language);
                    break;
                case 4:
                    s = GetString(_StringPresentationNorm.Row4, _ConfigOperator.language);
                    break;
                
                case 5:
                    s = GetString(_StringPresentationNorm.Row5, _ConfigOperator.language);
                    break;
                case 6:
                    s = GetString(_StringPresentationNorm.Row6, _ConfigOperator.language);
                    break;
                
                case 7:
                    s = GetString(_StringPresentationNorm.Row7, _ConfigOperator.language);
                    break;
            }
            return s;
        }
        /// <summary>
        /// Rows 0 to 7 take up to 21 characters; other numbers are ignored.
        /// </summary>
        public void SetStringPresentationNorm(int row, string text)
        {
            switch (row)
            {
                case 0: StringToBuffer(text, _StringPresentationNorm.Row0); break;
                case 1: StringToBuffer(text, _StringPresentationNorm.Row1); break;
                case 2: StringToBuffer(text, _StringPresentationNorm.Row2); break;
                case 3: StringToBuffer(text, _StringPresentationNorm.Row3); break;
                case 4: StringToBuffer(text, _StringPresentationNorm.Row4); break;
                case 5: StringToBuffer(text, _StringPresentationNorm.Row5); break;
                case 6: StringToBuffer(text, _StringPresentationNorm.Row6); break;
                case 7: StringToBuffer(text, _StringPresentationNorm.Row7); break;
            }
        }
        /// <summary>
        /// Reads 352 bytes from 0x1240 in six chunks, five of 64 and one of 32. The named rows come
        /// from the first 256 bytes.
        /// </summary>
        public bool ChemistStringPresentationNormRead(Communication com)
        {
            try
            {
                int address = ADDRESS_StringPresentationNorm;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_StringPresentationNorm);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.StringPresentationNorm>.ByteToStruct(ref _StringPresentationNorm, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistStringOperatorRead", e.Message);
                return false;
            }
        }
        public bool ChemistStringPresentationNormWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_StringPresentationNorm;

                // Only the bytes up to the Magg block at 0x1340 are written: the marshalled struct
                // is longer and would overwrite the Magg and maintenance blocks.
                byte[] arr_cfg = new byte[ADDRESS_StringPresentationMagg - address];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_StringPresentationNorm));

                Marshal.StructureToPtr(_StringPresentationNorm, pnt, false);
                // Only arr_cfg.Length, 256 bytes, is copied out of the 352-byte unmanaged image;
                // WritePage then sends them as four full 64-byte pages.
                Marshal.Copy(pnt, arr_cfg, 0, arr_cfg.Length);
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistStringOperatorWrite Error", e.ToString());
                return false;
            }
        }
        #endregion

        #region STRUCT string Presentation Magg
        /// <summary>
        /// Struttura frase di presentazione strumento visualizzato in MAGG
        /// </summary>
        public StringPresentationMagg _StringPresentationMagg;

        private const byte STRUCT_LEN_StringPresentationMagg = 0x40;
        private const byte STRUCT_ROW_LEN_StringPresentationMagg = 15;
        /// <summary>
        /// The 64 bytes from 0x1340 to 0x137F, between the end of the norm rows and the maintenance
        /// block.
        /// </summary>
        private const int ADDRESS_StringPresentationMagg = 0x1340;
        /// <summary>
        /// Four 15-byte rows plus 4 filler bytes make 64; each row holds up to 14 characters.
        /// </summary>
        private const byte STRUCT_DUMMY_StringPresentationMagg = 4;

        public void init_StringPresentationMagg()
        {
            _StringPresentationMagg = new StringPresentationMagg();
            _StringPresentationMagg.Row0 = new byte[STRUCT_ROW_LEN_StringPresentationMagg];
            _StringPresentationMagg.Row1 = new byte[STRUCT_ROW_LEN_StringPresentationMagg];
            _StringPresentationMagg.Row2 = new byte[STRUCT_ROW_LEN_StringPresentationMagg];
            _StringPresentationMagg.Row3 = new byte[STRUCT_ROW_LEN_StringPresentationMagg];
            _StringPresentationMagg.free_0 = new byte[STRUCT_DUMMY_StringPresentationMagg];
        }

        /// <summary>
        /// Rows are numbered 0 to 3; other numbers give an empty string.
        /// </summary>
        public string GetStringPresentationMagg(int row)
        {
            string s = "";
            switch (row)
            {
                case 0:
                    s = GetString(_StringPresentationMagg.Row0, _ConfigOperator.language);
                    break;
                case 1:
                    s = GetString(_StringPresentationMagg.Row1, _ConfigOperator.language);
                    break;
                case 2:
                    s = GetString(_StringPresentationMagg.Row2, _ConfigOperator.language);
                    break;
                case 3:
                    s = GetString(_StringPresentationMagg.Row3, _ConfigOperator.language);
                    break;
            }
            return s;
        }
        /// <summary>
        /// Rows outside 0 to 3 are ignored.
        /// </summary>
        public void SetStringPresentationMagg(int row, string text)
        {
            switch (row)
            {
                case 0: StringToBuffer(text, _StringPresentationMagg.Row0); break;
                case 1: StringToBuffer(text, _StringPresentationMagg.Row1); break;
                case 2: StringToBuffer(text, _StringPresentationMagg.Row2); break;
                case 3: StringToBuffer(text, _StringPresentationMagg.Row3); break;
            }
        }
        /// <summary>
        /// Reads the 64 bytes at 0x1340 and unpacks them, with no checksum.
        /// </summary>
        public bool ChemistStringPresentationMaggRead(Communication com)
        {
            try
            {
                int address = ADDRESS_StringPresentationMagg;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_StringPresentationMagg);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.StringPresentationMagg>.ByteToStruct(ref _StringPresentationMagg, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistStringPresentationmaggRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the 64 bytes at 0x1340 as one page.
        /// </summary>
        public bool ChemistStringPresentationmaggWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_StringPresentationMagg;

                byte[] arr_cfg = new byte[Marshal.SizeOf(_StringPresentationMagg)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_StringPresentationMagg));

                Marshal.StructureToPtr(_StringPresentationMagg, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_StringPresentationMagg));
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistStringPresentationmaggWrite Error", e.ToString());
                return false;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_StringPresentationMagg)]
        public struct StringPresentationMagg
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationMagg)]
            public byte[] Row0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationMagg)]
            public byte[] Row1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationMagg)]
            public byte[] Row2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_ROW_LEN_StringPresentationMagg)]
            public byte[] Row3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_StringPresentationMagg)]
            public byte[] free_0;
        }
        #endregion

        #region MANUTENZIONE
        /// <summary>
        /// Struttura per memorizzare le informazioni sulla manutenzione
        /// </summary>
        public Maintenance _Maintenance;

        private const byte STRUCT_LEN_Maintenance = 0x40;
        private const int ADDRESS_Maintenance = 0x1380;
        private const byte STRUCT_DUMMY_Maintenance = 50;

        /// <summary>
        /// Offsets: pattern 0, the three date bytes 1-3, wdt_form 4, wdt_state 5, wdt_cmd 6-7,
        /// work_time 8-11, status 12-13, then 50 filler bytes up to 64. ResetErroriNMICKS depends
        /// on status staying at offset 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_Maintenance)]
        public struct Maintenance
        {
            public byte pattern;
            public byte LastDay;
            public byte LastMth;
            public byte LastYrs;
            public byte wdt_form;
            public byte wdt_state;
            public ushort wdt_cmd;
            public int work_time;
            public ushort status;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_DUMMY_Maintenance)]
            public byte[] free_0;
        }

        public void init_Maintenance()
        {
            _Maintenance = new Maintenance();
            _Maintenance.free_0 = new byte[STRUCT_DUMMY_Maintenance];
        }
        /// <summary>
        /// Reads the 64 bytes at 0x1380 and unpacks them; this block has no checksum.
        /// </summary>
        public bool ChemistMaintenanceRead(Communication com)
        {
            try
            {
                int address = ADDRESS_Maintenance;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_Maintenance);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.Maintenance>.ByteToStruct(ref _Maintenance, arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistMaintenanceRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Writes the whole 64-byte block at 0x1380, work_time and status included.
        /// </summary>
        public bool ChemistMaintenanceWrite(Communication com)
        {
            try
            {
                int address = ADDRESS_Maintenance;

                byte[] arr_cfg = new byte[Marshal.SizeOf(_Maintenance)];
                IntPtr pnt = Marshal.AllocHGlobal(Marshal.SizeOf(_Maintenance));

                Marshal.StructureToPtr(_Maintenance, pnt, false);
                Marshal.Copy(pnt, arr_cfg, 0, Marshal.SizeOf(_Maintenance));
                Marshal.FreeHGlobal(pnt);

                return WritePage(com, address, arr_cfg);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistMaintenanceWrite Error", e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Exposes the int work_time exactly as stored; only the in-memory copy changes.
        /// </summary>
        public int Maintenance_WorkSec
        {
            get { return _Maintenance.work_time; }
            set { _Maintenance.work_time = value; }
        }
        /// <summary>
        /// Reads and writes the in-memory LastDay byte; a logged exception makes the getter return
        /// 0.
        /// </summary>
        public byte Maintenance_LastDay
        {
            get
            {
                try
                {
                    return _Maintenance.LastDay;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastDay get", e.Message);
                    return 0;
                }
            }
            set
            {
                try
                {
                    _Maintenance.LastDay = value;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastDay set", e.Message);
                }
            }

        }
        public byte Maintenance_LastMth
        {
             get
            {
                try
                {
                    return _Maintenance.LastMth;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastMth get", e.Message);
                    return 0;
                }
            }
            set
            {
                try
                {
                    _Maintenance.LastMth = value;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastMth set", e.Message);
                }
            }

        }
        public byte Maintenance_LastYrs
        {
             get
            {
                try
                {
                    return _Maintenance.LastYrs;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastYrs get", e.Message);
                    return 0;
                }
            }
            set
            {
                try
                {
                    _Maintenance.LastYrs = value;
                }
                catch (Exception e)
                {
                    Logger.AddLog(true, "Chemist struct Maintenance_LastYrs set", e.Message);
                }
            }
        }

        /// <summary>
        /// Fills slot num with 0xFF bytes in memory, then writes back only the first 41 bytes of
        /// that record, number through name. On the device those bytes read as all ones, so number
        /// becomes 0xFFFF, while the rest of the 256-byte record keeps its stored content.
        /// </summary>
        public bool DeleteAnalisi(Communication com, int num)
        {
            ChemistAnalysisCombustionClear(num);
            return ChemistAnalysisCombustionWriteHeader(com, num);
        }
        #endregion

        #region STRUCT PLANTS
        /// <summary>
        /// In-memory copies of up to 301 plant records, indexed by slot. Slot n maps to the 256
        /// bytes at 0xD300 + n × 0x100.
        /// </summary>
        public PLANT[] _plant;

        public const int STRUCT_ANALYSIS_LEN = 32;
        /// <summary>
        /// 301 slots of 256 bytes run from 0xD300 to 0x1FFFF; the last slot starts at 0x1FF00,
        /// above 16 bits, so addresses are computed as int.
        /// </summary>
        private const int MAX_NUMBER_PLANT = 301;

        public const int ADDRESS_PLANT = 0xd300;
        public const int STRUCT_LEN_PLANT = 256;
        /// <summary>
        /// Offsets 0-57, number through oper, read by ChemistAnalysisCombustionReadHeader.
        /// </summary>
        private const int STRUCT_LEN_PLANT_HEADER = 58;
        /// <summary>
        /// The first 41 bytes run from number to the end of name, which occupies offsets 16-40.
        /// </summary>
        private const int STRUCT_LEN_PLANT_HEADER_NAME = 41; //ADDRESS_PLANT + STRUCT_LEN_PLANT_HEADER_NAME = punta al nome
        private const int PLANT_LEN = 25;        // lunghezza del nome dell'impianto
        /// <summary>
        /// Also sizes the operator-name arrays of StringOperator.
        /// </summary>
        private const int OPERATOR_LEN = 17;      // lunghezza campo operatore
        /// <summary>
        /// Filler at offsets 220-255 that brings the record to 256 bytes.
        /// </summary>
        private const int PLANT_DUMMY = 36;

        private const int STRUCT_sernum_DRAFT = 9;
        private const int STRUCT_sernum_ION = 9;


        /// <summary>
        /// Sequential layout puts client on a 4-byte boundary at offset 8, after the 5-byte date
        /// and burner. name lies at 16-40, oper at 41-57, draft at 64, ambient_gas at 84, the three
        /// analyses at 92, 124 and 156, anal_last at 188, speed_gas at 192, ion at 200 and
        /// thermal_power at 216, followed by 36 filler bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_PLANT)]
        public struct PLANT
        {
            public ushort number; // numero dell'impianto
            public DATE date; // data di memorizzazione
            public byte burner; // caratteri accensione
            public uint client; // cliente
            public ushort prev; // impianto precedente
            public ushort succ; // impianto successivo
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PLANT_LEN)]
            public byte[] name; // nome impianto
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = OPERATOR_LEN)]
            public byte[] oper; // nome operatore
            public byte comb; // combustibile
            public byte altitude; // altitudine di funzionamento
            public byte rh_air; // fisso a 0%, si imposta RH
            public byte nero1; // indice di fumosità
            public byte nero2;
            public byte nero3;
            public DRAFT draft; // deprimometro
            public AMBIENT_GAS ambient_gas;
            public ANALYSIS analysis_0; // prima autoanalisi
            public ANALYSIS analysis_1; // seconda autoanalisi
            public ANALYSIS analysis_2; // terza autoanalisi
            public byte anal_last; // posizione dell'ultima autoanalisi
            public byte dummy0;
            public byte dummy1;
            public byte dummy2;
            public SPEED_GAS speed_gas; // velocità fumi
            public I_ION ion; // cono ionizzazione
            public int thermal_power; // potenza termica
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PLANT_DUMMY)]
            public byte[] free_0;
        }

       /// <summary>
       /// 20 bytes: two ints, a 9-byte serial number and three filler bytes that keep the size a
       /// multiple of four.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Size= 20)]
       public struct DRAFT
       {
           public int P; // pressione
           public int t; // temperatura assoluta, gradi kelvin
           [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_sernum_DRAFT)]
           public byte[] sernum;
           public byte dummy0;
           public byte dummy1;
           public byte dummy2;
       };

       [StructLayout(LayoutKind.Sequential, Size = 8)]
       public struct AMBIENT_GAS
       {
           public int CO;
           public int NO;
       };


       /// <summary>
       /// Five single bytes with no padding, so the date takes offsets 2-6 in a plant record and
       /// 1-5 in an analysis.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Size = 5)]
       public struct DATE {
           public byte min;
           public byte hrs;
           public byte day;
           public byte mth;
           public byte yer;
       }

       [StructLayout(LayoutKind.Sequential, Size=8)]
       public struct SPEED_GAS
       {
           public int V;   // velocità
           public int T; // Temperatura Differenziale tra temperatura interna e ambiente
       }

       /// <summary>
       /// 16 bytes: one int, a 9-byte serial number and three filler bytes.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Size = 16)]
       public struct I_ION
       {
           public int C;
           [MarshalAs(UnmanagedType.ByValArray, SizeConst = STRUCT_sernum_ION)]
           public byte[] sernum;
           public byte dummy0;
           public byte dummy1;
           public byte dummy2;
       };

       /// <summary>
       /// 32 bytes: number, the 5-byte date and two single bytes fill offsets 0-7, so the six ints
       /// start 4-aligned at offset 8.
       /// </summary>
       [StructLayout(LayoutKind.Sequential, Size = STRUCT_ANALYSIS_LEN)]
       public struct ANALYSIS
       {
           public byte number; // numero dell'impianto
           public DATE date; // data di memorizzazione
           public byte uni10389; // valori UNI10389
           public byte dummy1; // per preservare l'allineamento
           public int Tair; // temperatura aria
           public int Tgas; // temperatura gas
           public int gas1; // (i gas vengono numerazi dal tipo di enum GAS_NAME_ENUM)
           public int gas2;
           public int gas3;
           public int gas4;
       }
       [StructLayout(LayoutKind.Sequential, Size = STRUCT_LEN_CALCULATION)]
       public struct CALCULATION
       {
           public int  gasO2;
           public int  gas1_ref0;
           public int	gas2_ref0;
           public int	gas3_ref0;
           public int	gas4_ref0;
           public int	gas1_refO2;
           public int	gas2_refO2;
           public int	gas3_refO2;
           public int	gas4_refO2;
           public int	gasNOx;

           public int	gasNOx_ref0;
           public int	gasNOx_refO2;
           public int	gasCO2;
           public int	lambda;
           public int	exc_air;
           public int dT;
           public int Qs;
           public int Es;
           public int p_atm;
           public int m_air;
           public int m_gas;

           public int x_air;
           public int x_gas;
           public int x_res;
           public int Tdew;
           public int rh_gas;
           public int q_lat;
           public int Qc;
           public int Ec;
           public int Et;
           public int Qs_HHV;

           public int Qt_HHV;
           public int Es_HHV;
           public int Ec_HHV;
           public int Et_HHV;
           public int rho_gas;
       }

        /// <summary>
        /// These three arrays are sized with the literal 301; they must match MAX_NUMBER_PLANT,
        /// which init_Plants and ResetAnalysisRead use to loop over _calc_read.
        /// </summary>
        public bool[] _calc_read = new bool[301];
        /// <summary>
        /// Indexed as [analysis, plant slot], with four analysis rows for each of the 301 slots.
        /// </summary>
        public CALCULATION[,] _calculation = new CALCULATION[4, 301];
        public ANALYSIS[,] _analysis = new ANALYSIS[4, 301];

        public const int STRUCT_LEN_CALCULATION = 140;
        
        /// <summary>
        /// Allocates name, oper, free_0 and draft.sernum for every slot and clears every _calc_read
        /// flag.
        /// </summary>
        public void init_Plants()
        {
            _plant = new PLANT[MAX_NUMBER_PLANT];
            for (int i = 0; i < (MAX_NUMBER_PLANT); i++)
            {
                _plant[i].name = new byte[PLANT_LEN];
                _plant[i].oper = new byte[OPERATOR_LEN];
                _plant[i].number = 0xFFFF;// 0xFFFF cosi di soppiatto viene inizializzato il numero di analisi ad uno non valido
                _plant[i].free_0 = new byte[PLANT_DUMMY];
                _plant[i].draft.sernum = new byte[STRUCT_sernum_DRAFT];
                _calc_read[i]=false;
            }

        }
        /// <summary>
        /// Clears every _calc_read flag without touching _plant, _analysis or _calculation.
        /// </summary>
        public void ResetAnalysisRead()
        {
            for (int i = 0; i < (MAX_NUMBER_PLANT); i++)
            {
                _calc_read[i]=false;
            }
        }
        /// <summary>
        /// Pulisce gli indici di analisi in memoria
        /// </summary>
        public void ChemistAnalysisCombustionClear(int id)
        {
            byte[] arr = new byte[Marshal.SizeOf(_plant[id])];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = 0xFF;
            }
            CopyStruct<PLANT>.ByteToStruct(ref _plant[id], arr);
        }

        /// <summary>
        /// Reads only the first 58 bytes of slot id at 0xD300 + id × 256 (slot 2 at 0xD500) in one
        /// chunk, pads them with zeros to 256 and unpacks the whole record. Every field after oper,
        /// the analyses included, is therefore reset to zero in memory.
        /// </summary>
        public bool ChemistAnalysisCombustionReadHeader(Communication com, int id)
        {
            try
            {
                int address = ADDRESS_PLANT + id * STRUCT_LEN_PLANT;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_PLANT_HEADER);

                if (arr != null)
                {
                    byte[] arr2 = new byte[STRUCT_LEN_PLANT];
                    Buffer.BlockCopy(arr, 0, arr2, 0, arr.Length);
                    CopyStruct<ChemistStruct.PLANT>.ByteToStruct(ref _plant[id], arr2);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistAnalysisCombustionRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Reads the full 256-byte record in four 64-byte chunks and unpacks every field.
        /// </summary>
        public bool ChemistAnalysisCombustionRead(Communication com, int id)
        {
            try
            {
                int address = ADDRESS_PLANT + id * STRUCT_LEN_PLANT;
                byte[] arr;

                arr = ReadPage(com, address, STRUCT_LEN_PLANT);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.PLANT>.ByteToStruct(ref _plant[id], arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Error in Chemist Struct ChemistAnalysisCombustionRead", e.Message);
                return false;
            }
        }
        /// <summary>
        /// Marshals slot id and writes only its first 41 bytes, number through name, as one write
        /// at the record's address; oper and everything after it stay as stored on the device.
        /// </summary>
        public bool ChemistAnalysisCombustionWriteHeader(Communication com, int id)
        {
            try
            {
                int address = ADDRESS_PLANT + id * STRUCT_LEN_PLANT;

                byte[] arr = CopyStruct<ChemistStruct.PLANT>.StructToByte(_plant[id]);
                byte[] arr2 = new byte[STRUCT_LEN_PLANT_HEADER_NAME];

                Buffer.BlockCopy(arr, 0, arr2, 0, arr2.Length);

                return WritePage(com, address, arr2);
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "Chemist Struct ChemistAnalysisCombustionWrite Error", e.ToString());
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Copies each configuration block from source into this object, in the order the file
        /// format uses. Fuel records are copied for each index of source's array, so this object's
        /// array must be at least as long. Plants, sensors and analysis tables are not copied.
        /// </summary>
        public void CopyFromData(ChemistStruct source)
        {
            // Configurazione NoOperator
            CopyStruct<ChemistStruct.ConfigNoOperator>.Copy(source._ConfigNoOperator, ref _ConfigNoOperator);

            // Configurazione Operatore
            CopyStruct<ChemistStruct.ConfigOperator>.Copy(source._ConfigOperator, ref _ConfigOperator);
            
            // Coefficienti combustibili
            for (int i = 0; i < source._CoefUNI10389.Length; i++)
                CopyStruct<ChemistStruct.CoefUNI10389>.Copy(source._CoefUNI10389[i], ref _CoefUNI10389[i]);

            // Allarmi
            CopyStruct<ChemistStruct.ConfAllAllarm>.Copy(source._ConfAllAllarm, ref _ConfAllAllarm);
            
            // Intestazine do stampa
            CopyStruct<ChemistStruct.StringHeaderPrint>.Copy(source._StringHeaderPrint, ref _StringHeaderPrint);

            // Nomi operatore
            CopyStruct<ChemistStruct.StringOperator>.Copy(source._StringOperator, ref _StringOperator);
            
            // Centro assistenza
            CopyStruct<ChemistStruct.StringService>.Copy(source._StringService, ref _StringService);
            
            // Floating norme
            CopyStruct<ChemistStruct.StringPresentationNorm>.Copy(source._StringPresentationNorm, ref _StringPresentationNorm);
            
            // Floating magg
            CopyStruct<ChemistStruct.StringPresentationMagg>.Copy(source._StringPresentationMagg, ref _StringPresentationMagg);

            // Manutenzione
            CopyStruct<ChemistStruct.Maintenance>.Copy(source._Maintenance, ref _Maintenance);

        }
        /// <summary>
        /// Returns true at the first block that differs from the argument, checking the same blocks
        /// CopyFromData copies; plants, sensors and analyses are not compared. CopyStruct.IsEqual
        /// decides what counts as a change.
        /// </summary>
        public bool CheckModified(ChemistStruct original)
        {
            // Configurazione NoOperator
            if (!CopyStruct<ChemistStruct.ConfigNoOperator>.IsEqual(_ConfigNoOperator, original._ConfigNoOperator))
                return true;

            // Configurazione Operatore
            if (!CopyStruct<ChemistStruct.ConfigOperator>.IsEqual(_ConfigOperator, original._ConfigOperator))
                return true;

            // Coefficienti combustibili
            for (int i = 0; i < _CoefUNI10389.Length; i++)
                if (!CopyStruct<ChemistStruct.CoefUNI10389>.IsEqual(_CoefUNI10389[i], original._CoefUNI10389[i]))
                    return true;

            // Allarmi
            if (!CopyStruct<ChemistStruct.ConfAllAllarm>.IsEqual(_ConfAllAllarm, original._ConfAllAllarm))
                return true;

            // Intestazine do stampa
            if (!CopyStruct<ChemistStruct.StringHeaderPrint>.IsEqual(_StringHeaderPrint, original._StringHeaderPrint))
                return true;

            // Nomi operatore
            if (!CopyStruct<ChemistStruct.StringOperator>.IsEqual(_StringOperator, original._StringOperator))
                return true;

            // Centro assistenza
            if (!CopyStruct<ChemistStruct.StringService>.IsEqual(_StringService, original._StringService))
                return true;

            // Floating norme
            if (!CopyStruct<ChemistStruct.StringPresentationNorm>.IsEqual(_StringPresentationNorm, original._StringPresentationNorm))
                return true;

            // Floating magg
            if (!CopyStruct<ChemistStruct.StringPresentationMagg>.IsEqual(_StringPresentationMagg, original._StringPresentationMagg))
                return true;

            // Manutenzione
            if (!CopyStruct<ChemistStruct.Maintenance>.IsEqual(_Maintenance, original._Maintenance))
                return true;

            return false;
        }

        /// <summary>
        /// Sets status to 0xFFFF in memory and writes two 0xFF bytes straight to 0x1380 + 12, the
        /// offset of status in the maintenance layout, without rewriting the rest of the block.
        /// </summary>
        public bool ResetErroriNMICKS(Communication com)
        {
            int address = ADDRESS_Maintenance + 12;
            _Maintenance.status = 0xFFFF;
            byte[] arr_cfg = new byte[2] { 0xFF,0xFF };

            return WritePage(com, address, arr_cfg);
        }


        /// <summary>
        /// Written after the mark. ReadConfigFromFile switches on it, and version 1 is the only one
        /// with a reader.
        /// </summary>
        private const short CURRENT_FILE_VERSION = 1;
        /// <summary>
        /// BinaryWriter stores this string with a length prefix; ReadHeader rejects any file whose
        /// first string differs.
        /// </summary>
        private const string FILE_MARK = "SE400";


        /// <summary>
        /// Writes the mark as a length-prefixed string, then the version as a 2-byte little-endian
        /// short.
        /// </summary>
        private void WriteHeader(System.IO.BinaryWriter bw)
        {
            bw.Write(FILE_MARK);
            bw.Write(CURRENT_FILE_VERSION);
        }

        /// <summary>
        /// Returns −1 when the stream ends early, the first string cannot be read, or the mark
        /// differs; otherwise it returns the stored version, which the caller must still check.
        /// </summary>
        private short ReadHeader(System.IO.BinaryReader br)
        {
            string MARK = "";
            short version = -1;
            try
            {
                MARK = br.ReadString();
                version = br.ReadInt16();
            }
            catch
            {
                return -1;
            }
            if (MARK != FILE_MARK)
                return -1;

            return version;
        }


        /// <summary>
        /// Writes the header, then the marshalled image of each block back to back with no length
        /// prefixes, then the two flags. The local byte arrays share names with the fields, and
        /// this. selects the fields being serialised. Nothing delimits the blocks, so
        /// ReadConfigFromFileVer1 must read them in exactly this order and size, and changing
        /// either needs a new file version.
        /// </summary>
        public bool SaveConfigToFile(string fn, bool time_format, bool auto_sync_time)
        {
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(fn, System.IO.FileMode.Create);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);

                WriteHeader(bw);

                // Configurazione NoOperator
                byte[] _ConfigNoOperator = CopyStruct<ChemistStruct.ConfigNoOperator>.StructToByte(this._ConfigNoOperator);
                bw.Write(_ConfigNoOperator);

                // Configurazione Operatore
                byte[] _ConfigOperator = CopyStruct<ChemistStruct.ConfigOperator>.StructToByte(this._ConfigOperator);
                bw.Write(_ConfigOperator);

                // Coefficienti combustibili
                for (int i = 0; i < _CoefUNI10389.Length; i++)
                {
                    byte[] _Combustibili = CopyStruct<ChemistStruct.CoefUNI10389>.StructToByte(this._CoefUNI10389[i]);
                    bw.Write(_Combustibili);                
                }

                // Allarmi
                byte[] _ConfAllarm = CopyStruct<ChemistStruct.ConfAllAllarm>.StructToByte(this._ConfAllAllarm);
                bw.Write(_ConfAllarm);

                // Intestazine do stampa
                byte[] _HeaderPrint = CopyStruct<ChemistStruct.StringHeaderPrint>.StructToByte(this._StringHeaderPrint);                
                bw.Write(_HeaderPrint);

                // Nomi operatore
                byte[] _stringOperator = CopyStruct<ChemistStruct.StringOperator>.StructToByte(this._StringOperator);
                bw.Write(_stringOperator);
                            
                // Centro assistenza
                byte[] _stringAssistance = CopyStruct<ChemistStruct.StringService>.StructToByte(this._StringService);
                bw.Write(_stringAssistance);
            
                // Floating norme
                byte[] _stringPresentationNorm = CopyStruct<ChemistStruct.StringPresentationNorm>.StructToByte(this._StringPresentationNorm);
                bw.Write(_stringPresentationNorm);

                // Floating magg
                byte[] _stringPresentationMagg = CopyStruct<ChemistStruct.StringPresentationMagg>.StructToByte(this._StringPresentationMagg);
                bw.Write(_stringPresentationMagg);

                // Manutenzione
                byte[] Maintenance = CopyStruct<ChemistStruct.Maintenance>.StructToByte(this._Maintenance);
                bw.Write(Maintenance);

                // Each flag is stored as one byte after the last block.
                bw.Write(time_format);
                bw.Write(auto_sync_time);

                bw.Close();
                fs.Close();

            }
            catch(Exception e)
            {
                Logger.AddLog(true, "SaveConfigToFile", e.Message );
                return false;
            }
            return true;
        }



        /// <summary>
        /// Opens fn, checks the header and passes the reader to the version-1 loader. Any other
        /// version, including the −1 of a bad header, returns false without changing the structs.
        /// FileStream errors, such as a missing file, are not caught here and reach the caller.
        /// </summary>
        public bool ReadConfigFromFile(string fn, ref bool time_format, ref bool auto_sync_time)
        {
            System.IO.FileStream fs = new System.IO.FileStream(fn, System.IO.FileMode.Open);
            System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

            short version = ReadHeader(br);
            bool success = false;
            switch (version)
            {
                case 1:
                    success = ReadConfigFromFileVer1(br, ref time_format, ref auto_sync_time);
                    break;
            }
            fs.Close();
            br.Close();
            return success;
        }
        /// <summary>
        /// Fills each block from the stream in the order SaveConfigToFile wrote them, then reads
        /// the two flags. The fuel loop uses this object's array length, which must match the 32
        /// records in the file. A stream that ends early is logged and gives false, and blocks
        /// already read keep their new values, so the object can be left half-loaded.
        /// </summary>
        public bool ReadConfigFromFileVer1(System.IO.BinaryReader br, ref bool time_format, ref bool auto_sync_time)
        {
            try
            {
                // Configurazione NoOperator
                CopyStruct<ChemistStruct.ConfigNoOperator>.ByteToStruct(ref this._ConfigNoOperator, br);
                
                // Configurazione Operatore 
                CopyStruct<ChemistStruct.ConfigOperator>.ByteToStruct(ref this._ConfigOperator, br);

                // Coefficienti combustibili
                for (int i = 0; i < _CoefUNI10389.Length; i++)
                    CopyStruct<ChemistStruct.CoefUNI10389>.ByteToStruct(ref this._CoefUNI10389[i], br);

                // Allarmi
                CopyStruct<ChemistStruct.ConfAllAllarm>.ByteToStruct(ref this._ConfAllAllarm, br);

                // Intestazine do stampa
                CopyStruct<ChemistStruct.StringHeaderPrint>.ByteToStruct(ref this._StringHeaderPrint, br);

                // Nomi operatore
                CopyStruct<ChemistStruct.StringOperator>.ByteToStruct(ref this._StringOperator, br);
                
                // Centro assistenza
                CopyStruct<ChemistStruct.StringService>.ByteToStruct(ref this._StringService, br);

                // Floating norme
                CopyStruct<ChemistStruct.StringPresentationNorm>.ByteToStruct(ref this._StringPresentationNorm, br);

                // Floating magg
                CopyStruct<ChemistStruct.StringPresentationMagg>.ByteToStruct(ref this._StringPresentationMagg, br);
                // Manutenzione
                CopyStruct<ChemistStruct.Maintenance>.ByteToStruct(ref this._Maintenance, br);

                time_format = br.ReadBoolean();
                auto_sync_time = br.ReadBoolean();
            }
            catch (Exception e)
            {
                Logger.AddLog(true, "ReadConfigToFile", e.Message);
                return false;
            }
            return true;
        }
        
        #region Sensori
        
         /// <summary>
         /// Sensor record unpacked from a ReadSensor reply. With the default sequential layout the
         /// fields take 32 bytes with no padding: date_code at 14-15, sernum at 24-27 and status at
         /// 30.
         /// </summary>
         public struct Sensori
         {
             /// <summary>
             /// init_Sensori allocates firm with the same length, 10.
             /// </summary>
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
             public byte[] firm;
             public byte sensor_type;

             public byte gas_type;
             public byte table_type;
             public byte meas_type;

             public ushort date_code;
             public byte sensor_revision;
             public byte hw_revision;
             public byte prd_day;
             public byte prd_month;
             public byte prd_year;
             public byte cal_day;
             public byte cal_month;
             public byte cal_year;
             public uint sernum;
             public byte CalTableIndex;
             public byte position;
             public byte status;

             public byte free_0;
         }
         /// <summary>
         /// Four sensor slots, addressed by the index argument of SensoriRead.
         /// </summary>
         public Sensori[] _Sensore = new Sensori[4];

        /// <summary>
        /// This numbering differs from ConfAllarm_PAR_NAME, where NO2 is 3 and SO2 is 4, so values
        /// of one enum cannot be cast to the other.
        /// </summary>
        public enum SENSOR_GAS_TYPE
        {
            SENS_GAS_NAME_O2 = 0,
            SENS_GAS_NAME_CO = 1,
            SENS_GAS_NAME_NO = 2,
            SENS_GAS_NAME_SO2 = 3,
            SENS_GAS_NAME_NO2 = 4,
            SENS_GAS_NAME_MAX,
        };

        /// <summary>
        /// firm is the only array in a sensor record; the array already holds four zeroed structs.
        /// </summary>
        public void init_Sensori()
        {
            _Sensore[0].firm = new byte[10];
            _Sensore[1].firm = new byte[10];
            _Sensore[2].firm = new byte[10];
            _Sensore[3].firm = new byte[10];
        }

        /// <summary>
        /// Sends comando through ReadSensor and unpacks the reply into slot index. A null reply
        /// returns false and leaves the slot unchanged; an index outside 0-3 throws inside the try
        /// and is logged, and the method returns false.
        /// </summary>
        public bool SensoriRead(Communication com, byte comando, int index)
        {
            try
            {
                byte[] arr;

                arr = com.ReadSensor(comando);

                if (arr != null)
                {
                    CopyStruct<ChemistStruct.Sensori>.ByteToStruct(ref _Sensore[index], arr);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                Logger.AddLog(true, " Error in Chemist Struct SensoriRead", e.Message);
                return false;
            }
        }
        #endregion
        

    }
}
