/*
 * Immutable value record holding a cue's timeline, paths, time span, source and hash.
 */
namespace BelbeMex.BubbleArtwork;
/// <summary>
/// Record equality compares all seven values, including the hash string.
/// </summary>
internal sealed record BubbleCue(string Timeline, string Root, string Path, double Start, double End, string Source, string Sha256);
