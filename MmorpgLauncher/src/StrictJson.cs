/*
 * Turns a JSON payload into a name-to-element dictionary under strict rules, reporting each
 * violation as a LauncherException that names the caller's description. ParseExactObject builds on
 * ParseObject: every required field must be present, and no field may be outside the required and
 * optional sets. AsString and IsInteger read values without throwing when the kind is wrong.
 */
using System.Text.Json;

namespace Mmorpg.Launcher;

/// <summary>
/// Reads the launcher's JSON documents strictly: one object, no duplicated field names.
/// </summary>
public static class StrictJson
{
    public static Dictionary<string, JsonElement> ParseObject(byte[] payload, string description)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(payload);
            // Clone detaches the root from the document, which is disposed when this block ends,
            // so the returned elements stay usable.
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new LauncherException($"{description} is not valid JSON.", exception);
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherException($"{description} must be a JSON object.");
        }

        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // JsonDocument keeps repeated property names, so a second occurrence is caught here
            // instead of silently replacing the first.
            if (!fields.TryAdd(property.Name, property.Value))
            {
                throw new LauncherException($"JSON contains duplicate field '{property.Name}'.");
            }
        }

        return fields;
    }

    public static Dictionary<string, JsonElement> ParseExactObject(
        byte[] payload, IEnumerable<string> fields, string description, IEnumerable<string>? optionalFields = null)
    {
        var document = ParseObject(payload, description);
        var required = new HashSet<string>(fields, StringComparer.Ordinal);
        var optional = new HashSet<string>(optionalFields ?? [], StringComparer.Ordinal);
        // Example: with required {a} and optional {b}, both {a} and {a,b} pass, while {b} and
        // {a,c} fail.
        if (!required.All(document.ContainsKey) ||
            !document.Keys.All(key => required.Contains(key) || optional.Contains(key)))
        {
            throw new LauncherException($"{description} has unexpected or missing fields.");
        }

        return document;
    }

    public static string? AsString(JsonElement element) =>
        element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    public static bool IsInteger(JsonElement element, out long value)
    {
        value = 0;
        // A non-number, or a number that does not fit in a long, gives false.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out value);
    }
}
