/*
 * Packs a set of named files into one MPQ archive on disk. Write adds a generated (listfile),
 * leaves room for the 32-byte header, and then writes each file's sectors through WriteSectors and
 * Compress. As it goes, it records each file's place and sizes in the block table and its name in
 * the hash table through AddHash. Both tables follow the file data, encrypted by WriteTable, and
 * the header goes in last because it holds their positions and the archive's size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GalveLor;

/// <summary>
/// Writes a format version 0 MPQ archive the client reads: zlib per sector, encrypted hash and
/// block tables, and a (listfile) naming the files.
/// </summary>
internal static class MpqWriter
{
    // 512 << 3 = 4096-byte sectors, as the client's own archives use.
    private const ushort SectorShift = 3;
    private const int SectorSize = 512 << SectorShift;
    private const int HeaderSize = 32;

    public static void Write(string path, IDictionary<string, byte[]> files)
    {
        // Copying the entries leaves the caller's dictionary unchanged when the listfile is added.
        // The listfile names each given file on its own CRLF-ended line, but does not name itself.
        var entries = new List<KeyValuePair<string, byte[]>>(files);
        entries.Add(new("(listfile)", Encoding.ASCII.GetBytes(string.Join("\r\n", files.Keys) + "\r\n")));

        // Twice as many slots as files keeps the probing short; the lookup needs a power of two.
        uint hashCount = 16;
        // With 6 entries, 16 slots already cover 12. With 10 entries the count doubles once, to
        // 32. At least half the slots stay empty, so the probe in AddHash always ends.
        while (hashCount < entries.Count * 2)
            hashCount *= 2;
        var hashTable = new uint[hashCount * 4];
        Array.Fill(hashTable, MpqReader.EmptySlot);
        var blockTable = new uint[entries.Count * 4];

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);
        // Skips over the header's bytes, since the header can only be written once the table
        // positions are known.
        stream.Position = HeaderSize;
        for (int block = 0; block < entries.Count; block++)
        {
            (string name, byte[] data) = entries[block];
            uint position = (uint)stream.Position;
            WriteSectors(writer, data);
            blockTable[block * 4] = position;
            // The compressed size counts the sector offset table as well as every sector as
            // written.
            blockTable[block * 4 + 1] = (uint)stream.Position - position;
            blockTable[block * 4 + 2] = (uint)data.Length;
            blockTable[block * 4 + 3] = MpqReader.FileExists | MpqReader.FileCompress;
            AddHash(hashTable, hashCount, name, (uint)block);
        }

        uint hashPos = (uint)stream.Position;
        WriteTable(writer, hashTable, MpqCrypt.Hash("(hash table)", 3));
        uint blockPos = (uint)stream.Position;
        WriteTable(writer, blockTable, MpqCrypt.Hash("(block table)", 3));

        uint archiveSize = (uint)stream.Position;
        stream.Position = 0;
        // The version 0 header fields, in order. SectorShift is a ushort, so it takes two bytes.
        writer.Write(MpqReader.HeaderMagic);
        writer.Write((uint)HeaderSize);
        writer.Write(archiveSize);
        writer.Write((ushort)0); // format version
        writer.Write(SectorShift);
        writer.Write(hashPos);
        writer.Write(blockPos);
        writer.Write(hashCount);
        writer.Write((uint)entries.Count);
    }

    /// <summary>The sector offsets, then each sector zlib-compressed, or stored when that is no smaller.</summary>
    private static void WriteSectors(BinaryWriter writer, byte[] data)
    {
        // A file of 10000 bytes gives 3 sectors (4096, 4096 and 1808 bytes) and 4 offsets, the
        // first of which is 16, the offset table's own size. An empty file gets no sectors and a
        // single offset of 4.
        int sectors = (data.Length + SectorSize - 1) / SectorSize;
        var stored = new List<byte[]>(sectors);
        var offsets = new uint[sectors + 1];
        offsets[0] = (uint)(offsets.Length * 4);
        for (int i = 0; i < sectors; i++)
        {
            int start = i * SectorSize;
            int length = Math.Min(SectorSize, data.Length - start);
            byte[] packed = Compress(data, start, length);
            // A stored sector is exactly its uncompressed length, which MPQ readers take to mean
            // it is not compressed. A compressed sector is always kept shorter than that.
            if (packed.Length >= length)
                packed = data[start..(start + length)];
            stored.Add(packed);
            offsets[i + 1] = offsets[i] + (uint)packed.Length;
        }
        foreach (uint offset in offsets)
            writer.Write(offset);
        foreach (byte[] sector in stored)
            writer.Write(sector);
    }

    private static byte[] Compress(byte[] data, int start, int length)
    {
        using var packed = new MemoryStream();
        packed.WriteByte(MpqReader.ZlibMask);
        // The inner using block disposes the zlib stream before ToArray, which flushes its final
        // block. leaveOpen keeps the memory stream usable afterwards.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data, start, length);
        return packed.ToArray();
    }

    /// <summary>Names are hashed without case; a name given twice keeps its last block.</summary>
    private static void AddHash(uint[] hashTable, uint hashCount, string name, uint block)
    {
        uint nameA = MpqCrypt.Hash(name, 1);
        uint nameB = MpqCrypt.Hash(name, 2);
        uint index = MpqCrypt.Hash(name, 0) & (hashCount - 1);
        // The probe moves on while the slot holds a different name. The mask wraps the index back
        // to 0, which works only because hashCount is a power of two.
        while (hashTable[index * 4 + 3] != MpqReader.EmptySlot
               && (hashTable[index * 4] != nameA || hashTable[index * 4 + 1] != nameB))
            index = (index + 1) & (hashCount - 1);
        hashTable[index * 4] = nameA;
        hashTable[index * 4 + 1] = nameB;
        hashTable[index * 4 + 2] = 0; // neutral locale, platform 0
        hashTable[index * 4 + 3] = block;
    }

    private static void WriteTable(BinaryWriter writer, uint[] table, uint key)
    {
        MpqCrypt.Encrypt(table, key);
        foreach (uint word in table)
            writer.Write(word);
    }
}
