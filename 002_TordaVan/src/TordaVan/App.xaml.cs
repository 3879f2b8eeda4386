using System;
using System.Windows;
using TordaVan.Driver;

namespace TordaVan
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 語系字串資源的位置，{0} 為語系名稱，例如 en-US。
        /// </summary>
        private const string LanguageUri = "/TordaVan;component/src/TordaVan/Resources/Language/{0}.xaml";
        private ResourceDictionary langDictionary;

        /// <summary>
        /// The language dictionary is merged before MainWindow is built, then swapped whenever the
        /// driver changes language; DynamicResource look-ups follow at once.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            LoadLanguage(DriverInstance.getInstance().GetCurrentCulture());
            DriverInstance.getInstance().LanguageChanged += LoadLanguage;
        }

        private void LoadLanguage(string culture)
        {
            var dictionary = new ResourceDictionary();
            dictionary.Source = new Uri(string.Format(LanguageUri, culture), UriKind.Relative);
            if (langDictionary != null)
            {
                Resources.MergedDictionaries.Remove(langDictionary);
            }
            Resources.MergedDictionaries.Add(dictionary);
            langDictionary = dictionary;
        }
    }
}
