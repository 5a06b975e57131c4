/*
 * Round-trips archives through MpqWriter and MpqReader, hand-builds an archive with one encrypted,
 * compressed entry using MpqCrypt to test decryption, and checks that damaged headers are
 * rejected. Each test works in its own temporary folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Text;
using GalveLor;
using Xunit;

namespace ElvoBex.Tests;

public sealed class MpqTests : IDisposable
{
    private readonly string m_dir = Directory.CreateTempSubdirectory("mpq-").FullName;

    public void Dispose() => Directory.Delete(m_dir, true);

    [Fact]
    public void ReaderReadsBackWhatWriterWrote()
    {
        // Several 4096-byte sectors, some that shrink under zlib and some that don't.
        var random = new Random(5);
        // 4096 * 3 + 100 = 12388 bytes, so four sectors. Only the first 5000 bytes are random, so
        // sector one stays incompressible and the zero-filled rest shrinks.
        byte[] big = new byte[4096 * 3 + 100];
        random.NextBytes(big.AsSpan(0, 5000));
        string path = Path.Combine(m_dir, "a.MPQ");
        MpqWriter.Write(path, new Dictionary<string, byte[]>
        {
            [@"DBFilesClient\Spell.dbc"] = big,
            [@"Fonts\small.txt"] = Encoding.ASCII.GetBytes("hi"),
        });

        using var reader = new MpqReader(path);
        // The name was stored with different capitals, so lookup must ignore case.
        Assert.Equal(big, reader.Read(@"dbfilesclient\SPELL.DBC"));
        Assert.Equal("hi"u8.ToArray(), reader.Read("Fonts/small.txt"));
        // A missing name yields null, not an exception.
        Assert.Null(reader.Read(@"Fonts\missing.txt"));
        // The writer adds a (listfile) entry that names the stored files.
        Assert.Contains(@"Fonts\small.txt", Encoding.ASCII.GetString(reader.Read("(listfile)")!));
    }

    [Fact]
    public void ReaderReadsEncryptedCompressedEntry()
    {
        const string name = @"Interface\secret.lua";
        byte[] plain = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("secret text ", 40)));
        using var packed = new MemoryStream();
        // The byte ahead of the zlib stream tells the reader which compression to undo.
        packed.WriteByte(0x02);
        // leaveOpen keeps packed usable after this block. The block must end before ToArray so the
        // zlib stream is flushed into packed.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            zlib.Write(plain);
        byte[] sector = packed.ToArray();

        // Header (32 bytes), then the file at 32: two sector offsets and one sector.
        const uint filePos = 32;
        // The key starts from the hash of the bare file name without its folder. It is then offset
        // by filePos and mixed with the unpacked length.
        uint key = (MpqCrypt.Hash("secret.lua", 3) + filePos) ^ (uint)plain.Length;
        // The single sector starts right after this 8-byte table and ends at storedSize. The table
        // is encrypted with key - 1 and the sector with key itself.
        uint[] offsets = [8, 8 + (uint)sector.Length];
        MpqCrypt.Encrypt(offsets, key - 1);
        byte[] body = Encrypted(sector, key);
        uint storedSize = 8 + (uint)sector.Length;
        uint[] hash = new uint[16 * 4];
        Array.Fill(hash, 0xFFFFFFFF);
        // The low four bits of the type-0 hash pick one of the 16 slots. That slot holds the two
        // name hashes, then two zero words, the last being block index 0. Every other slot stays
        // 0xFFFFFFFF.
        uint slot = MpqCrypt.Hash(name, 0) & 15;
        (hash[slot * 4], hash[slot * 4 + 1], hash[slot * 4 + 2], hash[slot * 4 + 3]) = (MpqCrypt.Hash(name, 1), MpqCrypt.Hash(name, 2), 0, 0);
        MpqCrypt.Encrypt(hash, MpqCrypt.Hash("(hash table)", 3));
        // Exists, compressed, encrypted with the adjusted key.
        uint[] block = [filePos, storedSize, (uint)plain.Length, 0x80030200];
        MpqCrypt.Encrypt(block, MpqCrypt.Hash("(block table)", 3));

        string path = Path.Combine(m_dir, "e.MPQ");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            uint hashPos = filePos + storedSize;
            // Header words: magic, header size 32, archive size (hashPos plus 16 hash entries of
            // 16 bytes plus one 16-byte block entry), a word with 3 in its upper half, the hash
            // table offset, the block table offset, 16 hash entries and 1 block entry.
            foreach (uint word in new uint[] { 0x1A51504D, 32, hashPos + 16 * 16 + 16, 3 << 16, hashPos, hashPos + 16 * 16, 16, 1 })
                writer.Write(word);
            foreach (uint word in offsets) writer.Write(word);
            writer.Write(body);
            foreach (uint word in hash) writer.Write(word);
            foreach (uint word in block) writer.Write(word);
        }

        using var reader = new MpqReader(path);
        Assert.Equal(plain, reader.Read(name));
    }

    /// <summary>
    /// Only whole 4-byte words are encrypted. Any tail of 1 to 3 bytes keeps its plain value from
    /// the clone.
    /// </summary>
    private static byte[] Encrypted(byte[] data, uint key)
    {
        var words = new uint[data.Length / 4];
        Buffer.BlockCopy(data, 0, words, 0, words.Length * 4);
        MpqCrypt.Encrypt(words, key);
        byte[] result = (byte[])data.Clone();
        Buffer.BlockCopy(words, 0, result, 0, words.Length * 4);
        return result;
    }

    [Fact]
    public void DamagedHeaderThrowsInvalidData()
    {
        string path = Path.Combine(m_dir, "d.MPQ");
        MpqWriter.Write(path, new Dictionary<string, byte[]> { ["a"] = [1, 2, 3] });
        byte[] bytes = File.ReadAllBytes(path);

        bytes[0] = (byte)'X'; // no magic anywhere
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new MpqReader(path));

        bytes[0] = (byte)'M';
        // Offset 16 is the fifth header word, the same slot that holds hashPos in the hand-built
        // header.
        BitConverter.TryWriteBytes(bytes.AsSpan(16), 0x7FFFFFF0u); // hash table past the end
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new MpqReader(path));
    }
}
