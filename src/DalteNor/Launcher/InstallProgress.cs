namespace DalteNor.Launcher;

/// <summary>
/// Passes every report through and records whether any step repaired something.
/// </summary>
internal sealed class FixTracker : IProgress<InstallProgress>
{
    private readonly IProgress<InstallProgress> m_progress;
    public FixTracker(IProgress<InstallProgress> progress) => m_progress = progress;

    public bool FixedSomething { get; private set; }

    public void Report(InstallProgress value)
    {
        // Once set, FixedSomething stays true.
        FixedSomething |= value.Fixing;
        m_progress.Report(value);
    }
}

internal sealed class InstallProgress
{
    public string? Step;
    public string? Detail;
    // Set when this step repairs something.
    public bool Fixing;

    // The portion of one operation that has finished, from 0 to 1; negative when it is unknown.
    public double Fraction = -1;
}
