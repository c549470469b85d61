/*
 * Declares three delegate types, each taking a byte array by reference.
 */
namespace LW_Server {
    delegate void MessageAddDelegate(ref byte[] rxMessage);

    delegate void MessageProDelegate(ref byte[] Message);

    delegate void SerialDataDelegate(ref byte[] DispBytes);
}
