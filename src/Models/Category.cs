/*
 * The JSON shape of a panel category for System.Text.Json. A converter lets the id arrive either
 * as a JSON number or as a string, and the parent id is also accepted as a number or as quoted
 * text.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace nordaria.Models
{
    public class Category
    {
        [JsonPropertyName("category_id")]
        [JsonConverter(typeof(NumberOrStringConverter))]
        public string? CategoryId { get; set; }

        [JsonPropertyName("category_name")]
        public string CategoryName { get; set; } = "";

        /// <summary>
        /// AllowReadingFromString accepts both 3 and "3" for the parent id.
        /// </summary>
        [JsonPropertyName("parent_id")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int ParentId { get; set; }
    }

    /// <summary>
    /// Reads a JSON number or string into a string, since panels send ids either way.
    /// </summary>
    public class NumberOrStringConverter : JsonConverter<string?>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A number is kept as its exact raw text, for example 1.50 stays "1.50", with no round
            // trip through a numeric type.
            if (reader.TokenType == JsonTokenType.Number)
                return Encoding.UTF8.GetString(reader.ValueSpan);
            if (reader.TokenType == JsonTokenType.Null) return null;
            // GetString throws for any other token kind, such as true or an object.
            return reader.GetString();
        }

        /// <summary>
        /// Always written as a JSON string, so a numeric id that was read as 42 is written back as
        /// "42".
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) => writer.WriteStringValue(value);
    }
}
