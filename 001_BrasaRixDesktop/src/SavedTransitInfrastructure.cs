/*
 * Extracts the transit routes from a saved model, together with the line segments they use and the
 * physical links those segments run on, and packs them into one standalone transit-support JSON
 * object. Create drives the work. ValidateSource checks the model against a given archive hash
 * and, through Projection, validates any saved territorial projection. ValidateRoute then ties
 * each route to that projection, and Feature copies a chosen subset of each item. References are
 * resolved in the order routes, segments, links, and each stage collects ids that the next stage
 * must fully match, so any dangling reference stops the export with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrasaRix.Desktop
{
    internal static class SavedTransitInfrastructure
    {
        /// <summary>
        /// Returns null when the model has no saved projection at all and a detached copy when the
        /// projection validates; it throws when a projection is present but malformed.
        /// </summary>
        internal static JsonObject Projection(JsonObject model)
        {
            JsonNode node = model["infos"]?["public_transport"]?["territorial_projection"];
            if (node == null)
            {
                return null;
            }

            // A node that exists but is not an object, such as a string or an array, is rejected
            // rather than treated as absent.
            JsonObject projection = node as JsonObject;
            if (projection == null || !(projection["boundary"] is JsonObject) || !IsSha256Hex(projection["fingerprint"]))
            {
                throw new InvalidDataException("Invalid saved transit territorial projection.");
            }

            // Schema 1 is accepted with only boundary and fingerprint checked. Schemas 2 and 3
            // each demand their own matching method name, so a schema-2 object labelled with the
            // v3 method fails.
            Boolean legacy = projection["schema"]?.ToString() == "brasarix.transit-territorial-projection/1"
                && projection["method"]?.ToString() == "first_entry_last_exit_v1";
            Boolean physical = (projection["schema"]?.ToString() == "brasarix.transit-territorial-projection/2"
                    && projection["method"]?.ToString() == "physical_first_entry_last_exit_v2")
                || (projection["schema"]?.ToString() == "brasarix.transit-territorial-projection/3"
                    && projection["method"]?.ToString() == "physical_cordon_context_v3");

            // Physical projections also need four SHA-256 hex fields, a boundaryOverrides array,
            // and a UTF-8 serialized size of at most 8,388,608 bytes (8 MiB). An unknown schema or
            // method fails here too.
            if ((!legacy && !physical)
                || (physical && (!IsSha256Hex(projection["sourceSha256"])
                    || !IsSha256Hex(projection["referenceFingerprint"])
                    || !IsSha256Hex(projection["baseFingerprint"])
                    || !IsSha256Hex(projection["boundaryOverridesSha256"])
                    || !(projection["boundaryOverrides"] is JsonArray)
                    || JsonSerializer.SerializeToUtf8Bytes(projection).Length > 8388608)))
            {
                throw new InvalidDataException("Invalid saved transit territorial projection.");
            }

            // The clone has no parent, so Create can attach it under the result object;
            // System.Text.Json does not allow a node that already has a parent to be added there.
            return projection.DeepClone().AsObject();
        }

        /// <summary>
        /// Returns the validated projection, or null if the model has none, only after showing that
        /// the model was saved from the archive whose hash is sourceHash.
        /// </summary>
        internal static JsonObject ValidateSource(JsonObject model, String sourceHash)
        {
            // Hex hashes are compared case-insensitively, so an upper-case saved hash still
            // matches a lower-case sourceHash.
            if (!String.Equals(model["infos"]?["public_transport"]?["archive_sha256"]?.ToString(), sourceHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Saved transit geometry belongs to a different or unverified source archive.");
            }

            JsonObject projection = Projection(model);
            String schema = projection?["schema"]?.ToString();
            // Only the physical schemas carry their own sourceSha256; a schema-1 projection is
            // accepted on the model-level hash alone.
            if (schema == "brasarix.transit-territorial-projection/2" || schema == "brasarix.transit-territorial-projection/3")
            {
                if (!String.Equals(projection["sourceSha256"]?.ToString(), sourceHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Saved territorial projection belongs to a different source archive.");
                }
            }
            return projection;
        }

        /// <summary>
        /// Returns properties.id as text. A feature without one cannot be matched by reference, so
        /// it is rejected.
        /// </summary>
        internal static String Id(JsonNode item)
        {
            String id = item["properties"]?["id"]?.ToString();
            if (id == null)
            {
                throw new InvalidDataException("Saved transit feature has no identity.");
            }
            return id;
        }

        /// <summary>
        /// Builds a new GeoJSON Feature that keeps only the named property fields. When geometry is
        /// true it also holds a deep copy of the geometry; otherwise geometry is written as JSON
        /// null.
        /// </summary>
        internal static JsonObject Feature(JsonNode item, Boolean geometry, params String[] fields)
        {
            JsonObject source = item["properties"]?.AsObject();
            if (source == null)
            {
                throw new InvalidDataException("Saved transit feature has no properties.");
            }

            JsonObject properties = new JsonObject();
            foreach (String field in fields)
            {
                // Fields absent from the source are left out rather than written as null, while a
                // field present with a null value is copied as null.
                if (source.TryGetPropertyValue(field, out JsonNode value))
                {
                    properties[field] = value?.DeepClone();
                }
            }

            return new JsonObject
            {
                ["type"] = "Feature",
                ["geometry"] = geometry ? item["geometry"]?.DeepClone() : null,
                ["properties"] = properties
            };
        }

        /// <summary>
        /// With no projection every route passes. Otherwise only routes with at least one trip id
        /// must carry the same projection fingerprint, so routes with an empty or missing trip_ids
        /// list are not checked.
        /// </summary>
        internal static void ValidateRoute(JsonNode route, JsonObject projection)
        {
            if (projection == null)
            {
                return;
            }

            if (route["properties"]?["trip_ids"] is JsonArray trips && trips.Count > 0)
            {
                // projection["fingerprint"] exists here because Projection required it to be a
                // 64-character hex string.
                if (route["properties"]?["territorial_projection"]?["fingerprint"]?.ToString() != projection["fingerprint"].ToString())
                {
                    throw new InvalidDataException("Saved transit route belongs to a different territorial projection.");
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException on a source-hash mismatch, on a missing collection, or on
        /// any dangling reference. projectId and revision are copied into the result verbatim.
        /// </summary>
        internal static JsonObject Create(JsonObject model, String projectId, Int64 revision, String sourceHash)
        {
            JsonObject projection = ValidateSource(model, sourceHash);

            JsonArray routes = new JsonArray();
            // Ordinal sets make id matching case-sensitive; this one gathers every segment id
            // referenced by any route.
            HashSet<String> segmentIds = new HashSet<String>(StringComparer.Ordinal);
            JsonArray savedRoutes = model["transit_routes"]?.AsArray();
            if (savedRoutes == null)
            {
                throw new InvalidDataException("Saved transit routes are missing.");
            }
            // Null route entries are skipped. Each remaining route is checked against the
            // projection and then copied without geometry.
            foreach (JsonNode route in savedRoutes)
            {
                if (route == null)
                {
                    continue;
                }
                ValidateRoute(route, projection);
                routes.Add(Feature(route, false, "id", "segments", "stops", "trip_ids", "territorial_projection"));
                // A route with no segments list adds nothing to the set, so it requires no saved
                // segments.
                JsonArray segments = route["properties"]?["segments"]?.AsArray() ?? new JsonArray();
                foreach (JsonNode segment in segments)
                {
                    segmentIds.Add(segment.ToString());
                }
            }

            JsonArray lineSegments = new JsonArray();
            HashSet<String> foundSegments = new HashSet<String>(StringComparer.Ordinal);
            HashSet<String> linkIds = new HashSet<String>(StringComparer.Ordinal);
            JsonArray savedSegments = model["line_segments"]?.AsArray();
            if (savedSegments == null)
            {
                throw new InvalidDataException("Saved transit segments are missing.");
            }
            // Only segments referenced by some route are copied, with their geometry and
            // supportPath. The link ids in each supportPath become the requirement for the link
            // stage.
            foreach (JsonNode segment in savedSegments)
            {
                if (segment == null || !segmentIds.Contains(Id(segment)))
                {
                    continue;
                }
                foundSegments.Add(Id(segment));
                lineSegments.Add(Feature(segment, true, "id", "supportPath"));
                JsonArray links = segment["properties"]?["supportPath"]?["links"]?.AsArray() ?? new JsonArray();
                foreach (JsonNode link in links)
                {
                    linkIds.Add(link["id"].ToString());
                }
            }
            // Example: routes reference s1 and s2, but line_segments contains only s1.
            // foundSegments is then {s1}, and the export fails instead of producing a route with a
            // missing segment.
            if (!segmentIds.SetEquals(foundSegments))
            {
                throw new InvalidDataException("Saved transit route references missing segments.");
            }

            JsonArray physicalLinks = new JsonArray();
            HashSet<String> foundLinks = new HashSet<String>(StringComparer.Ordinal);
            JsonArray savedLinks = model["links"]?.AsArray();
            if (savedLinks == null)
            {
                throw new InvalidDataException("Saved physical links are missing.");
            }
            // Links are filtered the same way, keeping only id and geometry for links named in
            // some segment's supportPath.
            foreach (JsonNode link in savedLinks)
            {
                if (link != null && linkIds.Contains(Id(link)))
                {
                    foundLinks.Add(Id(link));
                    physicalLinks.Add(Feature(link, true, "id"));
                }
            }
            if (!linkIds.SetEquals(foundLinks))
            {
                throw new InvalidDataException("Saved transit segment references missing physical links.");
            }

            // nodes is always written as an empty array, while links, segments and routes hold
            // only the items reachable from the saved routes.
            JsonObject result = new JsonObject
            {
                ["schema"] = "netw.transit-support/1",
                ["sourceSha256"] = sourceHash,
                ["projectId"] = projectId,
                ["revision"] = revision,
                ["nodes"] = new JsonArray(),
                ["links"] = physicalLinks,
                ["line_segments"] = lineSegments,
                ["transit_routes"] = routes
            };
            // territorialProjection is left out entirely when the model has none, rather than
            // written as null.
            if (projection != null)
            {
                result["territorialProjection"] = projection;
            }
            return result;
        }

        /// <summary>
        /// Accepts exactly 64 ASCII hex characters in either case; null, shorter, longer or non-hex
        /// text returns false.
        /// </summary>
        internal static Boolean IsSha256Hex(JsonNode node)
        {
            String text = node?.ToString();
            return text != null && text.Length == 64 && text.All(Char.IsAsciiHexDigit);
        }
    }
}
