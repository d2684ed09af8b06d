/*
 * Translates user-interface text between German and English, using the German string itself as the
 * lookup key into the EnText dictionary. Init picks the language once at startup, from an
 * environment variable, then the app setting, then the operating-system UI language. After that,
 * T, F, N and Known map German keys to English and record misses in Missing. RegisterWpf hooks
 * class-wide WPF events so that windows, menus, tooltips and dynamically created elements are
 * walked and their locally set strings replaced. A weak per-element table shared by Apply and Once
 * keeps each element from being translated twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JallaLin.Core;

/// <summary>
/// Schlanke Zwei-Sprachen-Schicht (Deutsch ⇄ Englisch).
///
/// Prinzip: Die deutschen Texte im Code SIND der Schlüssel – es gibt keine zweite,
/// am Code vorbeigepflegte Ressourcendatei. Deutsch wird 1:1 ausgegeben (Standard,
/// und Lückenfüller solange eine Übersetzung fehlt); auf Englisch schlagen die
/// Texte in <see cref="EnText"/> zugrunde. Texte, die zur Laufzeit zusammengesetzt
/// werden, gehen über <see cref="T"/>/<see cref="F"/>. XAML-Texte übersetzt die
/// WPF-Schicht (unter dieser Datei) selbst – das XAML der WPF-Fassung bleibt
/// unverändert. Fehlende Übersetzungen werden in <see cref="Missing"/> gesammelt.
/// </summary>
public static partial class Lang
{
    /// <summary>
    /// Holds only "de" or "en"; it stays "de" until Init runs, so every lookup before Init returns
    /// German unchanged.
    /// </summary>
    public static string Code { get; private set; } = "de";
    public static bool IsEn => Code == "en";

    /// <summary>Kultur für Formatierungen der gewählten Sprache.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(IsEn ? "en-US" : "de-DE");

    /// <summary>Fehlende Übersetzungen dieser Sitzung (für die Protokolldatei).</summary>
    public static readonly ConcurrentDictionary<string, byte> Missing = new(StringComparer.Ordinal);

    /// <summary>
    /// Sprache festlegen. Umgebungsvariable DKGCLEANER_LANG oder App-Einstellung
    /// ("de"/"en") haben Vorrang; sonst die Sprache der Oberfläche.
    /// </summary>
    public static void Init(string? setting)
    {
        // Precedence: a valid environment value wins over the setting, and the setting wins over
        // the system language. For example, an environment value of " EN" becomes "en", while a
        // setting of "fr" falls through to SystemLanguage.
        string env = (Environment.GetEnvironmentVariable("DKGCLEANER_LANG") ?? "").Trim().ToLowerInvariant();
        string c = env is "de" or "en" ? env : (setting ?? "").Trim().ToLowerInvariant();
        Code = c is "de" or "en" ? c : SystemLanguage();
        CultureInfo ci = CultureInfo.GetCultureInfo(IsEn ? "en-US" : "de-DE");
        // Sets both the default for threads created later and the calling thread's UI culture, so
        // new worker threads see the same language.
        CultureInfo.DefaultThreadCurrentUICulture = ci;
        CultureInfo.CurrentUICulture = ci;
    }

    /// <summary>Nach Windows-Sprache entscheiden: deutsch → de, sonst → en.</summary>
    public static string SystemLanguage()
        => OsUiCulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

    /// <summary>Übersetzung von <paramref name="de"/> (deutsch = Schlüssel).</summary>
    public static string T(string de)
    {
        // In German mode every key is its own output, so nothing is looked up or recorded.
        if (!IsEn || string.IsNullOrEmpty(de)) return de;
        if (EnText.TryGetValue(de, out string? en)) return en;
        // Records each missing key once; the byte value is unused, and the concurrent dictionary
        // lets background threads report misses too.
        Missing.TryAdd(de, 0);
        return de;
    }

    /// <summary>Übersetzung mit Formatargumenten.</summary>
    public static string F(string de, params object[] args)
        => string.Format(Culture, T(de), args);

    /// <summary>Singular/Plural: <paramref name="de"/> ist die deutsche Einzahl (Schlüssel), englische Mehrzahl unter "&lt;de&gt;|n".</summary>
    public static string N(int n, string de, params object[] args)
    {
        // The "|n" plural key is used for every count except 1, including 0. For example, N(3,
        // "Fehler") gives "Errors", while N(1, "Fehler") falls back to F and gives "Error".
        if (IsEn && n != 1 && EnText.TryGetValue(de + "|n", out string? en))
            return string.Format(Culture, en, args);
        return F(de, args);
    }

    /// <summary>
    /// Übersetzung für Texte, die zur Laufzeit (aus der Engine) kommen – auch mit
    /// vorangestellten Zeichen (Symbole, Striche). Nicht Übersetztes wird nur gemeldet,
    /// wenn es deutsch aussieht.
    /// </summary>
    public static string Known(string text, bool recordMiss = true)
    {
        if (!IsEn || string.IsNullOrEmpty(text)) return text;
        if (EnText.TryGetValue(text, out string? en)) return en;
        // vorangestellte Zeichen (Symbole, Striche) abtrennen:
        int i = 0;
        // Skips leading symbols but stops at a letter, a digit, an opening quote, a parenthesis, a
        // slash or a bracket, so those stay part of the key. For example, "✔ Fertig" stops at i =
        // 2 and becomes "✔ Done".
        for (; i < text.Length && !char.IsLetterOrDigit(text[i]) && text[i] != '„' && text[i] != '"'
               && text[i] != '(' && text[i] != '/' && text[i] != '['; i++) { }
        // Requiring i < text.Length avoids looking up an empty remainder when the text is made
        // only of symbols.
        if (i > 0 && i < text.Length && EnText.TryGetValue(text.Substring(i), out en))
            return text.Substring(0, i) + en;
        // Misses are recorded only for German-looking text, so names, paths and numbers coming
        // from the engine do not flood Missing.
        if (recordMiss && LooksGerman(text)) Missing.TryAdd(text, 0);
        return text;
    }

    /// <summary>Sieht der Text nach nicht übersetztem Deutsch aus?</summary>
    public static bool LooksGerman(string text)
        => !string.IsNullOrWhiteSpace(text) && !NameLike.IsMatch(text) && GermanWords.IsMatch(text)
           && !EnText.ContainsValue(text);

    /// <summary>
    /// Guards RegisterWpf so the class handlers are attached only once per process.
    /// </summary>
    static bool _wpf;

    /// <summary>
    /// Bindet die automatische Übersetzung in WPF ein: jedes geladene Fenster und
    /// jedes Menü/Popup wird einmal durchlaufen (Header, Inhalte, Labels, Text-Läufe,
    /// Tooltips, Spaltenköpfe). Auf Deutsch: kein Effekt.
    /// </summary>
    public static void RegisterWpf()
    {
        // In German mode no handlers are attached at all, so WPF runs untouched.
        if (!IsEn || _wpf) return;
        _wpf = true;
        // The final true argument makes the handlers also receive events already marked handled,
        // so no window escapes translation.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply(s as DependencyObject)), true);
        // Auch dynamisch aufgebaute Bereiche (wechselnde Listen, gerade geladene XAML-Inhalte)
        // erreicht das Loaded-Ereignis auf einem Teil der Controls nicht – SizeChanged
        // erfasst sie, je Element einmal.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, _) => Once(s as DependencyObject)), true);
        // Context menu content is walked again on every opening; elements already translated only
        // cost a failed lookup.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Apply(s as DependencyObject)), true);
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) =>
            {
                // A plain string tooltip is replaced directly and never recorded as missing; any
                // other tooltip content is walked as a tree.
                if (s is ToolTip t && t.Content is string txt)
                {
                    string k = Known(txt, recordMiss: false);
                    if (k != txt) t.Content = k;
                    return;
                }
                if (s is ToolTip tt) Apply(tt);
            }), true);
    }

    /// <summary>
    /// A weak table does not keep elements alive, so entries disappear when their element is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<DependencyObject, object> _seen = new();

    /// <summary>
    /// Übersetzt ein einzelnes Element einmalig je Sitzung; schon gesehene
    /// Elemente werden übersprungen.
    /// </summary>
    static void Once(DependencyObject? d)
    {
        // Only the first SizeChanged of an element translates it; later size changes are skipped.
        if (d == null || _seen.TryGetValue(d, out _)) return;
        _seen.Add(d, null!);
        ApplyOne(d);
    }

    /// <summary>Teilbaum übersetzen (dedupliziert).</summary>
    public static void Apply(DependencyObject? root)
    {
        if (!IsEn || root == null) return;
        // An element can be reachable through both the logical and the visual tree, and the done
        // set keeps it from being visited twice in one walk.
        var done = new HashSet<DependencyObject>();
        var todo = new Stack<DependencyObject>();
        todo.Push(root);
        while (todo.Count > 0)
        {
            DependencyObject d = todo.Pop();
            if (!done.Add(d)) continue;
            // Marks the element so that a later SizeChanged through Once skips it.
            _seen.AddOrUpdate(d, null!); // einmal übersetzt → Once überspringt es
            ApplyOne(d);
            // Logical children include text elements such as Runs, which the visual tree does not
            // list; non-DependencyObject children such as plain strings are skipped here.
            foreach (object child in LogicalTreeHelper.GetChildren(d))
                if (child is DependencyObject dc) todo.Push(dc);
            // VisualTreeHelper accepts only Visual and Visual3D; this branch reaches
            // template-generated parts.
            if (d is Visual or Visual3D)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                    todo.Push(VisualTreeHelper.GetChild(d, i));
        }
    }

    /// <summary>Nur lokal oder aus der Vorlage gesetzte Texte ohne Binding werden übersetzt – gebundene Quellen nie überschreiben.</summary>
    static bool Own(DependencyObject d, DependencyProperty p)
        => BindingOperations.GetBindingExpressionBase(d, p) == null
           && !DependencyPropertyHelper.GetValueSource(d, p).IsExpression
           && DependencyPropertyHelper.GetValueSource(d, p).BaseValueSource
              is BaseValueSource.ParentTemplate or BaseValueSource.Local;

    static void Set(DependencyObject d, DependencyProperty p)
    {
        // Only strings that were set locally or by a template, and are not bound, get translated.
        // Non-string values such as element content are left alone.
        if (!Own(d, p) || d.GetValue(p) is not string s || s.Length == 0) return;
        string k = Known(s);
        // Writes only when a translation exists, so unknown text keeps its original value source.
        if (k != s) d.SetValue(p, k);
    }

    static void ApplyOne(DependencyObject d)
    {
        // Übersetzung = Text setzen. SizeChanged feuert evtl. mitten in Layout/Render –
        // dort NIE Visuals einhängen.
        if (d == null || !IsEn) return;
        // At most one case applies, but the ContentControl and ToolTip steps below run for every
        // element. A GroupBox, for example, therefore gets both its header and its string content
        // translated.
        switch (d)
        {
            case Window w:
                Set(w, Window.TitleProperty);
                break;
            case TextBlock tb:
                // Ein einfacher Text wird als Ganzes übersetzt. Ist er zu Läufen aufgeteilt
                // (z. B. Status fett daneben), wird jeder Lauf einzeln übersetzt – ein
                // Zusammenfügen würde die Formatierung zerstören.
                if (Own(tb, TextBlock.TextProperty))
                    Set(tb, TextBlock.TextProperty);
                else
                    Inlines(tb.Inlines);
                break;
            case HeaderedContentControl hc:
                Set(hc, HeaderedContentControl.HeaderProperty); // Expander, GroupBox
                break;
            case HeaderedItemsControl hi:
                Set(hi, HeaderedItemsControl.HeaderProperty);   // TabItem
                break;
            case DataGrid dg:
                // Column headers are handled from the grid itself, and only string headers are
                // changed.
                foreach (DataGridColumn c in dg.Columns)
                    if (c.Header is string ct)
                    {
                        string k = Known(ct);
                        if (k != ct) c.Header = k; // spaltenweise, Liste bleibt sortierbar
                    }
                break;
        }
        if (d is ContentControl cc) Set(cc, ContentControl.ContentProperty); // Text der „inneren“ Steuerelemente
        if (d is FrameworkElement fe) Set(fe, FrameworkElement.ToolTipProperty);
    }

    static void Inlines(InlineCollection list)
    {
        // Iterates over a copy of the collection. Spans, and the Bold, Italic and Hyperlink types
        // that derive from them, are walked recursively; other inline types are left alone.
        foreach (Inline il in list.ToList())
            switch (il)
            {
                case Run r: Set(r, Run.TextProperty); break;
                case Span s: Inlines(s.Inlines); break;
            }
    }

    /// <summary>
    /// Captured once, when the class's statics are first used, so the culture that Init sets
    /// afterwards does not change what SystemLanguage sees.
    /// </summary>
    static readonly System.Globalization.CultureInfo OsUiCulture = System.Globalization.CultureInfo.CurrentUICulture;

    /// <summary>
    /// Matches any umlaut or ß, or one of the listed whole words. The match is case-sensitive, so
    /// "Fehler" matches but "fehler" does not.
    /// </summary>
    static readonly Regex GermanWords = new(
        @"[äöüÄÖÜß]|\b(der|die|das|und|oder|nicht|nur|mit|für|von|vom|zum|zur|wird|werden|ist|sind|bitte|kein|keine|alle|neu|noch|" +
        @"wählen|anmelden|Anmeldung|Bereinigung|bereinigen|Kennwort|Benutzer|Fehler|Lizenz|Einstellungen|Gerät|Geräte|Datei|Dateien|Ordner|" +
        @"starten|Abbrechen|Schliessen|Weiter|Zurück|Speichern|läuft|Aufträge|Auftrag|Schritt|Schritte|Tage|Tagen|Minuten|frei|vorher|nachher|" +
        @"Freigegeben|Kategorien|Hinweis|Protokoll|Sprache|Programm|verfügbar|gefunden|Anzeige|Bericht|messen|Neustart|ausstehend|abgebrochen|" +
        @"beendet|gelöscht|übergeben)\b",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a single token with no whitespace that contains @, a backslash, a slash or a dot,
    /// such as "C:\Windows\Temp" or "srv01.corp.local". LooksGerman never reports such tokens.
    /// </summary>
    static readonly Regex NameLike = new(@"^[^\s]+[@\\/.][^\s]+$", RegexOptions.CultureInvariant);
}
