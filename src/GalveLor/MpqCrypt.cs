namespace GalveLor;

/// <summary>MPQ name hashing and table encryption.</summary>
internal static class MpqCrypt
{
    /// <summary>
    /// Fills 0x500 entries in five 256-entry blocks. Hash uses blocks 0 to 3 by hash type, and
    /// Decrypt/Encrypt use block 4 at 0x400.
    /// </summary>
    private static uint[] BuildTable()
    {
        var table = new uint[0x500];
        uint seed = 0x00100001;
        for (uint index = 0; index < 0x100; index++)
        {
            uint i = index;
            // i strides by 0x100, so each index fills one slot in every block before the next
            // index. The shared seed makes this fill order part of the values.
            for (int j = 0; j < 5; j++, i += 0x100)
            {
                seed = (seed * 125 + 3) % 0x2AAAAB;
                uint high = (seed & 0xFFFF) << 16;
                seed = (seed * 125 + 3) % 0x2AAAAB;
                // Each entry is two successive generator steps: the first step's low 16 bits
                // become the high half, the second's the low half.
                table[i] = high | (seed & 0xFFFF);
            }
        }
        return table;
    }

    private static readonly uint[] Table = BuildTable();

    /// <summary>Hash types: 0 = table index, 1 = name A, 2 = name B, 3 = encryption key.</summary>
    public static uint Hash(string name, uint hashType)
    {
        // Normalised: forward slashes become back slashes and the
        // letters are upper case.
        uint seed1 = 0x7FED7FED;
        uint seed2 = 0xEEEEEEEE;
        string normalised = name.Replace('/', '\\').ToUpperInvariant();
        foreach (char c in normalised)
        {
            seed1 = Table[(hashType << 8) + c] ^ (seed1 + seed2);
            seed2 = c + seed1 + seed2 + (seed2 << 5) + 3;
        }
        return seed1;
    }

    public static void Decrypt(uint[] data, uint key)
    {
        uint seed = 0xEEEEEEEE;
        for (int i = 0; i < data.Length; i++)
        {
            seed += Table[0x400 + (key & 0xFF)];
            uint plain = data[i] ^ (key + seed);
            // The key changes after every word, so words must be processed from the start of the
            // block.
            key = ((~key << 21) + 0x11111111) | (key >> 11);
            seed = plain + seed + (seed << 5) + 3;
            data[i] = plain;
        }
    }

    public static void Encrypt(uint[] data, uint key)
    {
        uint seed = 0xEEEEEEEE;
        for (int i = 0; i < data.Length; i++)
        {
            seed += Table[0x400 + (key & 0xFF)];
            uint plain = data[i];
            data[i] = plain ^ (key + seed);
            key = ((~key << 21) + 0x11111111) | (key >> 11);
            // The seed advances with the plain word, as in Decrypt, so the two stay inverse.
            seed = plain + seed + (seed << 5) + 3;
        }
    }
}
