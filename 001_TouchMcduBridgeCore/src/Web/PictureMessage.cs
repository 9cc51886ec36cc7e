/*
 * Turns one screen frame into a single binary picture message: the whole picture, or a cropped
 * rectangle of it, is PNG-encoded and placed after a fixed 16-byte header. Whole and Part both
 * call Message, and Whole passes an area covering the full picture, so on a whole frame the area
 * fields repeat the picture size.
 */
using System.Buffers.Binary;
using TouchMcdu.Bridge.Core.Screen;

namespace TouchMcdu.Bridge.Core.Web;

/// <summary>
/// The Bridge → App picture frame of the Remote Screens profile.
/// </summary>
/// <remarks>
/// Exact wire layout (little-endian — the protocol document's "`UInt16Le`"):
/// <list type="bullet">
/// <item><description>offset 0: <c>0x01</c> = <c>msgType</c></description></item>
/// <item><description>offset 1: the unit number</description></item>
/// <item><description>offset 2: <c>1</c> = whole frame, <c>0</c> = innovation</description></item>
/// <item><description>offset 3: compression — <c>1</c> = PNG, <c>0</c> = raw RGB565BE (the bridge sends PNG only)</description></item>
/// <item><description>offsets 4–15, six Little-Endian <c>UInt16</c>: picture width, picture height, area left, area top, area width, area height</description></item>
/// <item><description>offset 16+: the payload (PNG bytes; on a whole frame the area equals the picture)</description></item>
/// </list>
/// </remarks>
public static class PictureMessage
{
    /// <summary>The fixed header length (16 bytes).</summary>
    public const int HeaderBytes = 16;

    /// <summary>A whole-frame picture message for a unit.</summary>
    public static byte[] Whole(int unit, ScreenFrame picture) =>
        Message(unit, picture, whole: true, area: (0, 0, picture.Width, picture.Height));

    /// <summary>An innovation (area-crop) message — a decoder draws <paramref name="area"/> at that position.</summary>
    public static byte[] Part(int unit, ScreenFrame picture, (int X, int Y, int Width, int Height) area) =>
        Message(unit, picture, whole: false, area: area);

    /// <summary>
    /// The PNG is encoded before the array is allocated because its length sets the message size.
    /// </summary>
    private static byte[] Message(int unit, ScreenFrame picture, bool whole, (int X, int Y, int Width, int Height) area)
    {
        // The innovation is the very rectangle the change report named, so innovation size =
        // rectangle size; the app composites.
        var payload = PngEncoder.Encode(
            whole ? picture : picture.Crop(area.X, area.Y, area.Width, area.Height));
        // Header plus payload, e.g. a 300-byte PNG gives a 316-byte message.
        var message = new byte[HeaderBytes + payload.Length];
        message[0] = 0x01;             // msgType
        // The cast keeps only the low byte, so unit must be 0–255.
        message[1] = (byte)unit;
        message[2] = (byte)(whole ? 1 : 0);   // 1 = whole frame
        message[3] = 1;                        // 1 = PNG
        // Each value is written as a UInt16, so each must lie in 0–65535.
        ReadOnlySpan<int> fields = [
            picture.Width, picture.Height,     // offsets 4–7
            area.X, area.Y, area.Width, area.Height,   // offsets 8–15
        ];
        // Field i lands at offset 4 + 2i, e.g. area.X (i = 2) at bytes 8–9 and area.Height (i = 5)
        // at bytes 14–15.
        for (var i = 0; i < fields.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(4 + 2 * i), (ushort)fields[i]);
        // The PNG starts right after the header, at offset 16.
        payload.CopyTo(message, HeaderBytes);
        return message;
    }
}
