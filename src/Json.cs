/*
 * Serializes bridge replies with System.Text.Json, compact and with relaxed escaping so non-ASCII
 * text is written as is. Err and Ok wrap payloads as {"ok":false,"error":…} or
 * {"ok":true,"data":…}.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FmLlm;

/// Small JSON helpers for the bridge's responses.
internal static class Json
{
    private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    public static string Of(object o) => JsonSerializer.Serialize(o, Opt);

    public static string Err(string msg) => Of(new System.Collections.Generic.Dictionary<string, object>
    {
        ["ok"] = false, ["error"] = msg,
    });

    public static string Ok(object data) => Of(new System.Collections.Generic.Dictionary<string, object>
    {
        ["ok"] = true, ["data"] = data,
    });
}
