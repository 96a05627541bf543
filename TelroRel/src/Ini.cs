/*
 * Parses key=value text into a dictionary and joins it back with "\n". Lines without a key are
 * dropped on parsing, so Text does not round-trip them.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelroRel
{
    /// <summary>
    /// "key=value" lines, as #saveconfig writes them to config.txt.
    /// </summary>
    public class Ini
    {
        public Dictionary<string, string> data = new Dictionary<string, string>();

        public Ini(string text)
        {
            foreach (var line in (text ?? "").Split('\n'))
            {
                int pos = line.IndexOf('=');
                // pos > 0 skips lines with no '=' or with an empty key. A later duplicate key
                // overwrites an earlier one, and a trailing '\r' is trimmed; for example,
                // "a=b=c\r" gives key "a" and value "b=c".
                if (pos > 0)
                    data[line.Substring(0, pos)] = line.Substring(pos + 1).TrimEnd('\r');
            }
        }

        public string Get(string key, string defaultValue)
        {
            return data.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public string Text()
        {
            return string.Join("\n", data.Select(item => item.Key + "=" + item.Value));
        }
    }
}
