/*
 * Describes one display by numeric id, name, width and height, and flags whether it is primary.
 */
namespace TuneLink.Shared;

/// <summary>A display with its size and whether it is the primary one.</summary>
public sealed record ScreenInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public bool IsPrimary { get; init; }
}
