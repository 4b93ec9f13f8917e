using System;

namespace FensaVan.Models
{
    public class Language
    {
        /// <summary>
        /// The language file is looked up as "\\ToolsLanguage.ini", at the root of the current
        /// drive.
        /// </summary>
        public static void GetLanguagePath_Ex()
        {
            g_szCurPath = "";
            g_szLanguagePath = g_szCurPath + "\\ToolsLanguage.ini";
        }
        /// <summary>
        /// The .ini file is read on every call with no caching; a missing key gives "Not found",
        /// and "\\n" becomes a real newline.
        /// </summary>
        public static string g_LoadString_Ex(string szID)
        {
            string str = "";
            if (g_szLanguagePath == "")
                Language.GetLanguagePath_Ex();
            Ini ini = new Ini(Language.g_szLanguagePath);
            str = ini.ReadValue("String", szID);
            if (str == "")
            {
                str = "Not found";
            }
            else
            {
                str = str.Replace("\\n", "\n");
            }
            return str;
        }


        static string g_szLanguagePath = "";
        static string g_szCurPath = "";
    }
}
