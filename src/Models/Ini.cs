using System.Text;
using System.Runtime.InteropServices;

namespace FensaVan.Models
{
    /// <summary>
    /// Wraps the Win32 profile-string functions for one .ini file path.
    /// </summary>
    public class Ini
    {
        private string sPath = null;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);



        public Ini(string path)
        {
            sPath = path;
        }

        public void Write(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, sPath);
        }

        /// <summary>
        /// Values over 254 characters come back cut short, since the buffer holds 255 characters
        /// including the terminator; an absent key gives an empty string.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", temp, 255, sPath);
            return temp.ToString();
        }
    }
}
