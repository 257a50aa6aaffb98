/*
 * Immutable records describing table query parts: a per-column search string, a column limited to
 * a list of values, and a column compared with a JSON value through an operator string.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrasaRix.Desktop;

internal sealed record BrasaRixTableColumnQuery(
    string Name,
    string Search);

internal sealed record BrasaRixTableFixedFilter(
    string Column,
    IReadOnlyList<string> Values);

internal sealed record BrasaRixTableValueFilter(
    string Column,
    string Operator,
    JsonElement Value);
