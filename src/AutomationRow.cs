/*
 * A single automation row holding time, gain and pan as strings.
 */
namespace Valvalin;

public sealed class AutomationRow
{
    public string Seconds { get; set; } = "0";
    public string Gain { get; set; } = "0.8";
    public string Pan { get; set; } = "0";
}
