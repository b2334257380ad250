/*
 * Reads user_ids either as a comma-separated string or as a JSON array of strings, and always
 * writes them back as an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kuaipopup.Models;

/// <summary>兼容 user_ids 既可能是 JSON 数组也可能是字符串的情况。</summary>
public class StringListConverter : JsonConverter<List<string>>
{
    public override List<string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString();
            if (string.IsNullOrEmpty(s)) return new List<string>();
            // 'a, b,,c' gives [a, b, c]: empty pieces are dropped and the rest are trimmed. A
            // piece of only spaces survives as an empty string.
            return s!.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
        }
        var list = new List<string>();
        // A number or boolean token falls through and yields an empty list.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // The loop stops on the EndArray token, which leaves the reader where the converter
            // contract expects it.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                // Non-string elements are skipped, so [1, "2"] gives ["2"].
                if (reader.TokenType == JsonTokenType.String) list.Add(reader.GetString() ?? "");
            }
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<string> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var x in value) writer.WriteStringValue(x);
        writer.WriteEndArray();
    }
}
