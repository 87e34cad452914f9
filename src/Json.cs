using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

internal static class Json
{
    /// <summary>
    /// Reads one flat JSON object into key → text: strings unescaped, numbers and true/false as
    /// text ("367.6", "true"), null as null. Anything that is no such object throws.
    /// </summary>
    public static Dictionary<string, string> Flat(string text)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text))
            result[pair.Key] = pair.Value is bool ? pair.Value.ToString().ToLowerInvariant()
                : pair.Value == null ? null : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
        return result;
    }
}
