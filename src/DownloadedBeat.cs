/*
 * An immutable record pairing a beat's file with its title and source.
 */
namespace Valvalin;

public sealed record DownloadedBeat(string File, string Title, string Source);
