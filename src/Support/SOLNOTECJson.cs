/*
 * Reads values out of gateway JSON without throwing on missing or mistyped tokens.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECJson
    {
        /// <summary>The token's value, or null when it is missing or not a number.</summary>
        public static double? number(JToken token)
            => token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) ? token.Value<double>() : (double?)null;

        /// <summary>The token's value as text, or fallback when it is missing, null or not a value.</summary>
        public static string text(JToken token, string fallback = null)
            => token is JValue value && value.Value != null ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : fallback;
    }
}
