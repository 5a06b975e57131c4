/*
 * Field-only settings for one aura ring look: template and first spell IDs, Dark and Bright
 * arrays, four alphas, own effect, kit and visual IDs, telegraph switches, grow time.
 */
namespace GalveLor;

sealed class AuraRingLook
{
    public string Name = null!;
    public uint TemplateSpell;
    public uint FirstSpellId;
    public float[] Dark = null!;
    public float[] Bright = null!;
    public float HazeAlpha;
    public float StreakAlpha;
    public float RimAlpha;
    public float MaxAlpha;
    public uint OwnEffectId;
    public uint OwnKitId;
    public uint OwnVisualId;
    public bool Telegraph;
    public bool TelegraphFill;
    public uint GrowMs;
}
