using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor;

/// <summary>
/// Fel and void copies of warlock spells and of the Imp. The client's spell tables gain
/// copies of visuals, kits and effects whose models and textures are recoloured, and
/// recoloured icons are added beside the originals.
/// </summary>
internal static class FelFire
    {
    private const uint FirstEffectId = 3300;
    private const uint FirstKitId = 7600;
    private const uint FirstVisualId = 8700;
    private const string FelFolder = @"Spells\Fel\";
    private const string VoidFolder = @"Spells\Void\";

    public const uint FelImpDisplayId = 18900;
    private const uint FelImpModelId = 3900;
    private const uint ImpDisplayId = 4449;
    private const int DisplayModelField = 1;
    private const int ModelPathField = 2;

    // Spell.dbc fields, by the 1.12 client's layout.
    private const int SpellVisualField = 115;
    private const int SpellNameField = 120;
    private const uint DrainBeamSpell = 755;

    /// <summary>How bright the fel colours are kept.</summary>
    private const float Brightness = 0.82f;

    private const int EffectNameField = 1;
    private const int EffectPathField = 2;
    private const int EffectScaleField = 4;
    private const int FirstKitEffectField = 3;
    private const int LastKitEffectField = 12;
    private const int VisualMissileModelField = 7;
    private const int KitStartAnimField = 1;
    private const int KitAnimField = 2;
    private const int VisualAreaModelField = 12;
    private const int VisualAreaKitField = 13;
    private const int KitProcTypeField = 15;
    private const int KitProcParamZeroField = 19;
    private const int KitProcCount = 4;
    private const uint ShardEmitterProc = 9;
    private const string RainShardModel = @"Spells\RainOfFire_Impact_Base";
    private const string FelShardSlotModel = @"Spells\StarShards_Impact_Base";  // a copy of the rain shard
    private const int FelShardSlot = 6;       // written as a float into the shard emitter's first parameter

    /// <summary>
    /// A creature display of the Imp whose model is a copy with its hand fire fel green.
    /// </summary>
    public static string AddFelCreatures(ClientData client, IDictionary<string, byte[]> files,
        Dbc displays, Dbc models)
        {
        // Both lookups must succeed: the Imp's display names its model record by id, and that
        // record gives the model path copied below.
        uint[]? imp = displays.Find(ImpDisplayId);
        uint[]? impModel = imp != null ? models.Find(imp[DisplayModelField]) : null;
        if (impModel == null)
            throw new InvalidDataException($"Creature display {ImpDisplayId} (Imp) is not in the client's tables.");
        // The fel display id is released first, so a record left with this id by an earlier run is
        // replaced rather than duplicated.
        displays.Release(FelImpDisplayId);
        uint modelId = models.ClaimId(FelImpModelId);
        var builder = new Builder { Client = client, Files = files };
        string stem = MpqPath.WithoutExtension(models.GetString(impModel[ModelPathField]));
        string felStem = MpqPath.Join(MpqPath.Directory(stem), "Fel" + MpqPath.FileName(stem));
        // With keepModelColours set, only textures, ribbons and particle emitters are recoloured
        // and the model's colour animations keep their colours.
        files[felStem + ".m2"] = RecolourModel(builder, stem + ".m2", keepModelColours: true);
        var model = (uint[])impModel.Clone();
        model[0] = modelId;
        // The table names the model with .mdx while the file is written as .m2, the same pairing
        // CopyEffect uses.
        model[ModelPathField] = models.AddString(felStem + ".mdx");
        models.Records.Add(model);
        var display = (uint[])imp!.Clone();
        display[0] = FelImpDisplayId;
        display[DisplayModelField] = modelId;
        displays.Records.Add(display);
        return $"creature display {FelImpDisplayId}: Imp with fel green hand fire (model {modelId}, {felStem})";
        }

    public static List<string> AddFelFire(
        ClientData client, IDictionary<string, byte[]> files,
        Dbc spells, Dbc visuals, Dbc kits, Dbc effects)
        {
        // All three passes share one id counter, so their effects, kits and visuals never receive
        // the same new id.
        var ids = new Ids();
        var fel = new Builder
            {
            Client = client, Files = files,
            Visuals = visuals, Kits = kits, Effects = effects, Ids = ids,
            };
        // Each pass keeps its own copy caches, so an effect used by both a fel and a void spell is
        // copied once per colour rule.
        var voidPass = new Builder
            {
            Client = client, Files = files,
            Visuals = visuals, Kits = kits, Effects = effects, Ids = ids,
            Rule = FelFire.Void, Prefix = "Void", Folder = VoidFolder,
            };
        var shadowPass = new Builder
            {
            Client = client, Files = files,
            Visuals = visuals, Kits = kits, Effects = effects, Ids = ids,
            Rule = FelFire.FelShadow, Prefix = "FelShadow",
            };
        var manifest = new List<string>();

        // ReplacedModels is empty, so this loop writes nothing; a model added there is overwritten
        // in place and effects naming it are not copied.
        foreach (var model in ReplacedModels)
            {
            files[model + ".m2"] = RecolourModel(fel, model + ".m2");
            manifest.Add(model + ": recoloured fel green in place");
            }

        // A fel copy of the rain's shard model, under another model's name.
        files[FelShardSlotModel + ".m2"] = RecolourModel(fel, RainShardModel + ".m2");
        // The shard slot is recorded here because CopyShardKit writes that same number into the
        // rain's shard emitter.
        manifest.Add(FelShardSlotModel + @": fel copy of " + RainShardModel
            + " (shard slot " + FelShardSlot + ")");

        // Icons: recoloured copies beside the originals.
        AddIcons(client, files, Icons, FelFire.FelWarm, manifest);
        AddIcons(client, files, ShadowIcons, FelFire.FelShadow, manifest);

        // The fel and void version of a spell: its look copies get the prefixed ids, and the
        // spell, or its fel copy, names the copied visual.
        foreach (var spell in Spells)
            {
            // Void is checked before Shadow, so a spell with both flags set is coloured void.
            Builder builder = spell.Void ? voidPass
                : spell.Shadow ? shadowPass : fel;
            uint[] record = spells.Find(spell.SpellId)
                ?? throw new InvalidDataException(
                    $"Spell {spell.SpellId} or its look is not in Spell.dbc.");
            // VisualFrom lets a spell wear another spell's look; for Consume Shadows the visual
            // comes from spell 1449 while spell 1112 is the record changed.
            uint[]? visualSource = spell.VisualFrom != 0 ? spells.Find(spell.VisualFrom) : record;
            if (visualSource == null)
                throw new InvalidDataException($"Spell {spell.SpellId} or its look is not in Spell.dbc.");
            uint visualOriginal = visualSource[SpellVisualField];
            uint[]? original = visuals.Find(visualOriginal)
                ?? throw new InvalidDataException($"Spell {spell.SpellId} has no spell visual.");
            // The id is used up even if the check below throws, so every later visual also moves
            // up by one.
            uint copy = ids.NextVisual++;
            if (visuals.Find(copy) != null)
                throw new InvalidOperationException($"Spell visual {copy} is taken.");
            var visual = (uint[])original.Clone();
            visual[0] = copy;
            foreach (int field in VisualKitFields)
                visual[field] = CopyKit(builder, visual[field]);
            // The missile effect is copied before scaling, so ScaleEffect stretches the coloured
            // copy and the original missile keeps its size.
            visual[VisualMissileModelField] = CopyEffect(builder, visual[VisualMissileModelField]);
            // Chaos Bolt's 1.2 multiplier on a stored scale of 1.0 gives 1.2; a stored scale of 0
            // or less counts as 1.
            if (spell.MissileScale != 1f)
                visual[VisualMissileModelField] = ScaleEffect(builder, visual[VisualMissileModelField], spell.MissileScale);
            if (spell.FelSpellId != 0)
                {
                // A fel spell's visual also gets copies of its ground model and area kit;
                // the rain's kit has its shard emitter moved.
                visual[VisualAreaModelField] = CopyEffect(builder, visual[VisualAreaModelField]);
                // Only the rain has a shard slot; other fel spells take a plain kit copy, which
                // also shares the pass's cache.
                visual[VisualAreaKitField] = spell.ShardSlot >= 0
                    ? CopyShardKit(builder, visual[VisualAreaKitField], spell.ShardSlot)
                    : CopyKit(builder, visual[VisualAreaKitField]);
                }
            visuals.Records.Add(visual);
            // The rename applies to the original spell even when a fel copy is also made, so the
            // copy below is cloned with the new name.
            if (spell.Rename != null)
                record[SpellNameField] = spells.AddString(spell.Rename);
            // Without a fel id, the original spell itself is switched to the copied visual.
            if (spell.FelSpellId == 0)
                {
                record[SpellVisualField] = copy;
                manifest.Add($"spell {spell.SpellId} ({spell.Name}): visual {visualOriginal} -> "
                    + $"{builder.Prefix.ToLowerInvariant()} visual {copy}");
                }
            else
                {
                // The fel spell is a copy of the original under its fel name, wearing the
                // copied visual.
                if (spells.Find(spell.FelSpellId) != null)
                    throw new InvalidOperationException($"Spell {spell.FelSpellId} is taken.");
                // The clone is taken after any rename, and the fel copy then replaces the name
                // with its own fel name.
                var felSpell = (uint[])record.Clone();
                felSpell[0] = spell.FelSpellId;
                felSpell[SpellVisualField] = copy;
                felSpell[SpellNameField] = spells.AddString(spell.FelName!);
                spells.Records.Add(felSpell);
                manifest.Add($"spell {spell.FelSpellId} ({spell.FelName}): copy of {spell.SpellId} ({spell.Name}) "
                    + $"with {builder.Prefix.ToLowerInvariant()} visual {copy}");
                }
            }

        // This step runs after all the spells so its visual and kit ids follow theirs in the
        // shared counters.
        manifest.Add(AddStillDrainBeam(spells, visuals, kits, ids));

        manifest.Add($"fel and void: {fel.EffectCopies.Count + voidPass.EffectCopies.Count + shadowPass.EffectCopies.Count} effects, "
            + $"{fel.KitCopies.Count + voidPass.KitCopies.Count + shadowPass.KitCopies.Count} kits, "
            + $"{fel.TextureCopies.Count + voidPass.TextureCopies.Count + shadowPass.TextureCopies.Count} textures recoloured");
        return manifest;
        }

    /// <summary>
    /// The drain beam spell gets a copy of its visual whose kits play no animation.
    /// </summary>
    private static string AddStillDrainBeam(Dbc spells, Dbc visuals, Dbc kits, Ids ids)
        {
        uint[]? spell = spells.Find(DrainBeamSpell);
        uint[]? original = spell != null ? visuals.Find(spell[SpellVisualField]) : null;
        if (original == null)
            throw new InvalidDataException($"Spell {DrainBeamSpell} or its visual is not in the client's tables.");
        uint copy = ids.NextVisual++;
        if (visuals.Find(copy) != null)
            throw new InvalidOperationException($"Spell visual {copy} is taken.");
        var visual = (uint[])original.Clone();
        visual[0] = copy;
        foreach (int field in VisualKitFields)
            {
            uint src = visual[field];
            // A kit field of 0 or uint.MaxValue means the field is empty; such fields, and kits
            // not found, stay as they are.
            uint[]? kit = src == 0 || src == uint.MaxValue ? null : kits.Find(src);
            if (kit != null)
                {
                uint id = ids.NextKit++;
                if (kits.Find(id) != null)
                    throw new InvalidOperationException($"Spell visual kit {id} is taken.");
                var stilled = (uint[])kit.Clone();
                stilled[0] = id;
                // uint.MaxValue clears both animation fields, so the copied kit plays no animation
                // while keeping its effects.
                stilled[KitStartAnimField] = stilled[KitAnimField] = uint.MaxValue;
                kits.Records.Add(stilled);
                visual[field] = id;
                }
            }
        visuals.Records.Add(visual);
        uint before = spell![SpellVisualField];
        spell[SpellVisualField] = copy;
        return $"spell {DrainBeamSpell} (drain beam): visual {before} -> {copy}, kits without animations";
        }

    /// <summary>A copy of an effect whose model is stretched.</summary>
    private static uint ScaleEffect(Builder builder, uint effectId, float scale)
        {
        // Unlike CopyEffect, a missing effect here is an error, because a requested scale that
        // silently did nothing would be lost.
        uint[]? original = effectId == 0 || effectId == uint.MaxValue ? null : builder.Effects.Find(effectId);
        if (original == null)
            throw new InvalidDataException($"Spell visual effect {effectId} can't be scaled.");
        uint copy = builder.Ids.NextEffect++;
        if (builder.Effects.Find(copy) != null)
            throw new InvalidOperationException($"Spell visual effect {copy} is taken.");
        var record = (uint[])original.Clone();
        record[0] = copy;
        // The scale field holds a float's bits inside a uint column, so it is converted bit for
        // bit rather than cast.
        float originalScale = BitConverter.ToSingle(BitConverter.GetBytes(original[EffectScaleField]), 0);
        record[EffectScaleField] = BitConverter.ToUInt32(BitConverter.GetBytes(
            (originalScale > 0 ? originalScale : 1f) * scale), 0);
        builder.Effects.Records.Add(record);
        return copy;
        }

    /// <summary>
    /// A copy of a kit whose effects are copies and whose shard emitter procs get the slot,
    /// as a float, in their first parameter.
    /// </summary>
    private static uint CopyShardKit(Builder builder, uint kitId, int slot)
        {
        // Unlike CopyKit this copy is never cached, so each call makes a new kit even for the same
        // source.
        uint[]? original = kitId == 0 || kitId == uint.MaxValue ? null : builder.Kits.Find(kitId);
        if (original == null)
            throw new InvalidDataException($"Spell visual kit {kitId} has no shard emitter to move.");
        uint copy = builder.Ids.NextKit++;
        if (builder.Kits.Find(copy) != null)
            throw new InvalidOperationException($"Spell visual kit {copy} is taken.");
        var record = (uint[])original.Clone();
        record[0] = copy;
        for (int field = FirstKitEffectField; field <= LastKitEffectField; field++)
            record[field] = CopyEffect(builder, record[field]);
        bool found = false;
        // Every one of the four proc lines whose type is the shard emitter is changed; slot 6 is
        // stored as the bits of 6.0f.
        for (int line = 0; line < KitProcCount; line++)
            if (record[KitProcTypeField + line] == ShardEmitterProc)
                {
                record[KitProcParamZeroField + line] =
                    BitConverter.ToUInt32(BitConverter.GetBytes((float)slot), 0);
                found = true;
                }
        if (!found)
            throw new InvalidDataException($"Spell visual kit {kitId} has no shard emitter to move.");
        builder.Kits.Records.Add(record);
        return copy;
        }

    /// <summary>A copy of a spell visual kit whose effects are copies.</summary>
    private static uint CopyKit(Builder builder, uint kitId)
        {
        if (kitId == 0 || kitId == uint.MaxValue)
            return kitId;
        // The cache makes a kit shared by several visuals in one pass map to a single copy.
        if (builder.KitCopies.TryGetValue(kitId, out uint known))
            return known;
        uint[]? original = builder.Kits.Find(kitId);
        // A kit id that is not in the table is kept as it is rather than failing.
        if (original == null)
            return kitId;
        uint copy = builder.Ids.NextKit++;
        if (builder.Kits.Find(copy) != null)
            throw new InvalidOperationException($"Spell visual kit {copy} is taken.");
        var record = (uint[])original.Clone();
        record[0] = copy;
        for (int field = FirstKitEffectField; field <= LastKitEffectField; field++)
            record[field] = CopyEffect(builder, record[field]);
        builder.Kits.Records.Add(record);
        builder.KitCopies[kitId] = copy;
        return copy;
        }

    /// <summary>A copy of a spell visual effect whose model and textures are copies.</summary>
    private static uint CopyEffect(Builder builder, uint effectId)
        {
        if (effectId == 0 || effectId == uint.MaxValue)
            return effectId;
        if (builder.EffectCopies.TryGetValue(effectId, out uint known))
            return known;
        uint[]? original = builder.Effects.Find(effectId);
        if (original == null)
            return effectId;
        string path = builder.Effects.GetString(original[EffectPathField]);
        string stem = MpqPath.WithoutExtension(path);
        // Effects whose model is in ReplacedModels are mapped to themselves, since that file is
        // already recoloured under its own name.
        if (Array.Exists(ReplacedModels, model =>
            string.Equals(model, stem, StringComparison.OrdinalIgnoreCase)))
            {
            builder.EffectCopies[effectId] = effectId;
            return effectId;
            }
        // Example: stem Spells\Firebolt_Missile with the fel pass gives
        // Spells\Fel\FelFirebolt_Missile.
        string copyStem = builder.Folder + builder.Prefix + MpqPath.FileName(stem);
        // The Models set makes sure each recoloured model file is built only once per pass, even
        // when several effects point at it.
        if (builder.Models.Add(copyStem))
            builder.Files[copyStem + ".m2"] = RecolourModel(builder, stem + ".m2");
        uint copy = builder.Ids.NextEffect++;
        if (builder.Effects.Find(copy) != null)
            throw new InvalidOperationException($"Spell visual effect {copy} is taken.");
        var record = (uint[])original.Clone();
        record[0] = copy;
        record[EffectNameField] = builder.Effects.AddString(builder.Prefix + " "
            + builder.Effects.GetString(original[EffectNameField]));
        record[EffectPathField] = builder.Effects.AddString(copyStem + ".mdx");
        builder.Effects.Records.Add(record);
        builder.EffectCopies[effectId] = copy;
        return copy;
        }

    /// <summary>
    /// An M2 model whose textures are swapped for recoloured copies and whose ribbon and
    /// particle colours are recoloured; its colour animations are recoloured too unless
    /// <paramref name="keepModelColours"/> is set.
    /// </summary>
    private static byte[] RecolourModel(Builder builder, string name, bool keepModelColours = false)
        {
        // Version 256 is the only M2 layout the fixed header offsets below are written for.
        byte[] source = builder.Client.Read(name)
            ?? throw new FileNotFoundException(name + " is not in the client's archives.");
        // The model is copied into an expandable stream, because new texture paths are appended to
        // its end.
        var model = new MemoryStream();
        model.Write(source, 0, source.Length);
        // GetBuffer returns the stream's own array, so writes into data change the model; it has
        // to be fetched again after the stream grows.
        byte[] data = model.GetBuffer();
        if (BitConverter.ToUInt32(data, 4) != 256)
            throw new InvalidDataException(name + " is not a version 256 model.");
        // Textures named by path get recoloured copies.
        uint textures = BitConverter.ToUInt32(data, 92);
        uint textureList = BitConverter.ToUInt32(data, 96);
        for (uint i = 0; i < textures; i++)
            {
            // Texture entries are 16 bytes: type at 0, then the path's length and offset at 8 and
            // 12. Type 0 means the path is stored in the file.
            int texture = (int)textureList + (int)(i * 16);
            uint size = BitConverter.ToUInt32(data, texture + 8);
            // The stored length includes the trailing zero byte, so size - 1 characters are read
            // and a size of 1 or less holds no path.
            if (BitConverter.ToUInt32(data, texture) == 0 && size > 1)  // hardcoded path
                {
                string path = System.Text.Encoding.ASCII.GetString(data,
                    (int)BitConverter.ToUInt32(data, texture + 12), (int)size - 1);
                string? copy = CopyTexture(builder, path);
                if (copy != null)
                    {
                    // The copy's path goes at the end, on a sixteen-byte boundary, and the
                    // texture names it.
                    model.Position = model.Length;
                    // (-length) & 15 is the number of padding bytes up to the next multiple of 16;
                    // for example a length of 1000 gets 8 bytes and the path starts at 1008.
                    model.Write(new byte[(-model.Length) & 15], 0, (int)((-model.Length) & 15));
                    uint at = (uint)model.Length;
                    byte[] encoded = System.Text.Encoding.ASCII.GetBytes(copy + "\0");
                    model.Write(encoded, 0, encoded.Length);
                    data = model.GetBuffer();
                    // The length written here also counts the appended zero byte, the same as the
                    // original entry.
                    WriteUInt32(data, texture + 8, (uint)encoded.Length);
                    WriteUInt32(data, texture + 12, at);
                    }
                }
            }
        // The colour animations (count and offset at 84/88).
        uint colours = keepModelColours ? 0 : BitConverter.ToUInt32(data, 84);
        uint colourList = BitConverter.ToUInt32(data, 88);
        for (uint i = 0; i < colours; i++)
            RecolourTrack(data, (int)colourList + (int)i * 56, builder.Rule);
        // Ribbon emitters' colours.
        uint ribbons = BitConverter.ToUInt32(data, 308);
        uint ribbonList = BitConverter.ToUInt32(data, 312);
        for (uint i = 0; i < ribbons; i++)
            RecolourTrack(data, (int)ribbonList + (int)i * 220 + 36, builder.Rule);
        // Particle emitters: three colours from byte 336, four bytes apart.
        uint particles = BitConverter.ToUInt32(data, 316);
        uint particleList = BitConverter.ToUInt32(data, 320);
        for (uint i = 0; i < particles; i++)
            {
            // Each particle emitter is 504 bytes long; its three colours are stored as bytes, not
            // as a float track.
            int track = (int)particleList + (int)i * 504 + 336;
            for (int channel = 0; channel < 3; channel++)
                {
                int at = track + channel * 4;  // blue, green, red bytes
                float b = data[at] / 255f, g = data[at + 1] / 255f, r = data[at + 2] / 255f;
                builder.Rule(ref r, ref g, ref b);
                // Rules return values between 0 and 1, so multiplying by 255 and rounding fits
                // back into a byte.
                data[at] = (byte)Math.Round(b * 255);
                data[at + 1] = (byte)Math.Round(g * 255);
                data[at + 2] = (byte)Math.Round(r * 255);
                }
            }
        return model.ToArray();
        }

    /// <summary>The copy of a texture the caller sends beside its fel or void model, or null.</summary>
    private static string? CopyTexture(Builder builder, string texture)
        {
        // A null cached value means the texture could not be recoloured, so it is not read again.
        if (builder.TextureCopies.TryGetValue(texture, out string? known))
            return known;
        byte[]? data = builder.Client.Read(texture);
        if (data == null || !Blp.CanRecolour(data))
            {
            builder.TextureCopies[texture] = null;
            return null;
            }
        // Example: Spells\Fire.blp in the fel pass becomes Spells\Fel\FelSpells_Fire.blp; flattening
        // the path keeps copies from different folders apart, and the prefix those of passes that
        // share a folder.
        string copy = builder.Folder + builder.Prefix + texture.Replace('\\', '_');
        builder.Files[copy] = Blp.Recolour(data, builder.Rule);
        builder.TextureCopies[texture] = copy;
        return copy;
        }

    /// <summary>
    /// Warm colours made fel green: green takes the brighter of red and green, red keeps part
    /// of the dimmer one's lead over the dimmest channel, and blue follows the dimmest.
    /// </summary>
    public static void Fel(ref float r, ref float g, ref float b)
        {
        float cold = Math.Min(r, Math.Min(g, b));
        float hot = Math.Max(r, g);
        float flame = Math.Min(r, g);
        // Example: r=1, g=0.5, b=0.1 gives cold 0.1 and flame 0.5, so r=(0.1+0.22)*0.82≈0.26,
        // g=0.82, b≈0.07.
        r = (cold + 0.55f * (flame - cold)) * Brightness;
        g = hot * Brightness;
        b = cold * 0.85f * Brightness;
        }

    /// <summary>
    /// Any colour made void purple, keeping the brightness of its brightest channel.
    /// </summary>
    public static void Void(ref float r, ref float g, ref float b)
        {
        float peak = Math.Max(r, Math.Max(g, b));
        r = 0.42f * peak;
        g = 0.12f * peak;
        b = 0.78f * peak;
        }

    /// <summary>Recoloured copies of icons, each written under its new path.</summary>
    private static void AddIcons(ClientData client, IDictionary<string, byte[]> files,
        string[,] icons, ColourRule rule, List<string> manifest)
        {
        for (int i = 0; i < icons.GetLength(0); i++)
            {
            byte[]? data = client.Read(icons[i, 0]);
            // Icons are required, unlike model textures, so one that can't be read or recoloured
            // stops the whole run.
            if (data == null || !Blp.CanRecolour(data))
                throw new InvalidDataException(icons[i, 0] + " can't be recoloured.");
            files[icons[i, 1]] = Blp.Recolour(data, rule);
            manifest.Add(icons[i, 1] + ": fel copy of " + icons[i, 0]);
            }
        }

    /// <summary>
    /// Any colour made fel green: green takes the brightest channel, red and blue the dimmest.
    /// </summary>
    public static void FelShadow(ref float r, ref float g, ref float b)
        {
        float cold = Math.Min(r, Math.Min(g, b));
        float hot = Math.Max(r, Math.Max(g, b));
        r = cold * Brightness;
        g = hot * Brightness;
        b = cold * 0.85f * Brightness;
        }

    /// <summary>
    /// <see cref="Fel"/>, but only where red leads; other colours are left as they are.
    /// </summary>
    public static void FelWarm(ref float r, ref float g, ref float b)
        {
        // r > b together with r >= g limits the change to reds, oranges and yellows; blues and
        // purples are left unchanged.
        if (r > b && r >= g)
            Fel(ref r, ref g, ref b);
        }

    /// <summary>
    /// Every key of a colour track, three floats each, handed to the rule.
    /// </summary>
    private static void RecolourTrack(byte[] m2, int track, ColourRule rule)
        {
        // A colour track keeps its key count at byte 20 and the offset of its data at byte 24;
        // each key is 12 bytes, three floats.
        uint keys = BitConverter.ToUInt32(m2, track + 20);
        uint data = BitConverter.ToUInt32(m2, track + 24);
        for (uint k = 0; k < keys; k++)
            {
            int key = (int)data + (int)k * 12;
            float r = BitConverter.ToSingle(m2, key);
            float g = BitConverter.ToSingle(m2, key + 4);
            float b = BitConverter.ToSingle(m2, key + 8);
            rule(ref r, ref g, ref b);
            Buffer.BlockCopy(BitConverter.GetBytes(r), 0, m2, key, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(g), 0, m2, key + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(b), 0, m2, key + 8, 4);
            }
        }

    private static void WriteUInt32(byte[] data, int at, uint value)
        => Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, at, 4);

    // The spell visual's kit fields.
    private static readonly int[] VisualKitFields = { 1, 2, 3, 4, 5 };

    /// <summary>Firebolt, the rain, Immolate, Hellfire, Shadow Bolt and Consume Shadows.</summary>
    /// <remarks>
    /// Per spell: its own id and name; a new name for it, if any; the spell whose visual it
    /// wears, if not its own; the fel spell's id and name; the shard slot and the missile's
    /// size as a multiplier.
    /// </remarks>
    private static readonly FelSpell[] Spells =
        {
        new() { SpellId = 11763, Name = "Imp Firebolt", FelSpellId = 33500, FelName = "Fel Firebolt" },
        new() { SpellId = 19717,
            Name = "Rain of Fire", FelSpellId = 33501, FelName = "Rain of Felfire",
            ShardSlot = FelShardSlot },
        new() { SpellId = 348, Name = "Immolate", FelSpellId = 33502, FelName = "Fel Immolate" },
        new() { SpellId = 5857, Name = "Hellfire Effect", Rename = "Hellfire",
            FelSpellId = 33503, FelName = "Fel Hellfire" },
        new() { SpellId = 686, Name = "Shadow Bolt", FelSpellId = 33504, FelName = "Chaos Bolt",
            MissileScale = 1.2f, Shadow = true },
        new() { SpellId = 1112, Name = "Shadow Nova II", Rename = "Consume Shadows",
            VisualFrom = 1449, Void = true },
        };

    /// <summary>Icons recoloured with <see cref="FelWarm"/>: originals and their fel copies.</summary>
    private static readonly string[,] Icons =
        {
        { @"Interface\Icons\Spell_Shadow_RainOfFire.blp", @"Interface\Icons\Spell_Fel_RainOfFelfire.blp" },
        { @"Interface\Icons\Spell_Fire_FireBolt.blp", @"Interface\Icons\Spell_Fel_FireBolt.blp" },
        { @"Interface\Icons\Spell_Shadow_ImpPhaseShift.blp", @"Interface\Icons\Spell_Fel_ImpSwarm.blp" },
        { @"Interface\Icons\Spell_Fire_Fireball.blp", @"Interface\Icons\Spell_Fel_Conflagrate.blp" },
        { @"Interface\Icons\Spell_Fire_Immolation.blp", @"Interface\Icons\Spell_Fel_Shadowflame.blp" },
        { @"Interface\Icons\Spell_Fire_Volcano.blp", @"Interface\Icons\Spell_Fel_Inferno.blp" },
        { @"Interface\Icons\Spell_Fire_SealOfFire.blp", @"Interface\Icons\Spell_Fel_DemonicImmolation.blp" },
        };

    /// <summary>
    /// Shadow Bolt's icon, copied in fel green for Chaos Bolt.
    /// </summary>
    private static readonly string[,] ShadowIcons =
        {
        { @"Interface\Icons\Spell_Shadow_ShadowBolt.blp", @"Interface\Icons\Spell_Fel_ChaosBolt.blp" },
        };

    /// <summary>
    /// Models this pass recolours in place rather than copies: effects naming them are
    /// left as they are.
    /// </summary>
    private static readonly string[] ReplacedModels = Array.Empty<string>();

    private class FelSpell
        {
        public uint SpellId;
        public string Name = "";
        public string? Rename;
        public uint VisualFrom;
        public bool Void;
        /// <summary>Recoloured with <see cref="FelShadow"/>.</summary>
        public bool Shadow;
        public uint FelSpellId;
        public string? FelName;
        public int ShardSlot = -1;
        public float MissileScale = 1f;
        }

    private class Ids
        {
        public uint NextEffect = FirstEffectId;
        public uint NextKit = FirstKitId;
        public uint NextVisual = FirstVisualId;
        }

    private class Builder
        {
        public ClientData Client = null!;
        public IDictionary<string, byte[]> Files = null!;
        public Dbc Visuals = null!;
        public Dbc Kits = null!;
        public Dbc Effects = null!;
        public Ids Ids = null!;
        public ColourRule Rule = FelFire.Fel;
        public string Prefix = "Fel";
        public string Folder = FelFolder;
        public readonly Dictionary<uint, uint> EffectCopies = new();
        public readonly Dictionary<uint, uint> KitCopies = new();
        public readonly Dictionary<string, string?> TextureCopies = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These caches are kept per builder, so the fel, void and shadow passes each make their own
        /// copies of the same source.
        /// </summary>
        public readonly HashSet<string> Models = new(StringComparer.OrdinalIgnoreCase);
        }
    }
