/*
 * Covers the update path: the full verification run and the check count it records, refusal of a
 * release whose signature does not verify or is not base64, and the form accepted for resume
 * tokens.
 */
using System.Text.Json;
using Valvalin;
using Xunit;

public class UpdateTests
{
    [Fact]
    public async Task UpdateFlowChecksPass()
    {
        string folder = TestAudio.Folder();
        await UpdateVerification.RunAsync(folder);
        using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "update-flow.json")));
        Assert.Equal(7, result.RootElement.GetProperty("checkCount").GetInt32());
    }

    [Fact]
    public void AReleaseWithAForeignSignatureIsRefused()
    {
        string release = Path.Combine(TestAudio.Folder(), "VALVALIN-Setup.exe");
        File.WriteAllBytes(release, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
        string signature = Convert.ToBase64String(Enumerable.Range(0, 64).Select(i => (byte)i).ToArray());
        Assert.Throws<InvalidDataException>(() => SoftwareUpdates.VerifyRelease(release, signature));
        // A base64 signature that does not match and text that is not base64 must both raise
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SoftwareUpdates.VerifyRelease(release, "not a signature"));
    }

    [Fact]
    public void UpdateResumeTokensAreHexNamesOnly()
    {
        string token = Guid.NewGuid().ToString("N");
        Assert.Equal(token, UpdateResume.ValidateToken(token));
        Assert.Throws<ArgumentException>(() => UpdateResume.ValidateToken(token[..31] + " --x"));
        // The GUID "N" format gives 32 lowercase hex digits, so appended text or uppercase letters
        // must be refused.
        Assert.Throws<ArgumentException>(() => UpdateResume.ValidateToken(token.ToUpperInvariant()));
    }}
