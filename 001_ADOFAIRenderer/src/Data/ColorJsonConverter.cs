/*
 * Newtonsoft.Json converter for UnityEngine.Color and Color?. It writes colours as "#RRGGBBAA" hex
 * strings. It reads either a 6- or 8-digit hex string, with or without "#", or an object with r,
 * g, b and a fields. Unreadable input gives null for nullable targets and default(Color), all
 * channels zero, otherwise, instead of throwing. ToHex and TryParseHex are public static helpers
 * usable outside JSON too.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ADOFAIRenderer.Data
{
    /// <summary>
    /// 自定义 JSON 转换器，用于序列化和反序列化 Unity 的 Color 类型
    /// </summary>
    public class ColorJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Color) || objectType == typeof(Color?);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // A null Color? is written as JSON null.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            Color color = (Color)value;
            writer.WriteValue(ToHex(color));
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Null is a valid result only for Color? or a reference type; plain Color gets
            // default(Color).
            bool isNullable = Nullable.GetUnderlyingType(objectType) != null || !objectType.IsValueType;

            if (reader.TokenType == JsonToken.Null)
            {
                return isNullable ? null : default(Color);
            }

            // 1. 处理带有 Hex string (e.g., "#FF5454FF" or "#FF5454")
            if (reader.TokenType == JsonToken.String)
            {
                // A malformed hex string does not throw; it falls through to null or default.
                if (TryParseHex((string)reader.Value!, out Color color))
                {
                    return color;
                }
                return isNullable ? null : default(Color);
            }

            // 2. 处理带有结构体 {r, g, b, a}
            if (reader.TokenType == JsonToken.StartObject)
            {
                // Loads the whole object so the reader moves past it. Missing channels default to
                // 0 and alpha to 1, and values are read as 0–1 floats, so {"r":1} becomes opaque
                // red.
                var obj = JObject.Load(reader);
                float r = (float?)obj["r"] ?? 0f;
                float g = (float?)obj["g"] ?? 0f;
                float b = (float?)obj["b"] ?? 0f;
                float a = (float?)obj["a"] ?? 1f;
                return new Color(r, g, b, a);
            }

            // Any other token, such as a number, yields null or default.
            return isNullable ? null : default(Color);
        }

        /// <summary>
        /// 把 Color 转为 Hex 字符串，格式为 #RRGGBBAA
        /// </summary>
        public static string ToHex(Color color)
        {
            // Maps 0–1 to 0–255 with rounding and clamping: r = 0.5 gives 127.5, which rounds to
            // 128 (0x80); r = 1.2 clamps to 255.
            byte r = (byte)Math.Clamp((int)Math.Round(color.r * 255f), 0, 255);
            byte g = (byte)Math.Clamp((int)Math.Round(color.g * 255f), 0, 255);
            byte b = (byte)Math.Clamp((int)Math.Round(color.b * 255f), 0, 255);
            byte a = (byte)Math.Clamp((int)Math.Round(color.a * 255f), 0, 255);

            return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
        }

        /// <summary>
        /// 解析 #RRGGBB 或 #RRGGBBAA 格式的 Hex 为 Color
        /// </summary>
        public static bool TryParseHex(string? hex, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }

            // Trims whitespace and one leading "#".
            string h = hex.Trim();
            if (h.StartsWith("#"))
            {
                h = h.Substring(1);
            }

            // Six digits give an opaque colour: "#FF8000" becomes (1, 128/255 ≈ 0.502, 0, 1). Any
            // other length, such as 3-digit shorthand, fails.
            if (h.Length == 6)
            {
                if (byte.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                    byte.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                    byte.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                {
                    color = new Color(r / 255f, g / 255f, b / 255f, 1f);
                    return true;
                }
            }
            else if (h.Length == 8)
            {
                if (byte.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                    byte.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                    byte.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b) &&
                    byte.TryParse(h.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte a))
                {
                    color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                    return true;
                }
            }

            // On failure, color stays default.
            return false;
        }
    }
}
