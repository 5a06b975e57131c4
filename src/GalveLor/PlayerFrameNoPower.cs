/*
 * Copies the source frame texture into an image of the same size, shifted 37 pixels left and 8
 * down; the top 8 rows and rightmost 37 columns are left unset.
 */
namespace GalveLor;

/// <summary>The client's target frame without a mana bar, moved left and down.</summary>
static class PlayerFrameNoPower
{
    const string Source = "Interface\\TargetingFrame\\UI-TargetingFrame-NoMana.blp";
    const int ShiftLeft = 37;
    const int ShiftDown = 8;

    public static Image Build(ClientData client)
    {
        var source = AddonTextures.ReadBlp(client, Source);
        var image = new Image(source.Width, source.Height);
        for (int y = ShiftDown; y < image.Height; y++)
        {
            for (int x = 0; x + ShiftLeft < source.Width; x++)
            {
                // Pixel x,y takes source pixel x+37, y-8.
                int i = (y - ShiftDown) * source.Width + x + ShiftLeft;
                image.Set(x, y, source.R[i], source.G[i], source.B[i], source.A[i]);
            }
        }
        return image;
    }
}
