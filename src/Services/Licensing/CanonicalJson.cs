/*
 * Turns a parsed JSON element into one fixed byte form, so the same data always yields the same
 * bytes for signature checks. Object keys are sorted by ordinal comparison, all whitespace is
 * dropped, strings are re-escaped by one rule, and numbers are copied as their source text.
 * ToUtf8Bytes builds the text recursively through Write and WriteString, then encodes it as UTF-8.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TikTokLiveAssistant.Services.Licensing
{
    /// <summary>规范 JSON 序列化 —— 键按序数字典序 + 无空白</summary>
    public static class CanonicalJson
    {
        /// <summary>把任意 JsonElement 序列化为规范 JSON 的 UTF-8 字节</summary>
        public static byte[] ToUtf8Bytes(JsonElement element)
        {
            var sb = new StringBuilder(512);
            Write(sb, element);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        static void Write(StringBuilder sb, JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    sb.Append('{');
                    // Ordinal order compares UTF-16 code units, so "B" sorts before "a" regardless
                    // of culture. Duplicate keys are all kept, in their original relative order,
                    // because OrderBy is stable.
                    var props = e.EnumerateObject()
                        .OrderBy(p => p.Name, StringComparer.Ordinal)
                        .ToList();
                    for (int i = 0; i < props.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        WriteString(sb, props[i].Name);
                        sb.Append(':');
                        Write(sb, props[i].Value);
                    }
                    sb.Append('}');
                    break;

                case JsonValueKind.Array:
                    sb.Append('[');
                    var items = e.EnumerateArray().ToList();
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(sb, items[i]);
                    }
                    sb.Append(']');
                    break;

                case JsonValueKind.String:
                    WriteString(sb, e.GetString() ?? "");
                    break;

                case JsonValueKind.Number:
                    // 取原始文本，避免 double 转换引入精度差异
                    sb.Append(e.GetRawText());
                    break;

                case JsonValueKind.True:
                    sb.Append("true");
                    break;

                case JsonValueKind.False:
                    sb.Append("false");
                    break;

                // Null comes out as null, and so does Undefined, the kind of a default
                // JsonElement.
                default:
                    sb.Append("null");
                    break;
            }
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append($"\\u{((int)c).ToString("x4", CultureInfo.InvariantCulture)}");
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
