using System.Text.Json.Serialization;

namespace TuneLink.Shared;

/// <summary>One online device under the authenticated account.</summary>
public sealed record AccountDevice(string Room, string Name, bool Direct, bool Busy, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Remark = null);
