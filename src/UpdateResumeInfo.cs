namespace Valvalin;

/// <summary>
/// Details kept so the session can resume after an update restart.
/// </summary>
public sealed record UpdateResumeInfo(string Recovery,string ProjectPath,double Position,
    bool Dirty,DateTime CreatedUtc);
