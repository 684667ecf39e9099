using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Cydetra.Core;

/// <summary>
/// Offline recovery codes.
/// A code is a pure function of (secret, counter, minutes); minutes is the chosen extension length.
/// The device remembers the last accepted counter and searches Window steps ahead. The counter
/// only ever moves forward, so every code works exactly once (the anti-replay is the counter itself).
/// </summary>
public static class OfflineCodes {
    public static readonly int[] AllowedMinutes = [15, 30, 60];
    public const int Window = 20;

    /// <summary>6 digits for (secret, counter) at the given step.</summary>
    public static string Compute(byte[] secret, long counter, int minutes) {
        // Minutes are part of the message, so the same counter gives a different code for 15, 30
        // and 60.
        var msg = Encoding.ASCII.GetBytes($"{counter}:{minutes}");
        var h = HMACSHA256.HashData(secret, msg);
        // First four hash bytes as a big-endian number, reduced to six digits; leading zeros are
        // kept by "D6".
        var v = BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(0, 4)) % 1_000_000;
        return v.ToString("D6");
    }

    /// <summary>
    /// Finds (counter, minutes) for the code among steps (lastUsed, lastUsed+window].
    /// Returns null if there is no match — wrong code, already-used code, or foreign secret.
    /// </summary>
    public static (long Counter, int Minutes)? Find(
        byte[] secret, string code, long lastUsed, int window = Window) {
        // Spaces and dashes are dropped so "123-456" and "123 456" both match; null is treated as
        // empty.
        var digits = new string((code ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (digits.Length != 6 || !digits.All(char.IsAsciiDigit)) return null;
        var expected = Encoding.ASCII.GetBytes(digits);
        // Steps at or below lastUsed are never searched, so an accepted code fails once the caller
        // stores its counter; at most window × 3 codes are tried.
        for (long c = lastUsed + 1; c <= lastUsed + window; c++)
            foreach (var m in AllowedMinutes)
                if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Compute(secret, c, m)), expected))
                    return (c, m);
        return null;
    }
}
