/*
 * Provides a parameterless command that always runs its action, and sets text rendering for every
 * window, context menu and tooltip according to its display scaling. Register installs class
 * handlers once, so each window applies the mode when it loads and again when its DPI changes,
 * while popups apply it every time they open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JallaLin
{
    /// <summary>Minimaler ICommand (Command={Binding Cmd}).</summary>
    public sealed class Cmd : System.Windows.Input.ICommand
    {
        /// <summary>
        /// Action run on every Execute; the command parameter is ignored.
        /// </summary>
        private readonly Action _action;
        public Cmd(Action a) { _action = a; }
        /// <summary>
        /// Never raised, since CanExecute always returns true.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) { return true; }
        public void Execute(object p) { _action(); }
    }

    /// <summary>Textschärfe: App-weit TextFormattingMode je nach DPI-Skalierung + ClearType-Hint.
    /// Klassen-Handler für Loaded/DpiChanged fangen auch dynamisch erzeugte Fenster.</summary>
    internal static class TextQuality
    {
        public const string Font = "Segoe UI";

        public static void Register()
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => Apply((Visual)s)));
            EventManager.RegisterClassHandler(typeof(Window), Window.DpiChangedEvent,
                new DpiChangedEventHandler((s, e) => Apply((Visual)s, e.NewDpi)));
            // Kontext- und ToolTip-Popups sind eigene Visuals und erben die Vorgabe des App-Fensters nicht.
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
                new RoutedEventHandler((s, _) => Apply((ContextMenu)s)));
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler((s, _) => Apply((ToolTip)s)));
        }

        /// <summary>
        /// DpiScaleX 1.25 at 125% scaling yields Ideal, while 1.0 at 100% yields Display with its
        /// GDI-compatible metrics.
        /// </summary>
        public static TextFormattingMode ModeFor(DpiScale dpi) =>
            dpi.DpiScaleX >= 1.24 ? TextFormattingMode.Ideal : TextFormattingMode.Display;

        public static void Apply(Visual v, DpiScale? dpi = null)
        {
            var o = v as DependencyObject;
            if (o == null) return;
            // DpiChanged passes the new DPI directly; other callers read the visual's current DPI.
            var d = dpi ?? VisualTreeHelper.GetDpi(v);
            TextOptions.SetTextFormattingMode(o, ModeFor(d));
            RenderOptions.SetClearTypeHint(o, ClearTypeHint.Enabled);
        }
    }
}
