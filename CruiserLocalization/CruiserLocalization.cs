using System;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace CruiserLocalization
{
    /// <summary>
    /// Hands each module the dictionary of its strings, from Languages/&lt;language&gt;/&lt;module&gt;.xaml.
    /// </summary>
    public static class CruiserLocalization
    {
        /// <summary>
        /// The language is the "Lang" setting when present, else the user's UI language; a
        /// language without a dictionary for the module falls back to en-US. Never null.
        /// </summary>
        public static ResourceDictionary Loadlanguage(string moduleName)
        {
            string language = CultureInfo.CurrentUICulture.Name;
            object lang = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Settings").GetValue("Lang");
            if (lang != null)
            {
                language = lang.ToString();
            }
            try
            {
                return Load(language, moduleName);
            }
            catch (IOException)
            {
                return Load("en-US", moduleName);
            }
        }

        private static ResourceDictionary Load(string language, string moduleName)
        {
            var uri = new Uri(string.Format("/CruiserLocalization;component/Languages/{0}/{1}.xaml", language, moduleName.Replace(" ", "")), UriKind.Relative);
            return (ResourceDictionary)Application.LoadComponent(uri);
        }
    }
}
