namespace GalveLor;

static class Landmarks
{
    // The 1.12 client's AreaPOI.dbc: its column count, and the column of its flags.
    private const int FieldCount = 29, FlagsColumn = 8;

    // The flag bit that has the minimap point at the landmark.
    private const uint MinimapCandidate = 1;

    // Clears that bit on every landmark that has it, and returns how many did.
    public static int HideFromMinimap(Dbc areaPois)
    {
        // The flags column is found by position, so any other layout would have the wrong bit
        // cleared.
        if (areaPois.FieldCount != FieldCount)
        {
            throw new InvalidDataException(
                $"AreaPOI.dbc has {areaPois.FieldCount} columns, not the 1.12 client's {FieldCount}.");
        }

        int hidden = 0;
        foreach (uint[] poi in areaPois.Records)
        {
            if ((poi[FlagsColumn] & MinimapCandidate) != 0)
            {
                // Only that bit is cleared, and the landmark's other flags stay as they were.
                poi[FlagsColumn] &= ~MinimapCandidate;
                hidden++;
            }
        }
        return hidden;
    }
}
