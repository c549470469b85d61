using BRATEVEL.BTD.Protocol;

namespace BRATEVEL.BTD.Common
{
    // Shared BTD-200 protocol values
    public static class Common
    {
        // Command ids the device names in its replies
        public enum CommandNames
        {
            /// <summary>
            /// Shares its value with the transmit packet id, so a reply naming this command can be
            /// compared with the id that was sent.
            /// </summary>
            COMMAND_ID_GET_MODULEINFO = Constants.TX_PACKID_REQMODULE_INFO
        }

        // Reasons carried by a NAK
        public enum NAKtypes
        {
            NAK_TYPE_UNRECOGNISED = Constants.RXACK_BAD_COMMAND
        }

        // Module info entries
        public enum eModuleInfoIDs
        {
            eModIDGPS = (int)ModuleInfo.InfoModuleIDs.UICS     // the entry the server fills from its own assembly
        }
    }
}
