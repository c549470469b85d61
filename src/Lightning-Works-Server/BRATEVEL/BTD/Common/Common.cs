namespace BRATEVEL.BTD.Common
{
    // Shared BTD-200 protocol values (Protocol/Constants.cs gives their numbers)
    public static class Common
    {
        // Command ids the device names in its replies
        public enum CommandNames
        {
            COMMAND_ID_GET_MODULEINFO = 49      // TX_PACKID_REQMODULE_INFO
        }

        // Reasons carried by a NAK
        public enum NAKtypes
        {
            NAK_TYPE_UNRECOGNISED = 3           // RXACK_BAD_COMMAND
        }

        // Module info entries
        public enum eModuleInfoIDs
        {
            eModIDGPS = 1                       // the entry the server fills from its own assembly (ModuleInfo.InfoModuleIDs.UICS)
        }
    }
}
