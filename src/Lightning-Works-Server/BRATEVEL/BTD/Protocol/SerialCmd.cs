namespace BRATEVEL.BTD.Protocol
{
    // Serial command ids the server sends (values from Constants.cs)
    public enum eSerialCmd
    {
        F_GetStatusResponse = Constants.TX_PACKID_MODULESTATUS,
        F_GetStatus = Constants.TX_PACKID_REQSYSSTATUS,
        F_ConfigureRequest = Constants.TX_PACKID_REQSYSCONFIG,
        F_StartSampling = Constants.TX_PACKID_STARTSAMPLING,
        F_GetModule = Constants.TX_PACKID_REQMODULE_INFO,
        F_GetModuleInfoResponse = Constants.TX_PACKID_MODULE_INFO,
        /// <summary>
        /// Takes its value from the receive id set, while F_GetModule uses the transmit id of the
        /// same request.
        /// </summary>
        F_GetModuleInfoRequest = Constants.RX_PACKID_REQMODULE_INFO
    }

    // Operating modes of the detector as the server reports them
    public enum ePrimaryState
    {
        Disconnected = 10       // the mode InitBTDConfig gives before any detector is connected
    }
}
