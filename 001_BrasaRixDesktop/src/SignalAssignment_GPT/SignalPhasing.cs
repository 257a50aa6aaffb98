/*
 * Immutable records describe a signalized node's inbound approaches, their lane groups and
 * movements, and conflicts between lane groups, in a form System.Text.Json can read and write. A
 * conflict names a lane group by an approach's LinkOrdinal plus that group's Id.
 */
using ImplicitAssignment_GPT;
using static ImplicitAssignment_GPT.StaticAssignment;
using System.Text.Json.Serialization;

/// <summary>
/// Signal approach data containing ordered inbound phasing settings for a signalized node.
/// </summary>
namespace SignalAssignment_GPT
{
    public sealed record SignalApproach_GPT
    {
        required public int LinkOrdinal { get; init; }
        required public string LinkId { get; init; } = "";
        required public double SaturationFlow { get; init; } = 1800;
        required public string[] StageIds { get; init; } = [ ];
        /// <summary>
        /// Left out of written JSON when null, so an approach with no lane groups is written
        /// without this key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public SignalLaneGroup_GPT[]? LaneGroups { get; init; } = null;
    }
	public sealed record SignalLaneGroup_GPT
	{
		required public string Id { get; init; } = "";
		required public int[] LaneIds { get; init; } = [];
		required public double SaturationFlow { get; init; } = 1800;
		required public string[] StageIds { get; init; } = [];
		required public string Control { get; init; } = "protected";
		/// <summary>
		/// Each movement names a link by ordinal and Id, the same pair an approach uses.
		/// </summary>
		required public SignalMovement_GPT[] Movements { get; init; } = [];
	}
	public sealed record SignalMovement_GPT
	{
        required public int LinkOrdinal { get; init; }
        required public string LinkId { get; init; } = "";
	}

	/// <summary>
	/// Minimal signal conflict data between lane groups of ordered approaches.
	/// </summary>
	public sealed record SignalConflict_GPT
    {
        /// <summary>
        /// The From and To sides each pair a link ordinal with a lane group Id.
        /// </summary>
        required public int FromLinkOrdinal { get; init; }
        required public string FromGroupId { get; init; } = "";
        required public int ToLinkOrdinal { get; init; }
        required public string ToGroupId { get; init; } = "";
    }
}
