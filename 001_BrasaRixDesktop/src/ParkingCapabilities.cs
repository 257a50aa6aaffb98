/*
 * Returns a fixed description of the parking module for callers that report capabilities. It lists
 * implemented features, the mobile survey app's availability, custody rules and schema
 * identifiers, and the module's stated limitations. Everything is literal text, and nothing is
 * computed from project state.
 */
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop;

internal static class ParkingCapabilities
{
    /// <summary>
    /// The survey address is exposed as a constant and is also embedded in the survey block of
    /// Describe, so both always agree.
    /// </summary>
    internal const string SurveyUrl = "https://parking-survey.example/parking-lab/app/";
    /// <summary>
    /// Builds a new anonymous object on each call. A JSON serializer emits its member names as
    /// written here, such as publicationStatus and dataCustody, unless its options rename them.
    /// </summary>
    internal static object Describe()
    {
        // evidenceSchema and resultSchema carry identifiers for the formats exchanged with the
        // mobile app. boundary names the preview-then-import path that survey evidence must take.
        return new
        {
            name = "Parking",
            implemented = new[]
            {
                "Reviewed urban-project catalogue, preview and import with source provenance",
                "Static parking equilibrium, tariffs, capacity, access and finite alternative design",
                "Within-day arrivals, occupancy, departures, parking search and unserved demand",
                "Multiclass curb allocation, resident/property permits, disability/loading entitlements, timed rules and neighbourhood access",
                "Common-seed comparisons and bounded multiclass capacity/rule optimization",
                "Source inventory: CSV, GeoJSON attributes, mobile evidence, geometric capacity proposals, explicit review and application",
                "Saved versioned studies, immutable calculation history, convergence diagnostics, maps and printable reports",
                "Mobile planned-segment and free walking surveys, GPS photos/video, live observation maps, local vehicle proposals and reviewed plate readings",
                "Mobile coverage/revisit review, repeat-pass matching, explicit empty-space observations, local backup/offline recognition and separate evidence/data exports"
            },
            survey = new
            {
                availability = "Parking · Rilievo", url = SurveyUrl,
                publicationStatus = "Documented private HTTPS test app; account access required. Local source updates do not update the hosted copy.",
                dataCustody = "Device-local campaigns, photos and readings; explicit backup and evidence import. No automatic central upload or synchronization.",
                installation = "Install from the phone browser on trusted HTTPS; physical-phone acceptance remains required.",
                evidenceSchema = "parking-evidence-v1",
                resultSchema = "parking-mobile-results-v1",
                boundary = "inventory-preview with format=evidence-json, then reviewed inventory-import. Survey counts create no capacity proposals."
            },
            limitations = "No calibrated citywide prediction, dynamic network equilibrium, automatic aerial capacity detection or validated field recognition accuracy."
        };
    }
}
