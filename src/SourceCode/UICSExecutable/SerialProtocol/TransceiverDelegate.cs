/*
 * Declares three callback signatures, each taking a byte array by reference.
 */
namespace UICS_Server_Service
    {
    internal delegate void MessageAddDelegate(ref byte[] rxMessage);
    internal delegate void MessageProDelegate(ref byte[] Message);
    internal delegate void SerialDataDelegate(ref byte[] DispBytes);
    }
