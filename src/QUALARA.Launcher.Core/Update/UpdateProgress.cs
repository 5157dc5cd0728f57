namespace QUALARA.Launcher.Core.Update;

public enum UpdatePhase { Checking, Verifying, Downloading, Applying, Ready }

/// <summary>One progress tick: what the UI shows and what headless logs.</summary>
public sealed record UpdateProgress(
    UpdatePhase Phase, long Done, long Total,
    double BytesPerSecond = 0, string? Detail = null)
{
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}
