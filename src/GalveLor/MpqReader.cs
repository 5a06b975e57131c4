using System;
using System.IO;
using System.IO.Compression;

namespace GalveLor;

/// <summary>
/// Reads files from a format version 0 MPQ archive, as the 1.12.1 client keeps its data: hash and
/// block tables, zlib-compressed or stored sectors, single-unit and encrypted files.
/// </summary>
internal sealed class MpqReader : IDisposable
{
    internal const uint HeaderMagic = 0x1A51504D; // "MPQ\x1A"
    internal const uint FileCompress = 0x00000200;
    internal const uint FileEncrypted = 0x00010000;
    internal const uint FileFixKey = 0x00020000;
    internal const uint FileSingleUnit = 0x01000000;
    internal const uint FileSectorCrc = 0x04000000;
    internal const uint FileExists = 0x80000000;
    internal const byte ZlibMask = 0x02;
    internal const uint EmptySlot = 0xFFFFFFFF;

    private readonly FileStream m_stream;
    private readonly long m_archiveStart;
    private readonly int m_sectorSize;
    // Hash entries are four words each: name A, name B, locale and platform, block index.
    private readonly uint[] m_hashTable;
    // Block entries are four words each: position, stored size, size, flags.
    private readonly uint[] m_blockTable;

    public MpqReader(string path)
    {
        m_stream = File.OpenRead(path);
        try
        {
            var reader = new BinaryReader(m_stream);
            m_archiveStart = FindHeader(reader);
            m_stream.Position = m_archiveStart + 8;
            reader.ReadUInt32(); // archive size
            reader.ReadUInt16(); // format version
            m_sectorSize = 512 << reader.ReadUInt16();
            uint hashPos = reader.ReadUInt32();
            uint blockPos = reader.ReadUInt32();
            uint hashCount = reader.ReadUInt32();
            uint blockCount = reader.ReadUInt32();
            // The lookup masks the hash by the table size, which only works for a power of two.
            if (hashCount == 0 || (hashCount & (hashCount - 1)) != 0 || m_sectorSize <= 0)
                throw new InvalidDataException($"{path}: not a readable MPQ header.");
            m_hashTable = ReadTable(reader, hashPos, hashCount, MpqCrypt.Hash("(hash table)", 3));
            m_blockTable = ReadTable(reader, blockPos, blockCount, MpqCrypt.Hash("(block table)", 3));
        }
        catch
        {
            m_stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The header sits at the start or, after a prefix, at a multiple of 512 bytes.
    /// </summary>
    private static long FindHeader(BinaryReader reader)
    {
        Stream stream = reader.BaseStream;
        for (long at = 0; at + 32 <= stream.Length; at += 512)
        {
            stream.Position = at;
            if (reader.ReadUInt32() == HeaderMagic)
                return at;
        }
        throw new InvalidDataException("No MPQ header found.");
    }

    private uint[] ReadTable(BinaryReader reader, uint position, uint entries, uint key)
    {
        long start = m_archiveStart + position;
        if (start + entries * 16L > m_stream.Length)
            throw new InvalidDataException("An MPQ table runs past the end of the archive.");
        m_stream.Position = start;
        var table = new uint[entries * 4];
        for (int i = 0; i < table.Length; i++)
            table[i] = reader.ReadUInt32();
        MpqCrypt.Decrypt(table, key);
        return table;
    }

    /// <summary>The file's bytes, or null when the archive lacks it.</summary>
    public byte[]? Read(string name)
    {
        int block = FindBlock(name);
        if (block < 0)
            return null;
        uint position = m_blockTable[block * 4];
        uint storedSize = m_blockTable[block * 4 + 1];
        int size = (int)m_blockTable[block * 4 + 2];
        uint flags = m_blockTable[block * 4 + 3];
        if ((flags & FileExists) == 0)
            return null;
        long start = m_archiveStart + position;
        if (start + storedSize > m_stream.Length || size < 0)
            throw new InvalidDataException($"{name}: stored past the end of the archive.");

        bool encrypted = (flags & FileEncrypted) != 0;
        uint key = 0;
        if (encrypted)
        {
            key = MpqCrypt.Hash(MpqPath.FileName(name), 3);
            if ((flags & FileFixKey) != 0)
                key = (key + position) ^ (uint)size;
        }

        if ((flags & FileSingleUnit) != 0)
        {
            byte[] stored = ReadAt(start, (int)storedSize);
            if (encrypted)
                Decrypt(stored, key);
            return stored.Length < size ? Decompress(stored, size) : stored;
        }

        var result = new byte[size];
        int sectors = (size + m_sectorSize - 1) / m_sectorSize;
        if ((flags & FileCompress) == 0)
        {
            // Stored sectors follow each other with no offset table.
            for (int i = 0; i < sectors; i++)
            {
                int length = Math.Min(m_sectorSize, size - i * m_sectorSize);
                byte[] sector = ReadAt(start + (long)i * m_sectorSize, length);
                if (encrypted)
                    Decrypt(sector, key + (uint)i);
                Buffer.BlockCopy(sector, 0, result, i * m_sectorSize, length);
            }
            return result;
        }

        // Compressed files start with the sector offsets, one more than the sectors (and one more
        // again when sector checksums follow), relative to the file's start.
        int offsetCount = sectors + 1 + ((flags & FileSectorCrc) != 0 ? 1 : 0);
        byte[] offsetBytes = ReadAt(start, offsetCount * 4);
        if (encrypted)
            Decrypt(offsetBytes, key - 1);
        var offsets = new uint[offsetCount];
        Buffer.BlockCopy(offsetBytes, 0, offsets, 0, offsetBytes.Length);
        for (int i = 0; i < sectors; i++)
        {
            int length = Math.Min(m_sectorSize, size - i * m_sectorSize);
            if (offsets[i + 1] < offsets[i] || offsets[i + 1] > storedSize)
                throw new InvalidDataException($"{name}: damaged sector offsets.");
            byte[] sector = ReadAt(start + offsets[i], (int)(offsets[i + 1] - offsets[i]));
            if (encrypted)
                Decrypt(sector, key + (uint)i);
            // A sector that would not shrink is stored as it is.
            byte[] plain = sector.Length < length ? Decompress(sector, length) : sector;
            if (plain.Length != length)
                throw new InvalidDataException($"{name}: a sector has the wrong size.");
            Buffer.BlockCopy(plain, 0, result, i * m_sectorSize, length);
        }
        return result;
    }

    /// <summary>The block index of <paramref name="name"/>, or -1.</summary>
    private int FindBlock(string name)
    {
        uint mask = (uint)(m_hashTable.Length / 4) - 1;
        uint index = MpqCrypt.Hash(name, 0) & mask;
        uint nameA = MpqCrypt.Hash(name, 1);
        uint nameB = MpqCrypt.Hash(name, 2);
        // Probing walks on from the hashed slot and ends at a never-used slot; deleted slots
        // (0xFFFFFFFE) are passed over.
        for (uint step = 0; step <= mask; step++)
        {
            int slot = (int)((index + step) & mask) * 4;
            uint block = m_hashTable[slot + 3];
            if (block == EmptySlot)
                return -1;
            if (m_hashTable[slot] == nameA && m_hashTable[slot + 1] == nameB && block < m_blockTable.Length / 4)
                return (int)block;
        }
        return -1;
    }

    private byte[] ReadAt(long position, int length)
    {
        m_stream.Position = position;
        var buffer = new byte[length];
        m_stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>Decrypts whole words in place; trailing bytes past the last word are stored plain.</summary>
    private static void Decrypt(byte[] data, uint key)
    {
        var words = new uint[data.Length / 4];
        Buffer.BlockCopy(data, 0, words, 0, words.Length * 4);
        MpqCrypt.Decrypt(words, key);
        Buffer.BlockCopy(words, 0, data, 0, words.Length * 4);
    }

    /// <summary>A compressed unit: its first byte says how; only zlib is used by the client's data.</summary>
    private static byte[] Decompress(byte[] unit, int size)
    {
        if (unit.Length == 0 || unit[0] != ZlibMask)
            throw new InvalidDataException($"Unsupported MPQ compression 0x{(unit.Length == 0 ? 0 : unit[0]):X2}.");
        var result = new byte[size];
        using var zlib = new ZLibStream(new MemoryStream(unit, 1, unit.Length - 1), CompressionMode.Decompress);
        // A short stream throws EndOfStreamException, an IOException.
        zlib.ReadExactly(result);
        return result;
    }

    public void Dispose() => m_stream.Dispose();
}
