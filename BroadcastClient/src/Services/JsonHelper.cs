/*
 * Reads loosely typed values from a JSON object by trying several property names in order. The
 * first name that is present and whose value converts wins; a name that is missing or holds a
 * value that won't convert falls through to the next, and null means none matched. Strings holding
 * numbers or booleans are accepted alongside native JSON values.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace BroadcastClient.Services;

internal static class JsonHelper
{
    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. 1.50 gives "1.50"; booleans, null, objects
    /// and arrays are skipped.
    /// </summary>
    public static string? GetString(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (!obj.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                return value.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Tries an exact int first, then a rounded decimal, then a rounded double, and finally an
    /// integer string.
    /// </summary>
    public static int? GetInt(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (!obj.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                if (value.TryGetInt32(out var intValue))
                {
                    return intValue;
                }

                // Rounds half away from zero, so 2.5 gives 3 and -2.5 gives -3; a result outside
                // int range makes the cast throw, which is caught, and the double path is tried
                // next.
                if (value.TryGetDecimal(out var decimalValue))
                {
                    try
                    {
                        return (int)Math.Round(decimalValue, MidpointRounding.AwayFromZero);
                    }
                    catch
                    {
                    }
                }

                if (value.TryGetDouble(out var doubleValue))
                {
                    try
                    {
                        // Reached for values beyond decimal range such as 1e30; checked makes the
                        // cast throw, and the catch moves on to the next name.
                        return checked((int)Math.Round(doubleValue, MidpointRounding.AwayFromZero));
                    }
                    catch
                    {
                    }
                }
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                // Parses with the current culture and rejects fractions such as "2.5".
                if (int.TryParse(text, out var intValue))
                {
                    return intValue;
                }
            }
        }

        return null;
    }

    public static decimal? GetDecimal(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (!obj.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var decimalValue))
            {
                return decimalValue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                // Invariant culture with NumberStyles.Any accepts thousands separators and
                // surrounding spaces, e.g. " 1,234.5 " gives 1234.5.
                if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimalValue))
                {
                    return decimalValue;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON true/false, whole numbers (nonzero means true), "true"/"false" in any case, and
    /// integer strings such as "2" for true. Fractional numbers like 0.5 fail TryGetInt32 and are
    /// skipped.
    /// </summary>
    public static bool? GetBool(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (!obj.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var asInt))
            {
                return asInt != 0;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (bool.TryParse(text, out var asBool))
                    {
                        return asBool;
                    }

                    if (int.TryParse(text, out var intAsBool))
                    {
                        return intAsBool != 0;
                    }
                }
            }
        }

        return null;
    }
}
