namespace GalveLor;

static class Kit
{
    public const string PatchName = "patch-z.MPQ";

    // The patch an earlier kit wrote. It is listed with ours so that neither is read as client data.
    public const string RetiredPatchName = "patch-3.MPQ";

    private const uint FirstDisplayId = 7000;

    // The telegraphs live under this path in the game's own files.
    private const string Folder = @"World\Generic\BonkTelegraph\";

    private const float ConeHalfAngle = 45f;
    private const float LinePieceSize = 3f;
    private const float LinePieceRim = 0.18f;
    private const float LinePieceMargin = 0.25f;
    public const int LineMaxPieces = 12;
    private const float OutlineRimAlpha = 0.95f;
    private const float OutlineWashAlpha = 0.15f;
    private const float FillRimAlpha = 0.75f;
    private const float FillWashAlpha = 0.42f;
    private const float RimWidth = 0.05f;

    public static readonly string[] OwnPatches = [PatchName, RetiredPatchName];
    public static readonly uint[] FillMs = [1000, 1500, 2000, 2500, 3000];
    public static readonly uint[] LinePieceFillMs = [60, 80, 100, 125, 150, 200, 250, 300];
    private static readonly string[] Shapes = ["Circle", "Cone", "Line"];
    private static readonly float[] Rim = [1f, 0.3f, 0.18f];
    private static readonly float[] Wash = [0.85f, 0.04f, 0.02f];

    // Reads the client's tables and art, edits them, and writes the result as
    // one patch archive under Data.
    public static void Build(string root)
    {
        string data = Path.Combine(root, "Data");
        var files = new Dictionary<string, byte[]>();
        List<string> addonTextures;
        Dbc creatureDisplays, creatureModels;
        byte[]? ticketModel;
        List<string> bullets, enemyBolts, extraLooks;
        int standIns, pointsHidden;
        string hearthRings, hearthTide;
        Dbc spells, spellVisuals, spellVisualKits, spellEffectNames, areaPois, displays;
        byte[] chainEffects, playableLookup;
        using (ClientData client = new(data, OwnPatches))
        {
            // Textures written from the client's art.
            addonTextures = AddonTextures.Write(client, root);

            // These two are shared by the creature edits below.
            creatureDisplays = new(client.Read(@"DBFilesClient\CreatureDisplayInfo.dbc"));
            creatureModels = new(client.Read(@"DBFilesClient\CreatureModelData.dbc"));

            // A look whose art the client lacks is skipped, with its edits
            // undone; the rest of the kit is built without it.
            Dbc[] creatureTables = [creatureDisplays, creatureModels];

            IfClientHasArt("the spell orb wisps", files, creatureTables, () => Wisps.AddWisps(client, files, creatureDisplays, creatureModels));
            IfClientHasArt("the XP orb jewels", files, creatureTables, () => Pickups.AddJewels(client, files, creatureDisplays, creatureModels));
            IfClientHasArt("the Turkey Leg heal drop", files, creatureTables, () => Pickups.AddTurkey(client, creatureDisplays, creatureModels));
            IfClientHasArt("the thrown trap looks", files, creatureTables, () => Traps.AddTraps(client, files, creatureDisplays, creatureModels));

            // The ticket is read now; its display is added after the telegraphs.
            ticketModel = IfClientHasArt<byte[]?>(
                "the Darkmoon Ticket's crystal", files, [],
                () => Pickups.ReadTicket(client), null);
            if (ticketModel is not null)
            {
                Pickups.AddTicketCreature(creatureDisplays, creatureModels);
            }

            bullets = IfClientHasArt("the projectiles", files, creatureTables,
                () => Projectiles.AddProjectiles(client, files, creatureDisplays, creatureModels),
                []);

            enemyBolts = IfClientHasArt("the enemy bolts", files, creatureTables,
                () => Projectiles.AddEnemyMissiles(client, files, creatureDisplays, creatureModels),
                []);

            standIns = StandIns.AddStandIns(creatureDisplays, creatureModels);
            hearthRings = HearthRings.AddDisplays(creatureDisplays, creatureModels);
            hearthTide = IfClientHasArt(
                "the Hearthstone ring's swirl", files, creatureTables,
                () => HearthTide.Add(client, files, creatureDisplays, creatureModels),
                "Hearthstone swirl skipped");
            string felCreatures = IfClientHasArt(
                "the fel creatures", files, creatureTables,
                () => FelFire.AddFelCreatures(client, files, creatureDisplays, creatureModels),
                "fel creatures skipped");
            // This result is printed now, unlike the other looks, which are printed after the
            // patch is written.
            Console.WriteLine("  " + felCreatures);

            // The spell tables the remaining edits share.
            spells = new(client.Read(@"DBFilesClient\Spell.dbc"));
            spellVisuals = new(client.Read(@"DBFilesClient\SpellVisual.dbc"));
            spellVisualKits = new(client.Read(@"DBFilesClient\SpellVisualKit.dbc"));
            spellEffectNames = new(client.Read(@"DBFilesClient\SpellVisualEffectName.dbc"));

            extraLooks = MissileOnlyVisuals.AddMissileOnlyVisuals(spells, spellVisuals);
            extraLooks.AddRange(MissileOnlyVisuals.SetMissileSpeeds(spells));
            extraLooks.AddRange(CastVisuals.AddCastVisuals(spells, spellVisuals, spellVisualKits));
            extraLooks.AddRange(AreaVisuals.AddAreaVisuals(spells, spellVisuals, spellVisualKits));
            extraLooks.AddRange(GroundlessVisuals.AddGroundlessVisuals(spells, spellVisuals));
            extraLooks.AddRange(BoltVisuals.AddBoltVisuals(spells, spellVisuals));
            extraLooks.AddRange(ExploderVisuals.AddExploderVisuals(spells, spellVisuals, spellVisualKits));
            extraLooks.AddRange(MutedSounds.SwapKitSounds(spellVisualKits));
            extraLooks.Add(MutedSounds.ClearHearthstoneCast(spells));
            extraLooks.AddRange(QuietKits.AddQuietCopies(spellVisualKits));
            extraLooks.AddRange(QuietKits.AddStillClawCopies(spellVisualKits));
            extraLooks.AddRange(QuietKits.AddAreaFreeCopies(spellVisualKits));
            extraLooks.AddRange(SoundKits.AddSoundKits(spellVisualKits));
            extraLooks.AddRange(BossLooks.AddLooks(spellVisualKits, spellEffectNames));
            // SpellIcon.dbc is read afresh for each user here, so each of them gets its own copy.
            extraLooks.AddRange(AuraLooks.AddAuraLooks(spells, spellVisuals, spellVisualKits, spellEffectNames, new Dbc(client.Read(@"DBFilesClient\SpellIcon.dbc"))));
            extraLooks.AddRange(AuraRings.AddSpells(spells, spellVisuals, spellVisualKits, spellEffectNames));
            extraLooks.AddRange(NamedSpells.AddNamedSpells(spells, new Dbc(client.Read(@"DBFilesClient\SpellIcon.dbc"))));
            extraLooks.AddRange(PenanceVisuals.AddPenanceVisuals(spells, spellVisuals, spellEffectNames));

            // The looks that need the client's own art, each skipped and undone
            // across all four spell tables where that art is missing.
            Dbc[] effectTables = [spells, spellVisuals, spellVisualKits, spellEffectNames];
            extraLooks.AddRange(IfClientHasArt(
                "the fel fire", files, effectTables,
                () => FelFire.AddFelFire(client, files, spells, spellVisuals, spellVisualKits, spellEffectNames),
                []));

            extraLooks.AddRange(IfClientHasArt(
                "the loot beams", files, effectTables,
                () => LootBeams.AddLootBeams(client, files, spells, spellVisuals, spellVisualKits, spellEffectNames),
                []));

            extraLooks.AddRange(IfClientHasArt(
                "the drop glows", files, effectTables,
                () => DropGlows.AddDropGlows(client, files, spells, spellVisuals, spellVisualKits, spellEffectNames),
                []));

            extraLooks.AddRange(IfClientHasArt(
                "the chest glows", files, effectTables,
                () => ChestLooks.AddChestLooks(client, files, spells, spellVisuals, spellVisualKits, spellEffectNames),
                []));

            extraLooks.AddRange(IfClientHasArt(
                "Meteor and Flamestrike without lava", files, effectTables,
                () => CraterlessMeteor.Add(client, files, spells, spellVisuals, spellEffectNames),
                []));

            // Landmarks stop pointing an arrow from the minimap's rim.
            areaPois = new(client.Read(@"DBFilesClient\AreaPOI.dbc"));
            pointsHidden = Landmarks.HideFromMinimap(areaPois);

            chainEffects = ChainEffects.Quicken(
                client.Read(@"DBFilesClient\SpellChainEffects.dbc"));

            // The playable animation lookup of Consecration's impact model,
            // which every model built here reuses.
            byte[] effectM2 = client.Read(@"SPELLS\Consecration_Impact_Base.m2")
                ?? throw new FileNotFoundException(
                    "Consecration_Impact_Base.m2 is not in the client's archives.");

            // The lookup's count and offset, at 0x2C and 0x30 of the header.
            int playableCount = BitConverter.ToInt32(effectM2, 8 + 9 * 4);
            // The header fields are 4 bytes each after an 8-byte start, so field 9 sits at 8 + 36
            // = 0x2C and field 10 at 8 + 40 = 0x30.
            int playableOffset = BitConverter.ToInt32(effectM2, 8 + 10 * 4);
            // Each lookup entry is 4 bytes, so a count of 10 copies 40 bytes.
            playableLookup = new byte[playableCount * 4];
            Buffer.BlockCopy(effectM2, playableOffset, playableLookup, 0, playableLookup.Length);

            byte[] gameObjectDisplay = client.Read(
                @"DBFilesClient\GameObjectDisplayInfo.dbc")
                ?? throw new FileNotFoundException(
                    "GameObjectDisplayInfo.dbc is not in the client's archives.");
            displays = new(gameObjectDisplay);
        }
        // Telegraph ids are handed out upward from FirstDisplayId, so any existing row at or above
        // it would collide with them.
        if (displays.MaxId() >= FirstDisplayId)
        {
            throw new InvalidOperationException(
                $"GameObjectDisplayInfo.dbc already has ids from {FirstDisplayId}.");
        }

        uint displayId = FirstDisplayId;
        List<string> built = [];
        foreach (string shape in Shapes)
        {
            Quad quad = GetLayout(shape);
            // Every shape gets an outline and one fill per fill time; all but
            // Line also get copies at each of the stand-ins' sizes.
            string outlineName = shape + "Outline";
            AddPiece(files, displays, playableLookup, displayId++, outlineName, quad, 0, 0,
                Paint(shape, quad, false));
            built.Add(outlineName);
            bool sizable = shape != "Line";
            if (sizable)
            {
                AddSizedPieces(files, playableLookup, outlineName, quad, 0, Folder + outlineName + ".blp");
            }
            string fillTexture = Folder + shape + "Fill.blp";
            // One fill texture is written per shape, and every fill time and size of that shape
            // points at it instead of its own copy.
            files[fillTexture] = Blp.WriteDxt3(Paint(shape, quad, true), mipmap: true);
            foreach (uint growMs in FillMs)
            {
                string name = shape + "Fill" + growMs.ToString();
                AddPiece(files, displays, playableLookup, displayId++, name, quad,
                    growMs, 0, texturePath: fillTexture);
                built.Add(name);
                if (sizable)
                {
                    AddSizedPieces(files, playableLookup, name, quad, growMs, fillTexture);
                }
            }
        }

        // Line's start and end outlines, each closed at its own end.
        foreach (string end in new[] { "Start", "End" })
        {
            string name = "Line" + end + "Outline";
            Quad quad = GetLayout("Line");
            AddPiece(files, displays, playableLookup, displayId++, name, quad,
                0, 0, PaintLinePiece(quad, fill: false, startEnd: end == "Start", endEnd: end == "End"));
            built.Add(name);
        }

        // Line's fill pieces: for each fill time, LineMaxPieces pieces, each
        // waiting as long as the pieces before it take to fill.
        float half = LinePieceSize / 2 + LinePieceMargin;
        // The piece spans 0 to LinePieceSize along x, plus the margin on both ends, so it grows
        // along x from its start instead of from its centre. With size 3 and margin 0.25 it runs
        // from -0.25 to 3.25 and from -1.75 to 1.75 across.
        Quad linePiece = new()
        {
            MinX = -LinePieceMargin, MaxX = LinePieceSize + LinePieceMargin, MinY = -half, MaxY = half,
            GrowAlongX = true,
        };
        string lineFill = Folder + "LineFill.blp";
        foreach (uint fillMs in LinePieceFillMs)
        {
            for (int piece = 0; piece < LineMaxPieces; piece++)
            {
                string name = "LineFill" + fillMs.ToString() + "_" + piece.ToString();
                // Piece n waits n fill times, so at 100 ms piece 3 starts at 300 ms, just as
                // pieces 0 to 2 finish.
                AddPiece(files, displays, playableLookup, displayId++, name, linePiece,
                    fillMs, (uint)piece * fillMs, texturePath: lineFill);
                built.Add(name);
            }
        }

        // The rings' models and the ticket, after the telegraph displays.
        AuraRings.AddModels(files, playableLookup);
        HearthRings.AddModels(files, playableLookup);
        if (ticketModel is not null)
        {
            Pickups.AddTicket(ticketModel, files, displays);
        }

        Dictionary<string, byte[]> edited = new()
        {
            { @"GameObjectDisplayInfo.dbc", displays.ToBytes() },
            { @"CreatureDisplayInfo.dbc", creatureDisplays.ToBytes() },
            { @"CreatureModelData.dbc", creatureModels.ToBytes() },
        };
        foreach ((string name, byte[] bytes) in edited)
        {
            files[@"DBFilesClient\" + name] = bytes;
        }
        files[@"DBFilesClient\Spell.dbc"] = spells.ToBytes();
        files[@"DBFilesClient\SpellVisual.dbc"] = spellVisuals.ToBytes();
        files[@"DBFilesClient\SpellVisualKit.dbc"] = spellVisualKits.ToBytes();
        files[@"DBFilesClient\SpellVisualEffectName.dbc"] = spellEffectNames.ToBytes();
        files[@"DBFilesClient\AreaPOI.dbc"] = areaPois.ToBytes();
        files[@"DBFilesClient\SpellChainEffects.dbc"] = chainEffects;

        string patchPath = Path.Combine(data, PatchName);
        MpqWriter.Write(patchPath, files);
        // The count is one higher than the dictionary because the archive also holds its
        // (listfile).
        Console.WriteLine($"Wrote {patchPath} ({files.Count + 1} files)."); // +1: (listfile)

        foreach (string texture in addonTextures)
        {
            Console.WriteLine($"Wrote {texture} from the client's art.");
        }
        Console.WriteLine($"  AreaPOI: {pointsHidden} landmarks no longer point an arrow from the minimap's rim");
        for (int i = 0; i < built.Count; i++)
        {
            // The ids follow built in the same order as displayId was handed out, starting at
            // FirstDisplayId.
            Console.WriteLine($"  display {FirstDisplayId + i}: {built[i]}");
        }
        Console.WriteLine("  creature display 17998: the spell orbs' light blue wisp");
        Console.WriteLine("  creature displays 17990-17993: XP orb jewels, blue, green, red, purple");
        Console.WriteLine("  display 7900: the Darkmoon Ticket's crystal");
        Console.WriteLine("  creature display 17994: the Turkey Leg heal drop");
        Console.WriteLine("  creature displays 17986-17989: thrown trap looks, Explosive and Frost Trap, set and sprung");
        for (int i = 0; i < bullets.Count; i++)
        {
            Console.WriteLine($"  creature display {Projectiles.FirstDisplayId + i}: {bullets[i]}");
        }
        for (int i = 0; i < enemyBolts.Count; i++)
        {
            Console.WriteLine($"  creature display {Projectiles.FirstEnemyDisplayId + i}: enemy bolt {enemyBolts[i]}");
        }
        Console.WriteLine($"  creature displays {StandIns.FirstDisplayId}-{StandIns.FirstDisplayId + standIns - 1}: telegraph stand-ins");
        Console.WriteLine("  " + hearthRings);
        Console.WriteLine("  " + hearthTide);
        foreach (string look in extraLooks)
        {
            Console.WriteLine("  " + look);
        }

        // A local server reads the same tables from its own data folder.
        string serverDbc = Path.Combine(root, "server", "data", "5875", "dbc");
        // Only the three display tables in edited are copied; the spell and landmark tables go
        // into the patch alone.
        if (Directory.Exists(serverDbc))
        {
            foreach ((string name, byte[] bytes) in edited)
            {
                File.WriteAllBytes(Path.Combine(serverDbc, name), bytes);
            }
            Console.WriteLine($"Wrote the same tables to {serverDbc}; restart the server to load them.");
        }
        else
        {
            Console.WriteLine($"No server data at {serverDbc}: extract it, then rerun this.");
        }

        // The skips come last so they are the final lines in the report.
        foreach (string skipped in SkippedLooks)
        {
            Console.WriteLine("Skipped " + skipped);
        }
    }

    // The looks that didn't build, and what said they didn't, for the end
    // of the build's own report.
    private static readonly List<string> SkippedLooks = [];

    /// <summary>
    /// For edits that return nothing, this wraps them as a build returning true with false as the
    /// fallback.
    /// </summary>
    private static void IfClientHasArt(
        string look, Dictionary<string, byte[]> files, Dbc[] tables,
        Action build) =>
        IfClientHasArt(look, files, tables, () => { build(); return true; }, false);

    // Runs an edit. If the client lacks a file it needs, the files and every
    // table's rows are put back as they were, the look is reported as
    // skipped, and the fallback is returned.
    private static T IfClientHasArt<T>(
        string look, Dictionary<string, byte[]> files, Dbc[] tables,
        Func<T> build, T fallback)
    {
        // A shallow copy is enough for the files, since a build only adds or replaces whole
        // entries and never changes their bytes.
        Dictionary<string, byte[]> backup = new(files, StringComparer.Ordinal);

        // Rows are arrays, so each row is copied, not just the list.
        List<uint[]>[] savedRows = new List<uint[]>[tables.Length];
        for (int table = 0; table < tables.Length; table++)
        {
            savedRows[table] = tables[table].Records.ConvertAll(row => (uint[])row.Clone());
        }

        try
        {
            return build();
        }
        catch (FileNotFoundException error)
        {
            // Clearing and refilling keeps the caller's dictionary instance, which every later
            // edit still writes into.
            files.Clear();
            foreach ((string name, byte[] bytes) in backup)
            {
                files[name] = bytes;
            }
            for (int table = 0; table < tables.Length; table++)
            {
                // The table objects stay the same and only their rows go back, because other code
                // holds references to these Dbc instances.
                tables[table].Records.Clear();
                tables[table].Records.AddRange(savedRows[table]);
            }
            SkippedLooks.Add($"{look}: {error.Message}");
            return fallback;
        }
    }

    private static Quad GetLayout(string shape)
    {
        switch (shape)
        {
            // A unit-radius cone with its point at the origin, its sides at
            // ConeHalfAngle either way of the x axis.
            case "Cone":
                float halfWidth = (float)Math.Sin(Math.PI * ConeHalfAngle / 180);
                return new Quad
                {
                    MinX = 0.0f, MaxX = 1.0f, MinY = -halfWidth, MaxY = +halfWidth,
                };

            case "Line":
                float lineHalf = LinePieceSize / 2 + LinePieceMargin;
                return new Quad
                {
                    MinX = -lineHalf, MaxX = +lineHalf, MinY = -lineHalf, MaxY = +lineHalf,
                };

            // A unit circle.
            default:
                return new Quad
                {
                    MinX = -1.0f, MaxX = +1.0f, MinY = -1.0f, MaxY = +1.0f,
                };
        }
    }

    private static void AddPiece(
        Dictionary<string, byte[]> files, Dbc displays, byte[] playableLookup, uint displayId, string name, Quad layout,
        uint growMs, uint waitMs, Image? texture = null, string? texturePath = null)
    {
        string path = Folder + name;
        if (texturePath is null)
        {
            texturePath = path + ".blp";
            files[texturePath] = Blp.WriteDxt3(texture!, mipmap: true);
        }

        Quad quad = new()
        {
            MinX = layout.MinX, MaxX = layout.MaxX, MinY = layout.MinY, MaxY = layout.MaxY,
            Z = layout.Z, GrowAlongX = layout.GrowAlongX,
            GrowMs = growMs, WaitMs = waitMs, Texture = texturePath,
        };
        files[path + ".m2"] = M2.Write("BonkTelegraph" + name, quad, playableLookup);

        uint[] record = new uint[displays.FieldCount];
        record[0] = displayId;
        record[1] = displays.AddString(path + ".mdx");
        displays.Records.Add(record);
    }

    // A model of the same piece at each of the stand-ins' sizes, on the same
    // texture and casting no shadow.
    private static void AddSizedPieces(
        Dictionary<string, byte[]> files, byte[] playableLookup,
        string name, Quad layout, uint growMs, string texturePath)
    {
        foreach (float scale in StandIns.Sizes)
        {
            string sized = StandIns.SizedName(name, scale);

            Quad copy = new()
            {
                MinX = layout.MinX * scale,
                MaxX = layout.MaxX * scale,
                MinY = layout.MinY * scale,
                MaxY = layout.MaxY * scale,
                Z = layout.Z,
                GrowAlongX = layout.GrowAlongX,
                GrowMs = growMs,
                Texture = texturePath,
                CastsNoShadow = true,
            };
            files[Folder + sized + ".m2"] = M2.Write("BonkTelegraph" + sized, copy, playableLookup);
        }
    }

    public static Image PaintCircle(bool fill, float[] rimColor, float[] washColor) =>
        Paint("Circle", GetLayout("Circle"), fill, rimColor, washColor);

    private static Image Paint(string shape, Quad quad, bool fill) =>
        Paint(shape, quad, fill, Rim, Wash);

    private static Image Paint(
        string shape, Quad quad, bool fill, float[] rimColor, float[] washColor)
    {
        if (shape == "Line")
        {
            return PaintLinePiece(quad, fill, false, false);
        }

        const int width = 256, height = 256;
        float spanWidth = quad.MaxX - quad.MinX, spanHeight = quad.MaxY - quad.MinY;
        // A pixel's worth of the quad's space, the larger of the two axes'.
        float pixel = MathF.Max(spanWidth / width, spanHeight / height);
        Image image = new(width, height);
        for (int py = 0; py < height; py++)
        {
            for (int px = 0; px < width; px++)
            {
                float x = quad.MinX + (px + 0.5f) * spanWidth / width;
                float y = quad.MinY + (py + 0.5f) * spanHeight / height;

                // The distance past the shape's outline (negative inside), and
                // how far in from the rim the point is.
                Distances(shape, x, y, out float edge, out float lead);

                // How much of the pixel is inside the shape, anti-aliased
                // across its outline.
                float inside = Clamp01(0.5f - edge / pixel);
                if (inside <= 0.0f)
                {
                    // Transparent pixels still carry the wash's color so that filtering near the
                    // edge does not blend toward black.
                    image.Set(px, py, washColor[0], washColor[1], washColor[2], 0.0f);
                    continue;
                }

                // Near the rim the pixel takes the rim's color and alpha,
                // farther in the wash's.
                float depth = fill ? lead : -edge;
                // Within RimWidth of the rim this gives 1, and past it the value falls to 0 across
                // one pixel.
                float rim = Clamp01((RimWidth - depth) / pixel + 0.5f);
                float alpha = fill
                    ? Lerp(FillWashAlpha, FillRimAlpha, rim)
                    : Lerp(OutlineWashAlpha, OutlineRimAlpha, rim);

                image.Set(
                    px, py,
                    Lerp(washColor[0], rimColor[0], rim),
                    Lerp(washColor[1], rimColor[1], rim),
                    Lerp(washColor[2], rimColor[2], rim),
                    alpha * inside);
            }
        }
        return image;
    }

    // How far a point lies past the shape's outline (negative inside), and
    // how far in from the unit circle's rim it is.
    private static void Distances(string shape, float x, float y, out float edge, out float lead)
    {
        float radius = MathF.Sqrt(x * x + y * y);
        if (shape == "Cone")
        {
            float sideX = (float)Math.Sin(Math.PI * ConeHalfAngle / 180), sideY = (float)Math.Cos(Math.PI * ConeHalfAngle / 180);
            // A point is outside once it is past the unit arc or past either side line; the side
            // tests are dot products with the sides' outward normals at ±ConeHalfAngle.
            edge = MathF.Max(radius - 1.0f, MathF.Max(y * sideY - x * sideX, -y * sideY - x * sideX));
            lead = 1.0f - radius;
            return;
        }

        // Circle: one radius, the same either way.
        edge = radius - 1.0f;
        lead = 1.0f - radius;
    }

    // Line's pieces, outline or fill: a strip along the x axis, closed at
    // its start or end where asked, and nothing beyond the piece's length.
    private static Image PaintLinePiece(Quad quad, bool fill, bool startEnd, bool endEnd)
    {
        const int size = 128;
        // Half the piece's length, and half the strip's width.
        float half = LinePieceSize / 2;
        float unit = (quad.MaxX - quad.MinX) / size;
        Image image = new(size, size);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float px = quad.MinX + (x + 0.5f) * unit;
                float py = quad.MinY + (y + 0.5f) * unit;
                float edge = MathF.Abs(py) - half;
                // Closing an end adds a cutoff at x = -half or x = +half in the same
                // signed-distance form as the strip's sides.
                if (startEnd) edge = MathF.Max(edge, -half - px);
                if (endEnd) edge = MathF.Max(edge, px - half);

                float inside = Clamp01(0.5f - edge / unit);
                // Anything past the piece's length is cleared even where no end is closed, so
                // neighbouring pieces never overlap.
                if (MathF.Abs(px) > half) inside = 0;

                // A fill's rim follows only the strip's long sides, so pieces joined end to end do
                // not show seams.
                float lead = fill ? half - MathF.Abs(py) : -edge;
                float rim = Clamp01((LinePieceRim - lead) / unit + 0.5f);
                float alpha = fill
                    ? Lerp(FillWashAlpha, FillRimAlpha, rim)
                    : Lerp(OutlineWashAlpha, OutlineRimAlpha, rim);

                image.Set(
                    x, y,
                    Lerp(Wash[0], Rim[0], rim),
                    Lerp(Wash[1], Rim[1], rim),
                    Lerp(Wash[2], Rim[2], rim),
                    alpha * inside);
            }
        }
        return image;
    }

    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
