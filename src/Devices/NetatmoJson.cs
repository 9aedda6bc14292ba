// Helpers for reading the JSON that comes back from the Netatmo API.

using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Helpers for reading the Netatmo API responses.
    /// </summary>
    public static class NetatmoJson
    {
		/// <summary>
		/// A value as text, without being fussed about the exact JSON value type it came in.
		/// </summary>
		public static string text(JToken token)
		{ 
			// A missing token and a JSON null both come back as an empty string, which callers
			// test for "no value".
			if (token == null || token.Type == JTokenType.Null)
            {
				return string.Empty;
			}

			if (token.Type == JTokenType.String)
            {
				return (string)token;
            }

			// Other token types are written out compactly, so an integer 42 becomes "42", a
			// Boolean becomes "true", and an array or object becomes its JSON text.
			return token.ToString(Formatting.None).Trim('"');
		}

		/// <summary>
		/// A value as a number, where the token holds one.
		/// </summary>
		public static double? number(JToken token)
		{
			if (token == null)
            {
				return null;
            }

			if (token.Type == JTokenType.Integer)
            {
				// Integers go through long, so a value too large for long fails the conversion.
				return (long)token;
            }

			if (token.Type == JTokenType.Float)
            {
				return (double)token;
            }

			// Strings are parsed with the invariant culture and without thousands separators, so
			// "21.5" gives 21.5 while "21,5" gives null.
			if (token.Type == JTokenType.String && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
				return parsed;
            }

			// Booleans, objects, arrays and unparseable strings all give null rather than 0.
			return null;
		}

		/// <summary>
		/// A value as a Boolean flag, where the token holds one. The API returns several of these as true or false,
		/// but some fields are rendered as text instead.
		/// </summary>
		public static bool? flag(JToken token)
		{
			if (token == null)
            {
				return null;
			}

			if (token.Type == JTokenType.Boolean)
            {
				return (bool)token;
			}

			// Text is compared case-insensitively, so "True" gives true, while "1" or "yes" give
			// null.
			var value = text(token).ToLowerInvariant();
			if (value == "true")
            {
				return true;
            }

			if (value == "false")
            {
				return false;
            }

			return null;
		}

		/// <summary>
		/// The token as a JSON object, or null where it isn't one.
		/// </summary>
		public static JObject obj(JToken token)
        {
			return token as JObject;
        }

		/// <summary>
		/// A Unix timestamp in seconds, as the API returns them, as local time. Unset timestamps return DateTime.MinValue.
		/// </summary>
		public static DateTime time(JToken token)
		{ 
			var seconds = number(token);
			// Zero and negative counts are treated as unset, the same as a missing value.
			if (!seconds.HasValue || seconds.Value <= 0)
            {
				return DateTime.MinValue;
			}

			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The seconds are added to the Unix epoch in UTC, so 90 gives one and a half minutes
			// past the epoch, which is then shifted to the machine's local zone.
			epoch = epoch.AddSeconds(seconds.Value);
			return epoch.ToLocalTime();
		}
	}
}
