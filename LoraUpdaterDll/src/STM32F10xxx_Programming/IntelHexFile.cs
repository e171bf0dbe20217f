using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace STM32F10xxx_Programming {

    /// <summary>
    /// Implements an IntelHexFile. Its content can be read to a buffer or written to a file. Data areas and other ranges can be filled with
    /// the standard values 0x00 and 0xFF or any custom value. To read a file and save it back, use:
    /// IntelHexFile.ConvertHexFileTo(inputFilename, outBytesInLine)
    /// </summary>
    public class IntelHexFile {

        #region Class Properties

        /// <summary>
        /// Describes the record types contained in a hex file. Every record begins with a colon (':'), followed by a length field,
        /// an address field, a type field, the data and a checksum.
        /// The format of a record is (numbers are hex-coded):
        /// :nnaaaattdd(dd)cc
        /// nn -> number of data bytes (format: 0x00 - 0xFF)
        /// aaaa -> address field (format: (0x)0000 - 0xFFFF)
        /// tt -> type field (format: 0x00 - 0x05)
        /// dd -> data, which can be 0x00 - 0xFF bytes in total
        /// cc - checksum (format: 0x00 - 0xFF)
        /// 
        /// Data records have a type field of 0x00.
        /// End of file records (eof) have a type field of 0x01, zero bytes in the data field and the following string constant:
        ///   ":00000001FF"
        /// 
        /// Example:
        ///   :100130001F4E6F742061206C6F63616C2041533230B7
        ///   :1001400046756E6374696F6E87
        ///   :00000001FF
        /// 
        /// Depending on UnknownRecordAction, a NotSupportedException is thrown when a loaded file contains
        /// Start Segment Address, Extended Linear Address or Start Linear Address records.
        /// </summary>
        public enum RecordType : int {
            /// <summary>
            /// Invalid record type
            /// </summary>
            Invalid = -1,
            /// <summary>
            /// Data record
            /// </summary>
            Data = 0,
            /// <summary>
            /// End of file record
            /// </summary>
            EndOfFile = 1,
            /// <summary>
            /// Extended Segment Address
            /// </summary>
            ExtendedSegmentAddress = 2,
            /// <summary>
            /// Start Segment Address
            /// </summary>
            StartSegmentAddress = 3,
            /// <summary>
            /// Extended Linear Address
            /// </summary>
            ExtendedLinearAddress = 4,
            /// <summary>
            /// Start Linear Address
            /// </summary>
            StartLinearAddress = 5
        }

        /// <summary>
        /// Describes how data areas etc. are to be filled.
        /// </summary>
        public enum FillTypes : byte {
            /// <summary>
            /// Fill with 0x00
            /// </summary>
            FillWith0x00 = 0x00,
            /// <summary>
            /// Fill with 0xFF
            /// </summary>
            FillWith0xFF = 0xFF,
            /// <summary>
            /// Fill with a custom char value
            /// </summary>
            FillWithCustomChar = 0x01
        }

        /// <summary>
        /// Determines whether Start Segment Address, Extended Linear Address and Start Linear Address
        /// records cause an exception while loading a file.
        /// </summary>
        public enum UnknownRecordActions : int {
            /// <summary>
            /// These records will be ignored while copying data
            /// </summary>
            IgnoreRecord = 0,
            /// <summary>
            /// These records StartSegmentAddress, ExtendedLinearAddress and StartLinearAddress will throw an exception.
            /// </summary>
            ThrowException = 1
        }
        #endregion

        /// <summary>
        /// File lines read from the file given in the constructor or the loadHexFile class method.
        /// </summary>
        private List<HexFileLine> m_FileLines = new List<HexFileLine>();

        /// <summary>
        /// Determines, how the area between data blocks is to be filled.
        /// </summary>
        public FillTypes FillType { get; set; }

        /// <summary>
        /// Contains the custom fill value, in case the FillType is FillWithCustomValue.
        /// </summary>
        public byte FillCustomChar { get; set; }

        /// <summary>
        /// Memory buffer holding the loaded data.
        /// </summary>
        private byte[] m_TargetMemory = null;

        /// <summary>
        /// Memory which contains the hex-file data. Filllebt as described with FillType and FillCustomChar.
        /// The buffer size depends on the given hex-Filename...
        /// </summary>
        public byte[] TargetMemory {
            get { return m_TargetMemory; }
            set { m_TargetMemory = value; }
        }

        /// <summary>
        /// Determines whether Start Segment Address, Extended Linear Address and Start Linear Address
        /// records cause an exception while loading a file.
        /// </summary>
        public UnknownRecordActions UnknownRecordAction { get; set; }

        /// <summary>
        /// Returns the Address offset corresponding to address 0 of the memory buffer;
        /// That is the address of the loaded file.
        /// </summary>
        public int AddressOffset { get; private set; }

        public IntelHexFile(string filename = null) {
            FillType = FillTypes.FillWith0x00;
            UnknownRecordAction = UnknownRecordActions.IgnoreRecord;

            if(!string.IsNullOrEmpty(filename)) {
                LoadHexFile(filename);
            }
        }

        /// <summary>
        /// Like the constructor, this function loads a .hex file to the FileLines member variable and additionally
        /// sets the memory contents to the given values for FillType, FillCustomChar, UnknownRecordAction and gets
        /// the memory buffer size from the .hex file.
        /// </summary>
        /// <param name="filename">Filename of the hex-File to be loaded.</param>
        /// <returns>True if filename exists, there were no errors while reading the file and no exception has
        /// been thrown.
        /// </returns>
        public bool LoadHexFile(string filename) {
            bool retVal = false;
            int segmentaddress = 0;

            if(File.Exists(filename)) {
                // Starts at int.MaxValue so that the first data record sets the minimum.
                int minAddr = int.MaxValue;
                int maxAddr = 0;

                // read lines from file and check the records for plausibility
                m_FileLines.Clear();
                string[] lines = File.ReadAllLines(filename);
                foreach(string line in lines) {
                    HexFileLine newLine = new HexFileLine(line);
                    if(!newLine.IsValidRecord) {
                        return false;
                    }
                    m_FileLines.Add(newLine);
                    if(newLine.RecordType == RecordType.Data) {
                        // Extended Segment and Extended Linear records both add to data addresses
                        // that follow, never to earlier ones.
                        minAddr = Math.Min(segmentaddress + newLine.StartAddress, minAddr);
                        maxAddr = Math.Max(segmentaddress + newLine.StartAddress + newLine.NumBytes, maxAddr);
                    }
                    if(newLine.ContainsSegmentAddressInfo) {
                        segmentaddress = newLine.SegmentAddress;
                    }
                }

                // create a file buffer with a virtual start address of zero
                if(m_FileLines.Count == 0 || m_FileLines[m_FileLines.Count - 1].IsEndOfFile == false) {
                    return false;
                }

                // set target memory size to full blocks
                int memSize = maxAddr - minAddr;
                // Rounds up to whole 128-byte blocks: 262 bytes becomes 3 blocks, 384 bytes, with
                // the tail holding the fill value.
                int numBlocks = memSize / 128;
                if((memSize % 128) != 0) {
                    numBlocks += 1;
                }
                m_TargetMemory = new byte[numBlocks * 128];
                // The FillType enum values 0x00 and 0xFF are the fill bytes themselves; only the
                // custom type uses FillCustomChar.
                if(FillType != FillTypes.FillWithCustomChar) {
                    m_TargetMemory.PopulateArray((byte)FillType);
                } else {
                    m_TargetMemory.PopulateArray(FillCustomChar);
                }


                // Rebases addresses so that the lowest data address lands at index 0 of the
                // buffer.
                segmentaddress = -minAddr;
                foreach(HexFileLine line in m_FileLines) {
                    if(line.ContainsSegmentAddressInfo) {
                        // Recomputed exactly as in the first pass so that offsets match the size
                        // computed there.
                        segmentaddress = line.SegmentAddress - minAddr;
                    }
                    switch(line.RecordType) {
                        case RecordType.Data:
                            // copy data to buffer, 
                            Array.Copy(line.DataBytes, 0, m_TargetMemory, segmentaddress + line.StartAddress, line.NumBytes);
                            break;
                        case RecordType.EndOfFile:
                            // Nothing to be done.
                            break;
                        // Extended address records were already applied above through
                        // ContainsSegmentAddressInfo.
                        case RecordType.ExtendedSegmentAddress:
                            break;
                        case RecordType.StartSegmentAddress:
                            if(UnknownRecordAction == UnknownRecordActions.ThrowException) {
                                throw new NotSupportedException();
                            } else {
                                // Ignore and continue programming...
                            }
                            break;
                        case RecordType.ExtendedLinearAddress:
                            if(UnknownRecordAction == UnknownRecordActions.ThrowException) {
                                throw new NotSupportedException();
                            } else {
                                // Ignore and continue programming...
                            }
                            break;
                        case RecordType.StartLinearAddress:
                            if(UnknownRecordAction == UnknownRecordActions.ThrowException) {
                                throw new NotSupportedException();
                            } else {
                                // Ignore and continue programming...
                            }
                            break;
                    }
                }
                // Callers add AddressOffset to a buffer index to get the device address.
                AddressOffset = minAddr;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Creates / Overwrites an Intel-Hex-File with the bytes given in m_TargetMemory.
        /// 
        /// The file is supposed to be compatible to all intel-hex file readers. Lines will
        /// contain the given number of bytes. Type field will be 0 for all data fields and 
        /// will be set to 1 for the last line.
        /// </summary>
        /// <param name="filename">Name of .hex file to be written.!</param>
        /// <param name="bytesInLine">Number of bytes per line.</param>
        public void WriteBufferToHexFile(string filename, int bytesInLine = 16) {
            // nothing to do
            if(m_TargetMemory == null || m_TargetMemory.Length == 0) {
                return;
            }

            // The capacity is only a hint; the list grows as lines are added.
            List<string> lines = new List<string>(m_TargetMemory.Length % bytesInLine);
            int upperAddress = 0;
            for(int add = 0; add < m_TargetMemory.Length; add += bytesInLine) {
                // The last line may hold fewer bytes than bytesInLine when the buffer length is
                // not a multiple; its byte count and checksum cover only those.
                int endAdd = Math.Min(add + bytesInLine, m_TargetMemory.Length);
                // Lines are written at AddressOffset: an extended linear address record carries
                // the upper 16 bits whenever they are not those of the line before (0 at the
                // start), and each line its lower 16 bits.
                int address = AddressOffset + add;
                if((address >> 16) != upperAddress) {
                    upperAddress = address >> 16;
                    string extended = string.Format(":02000004{0:X4}", upperAddress);
                    lines.Add(extended + HexFileLine.calculateCrc(extended, 2).ToString("X2"));
                }
                string writeStr = string.Format(":{0:X2}{1:X4}{2:X2}", /* data bytes */ endAdd - add, /* address */ address & 0xFFFF, /* start of data bytes field */ 0);
                for(int i = add; i < endAdd; i++) {
                    writeStr += m_TargetMemory[i].ToString("X2");
                }
                // The checksum is computed over the hex text just built.
                int checksum = HexFileLine.calculateCrc(writeStr, endAdd - add);
                writeStr += checksum.ToString("X2");
                lines.Add(writeStr);
            }
            lines.Add(HexFileLine.EndOfFileString);

            File.WriteAllLines(filename, lines.ToArray());
        }

        /// <summary>
        /// Converts a .hex file with any number of bytes per line to one with an other (compatible) number of bytes per line.
        /// </summary>
        /// <param name="inputFilename">Name of the .hex file to read.</param>
        /// <param name="outBytesInLine">Number of bytes per line of the target file.</param>
        /// <param name="outputFilename">[optional] Name of the target file. Skip this parameter to automatically set the name to inputFile name + ".{outBytesInLine} bytes for line.hex"</param>
        /// <returns>True, if the inputFilename was successfully converted to a target file, which contains
        /// outBytesInLine bytes in each line.</returns>
        public static bool ConvertHexFileTo(string inputFilename, int outBytesInLine, string outputFilename = "") {
            IntelHexFile hexFile = new IntelHexFile();
            if(!hexFile.LoadHexFile(inputFilename)) {
                return false;
            }
            if(string.IsNullOrEmpty(outputFilename)) {
                // ChangeExtension replaces the old extension, e.g. fw.hex with 32 becomes "fw.32
                // bytes for line.hex".
                outputFilename = Path.ChangeExtension(inputFilename, string.Format(".{0} bytes for line.hex", outBytesInLine));
            }
            hexFile.WriteBufferToHexFile(outputFilename, outBytesInLine);
            return true;
        }

        /// <summary>
        ///ILH Class to read, check and store an Intel Hex File
        /// 
        /// This class is used by the IntelHexFile class to read and analyze files,
        /// which have been saved in .hex format (Intel..)
        /// LineRecord Format: Each line is composed by (dd -> hex byte):
        ///   - Start: ':'
        ///   - 2 dd -> number of data bytes
        ///   - 4 dd -> Address
        ///   - 2 dd -> Record Type (00 = Data / 01 = EOF)
        ///   - Variable: 'dd...' -> Data
        ///   - 2 dd ->  Checksum
        /// </summary>
        private class HexFileLine {
            public const string EndOfFileString = ":00000001FF";

            #region Debugging Aid
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string m_FileLine = null;
            public string FileLine {
                get { return m_FileLine; }
                private set { m_FileLine = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int m_NumBytes = 0;
            public int NumBytes {
                get { return m_NumBytes; }
                private set { m_NumBytes = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int m_StartAddress = 0;
            public int StartAddress {
                get { return m_StartAddress; }
                private set { m_StartAddress = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private RecordType m_RecordType = RecordType.Invalid;
            public RecordType RecordType {
                get { return m_RecordType; }
                private set { m_RecordType = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private byte[] m_DataBytes = null;
            public byte[] DataBytes {
                get { return m_DataBytes; }
                private set { m_DataBytes = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int m_Checksum = 0;
            public int Checksum {
                get { return m_Checksum; }
                private set { m_Checksum = value; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool m_IsValidLine = false;
            #endregion

            /// <summary>
            /// Checks wheter the line has any valid contents, regardless of the record type.
            /// </summary>
            public bool IsValidLine {
                get { return m_IsValidLine; }
            }

            /// <summary>
            /// Checks wheter the line has any valid contents and is a valid record.
            /// </summary>
            public bool IsValidRecord {
                get {
                    bool valid = IsValidLine;
                    switch(RecordType) {
                        case RecordType.EndOfFile:
                            // Besides a valid line, each non-data type needs the fixed length and
                            // a zero address that the format defines.
                            valid &= (NumBytes == 0 && StartAddress == 0);
                            break;
                        case RecordType.ExtendedSegmentAddress:
                            valid &= (NumBytes == 2 && StartAddress == 0);
                            break;
                        case RecordType.StartSegmentAddress:
                            valid &= (NumBytes == 4 && StartAddress == 0);
                            break;
                        case RecordType.ExtendedLinearAddress:
                            valid &= (NumBytes == 2 && StartAddress == 0);
                            break;
                        case RecordType.StartLinearAddress:
                            valid &= (NumBytes == 4 && StartAddress == 0);
                            break;
                    }
                    return valid;
                }
            }

            /// <summary>
            /// Is this an end of file record?
            /// </summary>
            public bool IsEndOfFile {
                // True only for a well-formed End Of File record.
                get { return RecordType == RecordType.EndOfFile && IsValidRecord; }
            }

            /// <summary>
            /// Is This a segment address record?
            /// </summary>
            public bool ContainsSegmentAddressInfo {
                get {
                    // Both extended address kinds shift later data addresses; start address
                    // records do not.
                    return RecordType == RecordType.ExtendedSegmentAddress || RecordType == RecordType.ExtendedLinearAddress;
                }
            }

            /// <summary>
            /// The segment address (only valid if this is a segment address record, use ContainsSegmentAddressInfo to check for it)
            /// </summary>
            public int SegmentAddress {
                get {
                    if(IsValidRecord) {
                        switch(RecordType) {
                            case RecordType.ExtendedSegmentAddress: {
                                    // The two data bytes form a big-endian value; segment records
                                    // shift it by 4, e.g. 0x1000 becomes 0x10000.
                                    int bytes = (DataBytes[0] << 8) + DataBytes[1];
                                    return bytes << 4;
                                }
                            case RecordType.ExtendedLinearAddress: {
                                    int bytes = (DataBytes[0] << 8) + DataBytes[1];
                                    // Linear records shift by 16, e.g. 0x0800 becomes 0x08000000.
                                    return bytes << 16;
                                }
                        }
                    }
                    return 0;
                }
            }

            public HexFileLine(string line) {
                FileLine = line;
                m_IsValidLine = CheckIfValidLine(line);
            }

            /// <summary>
            /// Parses the fields in order and fails at the first malformed one; the fields parsed
            /// so far keep their values.
            /// </summary>
            private bool CheckIfValidLine(string line) {
                if(!line.StartsWith(":")) {
                    return false;
                }
                // Field positions count bytes after the colon: 1 is the length, 2..3 the address,
                // 4 the type, 5 onward the data.
                m_NumBytes = readBytes(line, 1, 1);
                if(m_NumBytes == int.MaxValue) {
                    return false;
                }
                m_StartAddress = readBytes(line, 2, 2);
                if(m_StartAddress == int.MaxValue) {
                    return false;
                }
                int typeval = readBytes(line, 4, 1);
                if(typeval == int.MaxValue) {
                    return false;
                }
                // Type values outside 0..5 are rejected here instead of producing an undefined
                // enum value.
                if(!Enum.IsDefined(typeof(RecordType), typeval)) {
                    return false;
                }
                m_RecordType = (RecordType)typeval;
                m_DataBytes = new byte[m_NumBytes];
                for(int i = 5; i < (5 + m_NumBytes); i++) {
                    int byteValue = readBytes(line, i, 1);
                    if(byteValue == int.MaxValue) {
                        return false;
                    } else {
                        m_DataBytes[i - 5] = (byte)byteValue;
                    }
                }
                m_Checksum = readBytes(line, (5 + m_NumBytes), 1);
                if(m_Checksum == int.MaxValue) {
                    return false;
                }

                // check Crc
                int crc = calculateCrc(line, m_NumBytes);
                // The checksum byte must equal the computed value.
                return (crc == m_Checksum);
            }

            /// <summary>
            /// Reads the given number of bytes from a buffer in HexFile format. The buffer has the following format:
            /// <code> :nnaaaatt[hh...hh]cc</code>
            /// 
            /// Where are:
            ///     : - colon = ':'
            ///     nn - 2 letters, the number of bytes in the data field
            ///     aaaa - 4 letters, size part of the 16-bit start address of each block
            ///     tt - type, 0 for a data record (that's what we want to find...)
            ///     hh - 2 bytes (letters) with the data field, the weighting of these bytes is as follows: 
            ///                  FIRST hh goes TO THE LEFT ... nn'th hh TO THE RIGHT.
            ///     cc - 2 bytes (CRC8) of 256 - (nn + aaaa/256 + aaaa%256 + tt + sum(hh)) % 256
            /// </summary>
            /// <param name="startByte">Number of the first byte</param>
            /// <param name="numBytes">Numbers of bytes to read from buffer</param>
            /// <returns>int.MaxValue if sth. went wrong, otherwise
            /// the requested bytes. The first read byte is copied to the left side...</returns>
            private static int readBytes(string line, int startByte, int numBytes = 1) {
                // Converts a byte index to a character position: byte 1 starts at char 1, byte 2
                // at char 3.
                int hexFirst = (startByte * 2) - 1;     // startByte = 0 is line.Char(0) = ':'
                int hexPast = hexFirst + (numBytes * 2);

                // boundary checks
                if(hexFirst <= 0 || hexFirst > line.Length || hexPast > line.Length) {
                    return int.MaxValue;
                }

                int retVal;
                string reduced = line.Substring(hexFirst, hexPast - hexFirst);
                // A multi-byte field is read as one big-endian number, e.g. "0130" gives 0x0130.
                if(!int.TryParse(reduced, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out retVal)) {
                    return int.MaxValue;
                }
                // we do not need a last byte swap here... [ :][10][0001][00][...hex...][...cc] 
                return retVal;
            }

            /// <summary>
            /// >Sum<: Adds now 16 bits (nn + aaaa subset + 00 + 0x0000...)
            /// The hex sum must not exceed 2 hex bytes, we thus need to mask the first 256 bits
            /// (& 0xFF) We then calculate (256 - xx) to get the CRC.
            /// </summary>
            /// <param name="line">Line found in a hex-file</param>
            /// <param name="numDataBytes">Number of data bytes given in the first part of a line.</param>
            /// <returns>The crc of the given line.</returns>
            public static int calculateCrc(string line, int numDataBytes) {
                // Sums the length, two address bytes, type and data; a sum of 0x3A3 keeps 0xA3 and
                // gives 0x5D.
                int crc = 0;

                // start: 1 = sum all zeroes ...
                for(int i = 1; i < (5 + numDataBytes); i++) {
                    int val = readBytes(line, i, 1);
                    if(val == int.MaxValue) {
                        // The sentinel is passed on; it can never equal a parsed one-byte
                        // checksum.
                        return int.MaxValue;
                    }
                    crc += val;
                }
                // just in case of a part with ss = 256 -> calc (crc - 256) & 0xFF shorter =  crc & 0xFF
                crc = crc & 0xff;

                // resulting crc as specified for .hex-format
                crc = 0x100 - crc;

                // mask it again
                crc &= 0xff;

                return crc;
            }
        }
    }
}
