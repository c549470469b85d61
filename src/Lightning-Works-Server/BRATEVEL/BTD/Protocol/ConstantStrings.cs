/*
 * Holds lookup tables that turn numeric protocol codes into readable names by array position. A
 * code picks its entry by zero-based index, and an index past the end throws
 * IndexOutOfRangeException.
 */
namespace BRATEVEL.BTD.Protocol
{
    /// <summary>
    /// The transmit and receive tables are numbered separately, so the same name can sit at
    /// different positions. ACK is index 1 in TxCommands but index 7 in RxCommands, and BS CONNECT
    /// ACCEPT is Tx 51 while BS CONNECT REQUEST is Rx 33. TxCommands has 53 entries (0 to 52),
    /// RxCommands 35 (0 to 34). Blank lines only group entries and do not shift the numbering.
    /// </summary>
    class ConstantStrings
    {
        // Command id for the transmit protocol.
        public static readonly string[] TxCommands = {
            "NONE",
            "ACK",
            "MODULE STATUS",
            "REQUEST SYSTEM STATUS",
            "REQUEST SYSTEM CONFIG",
            "UPDATE CONFIG",
            "STOP SAMPLING",
            "START SAMPLING",
            "DO SITE CHARACTERISATION",
            "REQUEST SITE CHARACTERISATION RESULTS",
            "REQUEST DATE AND TIME",
            "SET DATE AND TIME", 
            "REQUEST PROGRAM VERSION",
            "RESET",
            "REQUEST EEPROM VALUE",
            "SET EEPROM VALUE",
            "NVOK",
            "VDEF",
            "STDEF",
            "REQUEST SENSITIVITY VALUES",
            "REQUEST THRESHOLD VALUES",
            "SET THRESHOLD VALUES",
            "REQUEST SERIAL NUMBER",
            "SET SERIAL NUMBER",
            "CANCEL WARNING AND ALERT",
            "REQUEST ID",
            "SET ID",

            "FPGA AEC",
            "EE FLASH RESET",
            "REQUEST EE FLASH PARAMS",
            "REQUEST EE FLASH DATA",
            "ENTER BOOTLOADER",

            "REQUEST FPGA VERSION",
            "FPGA RELOAD",
            "FPGA MODE CHANGE",
            "FPGA ERASE",
            "FPGA READ",
            "FPGA UPLOAD",
            "DF COMMAND",
            "DEBUG COMMAND",
            "DF BINARY PASSTHROUGH MODE",

            "READ EE PAGE",
            "WRITE EE PAGE",
            "SET OUPUT MASK",
            "SET SCF",
            "GET SCF",
            "GET RTC",
            "SET RTC",
            "TEST RELAYS",

            "REQUEST MODULE INFO",
            "MODULE INFO",
            "BS CONNECT ACCEPT",
            "UICS CONNECT REQUEST"
        };

        // Command Id for the receive protocol.
        public static readonly string[] RxCommands = {
            "NONE",
            "REQUEST MODULE STATUS",
            "SYSTEM STATUS",
            "NO FLASH DATA",
            "FLASH DATA",
            "WARNING MESSAGE",
            "SYSTEM CONFIG",
            "ACK",
            "SITE CHARACTERISATION RESULTS",
            "DATE AND TIME",
            "PROGRAM VERSION",
            "EEPROM VALUE",
            "SENSITIVITY DATA",
            "THRESHOLD DATA",
            "SERIAL NUMBER",
            "RELAY CHANGE",
            "SENSOR ID",
            "EE FLASH PARAMS",
            "EE FLASH DATA",
            "FPGA VERSION",
            "FPGA STATUS",
            "FPGA READBACK DATA",
            "DF RESPONSE",
            "DEBUG RESPONSE",
            "EE PAGE DATA",
            "SCF DATA",
            "WX TIMING",
            "RTC DATA",
            "RELAY STATES",

            "REQUEST MODULE INFO",
            "MODULE INFO",
            "SYSTEM STATUS FROM REQUEST",
            "SITE CHAR DATA FROM REQUEST",
            "BS CONNECT REQUEST",
            "UICS CONNECT ACCEPT"
        };

        /// <summary>
        /// Five entries, where index 0 means an unrecognised module, so valid codes run 0 to 4.
        /// </summary>
        public static readonly string[] ModuleNames = {
            "UNKNOWN",
            "UICS",
            "BCB",
            "WAS",
            "WIRELESS"
        };

        /// <summary>
        /// Seven entries in a different order from ModuleNames: UICS is index 1 there but index 2
        /// here, so each code must be looked up in its own table.
        /// </summary>
        public static readonly string[] ModuleInfoNames = {
            "BS",
            "BCB",
            "UICS",
            "WAS",
            "RM",
            "DF",
            "FPGA"
        };

        /// <summary>
        /// Six entries, and each ends with a comma inside the text, so entries appended one after
        /// another read as a comma-separated list.
        /// </summary>
        public static readonly string[] WarningStrings =
{
            "CORONA,",
            "CHARGED PRECIP,",
            "CORONA + CHARGED PRECIP,",
            "DISTANT FLASH,",
            "VICINITY FLASH,",
            "OVERHEAD FLASH,",
        };
    }
}
