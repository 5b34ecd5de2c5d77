/*
 * Turns a SPARQL Results JSON body into a list of rows, where each row is a case-sensitive map
 * from variable name to RdfTerm. TryParseSelect requires results.bindings to be an array, then
 * walks each binding object and passes every property value to TryParseBindingTerm. That method
 * uses the term's type field to build an IRI, a blank node or, through ParseLiteral, a literal.
 * The first problem found anywhere aborts the whole parse with a SparqlFed error, so callers never
 * receive a partial row set. Malformed JSON is caught and reported in the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor;

namespace PelraNor.Rdf;

/// <summary>
/// Parses the W3C SPARQL Results JSON (<c>application/sparql-results+json</c>) body
/// returned by a federated <c>SERVICE</c> endpoint into pattern-term bindings.
/// </summary>
internal static class SparqlResultsJsonParser
{
    internal static Result<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>> TryParseSelect(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // The head section is never read, so variable names come only from each binding's
            // keys. A variable left unbound in a row is therefore simply absent from that row's
            // dictionary.
            if (!root.TryGetProperty("results", out var results) ||
                !results.TryGetProperty("bindings", out var bindings) ||
                bindings.ValueKind != JsonValueKind.Array)
            {
                return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                    GraphErrors.SparqlFed("SPARQL Results JSON missing results.bindings array."));
            }

            // An empty bindings array gives a successful, empty list.
            var rows = new List<IReadOnlyDictionary<string, RdfTerm>>();
            foreach (var row in bindings.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                        GraphErrors.SparqlFed("SPARQL Results JSON binding must be an object."));
                }

                var dict = new Dictionary<string, RdfTerm>(StringComparer.Ordinal);
                foreach (var prop in row.EnumerateObject())
                {
                    var termResult = TryParseBindingTerm(prop.Value);
                    if (!termResult.IsSuccess(out var term, out var termError))
                    {
                        return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(termError!);
                    }
                    // If a property name repeats within one binding, the later value overwrites
                    // the earlier one.
                    dict[prop.Name] = term!;
                }
                rows.Add(dict);
            }
            return Result.Success<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(rows);
        }
        catch (JsonException ex)
        {
            return Result.Error<IReadOnlyList<IReadOnlyDictionary<string, RdfTerm>>>(
                GraphErrors.SparqlFed($"Invalid SPARQL Results JSON: {ex.Message}"));
        }
    }

    private static Result<RdfTerm> TryParseBindingTerm(JsonElement term)
    {
        // Both type and value must be JSON strings. A numeric value or a missing type fails the
        // entire result, not just one row.
        if (term.ValueKind != JsonValueKind.Object ||
            !term.TryGetProperty("type", out var typeElement) ||
            !term.TryGetProperty("value", out var valueElement) ||
            typeElement.ValueKind != JsonValueKind.String ||
            valueElement.ValueKind != JsonValueKind.String)
        {
            return Result.Error<RdfTerm>(
                GraphErrors.SparqlFed("SPARQL Results JSON term requires string type and value."));
        }

        var type = typeElement.GetString()!;
        var value = valueElement.GetString()!;

        // Type names are compared case-insensitively, so 'uri' and 'IRI' both yield RdfIri, and
        // 'typed-literal' is accepted along with 'literal'. Any other type, such as 'triple',
        // becomes an error that quotes the type as received.
        return type.ToUpperInvariant() switch
        {
            "URI" or "IRI" => Result.Success<RdfTerm>(new RdfIri(value)),
            "BNODE" => Result.Success<RdfTerm>(new RdfBlankNode(StripBlankPrefix(value))),
            "LITERAL" or "TYPED-LITERAL" => Result.Success<RdfTerm>(ParseLiteral(term, value)),
            _ => Result.Error<RdfTerm>(
                GraphErrors.SparqlFed(
                    string.Create(CultureInfo.InvariantCulture, $"Unsupported SPARQL Results term type '{type}'."))),
        };
    }

    private static RdfLiteral ParseLiteral(JsonElement term, string value)
    {
        string? language = null;
        // xml:lang and datatype are each optional and are ignored unless they are string-valued;
        // whichever are present are passed to RdfLiteral together.
        if (term.TryGetProperty("xml:lang", out var lang) && lang.ValueKind == JsonValueKind.String)
        {
            language = lang.GetString();
        }

        string? datatype = null;
        if (term.TryGetProperty("datatype", out var dt) && dt.ValueKind == JsonValueKind.String)
        {
            datatype = dt.GetString();
        }

        return new RdfLiteral(value, datatype, language);
    }

    private static string StripBlankPrefix(string value)
    {
        // Accepts blank node labels with or without the _: prefix, so '_:b0' and 'b0' both become
        // 'b0'.
        return value.StartsWith("_:", StringComparison.Ordinal) ? value[2..] : value;
    }
}
