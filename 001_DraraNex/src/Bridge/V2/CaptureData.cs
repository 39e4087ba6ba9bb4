/*
 * Supplies the pure steps around a captured image: a random capture id, a SHA-256 digest, base64
 * chunks for transfer, the pixel size read from PNG or JPEG header bytes, and the camera vectors
 * for a named angle. No method keeps state, and only the id depends on anything besides its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DraraNex.Bridge.V2;

/// <summary>
/// Capture ids on the Add-In side, and the few pure computations on captured
/// images: an image's width and height from its own header bytes, and its
/// base64 chunks.
/// </summary>
public static class CaptureData
{
    /// <summary>A fresh id for a capture the Add-In holds: 16 random bytes.</summary>
    public static string NewCaptureId() =>
        "cap-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Returns 64 lowercase hex characters, the same casing as capture ids.
    /// </summary>
    public static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Base64 of <paramref name="bytes"/>, sliced at chunk boundaries. Throws
    /// when the image is empty, larger than 3 MiB, or would need more than 96
    /// chunks.
    /// </summary>
    public static List<string> Chunks(byte[] bytes, int chunkBytes = 32 * 1024)
    {
        // With the default 32 KiB chunks, the 3 MiB cap allows exactly 96 chunks (3,145,728 /
        // 32,768). The count check below can only trip for a smaller chunkBytes.
        if (bytes.Length == 0)
            throw new ArgumentException("an empty image has no chunks");

        if (bytes.Length > 3 * 1024 * 1024)
            throw new ArgumentException(
                $"the image is {bytes.Length} bytes; the limit is {3 * 1024 * 1024}");

        var chunks = new List<string>();

        // Each slice is encoded on its own. Since 32 KiB isn't a multiple of three, every full
        // chunk carries its own padding, so chunks must be decoded one by one, not joined as text.
        for (int at = 0; at < bytes.Length; at += chunkBytes)
            chunks.Add(Convert.ToBase64String(bytes, at, Math.Min(chunkBytes, bytes.Length - at)));

        if (chunks.Count > 96)
            throw new ArgumentException(
                $"{chunks.Count} chunks; the limit is {96}");

        return chunks;
    }

    /// <summary>
    /// Width and height (and format) parsed out of the image's own header.
    /// PNG: IHDR's width and height after the chunk length and type.
    /// JPEG: the first SOFn marker after any fill/RST/TEM padding. A header
    /// that can't be read returns null.
    /// </summary>
    public static (string Format, int WidthPixels, int HeightPixels)? ImageInfo(byte[] b)
    {
        // PNG: width and height are big-endian ints in the IHDR chunk.
        if (b.Length >= 24
            && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A
            && b[12] == 0x49 && b[13] == 0x48 && b[14] == 0x44 && b[15] == 0x52)
        {
            // Example: bytes 00 00 07 80 give a width of 1920.
            int width = (int)(((uint)b[16] << 24) | ((uint)b[17] << 16) | ((uint)b[18] << 8) | b[19]);
            int height = (int)(((uint)b[20] << 24) | ((uint)b[21] << 16) | ((uint)b[22] << 8) | b[23]);

            return ("png", width, height);
        }

        // JPEG: walk markers past the SOI; the first SOFn (0xC0..0xCF,
        // skipping DHT/JPG/DAC) holds height then width, both 16-bit
        // big-endian after the length and the precision byte. Fill (0xFF)
        // is skipped one byte at a time; RST (0xD0..0xD7), TEM (0x01) and
        // SOI (0xD8) have just the two marker bytes. A segment length below
        // 2 returns null.
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
        {
            int at = 2;

            // Keeps every byte an SOF read needs in range; when fewer remain, the loop ends and
            // the method returns null.
            while (at + 9 < b.Length)
            {
                if (b[at] != 0xFF)
                {
                    at += 1;
                    continue;
                }

                byte marker = b[at + 1];

                if (marker == 0xFF)
                {
                    at += 1;
                    continue;
                }

                if (marker is (>= 0xD0 and <= 0xD7) or 0x01 or 0xD8)
                {
                    at += 2;
                    continue;
                }

                int length = ((int)b[at + 2] << 8) | b[at + 3];

                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                {
                    // Example: 04 38 then 07 80 read as 1080 high and 1920 wide.
                    int height = ((int)b[at + 5] << 8) | b[at + 6];
                    int width = ((int)b[at + 7] << 8) | b[at + 8];
                    return ("jpeg", width, height);
                }

                if (length < 2)
                    return null;

                // The length counts its own two bytes but not the marker, so a length of 16 at
                // offset 2 puts the next marker at offset 20.
                at += 2 + length;
            }
        }

        return null;
    }

    /// <summary>
    /// The unit view direction and unit up direction for one of the fixed
    /// angles.
    /// </summary>
    /// <param name="angle">One of the fixed angles; anything else throws.</param>
    /// <returns><c>(eye_direction, up_direction)</c>, both unit length.</returns>
    public static (double[] EyeDirection, double[] UpDirection) Orientation(string angle)
    {
        // Each entry is the opposite of the view direction; "iso_ne" gives an eye of about
        // (-0.577, -0.577, -0.577).
        double[] source = angle switch
        {
            "iso_ne" => [1, 1, 1],
            "iso_nw" => [-1, 1, 1],
            "iso_se" => [1, -1, 1],
            "iso_sw" => [-1, -1, 1],
            "top" => [0, 0, 1],
            "front" => [0, -1, 0],
            "back" => [0, 1, 0],
            "left" => [-1, 0, 0],
            "right" => [1, 0, 0],
            _ => throw new ArgumentException($"unknown angle {angle}"),
        };

        double[] eye = Normalize([-source[0], -source[1], -source[2]]);

        // Looking straight down, eye is parallel to world Z and the projection below would have
        // zero length, so up is fixed to +Y.
        if (angle == "top")
            return (eye, [0, 1, 0]);

        // up = unit(world_z - (world_z·eye)·eye)
        double wz = eye[2];
        // Example for iso_ne: wz ≈ -0.577 and upRaw = (-1/3, -1/3, 2/3), which normalizes to about
        // (-0.408, -0.408, 0.816). For front, upRaw is simply (0, 0, 1).
        double[] upRaw = [-wz * eye[0], -wz * eye[1], 1 - wz * eye[2]];
        return (eye, Normalize(upRaw));
    }

    private static double[] Normalize(double[] v)
    {
        // Every vector passed in has nonzero length: the table entries, and upRaw for every angle
        // except top.
        double length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        return [v[0] / length, v[1] / length, v[2] / length];
    }
}
