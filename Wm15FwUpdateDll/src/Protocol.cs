/*
 * Holds the working state and command codes for the SBL1 packet exchange.
 */
namespace Wm15FwUpdateDll
{
    public class SBL1_protocol
    {
        public int fwLen;
        /// <summary>
        /// Packet numbering starts at 1, not 0.
        /// </summary>
        public int pckCounter = 1;
        public byte[] header = new byte[4] { 0x53, 0x42, 0x4C, 0x30 }; //"SBL0"
        /// <summary>
        /// The send and receive buffers are fixed at 1024 bytes each.
        /// </summary>
        public byte[] sendPck = new byte[1024];
        public byte[] recvPck = new byte[1024];
        public byte[] fw = new byte[2];

        public SBL1_protocol()
        { }
    }
    /// <summary>
    /// Command codes are single bytes, and 0x06 to 0x09 are not defined here.
    /// </summary>
    public static class SBL1_cmd
    {
        public const byte SBL_PCK_CMD_BOOT = 0x00;
        public const byte SBL_PCK_CMD_REBOOT = 0x01;
        public const byte SBL_PCK_CMD_FW_ERASE = 0x02;
        public const byte SBL_PCK_CMD_FW_RST = 0x03;
        public const byte SBL_PCK_CMD_FW_END = 0x04;
        public const byte SBL_PCK_CMD_FW_PCK = 0x05;
        public const byte SBL_PCK_CMD_GET_STATE = 0x0a;
        public const byte SBL_PCK_CMD_GET_REV = 0x0b;
    }
}
