namespace Valvalin;

/// <summary>
/// Details kept so the session can resume after an update restart.
/// </summary>
public sealed record UpdateResumeInfo(string Recovery,string ProjectPath,double Position,
    bool Dirty,DateTime CreatedUtc);

public static class UpdateResume
{
    /// <summary>
    /// A resume token is the 32-digit lower-case hex name of the kept session; anything else could
    /// carry extra words onto the relaunch command line, so it is refused.
    /// </summary>
    public static string ValidateToken(string token) =>
        token is { Length: 32 } && token.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ? token : throw new ArgumentException("Invalid update resume token.");
}
