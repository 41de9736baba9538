/*
 * Reads and writes key/value entries in an INI file whose path is set at construction. Writing
 * goes through the Win32 profile API, while reading scans the file line by line itself. Both do
 * nothing when the file is absent, and with no path set File.Exists is false, so Read returns an
 * empty string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Mellaza.Managers
{
    class INIParser
    {

        [DllImport("kernel32")]
        static extern Int64 WritePrivateProfileString(string Section, string Key, string Value, string FilePath);
        
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

        public string path;

        public INIParser(string INIPath)
        {
            path = INIPath;
        }
        public INIParser() { }

        public void write(string section,string key,string value)
        {
            // An absent file is not created, and the return value of the API is ignored.
            if(File.Exists(path))
            {
                 WritePrivateProfileString(section, key, value, path);                           
            }
        }


        /// <summary>
        /// A section header line must start with '[' and end with ']' with no surrounding spaces,
        /// and keys match only exactly. For example "Name = x" does not match key "Name", because
        /// the part before '=' is "Name ". The scan keeps going after a match, so a key repeated in
        /// the section returns its last value.
        /// </summary>
        public string Read(string section, string key)
        {
            if (!File.Exists(path))
                return string.Empty;


            string line = "";
            string currentSection = "";
            string retval = "";

            using (StreamReader sr = new StreamReader(path))
            {
                try
                {
                    int line_number = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line_number++;

                        if (line == "") continue;

                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            currentSection = line.Substring(1, line.Length - 2);
                        }
                        else if (currentSection == section)
                        {
                            string[] values = line.Split(new char[] { '=' }, 2);
                            if (values[0] == key)
                            {
                                // All the text after the first '=' is kept; a
                                // matching line with no '=' throws here, and the catch logs it and
                                // returns whatever was found before.
                                retval = values[1];
                                LogManager.LogMsg(LogManager.E_LEVEL.DEBUG, string.Format("[{0}] {1}={2}", currentSection, key, retval));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.LogException("INIParser.Read", ex);
                }
            }

            return retval;
        }
    }
}
