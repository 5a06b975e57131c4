/*
 * Adds one spell per beam to four client tables by cloning the Spotlight spell's spell, visual,
 * state kit and effect rows. Each copy is linked to the next by id. Each beam also gets a
 * recoloured model and two recoloured textures, written into the files dictionary. AddBeams checks
 * the source rows and reads the three client files before anything is added. It then derives four
 * ids per beam and builds one colour rule that Blp.Recolour and the model's Recolour both apply.
 * It returns one summary line per beam.
 */
using System.Text;

namespace GalveLor;

/// <summary>
/// One spell per rarity: a column of light. The client's data tables carry a ready-made beam of their own
/// (Spotlight: spell 25824, visual 7402, state kit 6448, effect 2989 — "Spells\MoonBeam_Impact_Base.m2"),
/// so a loot beam is that one's records with its model and colours swapped.
/// </summary>
internal static class LootBeams
{
    private const uint SpotlightSpell = 25824, SpotlightVisual = 7402, SpotlightKit = 6448, MoonBeamEffect = 2989;
    /// <summary>
    /// Beam i takes each first id plus i, so the four default beams get spells 33456 to 33459, and
    /// likewise for visuals, kits and effects.
    /// </summary>
    private const uint FirstSpellId = 33456, FirstVisualId = 8460, FirstKitId = 7460, FirstEffectId = 3200;
    /// <summary>
    /// Indices into the uint[] rows; index 0 of every row is its id, which the clones overwrite.
    /// </summary>
    private const int SpellVisualField = 115, NameField = 120, VisualStateKitField = 4, KitSpecialEffectField = 12, EffectModelField = 2;
    private const string Folder = "Spells\\", BeamModel = Folder + "MoonBeam_Impact_Base.m2";
    private const string BeamTexture = Folder + "MoonBeam.blp", CircleTexture = Folder + "White-Circle.blp";
    private const int TexturesCountOffset = 92, TexturesOffset = 96, ParticlesCountOffset = 316, ParticlesOffset = 320;
    private const int ParticleSize = 504, ParticleColoursOffset = 336;
    private const float DefaultWhiteCore = 0.25f;
    private const int VerticesCountOffset = 68, VerticesOffset = 72, VertexSize = 48, VertexHeightOffset = 8;
    private const int VertexBoxTopOffset = 200, BoundingBoxTopOffset = 228;
    private const float BeamHeight = 2.6f, BeamWidth = 0.28f;

    /// <summary>
    /// The x and y floats of two header boxes, scaled by width; their z tops at 200 and 228 are
    /// scaled by height instead.
    /// </summary>
    private static readonly int[] BoxSideOffsets = { 180, 184, 192, 196, 208, 212, 220, 224 };

    /// <summary>
    /// A rarity's tint, how much of the original's white is kept under it, a gain on the result, and the
    /// beam's size.
    /// </summary>
    public class Beam
    {
        public string Name;
        public float R, G, B;
        /// <summary>
        /// Share of the source colour kept before the tint; with 0.25 a red factor of .12 becomes
        /// .25 + .75 × .12 = .34.
        /// </summary>
        public float WhiteCore = DefaultWhiteCore;
        public float Gain = 1f;
        public float Height = BeamHeight, Width = BeamWidth;
    }

    private static readonly Beam[] Beams =
    {
        new() { Name = "Uncommon", R = .12f, G = 1f, B = 0f },
        new() { Name = "Rare", R = 0f, G = .35f, B = 1f, WhiteCore = 0f, Gain = 1.6f },
        new() { Name = "Epic", R = .55f, G = .10f, B = 1f, WhiteCore = 0f, Gain = 1.5f },
        new() { Name = "Legendary", R = 1f, G = .5f, B = 0f },
    };

    public static List<string> AddLootBeams(ClientData client, IDictionary<string, byte[]> files, Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
    {
        return AddBeams(client, files, spells, visuals, kits, effects, Beams, FirstSpellId, FirstVisualId, FirstKitId, FirstEffectId);
    }

    public static List<string> AddBeams(ClientData client, IDictionary<string, byte[]> files, Dbc spells, Dbc visuals,
        Dbc kits, Dbc effects, Beam[] beams, uint firstSpellId, uint firstVisualId, uint firstKitId, uint firstEffectId)
    {
        var spotSpell = spells.Find(SpotlightSpell);
        var spotVisual = visuals.Find(SpotlightVisual);
        var spotKit = kits.Find(SpotlightKit);
        var spotEffect = effects.Find(MoonBeamEffect);
        // The kit must point at the moon beam effect, so that a cloned kit with its effect field
        // swapped keeps the same shape of chain.
        if (spotSpell == null || spotVisual == null || spotKit == null || spotEffect == null || spotKit[KitSpecialEffectField] != MoonBeamEffect)
            throw new InvalidDataException("The Spotlight spell's rows are not where 1.12 has them.");
        var spotModel = Require(client, BeamModel);
        var beamTexture = Require(client, BeamTexture);
        var circleTexture = Require(client, CircleTexture);
        var made = new List<string>();
        for (uint i = 0; i < beams.Length; i++)
        {
            var beam = beams[i];
            uint spell = firstSpellId + i, visual = firstVisualId + i, kit = firstKitId + i, effect = firstEffectId + i;
            // All four ids of a beam must be free; one taken id throws before that beam's files or
            // rows are added.
            if (spells.Find(spell) != null || visuals.Find(visual) != null || kits.Find(kit) != null || effects.Find(effect) != null)
                throw new InvalidOperationException("Loot beam ids for " + beam.Name + " are taken.");
            var colourRule = Tint(beam);
            var path = Folder + "BonkLootBeam" + beam.Name;
            // Keys are the model's original texture paths, compared without case, so Recolour can
            // match them whatever case the model stores.
            var renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [BeamTexture] = path + ".blp",
                [CircleTexture] = path + "Circle.blp",
            };
            files[path + ".blp"] = Blp.Recolour(beamTexture, colourRule);
            files[path + "Circle.blp"] = Blp.Recolour(circleTexture, colourRule);
            files[path + ".m2"] = Recolour(spotModel, renames, colourRule, beam.Width, beam.Height);
            // Rows are cloned whole and only the id and one link field change: effect, then kit
            // pointing at it, visual pointing at the kit, spell pointing at the visual.
            var newEffect = (uint[])spotEffect.Clone();
            newEffect[0] = effect;
            newEffect[EffectModelField] = effects.AddString(path + ".mdx");
            effects.Records.Add(newEffect);
            var newKit = (uint[])spotKit.Clone();
            newKit[0] = kit;
            newKit[KitSpecialEffectField] = effect;
            kits.Records.Add(newKit);
            var newVisual = (uint[])spotVisual.Clone();
            newVisual[0] = visual;
            newVisual[VisualStateKitField] = kit;
            visuals.Records.Add(newVisual);
            var newSpell = (uint[])spotSpell.Clone();
            newSpell[0] = spell;
            newSpell[SpellVisualField] = visual;
            // The spell's name goes through the spells string block; the row keeps what AddString
            // returns.
            newSpell[NameField] = spells.AddString(beam.Name + " Beam");
            spells.Records.Add(newSpell);
            made.Add($"spell {spell} ({beam.Name} Beam): visual {visual}, state kit {kit}, effect {effect}, {path}.m2");
        }
        return made;
    }

    private static ColourRule Tint(Beam beam)
    {
        return (ref float r, ref float g, ref float b) =>
        {
            // Example for Rare on a white texel: WhiteCore 0 and Gain 1.6 give green 1 × .35 × 1.6
            // = .56, and blue 1.6, clamped to 1.
            r = Math.Min(1, r * (beam.WhiteCore + (1 - beam.WhiteCore) * beam.R) * beam.Gain);
            g = Math.Min(1, g * (beam.WhiteCore + (1 - beam.WhiteCore) * beam.G) * beam.Gain);
            b = Math.Min(1, b * (beam.WhiteCore + (1 - beam.WhiteCore) * beam.B) * beam.Gain);
        };
    }

    private static byte[] Require(ClientData client, string name)
    {
        // A missing file stops the whole run before any table is touched.
        return client.Read(name) ?? throw new FileNotFoundException(name + " is not in the client's archives.");
    }

    /// <summary>
    /// Spotlight's model with its textures renamed, stretched to the beam's size and its particles' colours
    /// passed through the rarity's rule.
    /// </summary>
    private static byte[] Recolour(byte[] source, IDictionary<string, string> textures, ColourRule rule, float width, float height)
    {
        // A MemoryStream lets renamed texture paths be appended past the source's end; GetBuffer
        // exposes the backing array, which may be longer than Length.
        var stream = new MemoryStream();
        stream.Write(source, 0, source.Length);
        var m2 = stream.GetBuffer();
        if (BitConverter.ToUInt32(m2, 4) != 0x00000100)
            throw new InvalidDataException(BeamModel + " is not a version 256 model.");

        var count = BitConverter.ToUInt32(m2, TexturesCountOffset);
        var texturesOffset = BitConverter.ToUInt32(m2, TexturesOffset);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (uint i = 0; i < count; i++)
        {
            // Texture records are 16 bytes, with the name's length at +8 and its offset at +12;
            // the length counts the trailing null, hence the -1.
            var record = (int)texturesOffset + (int)i * 16;
            var length = BitConverter.ToUInt32(m2, record + 8);
            if (length == 0) continue;
            var start = BitConverter.ToUInt32(m2, record + 12);
            var name = Encoding.ASCII.GetString(m2, (int)start, (int)length - 1);
            if (!textures.TryGetValue(name, out var renamed)) continue;
            stream.Position = stream.Length;
            // Pads to a multiple of 16; a 1000-byte stream gets 8 zero bytes and the name starts
            // at 1008.
            var padding = (int)((16 - stream.Length % 16) % 16);
            stream.Write(new byte[padding], 0, padding);
            var offset = (uint)stream.Length;
            var bytes = Encoding.ASCII.GetBytes(renamed + "\0");
            stream.Write(bytes, 0, bytes.Length);
            // The write may have moved the buffer to a larger array, so m2 is fetched again before
            // patching the record.
            m2 = stream.GetBuffer();
            WriteUInt32(m2, record + 8, (uint)bytes.Length);
            WriteUInt32(m2, record + 12, offset);
            seen.Add(name);
        }
        // Every rename must have matched at least once; seen is a set, so a name repeated in the
        // model counts once.
        if (seen.Count != textures.Count)
            throw new InvalidDataException(BeamModel + " does not name the textures expected.");

        // Stretch runs only after the last append, on the final buffer.
        Stretch(m2, width, height);

        var particles = BitConverter.ToUInt32(m2, ParticlesCountOffset);
        var particlesOffset = BitConverter.ToUInt32(m2, ParticlesOffset);
        for (uint i = 0; i < particles; i++)
        {
            var record = (int)particlesOffset + (int)i * ParticleSize;
            // The particle's colour track, three keys of BGRA at 336.
            for (var key = 0; key < 3; key++)
            {
                var at = record + ParticleColoursOffset + key * 4;
                // Keys are stored B, G, R, A; the fourth byte, alpha, is left as it is.
                float b = m2[at] / 255f, g = m2[at + 1] / 255f, r = m2[at + 2] / 255f;
                rule(ref r, ref g, ref b);
                // Rounding keeps round trips exact; 128 → .502 × 255 = 128.
                m2[at] = (byte)Math.Round(b * 255);
                m2[at + 1] = (byte)Math.Round(g * 255);
                m2[at + 2] = (byte)Math.Round(r * 255);
            }
        }
        // ToArray trims the spare capacity that GetBuffer's array may carry past Length.
        return stream.ToArray();
    }

    /// <summary>
    /// Scales the vertices across by width and up by height, and the bounding boxes with them.
    /// </summary>
    private static void Stretch(byte[] m2, float width, float height)
    {
        var count = BitConverter.ToUInt32(m2, VerticesCountOffset);
        var verticesOffset = BitConverter.ToUInt32(m2, VerticesOffset);
        for (uint i = 0; i < count; i++)
        {
            // Each 48-byte vertex begins with x, y and z floats; x and y take the width factor, z
            // the height factor.
            var record = (int)verticesOffset + (int)i * VertexSize;
            ScaleFloat(m2, record, width);
            ScaleFloat(m2, record + 4, width);
            ScaleFloat(m2, record + VertexHeightOffset, height);
        }
        foreach (var offset in BoxSideOffsets)
            ScaleFloat(m2, offset, width);
        ScaleFloat(m2, VertexBoxTopOffset, height);
        ScaleFloat(m2, BoundingBoxTopOffset, height);
    }

    private static void ScaleFloat(byte[] data, int at, float factor)
    {
        // Reads and writes the float in place in the machine's byte order, four bytes at at.
        var bytes = BitConverter.GetBytes(BitConverter.ToSingle(data, at) * factor);
        Buffer.BlockCopy(bytes, 0, data, at, 4);
    }

    private static void WriteUInt32(byte[] data, int at, uint value)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, at, 4);
    }
}
