/*
 * Loads a string dictionary for the current culture at startup and merges it into the application
 * resources; if none can be loaded, the resources from App.xaml stay in use.
 */
using System;
using System.Windows;
using System.Windows.Resources;
using System.Globalization;

namespace WELVINOR
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LoadLanguage();
        }

        private void LoadLanguage()
        {
            CultureInfo lang = CultureInfo.CurrentCulture;

            ResourceDictionary langRd = null;
            try
            {
                // Example: culture "zh-TW" gives Language\StringResources.zh-TW.xaml. Any load
                // failure is swallowed so that startup continues.
                langRd = System.Windows.Application.LoadComponent(new Uri(@"Language\StringResources." + lang.Name + ".xaml ", UriKind.Relative)) as ResourceDictionary;
            }
            catch { }

            if (langRd != null)
            {
                // Clearing first leaves exactly one merged language dictionary.
                if (this.Resources.MergedDictionaries.Count > 0)
                    this.Resources.MergedDictionaries.Clear();

                this.Resources.MergedDictionaries.Add(langRd);
            }
        }
    }
}
