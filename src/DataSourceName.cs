/*
 * Parses a connection string of semicolon-separated key=value pairs into a lookup that ignores
 * case.
 */
using System;
using System.Collections.Generic;

namespace ALBELOR.Data
{
    public class DataSourceName
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DataSourceName(string dsn)
        {
            foreach (string pair in dsn.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // A pair with no '=' or with '=' first is skipped, keys are trimmed but values are
                // kept as written, and a repeated key keeps its last value, e.g. "a=1;A=2" gives
                // "2".
                if (eq > 0)
                    values[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
            }
        }

        // A key is found whatever its case; a missing key gives null.
        public string this[string key] => values.TryGetValue(key, out string value) ? value : null;
    }
}
