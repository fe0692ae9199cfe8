using Valvalin;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void ProjectRoundTrips()
    {
        var session = new Session { Name = "x", Bpm = 97 };
        Assert.Equal(97, ProjectStore.Clone(session).Bpm);
    }
}
