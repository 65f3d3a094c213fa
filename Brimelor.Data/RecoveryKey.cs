using System.Security.Cryptography;

namespace Brimelor.Data;

/// <summary>
/// The recovery key's form: <see cref="RawLength"/> random bytes (160 bits) shown as 32
/// characters in Crockford base32 — uppercase, no I/L/O/U, so it survives being written down
/// <see cref="TryParse"/> treats ASCII hyphens and whitespace as decoration, folds
/// I/L to 1 and O to 0, and decodes a key that was typed in any case along the way.
/// </summary>
internal static class RecoveryKey
{
    /// <summary>Key length in raw bytes.</summary>
    internal const int RawLength = 20;

    /// <summary>
    /// 20 bytes are 160 bits, exactly 32 five-bit symbols, so there is no padding and no leftover
    /// bit.
    /// </summary>
    private const int SymbolCount = 32;
    private const int GroupSize = 4;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Format <paramref name="raw"/> bytes as the group-hyphenated base32 string.</summary>
    internal static string Format(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != RawLength)
        {
            throw new ArgumentException($"Recovery key must be {RawLength} bytes.", nameof(raw));
        }

        // 32 symbols in groups of 4 make 8 groups and 7 hyphens, 39 characters in all.
        var characters = new char[SymbolCount + (SymbolCount / GroupSize) - 1];
        try
        {
            var buffer = 0;
            var bits = 0;
            var symbols = 0;
            var length = 0;
            foreach (var value in raw)
            {
                // At most 12 bits are pending (under 5 left over plus 8 new), so keeping the low
                // 16 loses nothing.
                buffer = ((buffer << 8) | value) & 0xFFFF;
                bits += 8;
                while (bits >= 5)
                {
                    // A hyphen goes before every fourth symbol after the first, never at either
                    // end.
                    if (symbols > 0 && symbols % GroupSize == 0)
                    {
                        characters[length++] = '-';
                    }

                    characters[length++] = Alphabet[(buffer >> (bits - 5)) & 31];
                    symbols++;
                    bits -= 5;
                }
            }

            return new string(characters);
        }
        finally
        {
            // new string copied the characters, so wiping the working array leaves the result
            // intact.
            Array.Clear(characters);
        }
    }

    /// <summary>Parse a key into <paramref name="raw"/>; <c>false</c> for a wrong length or symbol.</summary>
    internal static bool TryParse(string text, Span<byte> raw)
    {
        if (raw.Length != RawLength)
        {
            throw new ArgumentException($"Recovery key buffer must be {RawLength} bytes.", nameof(raw));
        }

        var buffer = 0;
        var bits = 0;
        var symbols = 0;
        var length = 0;
        foreach (var character in text)
        {
            if (character == '-' || char.IsWhiteSpace(character))
            {
                continue;
            }

            var value = SymbolValue(character);
            // Stopping at a 33rd symbol keeps the writes within raw's 20 bytes.
            if (value < 0 || symbols == SymbolCount)
            {
                // On failure raw is left zeroed, not half-filled.
                raw.Clear();
                return false;
            }

            symbols++;
            buffer = ((buffer << 5) | value) & 0xFFFF;
            bits += 5;
            // Pending bits stay at 12 or fewer, so one symbol yields at most one byte.
            if (bits >= 8)
            {
                raw[length++] = (byte)(buffer >> (bits - 8));
                bits -= 8;
            }
        }

        // Exactly 32 symbols give 160 bits, which fill the 20 bytes exactly.
        if (symbols != SymbolCount)
        {
            raw.Clear();
            return false;
        }

        return true;
    }

    /// <summary>Generate a fresh key from the operating system's CSPRNG.</summary>
    internal static byte[] Generate() => RandomNumberGenerator.GetBytes(RawLength);

    // I/L read as 1, O as 0; anything outside the Crockford alphabet otherwise is not part of a key.
    private static int SymbolValue(char c)
    {
        // Only ASCII letters are folded to upper case.
        if (c is >= 'a' and <= 'z')
        {
            c = (char)(c - 32);
        }

        c = c switch
        {
            'I' or 'L' => '1',
            'O' => '0',
            _ => c,
        };

        // Non-ASCII input is rejected here. IndexOf then gives -1 for U and anything else outside
        // the alphabet.
        if (c >= 128)
        {
            return -1;
        }

        return Alphabet.IndexOf(c, StringComparison.Ordinal);
    }
}
