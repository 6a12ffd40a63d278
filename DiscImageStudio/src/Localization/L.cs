/*
 * Provides runtime UI localization from a translation catalog keyed by text key and then language
 * code, loaded once from embedded JSON resources. The current language comes from a user setting
 * or, for "system", from the culture seen at startup. T looks up a key with fallbacks, and Format,
 * F and Error build formatted strings from translated templates. SetLanguage raises
 * LanguageChanged, which LocalizedTextSource turns into a Revision change for bindings and which
 * TextExtension uses to rewrite tracked properties. Initialize applies a language without raising
 * the event, so it suits startup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DiscImageStudio.Core;

namespace DiscImageStudio.Localization;

public static class L
{
   public const string Chinese = "zh-CN";
   public const string TraditionalChinese = "zh-TW";
   public const string English = "en";
   public const string Japanese = "ja";
   public const string Turkish = "tr";
   public const string Spanish = "es";
   public const string Czech = "cs";
   public const string SystemLanguage = "system";

   /// <summary>
   /// Captured when the class is first used, before ApplyLanguage overwrites CurrentUICulture, so
   /// "system" keeps resolving against the culture the process started with rather than the last
   /// applied language.
   /// </summary>
   private static readonly CultureInfo StartupCulture = CultureInfo.CurrentUICulture;
   private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Catalog = LoadCatalog();
   public static string CurrentLanguage { get; private set; } = Chinese;

   public static event EventHandler? LanguageChanged;

   public static string NormalizeLanguage(string? language)
   {
      // Null becomes "system", and input is lowercased so it matches the lowercase constants; for
      // example "EN-us" becomes "en-us" and maps to English. Any unrecognized tag falls back to
      // "system".
      string normalized = language?.Trim().ToLowerInvariant() ?? SystemLanguage;
      // The Traditional Chinese check runs before the "zh-hans-" arm and ignores case, so "zh-tw"
      // and "zh-hant-hk" map to zh-TW even though the lowercased text never equals the mixed-case
      // constant.
      return normalized switch {
         SystemLanguage => SystemLanguage,
         English => English,
         Japanese => Japanese,
         Turkish => Turkish,
         Spanish => Spanish,
         Czech => Czech,
         { } name when name.StartsWith("en-", StringComparison.Ordinal) => English,
         { } name when name.StartsWith("ja-", StringComparison.Ordinal) => Japanese,
         { } name when name.StartsWith("tr-", StringComparison.Ordinal) => Turkish,
         { } name when name.StartsWith("es-", StringComparison.Ordinal) => Spanish,
         { } name when name.StartsWith("cs-", StringComparison.Ordinal) => Czech,
         { } name when IsTraditionalChinese(name) => TraditionalChinese,
         "zh" or "zh-cn" or "zh-sg" or "zh-hans" or "zh-chs" => Chinese,
         { } name when name.StartsWith("zh-hans-", StringComparison.Ordinal) => Chinese,
         _ => SystemLanguage,
      };
   }

   /// <summary>
   /// Never returns "system": an explicit language wins, otherwise the culture decides. For
   /// example, "system" with culture zh-HK has two-letter name "zh" and maps to zh-TW, while fr-FR
   /// falls through to English.
   /// </summary>
   public static string ResolveLanguage(string? language, CultureInfo? systemCulture = null)
   {
      string normalized = NormalizeLanguage(language);
      if (normalized != SystemLanguage)
      {
         return normalized;
      }

      CultureInfo startup = systemCulture ?? StartupCulture;
      if (startup.TwoLetterISOLanguageName == Japanese)
      {
         return Japanese;
      }
      if (startup.TwoLetterISOLanguageName == Turkish)
      {
         return Turkish;
      }
      if (startup.TwoLetterISOLanguageName == Spanish)
      {
         return Spanish;
      }
      if (startup.TwoLetterISOLanguageName == Czech)
      {
         return Czech;
      }
      if (startup.TwoLetterISOLanguageName != "zh")
      {
         return English;
      }
      return IsTraditionalChinese(startup.Name)
         ? TraditionalChinese
         : Chinese;
   }

   private static bool IsTraditionalChinese(string name)
      => name.Equals(TraditionalChinese, StringComparison.OrdinalIgnoreCase)
         || name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase)
         || name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase)
         || name.Equals("zh-CHT", StringComparison.OrdinalIgnoreCase)
         || name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase)
         || name.StartsWith("zh-Hant-", StringComparison.OrdinalIgnoreCase);

   public static void Initialize(string language) => ApplyLanguage(language, notify: false);

   public static void SetLanguage(string language) => ApplyLanguage(language, notify: true);

   private static void ApplyLanguage(string language, bool notify)
   {
      string resolved = ResolveLanguage(language);
      // Compared before the overwrite so the event fires only on a real change; SetLanguage with
      // the current language still reapplies the culture.
      bool changed = !string.Equals(CurrentLanguage, resolved, StringComparison.Ordinal);
      CurrentLanguage = resolved;
      // Sets both the calling thread's UI culture and the default for threads created later;
      // CurrentCulture, used for number formatting in Format, is left untouched.
      CultureInfo culture = CultureInfo.GetCultureInfo(resolved);
      CultureInfo.CurrentUICulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
      if (notify && changed)
      {
         LanguageChanged?.Invoke(null, EventArgs.Empty);
      }
   }

   /// <summary>
   /// Fallback order is current language, English, Chinese, then the key itself; whitespace-only
   /// entries count as missing, so an unknown key is shown verbatim.
   /// </summary>
   public static string T(string key)
   {
      ArgumentNullException.ThrowIfNull(key);
      if (!Catalog.TryGetValue(key, out Dictionary<string, string>? values))
         return key;
      if (values.TryGetValue(CurrentLanguage, out string? text) && !string.IsNullOrWhiteSpace(text))
         return text;
      if (values.TryGetValue(English, out string? englishText) && !string.IsNullOrWhiteSpace(englishText))
         return englishText;
      return values.TryGetValue(Chinese, out string? chineseText) && !string.IsNullOrWhiteSpace(chineseText)
         ? chineseText
         : key;
   }

   /// <summary>
   /// The interpolated string's composite format becomes the lookup key: $"Saved {n} files" looks
   /// up "Saved {0} files" and then fills in n.
   /// </summary>
   public static string F(FormattableString text)
   {
      ArgumentNullException.ThrowIfNull(text);
      return Format(text.Format, text.GetArguments());
   }

   public static string Error(Exception exception)
   {
      ArgumentNullException.ThrowIfNull(exception);
      // When DiagnosticMessage supplies a template, it is translated; otherwise the exception's
      // message text itself is used as the key.
      FormattableString? diagnostic = DiagnosticMessage.Template(exception);
      return diagnostic is null ? T(exception.Message) : Diagnostic(diagnostic);
   }

   /// <summary>
   /// Arguments are translated recursively: nested templates pass through Diagnostic, and exception
   /// details pass through Error, before the outer template is formatted.
   /// </summary>
   private static string Diagnostic(FormattableString template)
      => Format(template.Format, template.GetArguments().Select(value => value switch {
         FormattableString nested => Diagnostic(nested),
         DiagnosticMessage.ExceptionDetail detail => Error(detail.Exception),
         _ => value,
      }).ToArray());

   public static string Format(string key, params object?[] arguments)
      => string.Format(CultureInfo.CurrentCulture, T(key), arguments);

   internal static IReadOnlyDictionary<string, Dictionary<string, string>> Entries => Catalog;

   /// <summary>
   /// Only resources with the catalogs prefix and .json suffix are read, in ordinal name order. A
   /// null catalog or a key present in more than one catalog throws InvalidDataException, so
   /// catalogs must not share keys.
   /// </summary>
   private static IReadOnlyDictionary<string, Dictionary<string, string>> LoadCatalog()
   {
      Dictionary<string, Dictionary<string, string>> result = new(StringComparer.Ordinal);
      System.Reflection.Assembly assembly = typeof(L).Assembly;
      foreach (string name in assembly.GetManifestResourceNames()
         .Where(name => name.StartsWith("DiscImageStudio.Localization.Catalogs.", StringComparison.Ordinal)
            && name.EndsWith(".json", StringComparison.Ordinal))
         .OrderBy(name => name, StringComparer.Ordinal))
      {
         using Stream? stream = assembly.GetManifestResourceStream(name);
         Dictionary<string, Dictionary<string, string>> values = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream!)
            ?? throw new InvalidDataException($"Empty localization catalog: {name}");
         foreach ((string key, Dictionary<string, string> translations) in values)
         {
            if (!result.TryAdd(key, translations))
               throw new InvalidDataException($"Duplicate localization key: {key}");
         }
      }
      return result;
   }
}

/// <summary>
/// Singleton that increments Revision on each language change, so a binding whose source is
/// Revision re-runs LocalizedTextConverter and picks up the new text.
/// </summary>
public sealed class LocalizedTextSource : INotifyPropertyChanged
{
   public static LocalizedTextSource Instance { get; } = new();
   private LocalizedTextSource()
   {
      L.LanguageChanged += (_, _) => { Revision++; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision))); };
   }
   public int Revision { get; private set; }
   public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class LocalizedTextConverter : IValueConverter, IMultiValueConverter
{
   public static LocalizedTextConverter Instance { get; } = new();
   /// <summary>
   /// The key comes from the converter parameter; the bound value only triggers re-evaluation. A
   /// non-string parameter yields an empty string.
   /// </summary>
   public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => parameter is string key ? L.T(key) : string.Empty;
   /// <summary>
   /// In the multi-value form, the first bound value is the key, and the remaining values only
   /// serve as change triggers.
   /// </summary>
   public object Convert(object?[] values, Type targetType, object parameter, CultureInfo culture)
      => values.Length > 0 && values[0] is string key ? L.T(key) : string.Empty;
   public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
   public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public static class LocalizedText
{
   public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
      "Key",
      typeof(string),
      typeof(LocalizedText),
      new PropertyMetadata(string.Empty));

   public static string GetKey(DependencyObject target)
      => (string)target.GetValue(KeyProperty);

   public static void SetKey(DependencyObject target, string value)
      => target.SetValue(KeyProperty, value);
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class TextExtension : MarkupExtension
{
   /// <summary>
   /// A weak table keyed by element, so tracking does not keep elements alive; each element holds
   /// one entry per property.
   /// </summary>
   private static readonly ConditionalWeakTable<DependencyObject, List<Target>> Targets = new();
   private static bool _subscribed;
   private sealed record Target(DependencyProperty Property, string Key);

   [ConstructorArgument("key")]
   public string Key { get; set; } = string.Empty;
   public TextExtension() { }
   public TextExtension(string key) { Key = key; }

   public override object ProvideValue(IServiceProvider serviceProvider)
   {
      string value = L.T(Key);
      // Tracking needs a settable dependency property on a dependency object; frozen Freezables
      // cannot be set later, so they only get the current text.
      if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target
         && target.TargetObject is DependencyObject dependencyObject
         && target.TargetProperty is DependencyProperty property
         && (dependencyObject is not Freezable freezable || !freezable.IsFrozen))
      {
         Track(dependencyObject, property, Key);
      }
      return value;
   }

   private static void Track(DependencyObject target, DependencyProperty property, string key)
   {
      List<Target> targets = Targets.GetOrCreateValue(target);
      // Loops backwards so RemoveAt does not skip items; a property re-targeted with a new key
      // keeps only its latest key.
      for (int i = targets.Count - 1; i >= 0; --i)
      {
         if (ReferenceEquals(targets[i].Property, property))
            targets.RemoveAt(i);
      }
      targets.Add(new(property, key));
      // The static handler is attached on the first tracked target only, so Refresh runs once per
      // language change.
      if (_subscribed) return;
      _subscribed = true;
      L.LanguageChanged += (_, _) => Refresh();
   }

   private static void Refresh()
   {
      // Enumerates only elements still alive in the weak table and overwrites each tracked
      // property with the text for the new language.
      foreach (var (target, values) in Targets)
      {
         foreach (Target item in values)
         {
            target.SetValue(item.Property, L.T(item.Key));
         }
      }
   }
}
