/*
 * Loads a DBC table into a list of uint rows plus its string block, lets callers find, add and
 * remove rows and append strings, and writes it all back. Rows are shared arrays, so callers edit
 * a found row in place and add new ones to Records. ToBytes recomputes the header from the current
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

// Minimal DBC (fixed record size) reader/writer for the client-side
// tables: no locale trailers, uint cells only.
internal sealed class Dbc
{
	public int FieldCount { get; private set; }
	public List<uint[]> Records { get; private set; }

	private readonly MemoryStream m_strings = new MemoryStream();
	/// <summary>
	/// Holds only strings added through AddString, so a string already in the loaded block is
	/// appended again.
	/// </summary>
	private readonly Dictionary<string, uint> m_stringOffsets = new Dictionary<string, uint>();

	public Dbc(byte[] data)
	{
		using (var r = new BinaryReader(new MemoryStream(data))) {
			if (r.ReadUInt32() != 0x43424457) // "WDBC"
				throw new InvalidDataException("Not a DBC file.");
			int records = r.ReadInt32();
			FieldCount = r.ReadInt32();
			int recordSize = r.ReadInt32();
			int stringsSize = r.ReadInt32();
			if (recordSize != FieldCount * 4)
				throw new InvalidDataException("Unexpected record size " + recordSize + ".");

			Records = new List<uint[]>(records);
			for (int i = 0; i < records; i++) {
				var rec = new uint[FieldCount];
				for (int f = 0; f < FieldCount; f++)
					rec[f] = r.ReadUInt32();
				Records.Add(rec);
			}
			byte[] strings = r.ReadBytes(stringsSize);
			m_strings.Write(strings, 0, strings.Length);
		}
	}

	/// <summary>
	/// Reads up to the next zero byte or the end of the block.
	/// </summary>
	public string GetString(uint offset)
	{
		byte[] b = m_strings.GetBuffer();
		int end = (int)offset;
		while (end < m_strings.Length && b[end] != 0)
			end++;
		return System.Text.Encoding.ASCII.GetString(b, (int)offset, end - (int)offset);
	}

	public uint AddString(string value)
	{
		if (m_stringOffsets.TryGetValue(value, out uint existing))
			return existing;

		uint offset = (uint)m_strings.Length;
		byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value + "\0");
		// Writing at the end keeps the earlier strings and their offsets intact.
		m_strings.Position = m_strings.Length;
		m_strings.Write(bytes, 0, bytes.Length);
		m_stringOffsets[value] = offset;
		return offset;
	}

	/// <summary>
	/// This is a linear scan; with duplicate ids the first row wins.
	/// </summary>
	public uint[] Find(uint id)
	{
		foreach (uint[] record in Records) {
			if (record[0] == id)
				return record;
		}
		return null;
	}

	public void Release(uint id)
	{
		Records.RemoveAll(record => record[0] == id);
	}

	// Returns id if free, else the next free id above the table
	public uint ClaimId(uint wanted)
	{
		// With ids 5 and 9 present, ClaimId(5) gives 10 and ClaimId(7) gives 7.
		return Find(wanted) != null ? MaxId() + 1 : wanted;
	}

	/// <summary>
	/// A four-character code as the file stores it: the ASCII bytes read as a little-endian uint,
	/// so Magic("WDBC") is 0x43424457.
	/// </summary>
	public static uint Magic(string fourCc)
	{
		return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(System.Text.Encoding.ASCII.GetBytes(fourCc));
	}

	public uint MaxId()
	{
		// An empty table gives 0.
		uint max = 0;
		foreach (uint[] record in Records)
			max = Math.Max(max, record[0]);
		return max;
	}

	public byte[] ToBytes()
	{
		using (var ms = new MemoryStream()) {
			var w = new BinaryWriter(ms);
			w.Write(0x43424457);
			w.Write(Records.Count);
			w.Write(FieldCount);
			w.Write(FieldCount * 4);
			w.Write((int)m_strings.Length);
			// Every row must hold FieldCount values for the header's record size to match.
			foreach (uint[] record in Records) {
				foreach (uint field in record)
					w.Write(field);
			}
			// GetBuffer can be longer than the block, so only Length bytes are written.
			w.Write(m_strings.GetBuffer(), 0, (int)m_strings.Length);
			return ms.ToArray();
		}
	}
}
