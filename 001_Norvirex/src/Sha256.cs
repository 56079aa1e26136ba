/*
 * Hashes bytes with SHA-256 and encodes bytes as unpadded URL-safe base64 or lowercase hex.
 */
using System;
using System.Security.Cryptography;

namespace Norvirex;

public static class Sha256
{
    public static byte[] digest(byte[] data) => SHA256.HashData(data);

    /// <summary>
    /// Swaps + and / for - and _ and drops the = padding, so bytes 0xFB 0xFF give "-_8".
    /// </summary>
    public static string base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace("+", "-").Replace("/", "_").Replace("=", "");

    public static string hex(byte[] data) => Convert.ToHexStringLower(data);
}
