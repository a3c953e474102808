/*
 * Looks up one value in a [Section] / Key=Value text file. It rereads the whole file on each call
 * and returns the first key that matches under a matching section.
 */
using System;
using System.IO;

namespace SlimIni
{
    /// <summary>
    /// Reads [Section] / Key=Value files. Names are compared without case.
    /// </summary>
    public class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Gives "" when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            string CurSection = "";

            if (!File.Exists(path))
            {
                return "";
            }

            foreach (string Line in File.ReadAllLines(path))
            {
                string MyLine = Line.Trim();
                // Lines are trimmed first, so indented headers and keys still match. A line that
                // starts with '=' gives EqPos 0 and is skipped, because it names no key. Example:
                // the line "Port = 25 " under [Mail] gives "25" for Mail/port.
                int EqPos = MyLine.IndexOf('=');

                if (MyLine.StartsWith("[") && MyLine.EndsWith("]"))
                {
                    CurSection = MyLine.Substring(1, MyLine.Length - 2).Trim();
                }
                else if (EqPos > 0 && string.Equals(CurSection, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(MyLine.Substring(0, EqPos).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return MyLine.Substring(EqPos + 1).Trim();
                }
            }

            return "";
        }
    }
}
