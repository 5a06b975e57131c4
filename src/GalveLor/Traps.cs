using System.Collections.Generic;

namespace GalveLor;

// The thrown traps' looks: Explosive and Frost Trap, each as it lies set and as it goes off, shown by creature displays
// on the client's own models, added the way the missiles are.
static class Traps
{
    // Name, then the model's path without its extension: set, then sprung, for each trap.
    private static readonly string[,] Looks =
    {
        { "ExplosiveTrapSet", @"Spells\ExplosiveTrap_Recursive" },
        { "ExplosiveTrapSprung", @"Spells\ExplosiveTrap_Impact_Base" },
        { "FrostTrapSet", @"Spells\FrostTrap_Recursive" },
        { "FrostTrapSprung", @"Spells\FrostTrap_Impact_Base" },
    };

    public const uint FirstDisplayId = 17986;   // 17986..17989
    private const uint FirstModelId = 2486;     // 2486..2489

    public static void AddTraps(ClientData client, IDictionary<string, byte[]> files, Dbc displays, Dbc models)
        => Projectiles.AddMissiles(client, files, displays, models, Looks, FirstDisplayId, FirstModelId);
}
