/*
 * Encodes values into protocol bytes: strings as ISO-8859-1 (one byte per character), multi-byte
 * integers in big-endian order whatever the host's byte order, and heating-time phases as single
 * bytes. The AppendBytes extensions return the same list, so they can be chained to build a
 * payload in wire order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Extensions;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder;

internal static class MessageBuilderUtil
{
    /// <summary>
    /// ISO-8859-1 maps each character to exactly one byte, so a string's encoded length equals its
    /// character count.
    /// </summary>
    private static readonly Encoding Encoding = Encoding.GetEncoding("ISO-8859-1");

    public static byte[] EncodeString(string value) => Encoding.GetBytes(value);

    /// <summary>
    /// On a little-endian host, reverses the array produced by BitConverter.GetBytes in place,
    /// making it big-endian. For example, ushort 0x1234 becomes {0x34,0x12} and is then reversed to
    /// {0x12,0x34}. Single-byte arrays are returned as they are.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte[] RespectByteOrder(this byte[] bytes)
    {
        if (bytes.Length == 1 || !BitConverter.IsLittleEndian)
            return bytes;

        Array.Reverse(bytes);
        return bytes;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ushort RespectByteOrder(ushort data)
    {
        if (!BitConverter.IsLittleEndian)
            return data;
        var bytes = BitConverter.GetBytes(data);
        Array.Reverse(bytes);
        return BitConverter.ToUInt16(bytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint RespectByteOrder(uint data)
    {
        if (!BitConverter.IsLittleEndian)
            return data;
        var bytes = BitConverter.GetBytes(data);
        Array.Reverse(bytes);
        return BitConverter.ToUInt32(bytes);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, byte value)
    {
        payload.Add(value);
        return payload;
    }

    /// <summary>
    /// Signed values are written in two's complement: short -1 appends 0xFF,0xFF, and int -1
    /// appends four 0xFF bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, short value)
    {
        payload.AddRange(BitConverter.GetBytes(value).RespectByteOrder());
        return payload;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, ushort value)
    {
        payload.AddRange(BitConverter.GetBytes(value).RespectByteOrder());
        return payload;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, int value)
    {
        payload.AddRange(BitConverter.GetBytes(value).RespectByteOrder());
        return payload;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, uint value)
    {
        payload.AddRange(BitConverter.GetBytes(value).RespectByteOrder());
        return payload;
    }

    /// <summary>
    /// Only the encoded characters are appended, with no length prefix or terminator, so the
    /// receiver must know the field length some other way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static List<byte> AppendBytes(this List<byte> payload, string value)
    {
        payload.AddRange(Encoding.GetBytes(value));
        return payload;
    }

    /// <summary>
    /// Packs a phase into a byte as hours*10 plus tens of minutes, dropping the last digit of the
    /// minutes. For example, start 465 min (07:45) gives 7*10+4 = 74, and 07:49 also gives 74.
    /// 24:00 gives 240.
    /// </summary>
    public static void ConvertFromHeatingTime(HeatingTimePhase time, out byte start, out byte end)
    {
        if (!time.IsEnabled)
        {
            // 241 is just above HEATING_TIME_PHASE_MAX_VALUE (240), a value meant to read as "not
            // configured" rather than as a time.
            start = 241;
            end = 241;
            return;
        }

        var startHours = time.StartTotalMinutes / 60;
        var startMinutes = time.StartTotalMinutes % 60;

        var endHours = time.EndTotalMinutes / 60;
        var endMinutes = time.EndTotalMinutes % 60;

        // Convert.ToByte throws OverflowException if the packed value is above 255 or negative,
        // for example an end of 26:00 (1560 min) gives 260.
        start = Convert.ToByte(startHours * 10 + startMinutes / 10);
        end = Convert.ToByte(endHours * 10 + endMinutes / 10);
    }
}
