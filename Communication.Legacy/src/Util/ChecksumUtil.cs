/*
 * Computes a one-byte checksum over a frame, starting from zero and folding in each byte.
 */
namespace Communication.Legacy.Util;

internal static class ChecksumUtil
{
    public static byte UpdateCrc(byte oldCrc, byte newByte)
    {
        // The shift widens to int and the cast drops bit 8. For example, old 0 and new 0x81 give
        // 0x183, which becomes 0x83.
        return (byte)(oldCrc ^ newByte ^ (newByte << 1));
    }

    public static byte CalculateCrc(IReadOnlyList<byte> frame)
    {
        // An empty frame returns 0.
        byte crcValue = 0;
        for (int i = 0; i < frame.Count; i++)
        {
            crcValue = UpdateCrc(crcValue, frame[i]);
        }

        return crcValue;
    }
}
