using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DaltaRo.Settings;

namespace DaltaRo.Helpers
{
    /// <summary>
    /// Applies one cleaning condition to one property value and logs the property name when the
    /// value is changed.
    /// </summary>
    public static class PropertyCleaner
    {
        /// <summary>
        /// Each removal line is a regular expression, matched ignoring case. A match is kept when any
        /// exclusion line matches the matched text. A null or empty value is returned as it is.
        /// </summary>
        public static string CleanProperty(string name, string value, CleaningConditions condition, List<string> removalPatterns, List<string> exclusionPatterns, ConcurrentBag<string> log)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            switch (condition)
            {
                case CleaningConditions.CleanAlways:
                    log.Add(name);
                    return "";

                case CleaningConditions.CleanConditionallyByRegex:
                    var cleaned = value;
                    foreach (var pattern in removalPatterns)
                    {
                        cleaned = Regex.Replace(cleaned, pattern,
                            match => exclusionPatterns.Any(p => Regex.IsMatch(match.Value, p, RegexOptions.IgnoreCase)) ? match.Value : "",
                            RegexOptions.IgnoreCase);
                    }
                    cleaned = cleaned.Trim();
                    if (cleaned != value)
                    {
                        log.Add(name);
                    }
                    return cleaned;

                default:
                    return value;
            }
        }
    }
}
