using System;

namespace BRATEVEL.BTD.Protocol {
    // Miscellaneous constants used in the Protocol
    static class Constants {
        public const int KB = 1024;
        public const int MB = 1048576;
        /// <summary>
        /// This is 5 × MB, so 5 × 1048576 = 5242880 bytes.
        /// </summary>
        public const int FLASHMAX = 5242880;

        // Sector locations in FLASH
        public const uint DFBOOT_SECTOR_BEGIN = 8372224;   // 0x7fc000
        /// <summary>
        /// The application range spans 135135232 − 134283264 = 851968 bytes, which is 832 KB.
        /// </summary>
        public const uint APP_SECTOR_BEGIN = 134283264;    // 0x8010000
        public const uint APP_SECTOR_END = 135135232;      // 0x80e0000

        // Record types used with hex file
        public const int DATA_RECORD = 0;
        /// <summary>
        /// These values follow the Intel HEX record types. An extended segment address (2) is
        /// shifted left 4 bits; an extended linear address (4) gives the upper 16 bits of a 32-bit
        /// address.
        /// </summary>
        public const int END_OF_FILE_RECORD = 1;
        public const int EXT_SEG_ADRS_RECORD = 2;
        public const int EXT_LIN_ADRS_RECORD = 4;

        // Start of a command message
        public const byte SOH = 0x01;
        // End of Transmission: end of command message
        public const byte EOT = 0x04;
        // Data Link Escape: Used to escape the EOT character if it appears in the message body
        public const byte DLE = 0x10;

        // The size in bytes of a transmit message buffer
        public const int TX_BUF_SIZE = 240;

        // This is the number of transmit buffers in the transmit
        // circular queue
        public const int TX_ARRAY_SIZE = 20;

        // Timeout in seconds for NAK and ACKS
        public const int MAX_TX_TIMEOUT = 3;

        // Module indicator used to identify sender or receiver of a message
        // as well as source and destination LANs
        public const byte DEST_BS = 0;
        /// <summary>
        /// Source and destination codes share the values 0 to 3 for each module; 7 exists only as a
        /// destination.
        /// </summary>
        public const byte DEST_UICS = 1;
        public const byte DEST_BCB = 2;
        public const byte DEST_WAS = 3;
        public const byte DEST_BROADCAST = 7;
        public const byte SOURCE_BS = 0;
        public const byte SOURCE_UICS = 1;
        public const byte SOURCE_BCB = 2;
        public const byte SOURCE_WAS = 3;

        // LAN identifiers
        public const byte ROUTE_DIRECT = 0;
        public const byte ROUTE_BCB = 1;

        // Message Identifiers
        // These are the identifiers for the packets received by the BSW
        // Values are assigned in intervals of 256
        public const UInt16 RX_PACKID_REQMODULESTATUS = 0x100;
        /// <summary>
        /// Steps of 0x100 leave the low byte zero, so every receive ID is at least 256 and never
        /// equals a transmit ID (1 to 52).
        /// </summary>
        public const UInt16 RX_PACKID_SYSTEMSTATUS = 0x200;
        public const UInt16 RX_PACKID_NOFLASHDATA = 0x300;
        public const UInt16 RX_PACKID_FLASHDATA = 0x400;
        public const UInt16 RX_PACKID_WARNING = 0x500;
        public const UInt16 RX_PACKID_SYSTEMCONFIG = 0x600;
        public const UInt16 RX_PACKID_COMMANDACK = 0x700;
        public const UInt16 RX_PACKID_SITECHARDATA = 0x800;
        public const UInt16 RX_PACKID_DATETIMEDATA = 0x900;
        public const UInt16 RX_PACKID_VERSIONDATA = 0xA00;
        public const UInt16 RX_PACKID_EEPROMDATA = 0xB00;
        public const UInt16 RX_PACKID_SENSITIVITYDATA = 0xC00;
        public const UInt16 RX_PACKID_STHRESHDATA = 0xD00;
        public const UInt16 RX_PACKID_SERIALNUM = 0xE00;
        public const UInt16 RX_PACKID_RELAYCHANGE = 0xF00;
        public const UInt16 RX_PACKID_SENSORID = 0x1000;
        public const UInt16 RX_PACKID_EEFLASHPARAM = 0x1100;
        public const UInt16 RX_PACKID_EEFLASHDATA = 0x1200;
        public const UInt16 RX_PACKID_FPGAVER = 0x1300;
        public const UInt16 RX_PACKID_FPGASTATUS = 0x1400;
        public const UInt16 RX_PACKID_FPGAREADBACK = 0x1500;
        public const UInt16 RX_PACKID_DF_RESPONSE = 0x1600;
        public const UInt16 RX_PACKID_DEBUG_RESPONSE = 0x1700;
        public const UInt16 RX_PACKID_EEPAGE_DATA = 0x1800;
        public const UInt16 RX_PACKID_SCF_DATA = 0x1900;
        public const UInt16 RX_PACKID_WXTIMING = 0x1A00;
        public const UInt16 RX_PACKID_RTCCAL_DATA = 0x1B00;
        public const UInt16 RX_PACKID_RELAY_STATES = 0x1C00;
        public const UInt16 RX_PACKID_REQMODULE_INFO = 0x1D00;
        public const UInt16 RX_PACKID_MODULE_INFO = 0x1E00;
        public const UInt16 RX_PACKID_STATUSFROMREQ = 0x1F00;
        public const UInt16 RX_PACKID_SITECHARDATAFROMREQ = 0x2000;
        public const UInt16 RX_PACKID_BSTXCMD_CONNECTREQUEST = 0x2100;
        public const UInt16 RX_PACKID_UICSTXCMD_CONNECTACCEPT = 0x2200;

        // These are the identifiers for the packets sent to the BSW
        // Values are assigned in increments of 1
        public const UInt16 TX_PACKID_ACK = 1;
        /// <summary>
        /// Transmit IDs run from 1 to 52 without gaps.
        /// </summary>
        public const UInt16 TX_PACKID_MODULESTATUS = 2;
        public const UInt16 TX_PACKID_REQSYSSTATUS = 3;
        public const UInt16 TX_PACKID_REQSYSCONFIG = 4;
        public const UInt16 TX_PACKID_UPDATECONFIG = 5;
        public const UInt16 TX_PACKID_STOPSAMPLING = 6;
        public const UInt16 TX_PACKID_STARTSAMPLING = 7;
        public const UInt16 TX_PACKID_DOSITECHAR = 8;
        public const UInt16 TX_PACKID_REQSITECHAR = 9;
        public const UInt16 TX_PACKID_REQDATETIME = 10;
        public const UInt16 TX_PACKID_SETDATETIME = 11;
        public const UInt16 TX_PACKID_REQVERSION = 12;
        public const UInt16 TX_PACKID_RESETCMD = 13;
        public const UInt16 TX_PACKID_REQEEPROM = 14;
        public const UInt16 TX_PACKID_SETEEPROM = 15;
        public const UInt16 TX_PACKID_NVOK = 16;
        public const UInt16 TX_PACKID_SETVDEF = 17;
        public const UInt16 TX_PACKID_SETSTDEF = 18;
        public const UInt16 TX_PACKID_REQSENSITIVTY = 19;
        public const UInt16 TX_PACKID_REQSTHRESH = 20;
        public const UInt16 TX_PACKID_SETSTHRESH = 21;
        public const UInt16 TX_PACKID_REQSNUM = 22;
        public const UInt16 TX_PACKID_SETSNUM = 23;
        public const UInt16 TX_PACKID_CANCELWARNING = 24;
        public const UInt16 TX_PACKID_REQID = 25;
        public const UInt16 TX_PACKID_SETID = 26;
        public const UInt16 TX_PACKID_FPGAAEC = 27;
        public const UInt16 TX_PACKID_EEFLASHRESET = 28;
        public const UInt16 TX_PACKID_REQEEFLASHPARAM = 29;
        public const UInt16 TX_PACKID_REQEEFLASHDATA = 30;
        public const UInt16 TX_PACKID_BOOTLOADER = 31;
        public const UInt16 TX_PACKID_FPGAVER = 32;
        public const UInt16 TX_PACKID_FPGARELOAD = 33;
        public const UInt16 TX_PACKID_FPGAPROG = 34;
        public const UInt16 TX_PACKID_FPGAERASE = 35;
        public const UInt16 TX_PACKID_FPGAREAD = 36;
        public const UInt16 TX_PACKID_FPGAUPLOADDATA = 37;
        public const UInt16 TX_PACKID_DF_COMMAND = 38;
        public const UInt16 TX_PACKID_DEBUG_CMD = 39;
        public const UInt16 TX_PACKID_DFBINPASS = 40;
        public const UInt16 TX_PACKID_EEREADPAGE = 41;
        public const UInt16 TX_PACKID_EEWRITEPAGE = 42;
        public const UInt16 TX_PACKID_OUTMASK = 43;
        public const UInt16 TX_PACKID_SETSCF = 44;
        public const UInt16 TX_PACKID_GETSCF = 45;
        public const UInt16 TX_PACKID_GETRTCCAL = 46;
        public const UInt16 TX_PACKID_SETRTCCAL = 47;
        public const UInt16 TX_PACKID_TESTRELAYS = 48;
        /// <summary>
        /// Module info and connect messages appear on both sides with different numbers: a module
        /// info request is 0x1D00 when received but 49 when sent.
        /// </summary>
        public const UInt16 TX_PACKID_REQMODULE_INFO = 49;
        public const UInt16 TX_PACKID_MODULE_INFO = 50;
        public const UInt16 TX_PACKID_BSTXCMD_CONNECTACCEPT = 51;
        public const UInt16 TX_PACKID_UICSTXCMD_CONNECTREQUEST = 52;

        // Sub identifiers for type of debugging information requested
        // (object identifiers for REQ_DEBUG_CMD message)
        public const byte DEBUG_ADC = 1;
        public const byte DEBUG_ANT = 2;
        public const byte DEBUG_TIMING = 3;
        public const byte DEBUG_RESETTIMING = 4;
        public const byte DEBUG_FLASHCOUNTS = 5;
        public const byte DEBUG_TXCOUNT = 6;
        public const byte DEBUG_ANTSAT = 7;

        // Sub identifiers for the type of module info requested
        public const byte MODULE_INFO_BS = 0;
        /// <summary>
        /// These equal the InfoModuleIDs values, so a module ID converts directly to the sub
        /// identifier byte.
        /// </summary>
        public const byte MODULE_INFO_UICS = 1;
        public const byte MODULE_INFO_BCB = 2;
        public const byte MODULE_INFO_WAS = 3;
        public const byte MODULE_INFO_DF = 4;
        public const byte MODULE_INFO_RM = 5;
        public const byte MODULE_INFO_FPGA = 6;

        // Received acknowledge and negative acknowledge character ids
        public const byte RX_ACK = 6;
        public const byte RX_NAK = 21;

        // Result values returned by ACK messages
        public const byte RXACK_OK = 1;
        public const byte RXACK_NOT_ALLOWED = 2;
        public const byte RXACK_BAD_COMMAND = 3;
        public const byte RXACK_BAD_PARAMETER = 4;
        public const byte RXACK_NO_DIRECT_CONNECTION = 10;

        // Message Number masks and constants
        public const byte MSGNO_CMD_SOURCE_MASK = 0xC0;
        /// <summary>
        /// The top two bits give the sender and the low six bits a sequence number from 0 to 63.
        /// For example, 0x85 splits into 0x80 (BCB) and 5.
        /// </summary>
        public const byte MSGNO_SEQUENCENO_MASK = 0x3f;
        /// <summary>
        /// Each source code is the matching SOURCE_ value shifted left 6 bits: UICS 1 &lt;&lt; 6 =
        /// 0x40, WAS 3 &lt;&lt; 6 = 0xC0.
        /// </summary>
        public const byte MSGNO_BS = 0x00;
        public const byte MSGNO_UICS = 0x40;
        public const byte MSGNO_BCB = 0x80;
        public const byte MSGNO_WAS = 0xc0;
    }
}
