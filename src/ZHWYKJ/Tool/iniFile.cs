/*
 * Reads and writes [section] key=value files, matching section and key names case-insensitively
 * after trimming. Every call rereads the whole file, and nothing is cached. GetValue returns the
 * first match. SetValue rewrites the first matching line; otherwise it inserts after the last
 * non-empty line of the last block with that section name, or else appends a new section at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZHWYKJ.Tool
{
    /// <summary>
    /// ini 配置文件读写（[节] 键=值）
    /// </summary>
    public class iniFile
    {
        private string path;

        public iniFile(string iniPath)
        {
            // 路径中的 \ 换成本机的分隔符
            path = iniPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 读取键值，没有时返回""
        /// </summary>
        public string GetValue(string section, string key)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            string current = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                // Header names are trimmed inside the brackets, so [ DB ] matches DB; key lines
                // before any header never match.
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    current = text.Substring(1, text.Length - 2).Trim();
                }
                else if (IsKey(current, text, section, key))
                {
                    // The value is everything after the first '=', trimmed: a = b=c gives b=c.
                    return text.Substring(text.IndexOf('=') + 1).Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 写入键值，文件的其他行不变
        /// </summary>
        public void SetValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            string current = null;
            int end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    current = text.Substring(1, text.Length - 2).Trim();
                    end = string.Equals(current, section, StringComparison.OrdinalIgnoreCase) ? i + 1 : end;
                }
                else if (IsKey(current, text, section, key))
                {
                    // The line is rewritten as key=value, losing its indentation, its spacing and
                    // the file's own key casing.
                    lines[i] = key + "=" + value;
                    File.WriteAllLines(path, lines);
                    return;
                }
                else if (text.Length > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                {
                    // Comment lines inside the section count as well, so a new key lands after
                    // them.
                    end = i + 1;
                }
            }
            if (end < 0)
            {
                lines.Add("[" + section + "]");
                end = lines.Count;
            }
            lines.Insert(end, key + "=" + value);
            File.WriteAllLines(path, lines);
        }

        private static bool IsKey(string current, string text, string section, string key)
        {
            int eq = text.IndexOf('=');
            // eq > 0 skips lines with no '=' or with a leading '=', so such lines never match a
            // key.
            return eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                && string.Equals(text.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
