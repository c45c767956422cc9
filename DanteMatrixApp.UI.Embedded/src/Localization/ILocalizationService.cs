using System.Collections.Generic;
using System.ComponentModel;

namespace DanteMatrixApp.UI.Embedded.Localization
{
    /// <summary>
    /// Localized strings by key. A language change raises PropertyChanged for "Item[]", so bound
    /// texts are read again.
    /// </summary>
    public interface ILocalizationService : INotifyPropertyChanged
    {
        string this[string key] { get; }

        string Format(string key, params object[] args);

        IReadOnlyList<string> SupportedLanguages { get; }

        string CurrentLanguage { get; }

        void SetLanguage(string cultureCode);
    }
}
