using System.Text;

namespace GalveLor;

/// <summary>A quad to write: its footprint on the floor in the model's own axes.</summary>
internal sealed class Quad
{
    public float MinX, MaxX, MinY, MaxY;
    public float Z = 0.03f;
    public string Texture;
    public uint GrowMs;
    public uint WaitMs;
    public bool GrowAlongX;
    public bool FaceCamera;
    /// <summary>Turn the texture once this many milliseconds, for ever.</summary>
    public uint SpinMs;
    /// <summary>Write the sequences' bounds as zero.</summary>
    public bool CastsNoShadow;
    public bool GrowThenHold;
    public float GrowFrom;
}

/// <summary>Four corners and two triangles, where the client wants them in that order.</summary>
internal sealed class Mesh
{
    public readonly List<float[]> Corners = new();
    public readonly List<ushort> Triangles = new();
}

/// <summary>
/// One MD20 version 256 model whose whole job is to be a flat textured square on the floor: grown in time,
/// held, spun or turned to the camera as its <see cref="Quad"/> asks. Every array is aligned to 16 and
/// recorded in the 324-byte header by its count and offset; the four views differ only in their level.
/// </summary>
internal static class M2
{
    private const uint HoldMs = 10000;
    private const uint BoneTransformed = 512;
    private const uint BoneBillboardLockZ = 64;

    private const int SpinKeys = 24;
    private const ushort StandAnim = 0, HoldAnim = 158;
    private const uint SpinStandMs = 1000, SpinHoldStartMs = SpinStandMs + 333;
    private const uint StandFlags = 1;
    private const short Opaque = 32767; // 1.0

    /// <param name="playableLookup">The playable animation lookup to write into the model.</param>
    public static byte[] Write(string name, Quad quad, byte[] playableLookup)
    {
        // Arrays are written first and the header last; BinaryWriter writes little-endian,
        // matching the layout the client reads.
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);

        // Reserve the 324-byte header, filled in once every array's offset and count is known.
        writer.Write(new byte[324]);
        var arrays = new Dictionary<string, KeyValuePair<uint, uint>>();

        uint at = Begin(writer);
        writer.Write(Encoding.ASCII.GetBytes(name + "\0"));
        arrays["name"] = Pair((uint)(name.Length + 1), at);

        // Without a grow the single sequence is one second long; with one it covers the wait, the
        // grow and a ten-second hold.
        uint sequenceMs = quad.GrowMs > 0 ? quad.WaitMs + quad.GrowMs + HoldMs : 1000;
        // Radius is the furthest edge from the origin along either axis, times 1.5: a quad from -2
        // to 1 on X and -1 to 1 on Y gets radius 3.
        float modelRadius = Math.Max(Math.Max(Math.Abs(quad.MinX), Math.Abs(quad.MaxX)),
                                     Math.Max(Math.Abs(quad.MinY), Math.Abs(quad.MaxY))) * 1.5f;
        bool growThenHold = quad.GrowThenHold && quad.GrowMs != 0;
        // The hold starts as long after the grow as a spin's hold starts after its stand.
        uint holdStartMs = quad.GrowMs + SpinHoldStartMs - SpinStandMs;

        at = Begin(writer);
        // Grow-then-hold wins over spin when both are set; the two-sequence layouts share the
        // lookup and playable entries.
        if (growThenHold)
        {
            WriteSequence(writer, quad, StandAnim, 0, quad.GrowMs, flags: StandFlags, radius: modelRadius);
            WriteSequence(writer, quad, HoldAnim, holdStartMs, holdStartMs + HoldMs, flags: 0, radius: modelRadius);
            arrays["animations"] = Pair(2, at);
            // The lookup is indexed by animation id, so it needs 159 entries to reach HoldAnim's
            // id 158.
            arrays["animationLookup"] = Pair(159, WriteHoldAnimationLookup(writer));
            playableLookup = PlayHoldAsHold(playableLookup);
        }
        else if (quad.SpinMs > 0)
        {
            WriteSequence(writer, quad, StandAnim, 0, SpinStandMs, flags: StandFlags, radius: modelRadius);
            WriteSequence(writer, quad, HoldAnim, SpinHoldStartMs, SpinHoldStartMs + quad.SpinMs, flags: 0, radius: modelRadius);
            arrays["animations"] = Pair(2, at);
            arrays["animationLookup"] = Pair(159, WriteHoldAnimationLookup(writer));
            playableLookup = PlayHoldAsHold(playableLookup);
        }
        else
        {
            WriteSequence(writer, quad, anim: StandAnim, start: 0, end: sequenceMs, flags: 0, radius: modelRadius);
            arrays["animations"] = Pair(1, at);
            arrays["animationLookup"] = Pair(1, WriteShorts(writer, 0));
        }
        at = Begin(writer);
        writer.Write(playableLookup);
        // Each playable entry is four bytes, so the count is the byte length over four.
        arrays["playableAnimationLookup"] = Pair((uint)playableLookup.Length / 4, at);

        var mesh = Square(quad);

        // Timeline of the bone's scale.
        uint scaleTrack = 0, scaleTimes = 0, scaleVecs = 0, keyCount = 0;
        // Scale ranges come one pair per sequence, so a track needs as many ranges as there are
        // sequences.
        uint sequenceCount = 1;
        // Scale never starts below a small floor, thinner for X-only growth, so the quad is
        // never zero sized.
        float start = Math.Max(quad.GrowFrom, quad.GrowAlongX ? 0.001f : 0.02f);
        if (growThenHold)
        {
            // Grow over the stand sequence, then stay full size over the hold.
            uint[] times = { 0, quad.GrowMs, holdStartMs, holdStartMs + HoldMs };
            keyCount = (uint)times.Length;
            sequenceCount = 2;

            scaleTrack = Begin(writer);
            // Each range is a pair of first and last key indices into the times below.
            writer.Write(0u);            // StandAnim: grow
            writer.Write(1u);
            writer.Write(2u);            // HoldAnim: stay
            writer.Write(3u);

            scaleTimes = Begin(writer);
            foreach (var time in times) writer.Write(time);

            scaleVecs = Begin(writer);
            for (int i = 0; i < keyCount; i++)
            {
                // The first key holds the start size, the rest full size.
                float s = i == 0 ? start : 1.0f;
                // X, Y and Z per key; growing along X leaves Y at full size from the start.
                writer.Write(s); writer.Write(quad.GrowAlongX ? 1.0f : s); writer.Write(1.0f);
            }
        }
        else if (quad.GrowMs > 0)
        {
            // Keys: the start, the end of the wait if there is one, full size, and the end of the hold.
            var times = new List<uint> { 0 };
            if (quad.WaitMs > 0) times.Add(quad.WaitMs);
            times.Add(quad.WaitMs + quad.GrowMs);
            times.Add(sequenceMs);
            keyCount = (uint)times.Count;

            scaleTrack = Begin(writer);
            writer.Write(0u);            // one range
            // A single range from key 0 to the last key.
            writer.Write(keyCount - 1u);
            if (quad.SpinMs > 0)
            {
                // A spin writes a hold sequence too, which stays at full size: the last key.
                sequenceCount = 2;
                writer.Write(keyCount - 1u);
                writer.Write(keyCount - 1u);
            }
            scaleTimes = Begin(writer);
            foreach (var time in times) writer.Write(time);
            scaleVecs = Begin(writer);
            for (int i = 0; i < keyCount; i++)
            {
                // The last two keys, full size reached and end of hold, are 1; every earlier key
                // holds the start size.
                bool fullSize = i >= keyCount - 2;
                writer.Write(fullSize ? 1.0f : start);
                // Growing along X leaves Y at full size from the start.
                writer.Write(fullSize || quad.GrowAlongX ? 1.0f : start);
                writer.Write(1.0f);
            }
        }

        at = Begin(writer);
        WriteBone(writer, BoneFlags(quad), sequenceCount, scaleTrack, keyCount, scaleTimes, scaleVecs);
        arrays["bones"] = Pair(1, at);

        at = Begin(writer);
        // One entry of -1: the single bone serves no key-bone role.
        writer.Write((short)-1);
        arrays["keyBoneLookup"] = Pair(1, at);

        at = Begin(writer);
        for (int i = 0; i < mesh.Corners.Count; i++)
        {
            var c = mesh.Corners[i];
            writer.Write(c[0]);
            writer.Write(c[1]);
            writer.Write(quad.Z);
            // Every vertex is weighted wholly to bone 0 so the bone's scale and billboard apply to
            // the whole quad.
            writer.Write(new byte[] { 0xFF, 0x00, 0x00, 0x00 }); // bone_weights
            writer.Write(new byte[4]);   // bone_indices
            writer.Write(0f); writer.Write(0f);
            writer.Write(1f);            // normal: up
            // The texture coordinates from Square, 0 to 1 across each side.
            writer.Write(c[2]); writer.Write(c[3]);
            writer.Write(0f); writer.Write(0f);
        }
        uint vertexCount = (uint)mesh.Corners.Count;
        uint triangleCount = (uint)mesh.Triangles.Count;
        arrays["vertices"] = Pair(vertexCount, at);

        // The four views share identical geometry and differ only in this level.
        uint[] viewLevels = { 256, 75, 53, 21 };
        var viewSub = new uint[viewLevels.Length, 5];
        for (int view = 0; view < viewLevels.Length; view++)
        {
            at = Begin(writer);
            // Vertices are used in order, so index i is vertex i.
            for (int i = 0; i < vertexCount; i++) writer.Write((ushort)i);
            viewSub[view, 0] = at;                           // View.indices
            at = Begin(writer);
            foreach (ushort triangle in mesh.Triangles) writer.Write(triangle);
            viewSub[view, 1] = at;                           // View.triangles
            at = Begin(writer);
            writer.Write(new byte[4 * (int)vertexCount]);
            viewSub[view, 2] = at;                           // properties, all zero
            at = Begin(writer);
            writer.Write((ushort)0); writer.Write((ushort)0); writer.Write((ushort)0);
            writer.Write((ushort)vertexCount);               // submesh_vertices_start/end
            writer.Write((ushort)0);                         // triangle_start
            writer.Write((ushort)triangleCount);             // triangle_end
            writer.Write((ushort)1); writer.Write((ushort)0);            // bone_count, bone_offset
            writer.Write((ushort)1); writer.Write((ushort)0);            // bone_influences, vertex props offset
            // The submesh centre is the quad's middle at its floor height.
            writer.Write((quad.MinX + quad.MaxX) / 2f); writer.Write((quad.MinY + quad.MaxY) / 2f); writer.Write(quad.Z);
            viewSub[view, 3] = at;                           // View.submesh: center of mass
            at = Begin(writer);
            writer.Write((byte)4);
            writer.Write((sbyte)0);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((short)-1);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            writer.Write((ushort)0);
            viewSub[view, 4] = at;                           // one M2Batch
        }

        at = Begin(writer);
        for (int view = 0; view < viewLevels.Length; view++)
        {
            writer.Write(vertexCount);
            writer.Write(viewSub[view, 0]);
            writer.Write(triangleCount);
            writer.Write(viewSub[view, 1]);
            writer.Write(vertexCount);
            writer.Write(viewSub[view, 2]);
            writer.Write(1u);
            writer.Write(viewSub[view, 3]);
            writer.Write(1u);
            writer.Write(viewSub[view, 4]);
            writer.Write(viewLevels[view]);
        }
        arrays["views"] = Pair(4, at);

        at = Begin(writer);
        writer.Write(Encoding.ASCII.GetBytes(quad.Texture + "\0"));
        uint textureName = at;
        at = Begin(writer);
        writer.Write(0u); writer.Write(0u);          // type, flags
        writer.Write((uint)(quad.Texture.Length + 1));
        writer.Write(textureName);
        arrays["textures"] = Pair(1, at);

        // A hold takes precedence over a spin here, matching the order of the sequence choice
        // above.
        arrays["transparency"] = Pair(1,
            growThenHold ? WriteOpaqueOverSequences(writer, holdStartMs) :
            quad.SpinMs > 0 ? WriteOpaqueOverSequences(writer, SpinHoldStartMs) :
            WriteOpaque(writer));
        arrays["texReplace"] = Pair(1, WriteShorts(writer, 0));
        at = Begin(writer);
        // These two values are written as the render flags and blend mode of the one material.
        writer.Write((ushort)23);
        writer.Write((ushort)2);
        arrays["renderFlags"] = Pair(1, at);

        // Four bone lookup entries, all bone 0, so any vertex bone index resolves to the one bone.
        arrays["boneLookup"] = Pair(4, WriteShorts(writer, 0, 0, 0, 0));
        arrays["texLookup"] = Pair(1, WriteShorts(writer, 0));
        arrays["texUnitLookup"] = Pair(1, WriteShorts(writer, 0));
        arrays["transparencyLookup"] = Pair(1, WriteShorts(writer, 0));
        if (quad.SpinMs > 0)
        {
            arrays["uvAnimations"] = Pair(1, WriteSpin(writer, quad.SpinMs, growThenHold ? holdStartMs : SpinHoldStartMs));
            arrays["uvAnimationLookup"] = Pair(1, WriteShorts(writer, 0));
        }
        else
        {
            // -1 means the one texture unit has no texture animation.
            arrays["uvAnimationLookup"] = Pair(1, WriteShorts(writer, -1));
        }

        // Rewinds over the reserved header; the check below ensures exactly 324 bytes were written
        // so no array is overwritten.
        stream.Position = 0;
        writer.Write(Encoding.ASCII.GetBytes("MD20"));
        writer.Write(256u);
        WritePair(writer, arrays, "name");
        writer.Write(0u);            // flags
        // Order matches the header's layout; names never set here are written as empty count and
        // offset pairs.
        foreach (string key in new[] { "globalSequences", "animations", "animationLookup", "playableAnimationLookup",
            "bones", "keyBoneLookup", "vertices", "views", "colors", "textures", "transparency",
            "textureFlipbooks", "uvAnimations", "texReplace", "renderFlags", "boneLookup", "texLookup",
            "texUnitLookup", "transparencyLookup", "uvAnimationLookup" })
            WritePair(writer, arrays, key);

        WriteBounds(writer, quad, header: true);
        writer.Write(modelRadius);
        writer.Write(new byte[28]);  // bounding box and radius, left zero
        for (int i = 0; i < 11; i++) writer.Write(0UL);     // the remaining arrays, all empty

        if (stream.Position != 324) throw new InvalidOperationException($"M2 header came out {stream.Position} bytes.");
        return stream.ToArray();
    }

    private static Mesh Square(Quad quad)
    {
        var mesh = new Mesh();
        float[][] corners =
        {
            new[] { quad.MinX, quad.MinY },
            new[] { quad.MaxX, quad.MinY },
            new[] { quad.MaxX, quad.MaxY },
            new[] { quad.MinX, quad.MaxY },
        };
        foreach (var c in corners)
            mesh.Corners.Add(new[] { c[0], c[1], (c[0] - quad.MinX) / (quad.MaxX - quad.MinX), (c[1] - quad.MinY) / (quad.MaxY - quad.MinY) });
        mesh.Triangles.AddRange(new ushort[] { 0, 1, 2, 0, 2, 3 });
        return mesh;
    }

    private static void WriteBone(BinaryWriter writer, uint flags, uint rangeCount, uint rangesOfs,
        uint keyCount, uint timesOfs, uint scalesOfs)
    {
        writer.Write(-1);            // key_bone_id
        writer.Write(flags);
        writer.Write((short)-1);     // parent_bone
        writer.Write((ushort)0);     // submesh_id
        WriteEmptyTrack(writer);     // translation
        WriteEmptyTrack(writer);     // rotation
        // No scale offset means no grow keys were written, so the scale track is left empty.
        if (scalesOfs > 0)
        {
            writer.Write((ushort)1);  // interpolation_type: lerp
            writer.Write((short)-1);  // global_sequence
            writer.Write(rangeCount);
            writer.Write(rangesOfs);
            writer.Write(keyCount);
            writer.Write(timesOfs);
            writer.Write(keyCount);
            writer.Write(scalesOfs);
        }
        else
        {
            WriteEmptyTrack(writer);
        }
        writer.Write(0f); writer.Write(0f); writer.Write(0f);   // pivot
    }

    /// <summary>
    /// Transformed when the quad grows or faces the camera, and a billboard locked to the up axis when it
    /// faces the camera.
    /// </summary>
    private static uint BoneFlags(Quad quad) =>
          (quad.GrowMs > 0 || quad.FaceCamera ? BoneTransformed : 0)
        | (quad.FaceCamera ? BoneBillboardLockZ : 0);

    private static void WriteSequence(BinaryWriter writer, Quad quad, ushort anim, uint start, uint end, uint flags, float radius)
    {
        writer.Write(anim);
        writer.Write((ushort)0);     // sub_animation_id
        writer.Write(start);
        writer.Write(end);
        writer.Write(0f);
        writer.Write(flags);
        writer.Write(Opaque);        // frequency
        writer.Write((ushort)0);     // padding
        writer.Write(0u);            // replay_min
        writer.Write(0u);            // replay_max
        writer.Write(150u);          // blend_time
        WriteBounds(writer, quad, header: false);
        writer.Write(radius);        // bounds radius
        writer.Write((short)-1);     // variation_next
        writer.Write((ushort)0);     // alias_next
    }

    private static uint WriteHoldAnimationLookup(BinaryWriter writer)
    {
        var table = new short[159];
        Array.Fill(table, (short)-1);
        table[StandAnim] = 0;
        table[HoldAnim] = 1;
        return WriteShorts(writer, table);
    }

    /// <summary>
    /// A copy of the playable lookup whose entry for the hold animation plays the hold animation itself.
    /// </summary>
    private static byte[] PlayHoldAsHold(byte[] playableLookup)
    {
        // A copy, so the caller's array is unchanged.
        var copy = (byte[])playableLookup.Clone();
        // Entry 158 at four bytes each starts at 632; a shorter lookup is returned unchanged.
        const int holdEntryOffset = 632;              // HoldAnim's entry, four bytes each
        if (holdEntryOffset + 4 <= copy.Length)
        {
            // Each entry is a pair of shorts: the animation to play, then its flags.
            BitConverter.GetBytes(HoldAnim).CopyTo(copy, holdEntryOffset);
            BitConverter.GetBytes((ushort)0).CopyTo(copy, holdEntryOffset + 2);
        }
        return copy;
    }

    /// <summary>Opacity: one key of 1.0.</summary>
    private static uint WriteOpaque(BinaryWriter writer)
    {
        uint at = Begin(writer);
        writer.Write(0u);            // the one key's time
        uint values = Begin(writer);
        writer.Write(Opaque);
        uint track = Begin(writer);
        writer.Write((ushort)0);     // interpolation_type: none
        writer.Write((short)-1);     // global_sequence
        writer.Write(0u); writer.Write(0u);      // ranges: none
        writer.Write(1u); writer.Write(at);      // # and offset of "times"
        writer.Write(1u); writer.Write(values);  // # and offset of "values"
        return track;
    }

    /// <summary>
    /// Opacity over both sequences: one key of 1.0 at the start of each, each sequence its own range.
    /// </summary>
    private static uint WriteOpaqueOverSequences(BinaryWriter writer, uint holdStartMs)
    {
        uint ranges = Begin(writer);
        // Two ranges, one per sequence, each covering a single key.
        writer.Write(0u); writer.Write(0u); writer.Write(1u); writer.Write(1u);
        uint times = Begin(writer);
        writer.Write(0u); writer.Write(holdStartMs);
        uint values = Begin(writer);
        writer.Write(Opaque); writer.Write(Opaque);
        uint track = Begin(writer);
        writer.Write((ushort)0);     // interpolation_type: none
        writer.Write((short)-1);
        writer.Write(2u); writer.Write(ranges);
        writer.Write(2u); writer.Write(times);
        writer.Write(2u); writer.Write(values);  // # and offset of "values"
        return track;
    }

    /// <summary>
    /// Texture rotation: a still key for the stand sequence, then one full turn every spinMs over the hold
    /// that starts at holdStartMs, sampled at SpinKeys + 1 keys.
    /// </summary>
    private static uint WriteSpin(BinaryWriter writer, uint spinMs, uint holdStartMs)
    {
        const int keys = SpinKeys;
        uint keyCount = keys + 2;
        uint ranges = Begin(writer);
        // Two ranges: key 0 alone for the stand, then keys 1 to 25 for the hold.
        writer.Write(0u); writer.Write(0u); writer.Write(1u); writer.Write(keyCount - 1);
        uint keyTimes = Begin(writer);
        writer.Write(0u);
        for (int key = 0; key <= keys; key++)
            writer.Write(holdStartMs + (uint)(spinMs * key / keys));

        uint rotations = Begin(writer);
        writer.Write(0f); writer.Write(0f); writer.Write(0f); writer.Write(1.0f);
        for (int key = 0; key <= keys; key++)
        {
            // The quaternion's half-angle runs 0 to pi, one full 360 degree turn over the hold.
            double theta = Math.PI * key / keys;
            writer.Write(0f);
            writer.Write(0f);
            writer.Write((float)Math.Sin(theta));
            writer.Write((float)Math.Cos(theta));
        }

        uint track = Begin(writer);
        // The texture animation is translation, rotation, scale; only rotation has keys.
        WriteEmptyTrack(writer);
        writer.Write((ushort)1);     // linear
        writer.Write((short)-1);
        writer.Write(2u); writer.Write(ranges);
        writer.Write(keyCount); writer.Write(keyTimes);
        writer.Write(keyCount); writer.Write(rotations);
        WriteEmptyTrack(writer);
        return track;
    }

    private static KeyValuePair<uint, uint> Pair(uint count, uint offset) => new(count, offset);

    private static void WritePair(BinaryWriter writer, Dictionary<string, KeyValuePair<uint, uint>> arrays, string key)
    {
        if (arrays.TryGetValue(key, out var pair)) { writer.Write(pair.Key); writer.Write(pair.Value); }
        else writer.Write(0UL);
    }

    private static uint Begin(BinaryWriter writer)
    {
        // Pads to the next multiple of 16 and returns the aligned offset, so an already aligned
        // stream gets no padding.
        long padding = (16 - writer.BaseStream.Position % 16) % 16;
        writer.Write(new byte[padding]);
        return (uint)writer.BaseStream.Position;
    }

    private static uint WriteShorts(BinaryWriter writer, params short[] values)
    {
        uint at = Begin(writer);
        foreach (short value in values) writer.Write(value);
        return at;
    }

    private static void WriteEmptyTrack(BinaryWriter writer)
    {
        writer.Write((ushort)0);     // interpolation_type: none
        writer.Write((short)-1);     // global_sequence
        // Empty-track bodies of 24 zero bytes: three count and offset pairs, all empty.
        writer.Write(new byte[24]);
    }

    /// <summary>xmin/ymin/zmin then xmax/ymax/zmax.</summary>
    private static void WriteBounds(BinaryWriter writer, Quad quad, bool header)
    {
        // A sequence of a quad that casts no shadow gets empty bounds; the header's box tops out at half a yard.
        bool unshaded = !header && quad.CastsNoShadow;
        writer.Write(unshaded ? 0 : quad.MinX); writer.Write(unshaded ? 0 : quad.MinY); writer.Write(0f);
        writer.Write(unshaded ? 0 : quad.MaxX); writer.Write(unshaded ? 0 : quad.MaxY); writer.Write(header ? 0.5f : quad.Z);
    }
}
