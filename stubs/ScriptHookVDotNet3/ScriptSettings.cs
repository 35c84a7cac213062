// Stand-in for the script host's GTA.ScriptSettings: a real ini file reader and writer. Sections and
// keys are case-insensitive; values are parsed and written with the invariant culture. The path is
// used as given (a name with backslashes is a plain file name under Mono).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GTA
{
    /// <summary>
    /// Load reads the whole file into an ordered list of sections. A repeated key overwrites the
    /// earlier value but keeps the first spelling, and a line with no '=' or starting with '=' is
    /// skipped. GetValue converts text by type: an enum is parsed case-insensitively, a bool also
    /// accepts "1" or "0", and any failure returns the default. SetValue changes only memory until
    /// Save rewrites the whole file, which drops the comment lines and returns false on any error.
    /// </summary>
    public sealed class ScriptSettings
    {
        private readonly string _path;
        // Section -> (key -> value), each in file order.
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        private ScriptSettings(string path) { _path = path; }

        public static ScriptSettings Load(string path)
        {
            var s = new ScriptSettings(path);
            if (!File.Exists(path)) return s;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); s.Keys(section, true); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                s.Put(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return s;
        }

        private List<KeyValuePair<string, string>> Keys(string section, bool create)
        {
            section = section ?? "";
            foreach (var kv in _sections)
                if (string.Equals(kv.Key, section, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            if (!create) return null;
            var list = new List<KeyValuePair<string, string>>();
            _sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(section, list));
            return list;
        }

        private void Put(string section, string key, string value)
        {
            var keys = Keys(section, true);
            int i = keys.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            var entry = new KeyValuePair<string, string>(i >= 0 ? keys[i].Key : key, value);
            if (i >= 0) keys[i] = entry; else keys.Add(entry);
        }

        private bool TryGet(string section, string key, out string value)
        {
            value = null;
            var keys = Keys(section, false);
            if (keys == null) return false;
            int i = keys.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            value = keys[i].Value;
            return true;
        }

        public T GetValue<T>(string section, string key, T defaultValue)
        {
            if (!TryGet(section, key, out string text)) return defaultValue;
            try
            {
                Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (t == typeof(string)) return (T)(object)text;
                if (t.IsEnum) return (T)Enum.Parse(t, text, true);
                if (t == typeof(bool))
                {
                    if (bool.TryParse(text, out bool b)) return (T)(object)b;
                    if (text == "1" || text == "0") return (T)(object)(text == "1");
                    return defaultValue;
                }
                if (typeof(IConvertible).IsAssignableFrom(t)) return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return (T)TypeDescriptor.GetConverter(t).ConvertFromInvariantString(text);
            }
            catch (Exception) { return defaultValue; }
        }

        public void SetValue<T>(string section, string key, T value)
        {
            string text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
            Put(section, key, text);
        }

        public bool Save()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var sec in _sections)
                {
                    if (sec.Key.Length == 0 && sec.Value.Count == 0) continue;
                    if (sec.Key.Length > 0) sb.Append('[').Append(sec.Key).Append("]\n");
                    foreach (var kv in sec.Value) sb.Append(kv.Key).Append(" = ").Append(kv.Value).Append('\n');
                    sb.Append('\n');
                }
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
