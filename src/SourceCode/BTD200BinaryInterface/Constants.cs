/*
 * Gathers the fixed values of the binary interface: flash size limits and sector addresses, Intel
 * HEX record types, RFSI framing bytes, module destination and source codes, packet IDs for each
 * direction, debug and module-info selectors, ACK/NAK result codes and the masks that split a
 * message number byte. The class holds only constants, so it keeps no state and needs no order of
 * calls.
 */
namespace BTD200BinaryInterface
    {
    internal static class Constants
        {
        public const int KB = 1024;
        public const int MB = 1048576;  // = 1024 * 1024
        /// <summary>
        /// 5 × 1,048,576 gives 5,242,880 bytes.
        /// </summary>
        public const int FLASHMAX = 5 * MB;
        public const uint DFBOOT_SECTOR_BEGIN = 0x7FC000;   // 8,372,224
        /// <summary>
        /// The span between APP_SECTOR_BEGIN and APP_SECTOR_END is 0x80E0000 − 0x8010000 = 0xD0000,
        /// which is 851,968 bytes or 832 KB.
        /// </summary>
        public const uint APP_SECTOR_BEGIN = 0x8010000;     // 134,283,264
        public const uint APP_SECTOR_END = 0x80E0000;       // 135,135,232
                                                             // RFSI Documentation
        //  Intel HEX file record types.
        public const int DATA_RECORD = 0;
        /// <summary>
        /// With DATA_RECORD above, these are Intel HEX record-type bytes: type 0 carries data, type
        /// 1 ends the file, type 2 gives a segment base that is multiplied by 16, and type 4 gives
        /// the upper 16 bits of a 32-bit address.
        /// </summary>
        public const int END_OF_FILE_RECORD = 1;
        public const int EXT_SEG_ADRS_RECORD = 2;
        /// <summary>
        /// Example: a type 4 record holding 0x0801 followed by a data record at offset 0x0000
        /// places its bytes at 0x08010000, which equals APP_SECTOR_BEGIN.
        /// </summary>
        public const int EXT_LIN_ADRS_RECORD = 4;

        //  Constants from the RFSI.
        public const byte SOH = 0x01;
        /// <summary>
        /// With SOH above, these are the ASCII control codes for start of header (0x01), end of
        /// transmission (0x04) and data link escape (0x10).
        /// </summary>
        public const byte EOT = 0x04;
        public const byte DLE = 0x10;
        public const int TX_BUF_SIZE = 240;
        public const int TX_ARRAY_SIZE = 20;
        public const int MAX_TX_TIMEOUT = 3;

        /// <summary>
        /// Destination codes 0 to 3 match the source codes and MODULE_INFO codes for the same four
        /// modules; broadcast uses 7, the largest value that fits in three bits.
        /// </summary>
        public const byte DEST_BS = 0;
        public const byte DEST_UICS = 1;
        public const byte DEST_BCB = 2;
        public const byte DEST_WAS = 3;
        public const byte DEST_BROADCAST = 7;

        public const byte SOURCE_BS = 0;
        public const byte SOURCE_UICS = 1;
        public const byte SOURCE_BCB = 2;
        public const byte SOURCE_WAS = 3;

        public const byte ROUTE_DIRECT = 0;
        public const byte ROUTE_BCB = 1;

        // RX Packet IDs
        public const ushort RX_PACKID_REQMODULESTATUS = 0x0100;
        /// <summary>
        /// Received IDs, starting with the one above, keep the low byte zero and count up in the
        /// high byte from 0x01 to 0x21. Transmitted IDs keep the high byte zero and count in the
        /// low byte, so no value appears in both sets.
        /// </summary>
        public const ushort RX_PACKID_SYSTEMSTATUS = 0x0200;
        public const ushort RX_PACKID_NOFLASHDATA = 0x0300;
        public const ushort RX_PACKID_FLASHDATA = 0x0400;
        public const ushort RX_PACKID_WARNING = 0x0500;

        public const ushort RX_PACKID_SYSTEMCONFIG = 0x0600;
        public const ushort RX_PACKID_COMMANDACK = 0x0700;
        public const ushort RX_PACKID_SITECHARDATA = 0x0800;
        public const ushort RX_PACKID_DATETIMEDATA = 0x0900;
        public const ushort RX_PACKID_VERSIONDATA = 0x0A00;

        public const ushort RX_PACKID_EEPROMDATA = 0x0B00;
        public const ushort RX_PACKID_SENSITIVITYDATA = 0x0C00;
        public const ushort RX_PACKID_STHRESHDATA = 0x0D00;
        public const ushort RX_PACKID_SERIALNUM = 0x0E00;
        public const ushort RX_PACKID_RELAYCHANGE = 0x0F00;

        public const ushort RX_PACKID_SENSORID = 0x1000;
        public const ushort RX_PACKID_EEFLASHPARAM = 0x1100;
        public const ushort RX_PACKID_EEFLASHDATA = 0x1200;
        public const ushort RX_PACKID_FPGAVER = 0x1300;
        public const ushort RX_PACKID_FPGASTATUS = 0x1400;

        public const ushort RX_PACKID_FPGAREADBACK = 0x1500;
        public const ushort RX_PACKID_DF_RESPONSE = 0x1600;
        public const ushort RX_PACKID_DEBUG_RESPONSE = 0x1700;
        public const ushort RX_PACKID_EEPAGE_DATA = 0x1800;
        public const ushort RX_PACKID_SCF_DATA = 0x1900;

        public const ushort RX_PACKID_WXTIMING = 0x1A00;
        public const ushort RX_PACKID_RTCCAL_DATA = 0x1B00;
        public const ushort RX_PACKID_RELAY_STATES = 0x1C00;
        public const ushort RX_PACKID_REQMODULE_INFO = 0x1D00;
        public const ushort RX_PACKID_MODULE_INFO = 0x1E00;
        public const ushort RX_PACKID_STATUSFROMREQ = 0x1F00;
        public const ushort RX_PACKID_SITECHARDATAFROMREQ = 0x2000;
        /// <summary>
        /// The connect handshake appears in both sets with roles swapped: received 0x2100 is the
        /// request and 0x2200 the accept, while transmitted 0x0033 is the accept and 0x0034 the
        /// request.
        /// </summary>
        public const ushort RX_PACKID_BSTXCMD_CONNECTREQUEST = 0x2100;
        public const ushort RX_PACKID_UICSTXCMD_CONNECTACCEPT = 0x2200;

        // TX Packet IDs
        public const ushort TX_PACKID_ACK = 0x0001;
        /// <summary>
        /// Transmitted IDs run without gaps from 0x0001 to 0x0034.
        /// </summary>
        public const ushort TX_PACKID_MODULESTATUS = 0x0002;
        public const ushort TX_PACKID_REQSYSSTATUS = 0x0003;    // Request the system status
        public const ushort TX_PACKID_REQSYSCONFIG = 0x0004;    // Request the system configuration
        public const ushort TX_PACKID_UPDATECONFIG = 0x0005;

        public const ushort TX_PACKID_STOPSAMPLING = 0x0006;
        public const ushort TX_PACKID_STARTSAMPLING = 0x0007;
        public const ushort TX_PACKID_DOSITECHAR = 0x0008;
        public const ushort TX_PACKID_REQSITECHAR = 0x0009;
        public const ushort TX_PACKID_REQDATETIME = 0x000A;

        public const ushort TX_PACKID_SETDATETIME = 0x000B;
        public const ushort TX_PACKID_REQVERSION = 0x000C;
        public const ushort TX_PACKID_RESETCMD = 0x000D;
        public const ushort TX_PACKID_REQEEPROM = 0x000E;
        public const ushort TX_PACKID_SETEEPROM = 0x000F;

        public const ushort TX_PACKID_NVOK = 0x0010;
        public const ushort TX_PACKID_SETVDEF = 0x0011;
        public const ushort TX_PACKID_SETSTDEF = 0x0012;
        public const ushort TX_PACKID_REQSENSITIVTY = 0x0013;
        public const ushort TX_PACKID_REQSTHRESH = 0x0014;

        public const ushort TX_PACKID_SETSTHRESH = 0x0015;
        public const ushort TX_PACKID_REQSNUM = 0x0016;
        public const ushort TX_PACKID_SETSNUM = 0x0017;
        public const ushort TX_PACKID_CANCELWARNING = 0x0018;
        public const ushort TX_PACKID_REQID = 0x0019;

        public const ushort TX_PACKID_SETID = 0x001A;
        public const ushort TX_PACKID_FPGAAEC = 0x001B;
        public const ushort TX_PACKID_EEFLASHRESET = 0x001C;
        public const ushort TX_PACKID_REQEEFLASHPARAM = 0x001D;
        public const ushort TX_PACKID_REQEEFLASHDATA = 0x001E;

        public const ushort TX_PACKID_BOOTLOADER = 0x001F;
        public const ushort TX_PACKID_FPGAVER = 0x0020;
        public const ushort TX_PACKID_FPGARELOAD = 0x0021;
        public const ushort TX_PACKID_FPGAPROG = 0x0022;
        public const ushort TX_PACKID_FPGAERASE = 0x0023;

        public const ushort TX_PACKID_FPGAREAD = 0x0024;
        public const ushort TX_PACKID_FPGAUPLOADDATA = 0x0025;
        public const ushort TX_PACKID_DF_COMMAND = 0x0026;
        public const ushort TX_PACKID_DEBUG_CMD = 0x0027;
        public const ushort TX_PACKID_DFBINPASS = 0x0028;

        public const ushort TX_PACKID_EEREADPAGE = 0x0029;
        public const ushort TX_PACKID_EEWRITEPAGE = 0x002A;
        public const ushort TX_PACKID_OUTMASK = 0x002B;
        public const ushort TX_PACKID_SETSCF = 0x002C;
        public const ushort TX_PACKID_GETSCF = 0x002D;

        public const ushort TX_PACKID_GETRTCCAL = 0x002E;
        public const ushort TX_PACKID_SETRTCCAL = 0x002F;
        public const ushort TX_PACKID_TESTRELAYS = 0x0030;
        public const ushort TX_PACKID_REQMODULE_INFO = 0x0031;
        public const ushort TX_PACKID_MODULE_INFO = 0x0032;
        public const ushort TX_PACKID_BSTXCMD_CONNECTACCEPT = 0x0033;
        public const ushort TX_PACKID_UICSTXCMD_CONNECTREQUEST = 0x0034;

        // TX DEBUG
        public const byte DEBUG_ADC = 1;
        /// <summary>
        /// Debug selectors run from 1 to 7.
        /// </summary>
        public const byte DEBUG_ANT = 2;
        public const byte DEBUG_TIMING = 3;
        public const byte DEBUG_RESETTIMING = 4;
        public const byte DEBUG_FLASHCOUNTS = 5;
        public const byte DEBUG_TXCOUNT = 6;
        public const byte DEBUG_ANTSAT = 7;

        // REQMODULE_INFO
        public const byte MODULE_INFO_BS = 0;
        /// <summary>
        /// Module-info selectors reuse the 0 to 3 module codes and add 4, 5 and 6 for DF, RM and
        /// FPGA.
        /// </summary>
        public const byte MODULE_INFO_UICS = 1;
        public const byte MODULE_INFO_BCB = 2;
        public const byte MODULE_INFO_WAS = 3;
        public const byte MODULE_INFO_DF = 4;
        public const byte MODULE_INFO_RM = 5;
        public const byte MODULE_INFO_FPGA = 6;

        // Command ACK/NAK
        public const byte RX_ACK = 0x06;
        /// <summary>
        /// Together with RX_ACK these are the ASCII ACK (0x06) and NAK (0x15) codes.
        /// </summary>
        public const byte RX_NAK = 0x15;

        // ACK DATA1
        public const byte RXACK_OK = 0x01;
        /// <summary>
        /// Codes 1 to 4 are consecutive and the no-direct-connection code jumps to 0x0A, so 5
        /// through 9 have no constant.
        /// </summary>
        public const byte RXACK_NOT_ALLOWED = 0x02;
        public const byte RXACK_BAD_COMMAND = 0x03;
        public const byte RXACK_BAD_PARAMETER = 0x04;
        public const byte RXACK_NO_DIRECT_CONNECTION = 0x0A;

        // Message Number and Control - Command Source (User Message)
        public const byte MSGNO_CMD_SOURCE_MASK = 0xC0;
        /// <summary>
        /// The two masks split one byte: bits 7 and 6 (0xC0) hold the command source, and bits 5 to
        /// 0 (0x3F) hold a sequence number from 0 to 63.
        /// </summary>
        public const byte MSGNO_SEQUENCENO_MASK = 0x3F;
        /// <summary>
        /// Each source value is its 0 to 3 module code shifted left six bits, e.g. BCB 2 &lt;&lt; 6
        /// = 0x80. Example: byte 0x85 &amp; 0xC0 = 0x80 gives BCB, and 0x85 &amp; 0x3F = 5 gives
        /// sequence number 5.
        /// </summary>
        public const byte MSGNO_BS      = 0x00;
        public const byte MSGNO_UICS    = 0x40;
        public const byte MSGNO_BCB     = 0x80;
        public const byte MSGNO_WAS     = 0xC0;
        }
    }
