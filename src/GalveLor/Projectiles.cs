/*
 * Each missile row gets display id firstDisplayId+i and asks for model id firstModelId+i. Both its
 * model and display rows are cloned from one creature template. PlayInFlight decides whether the
 * row points at the client's model or at an edited copy stored in files under CopyFolder. The
 * caller gets back one line per missile naming it, tagged when the copy was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalveLor;

// Model and display rows for the missile models, copied from a creature template. A missile whose model has an InFlight
// sequence gets a copy of the model that plays it in place of Stand.
static class Projectiles
{
    // Name, then the model's path without its extension.
    private static readonly string[,] Missiles =
    {
        { "Frostbolt", @"Spells\Frostbolt" },
        { "Fireball", @"Spells\Fireball_Missile_Low" },
        { "Pyroblast", @"Spells\PyroBlast_Missile" },
        { "FireBolt", @"Spells\FireBolt_Missile_Low" },
        { "ArcaneMissile", @"Spells\Arcane_Missile_Lvl1" },
        { "ShadowBolt", @"Spells\DeathCoil_Missile" },
        { "ArcaneShot", @"Spells\ArcaneShot_Missile" },
        { "MultiShot", @"Spells\MultiShot_Missile" },
        { "PoisonShot", @"Spells\PoisonShot_Missile" },
        { "ThrownAxe", @"Spells\missile_axe_copper" },
    };

    // The ones a hostile caster throws at the player.
    private static readonly string[,] EnemyMissiles =
    {
        { "LightningBolt", @"Spells\LightningBolt_Missile" },
        { "Boulder", @"Spells\Boulder_Missile" },
        { "GooBolt", @"Spells\GooBolt_Missile_Low" },
    };

    public const uint FirstDisplayId = 18002;
    private const uint FirstModelId = 2502;
    public const uint FirstEnemyDisplayId = 18600;
    private const uint FirstEnemyModelId = 2700;
    private const uint TemplateDisplayId = 16587;
    private const uint TemplateModelId = 2268;
    private const string CopyFolder = @"Creature\BonkMissile\";

    private const ushort StandId = 0;
    private const ushort InFlightId = 144;

    /// <summary>
    /// Friendly missiles take displays 18002 to 18011; ThrownAxe, as row 9, gets 18011 and asks for
    /// model 2511.
    /// </summary>
    public static List<string> AddProjectiles(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models)
        => AddMissiles(client, files, displays, models, Missiles, FirstDisplayId, FirstModelId);

    /// <summary>
    /// Enemy missiles take displays 18600 to 18602; Boulder gets 18601 and asks for model 2701.
    /// </summary>
    public static List<string> AddEnemyMissiles(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models)
        => AddMissiles(client, files, displays, models, EnemyMissiles, FirstEnemyDisplayId, FirstEnemyModelId);

    internal static List<string> AddMissiles(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models,
                                            string[,] missiles, uint firstDisplayId, uint firstModelId)
    {
        var templateDisplay = displays.Find(TemplateDisplayId)
            ?? throw new InvalidDataException("The rows projectiles copy are not where 1.12 has them.");
        var templateModel = models.Find(TemplateModelId)
            ?? throw new InvalidDataException("The rows projectiles copy are not where 1.12 has them.");

        var added = new List<string>();
        // This is the bit pattern of 1.0f, because the rows hold uints. It is written into field 4
        // of both new rows.
        uint unitScale = BitConverter.ToUInt32(BitConverter.GetBytes(1f), 0);
        for (int i = 0; i < missiles.GetLength(0); i++)
        {
            string name = missiles[i, 0], from = missiles[i, 1];
            uint displayId = firstDisplayId + (uint)i;
            displays.Release(displayId);
            uint modelId = models.ClaimId(firstModelId + (uint)i);

            // A missing model stops the whole run, so rows already added for earlier missiles stay
            // in the tables.
            byte[] source = client.Read(from + ".m2") ?? throw new FileNotFoundException($"{from}.m2 is not in the client's archives.");
            byte[] edited = PlayInFlight(source, from);
            if (edited != null)
            {
                // Once the model is edited, the path switches to the copy, so the row names the
                // copy rather than the client's model.
                from = CopyFolder + name;
                files[from + ".m2"] = edited;
            }

            uint[] newModel = (uint[])templateModel.Clone();
            newModel[0] = modelId;
            // The row names the model as .mdx even though the file read or written is .m2.
            newModel[2] = models.AddString(from + ".mdx");
            newModel[4] = unitScale;
            newModel[13] = 0;
            models.Records.Add(newModel);

            uint[] newDisplay = (uint[])templateDisplay.Clone();
            newDisplay[0] = displayId;
            newDisplay[1] = modelId;
            newDisplay[2] = 0;
            newDisplay[4] = unitScale;
            newDisplay[6] = newDisplay[7] = newDisplay[8] = 0;
            newDisplay[11] = 0;
            displays.Records.Add(newDisplay);

            added.Add(name + (edited != null ? " (plays InFlight)" : ""));
        }
        return added;
    }

    // A copy of the model whose first animation lookup names the InFlight sequence, with Stand's values at 16, 20 and 24
    // copied onto InFlight's record. A model without InFlight is left alone and null returned.
    private static byte[] PlayInFlight(byte[] source, string path)
    {
        // Offsets 28 to 40 are read under the assumption of version 256, so any other version is
        // refused.
        if (BitConverter.ToUInt32(source, 4) != 256) throw new InvalidDataException($"{path} is not a version 256 model.");

        uint sequences = BitConverter.ToUInt32(source, 28), sequenceOffset = BitConverter.ToUInt32(source, 32);
        int stand = -1, inFlight = -1;
        // Sequence records are 68 bytes with the id in their first two bytes. Only the first Stand
        // and the first InFlight are kept.
        for (int i = 0; i < sequences; i++)
        {
            ushort id = BitConverter.ToUInt16(source, (int)sequenceOffset + i * 68);
            if (id == StandId && stand < 0) stand = i;
            else if (id == InFlightId && inFlight < 0) inFlight = i;
        }
        // A missing InFlight is checked before a missing Stand, so a model with neither is simply
        // left alone.
        if (inFlight < 0) return null;

        uint count = BitConverter.ToUInt32(source, 36), offset = BitConverter.ToUInt32(source, 40);
        if (stand < 0 || count == 0) throw new InvalidDataException($"{path} has an InFlight sequence but no Stand to replace.");

        var copy = (byte[])source.Clone();
        // The lookup's first two-byte entry now holds InFlight's sequence index.
        Buffer.BlockCopy(BitConverter.GetBytes((short)inFlight), 0, copy, (int)offset, 2);
        int standRecord = (int)(sequenceOffset + stand * 68u), inFlightRecord = (int)(sequenceOffset + inFlight * 68u);
        // The values are read from source, not copy, so Stand's record is the same as before.
        // Offsets 16 (4 bytes), 20 (2) and 24 (8) move across and the rest of InFlight's record is
        // kept.
        Buffer.BlockCopy(source, standRecord + 16, copy, inFlightRecord + 16, 4);
        Buffer.BlockCopy(source, standRecord + 20, copy, inFlightRecord + 20, 2);
        Buffer.BlockCopy(source, standRecord + 24, copy, inFlightRecord + 24, 8);
        return copy;
    }
}
