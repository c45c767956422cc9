/*
 * Serves localized strings from the assembly's embedded Strings resources for one process-wide
 * culture that starts as "en". The indexer and Format read that culture, while SetLanguage
 * replaces it, sets the calling thread's culture and UI culture, and raises change notifications
 * so bound indexed strings are read again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Threading;

namespace DanteMatrixApp.UI.Embedded.Localization
{
    public sealed class LocalizationService : ILocalizationService, INotifyPropertyChanged
    {
        private readonly ResourceManager _rm =
            new("DanteMatrixApp.UI.Embedded.Resources.Strings", typeof(LocalizationService).Assembly);

        private CultureInfo _currentCulture = CultureInfo.GetCultureInfo("en");

        private LocalizationService() { }

        private static readonly Lazy<LocalizationService> _lazy = new(() => new());

        public static LocalizationService Instance => _lazy.Value;

        public static readonly IReadOnlyList<string> KnownLanguages = new[] { "en", "zh-TW", "zh-CN" };
        IReadOnlyList<string> ILocalizationService.SupportedLanguages => KnownLanguages;

        public string CurrentLanguage => _currentCulture.Name;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// A key with no resource in the current culture or its fallbacks comes back bracketed, so
        /// a missing "Save" shows as "[Save]".
        /// </summary>
        public string this[string key] =>
            _rm.GetString(key, _currentCulture) ?? $"[{key}]";

        public string Format(string key, params object[] args)
        {
            string template = this[key];
            // If the placeholders and args don't line up, string.Format throws and the catch
            // returns the unformatted template.
            try { return string.Format(_currentCulture, template, args); }
            catch { return template; }
        }

        public void SetLanguage(string cultureCode)
        {
            // Names are compared exactly, so asking for the active culture raises no events; an
            // unknown name makes GetCultureInfo throw.
            if (_currentCulture.Name == cultureCode) return;
            _currentCulture = CultureInfo.GetCultureInfo(cultureCode);
            Thread.CurrentThread.CurrentUICulture = _currentCulture;
            Thread.CurrentThread.CurrentCulture = _currentCulture;

            // "Item[]" signals that every indexer value changed, so bindings on this[key] refresh.
            PropertyChanged?.Invoke(this, _itemsChangedArgs);
            PropertyChanged?.Invoke(this, _langChangedArgs);
        }

        private static readonly PropertyChangedEventArgs _itemsChangedArgs =
            new("Item[]");
        private static readonly PropertyChangedEventArgs _langChangedArgs =
            new(nameof(CurrentLanguage));
    }
}
