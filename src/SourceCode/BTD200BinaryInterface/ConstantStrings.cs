/*
 * Holds fixed lookup tables of display text for a binary device interface: command names for each
 * message direction, module names, and warning labels. Every table is a static readonly string
 * array, so text is found by indexing with a numeric value. The inline numbers on the two command
 * tables show that each entry's position is the code it names.
 */
namespace BTD200BinaryInterface
{
    /// <summary>
    /// Holds only static fields. Readonly keeps each field from being pointed at another array, but
    /// the array elements themselves can still be overwritten.
    /// </summary>
    internal class ConstantStrings
    {
        /// <summary>
        /// Names for outgoing command codes. The numbered entries run 0 to 48, and the four
        /// unnumbered entries at the end take 49 to 52 by position, giving 53 entries. Any code
        /// outside 0 to 52 makes indexing throw IndexOutOfRangeException.
        /// </summary>
        public static readonly string[] TxCommands = {
            "NONE", //0
            "ACK",// 1
            "MODULE STATUS", // 2
            "REQUEST SYSTEM STATUS", // 3
            "REQUEST SYSTEM CONFIG", // 4
            "UPDATE CONFIG", // 5
            "STOP SAMPLING", // 6
            "START SAMPLING", // 7
            "DO SITE CHARACTERISATION", // 8
            "REQUEST SITE CHARACTERISATION RESULTS", // 9
            "REQUEST DATE AND TIME", // 10
            "SET DATE AND TIME", // 11
            "REQUEST PROGRAM VERSION", // 12
            "RESET", // 13
            "REQUEST EEPROM VALUE", // 14
            "SET EEPROM VALUE", // 15
            "NVOK", // 16
            "VDEF", // 17
            "STDEF", // 18 
            "REQUEST SENSITIVITY VALUES", // 19
            "REQUEST THRESHOLD VALUES", // 20
            "SET THRESHOLD VALUES", // 21
            "REQUEST SERIAL NUMBER", // 22
            "SET SERIAL NUMBER", // 23
            "CANCEL WARNING AND ALERT", // 24
            "REQUEST ID", // 25
            "SET ID", // 26
            "FPGA AEC", // 27
            "EE FLASH RESET", // 28
            "REQUEST EE FLASH PARAMS", // 29
            "REQUEST EE FLASH DATA", // 30
            "ENTER BOOTLOADER", // 31;
            "REQUEST FPGA VERSION",    // 32
            "FPGA RELOAD",    // 33
            "FPGA MODE CHANGE",    // 34
            "FPGA ERASE",    // 35
            "FPGA READ",   // 36
            "FPGA UPLOAD",   // 37
            "DF COMMAND",   // 38
            "DEBUG COMMAND",   // 39
            "DF BINARY PASSTHROUGH MODE",   // 40
            "READ EE PAGE",   // 41
            "WRITE EE PAGE",   // 42
            "SET OUPUT MASK",   // 43
            "SET SCF",   // 44
            "GET SCF",   // 45
            "GET RTC",   // 46
            "SET RTC",   // 47
            "TEST RELAYS",   // 48
            "REQUEST MODULE INFO",
            "MODULE INFO",
            "BS CONNECT ACCEPT",
            "UICS CONNECT REQUEST"
        };
        /// <summary>
        /// Names for incoming command codes, 0 to 34, with 35 entries. Some names also appear in
        /// TxCommands at different codes, such as ACK (7 here, 1 there), so a code must be looked
        /// up in the table for its direction.
        /// </summary>
        public static readonly string[] RxCommands =
        {
            "NONE", // 0
            "REQUEST MODULE STATUS", // 1
            "SYSTEM STATUS", // 2
            "NO FLASH DATA", // 3
            "FLASH DATA", // 4
            "WARNING MESSAGE", // 5
            "SYSTEM CONFIG", // 6
            "ACK", // 7
            "SITE CHARACTERISATION RESULTS", // 8
            "DATE AND TIME", // 9
            "PROGRAM VERSION", // 10
            "EEPROM VALUE", // 11
            "SENSITIVITY DATA", // 12
            "THRESHOLD DATA", // 13
            "SERIAL NUMBER", // 14
            "RELAY CHANGE", // 15
            "SENSOR ID", // 16
            "EE FLASH PARAMS", // 17
            "EE FLASH DATA", // 18
            "FPGA VERSION",    // 19
            "FPGA STATUS",    // 20
            "FPGA READBACK DATA",    // 21
            "DF RESPONSE",    // 22
            "DEBUG RESPONSE",    // 23
            "EE PAGE DATA",    // 24
            "SCF DATA",   // 25
            "WX TIMING", // 26
            "RTC DATA", // 27
            "RELAY STATES", // 28
            "REQUEST MODULE INFO", // 29
            "MODULE INFO", // 30
            "SYSTEM STATUS FROM REQUEST",   // 31
            "SITE CHAR DATA FROM REQUEST",   // 32
            "BS CONNECT REQUEST", // 33
            "UICS CONNECT ACCEPT" // 34
        };
        /// <summary>
        /// Five module names, with index 0 used for UNKNOWN.
        /// </summary>
        public static readonly string[] ModuleNames =
        {
            "UNKNOWN",
            "UICS",
            "BCB",
            "WAS",
            "WIRELESS",
        };
        /// <summary>
        /// Seven names in a different order from ModuleNames; for example, BCB is at index 1 here
        /// but at 2 there, so an index from one table cannot be used in the other.
        /// </summary>
        public static readonly string[] ModuleInfoNames =
        {
            "BS",
            "BCB",
            "UICS",
            "WAS",
            "RM",
            "DF",
            "FPGA"
        };

        /// <summary>
        /// Six warning labels at indices 0 to 5. The third entry combines the first two. Each entry
        /// ends in a comma, so appending labels directly gives text such as "CORONA,DISTANT FLASH,"
        /// with a trailing comma.
        /// </summary>
        public static readonly string[] WarningStrings =
        {
            "CORONA,",
            "CHARGED PRECIP,",
            "CORONA + CHARGED PRECIP,",
            "DISTANT FLASH,",
            "VICINITY FLASH,",
            "OVERHEAD FLASH,"
        };
    }
}
