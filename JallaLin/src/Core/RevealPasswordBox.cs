/*
 * Wraps a PasswordBox and a TextBox in one grid cell with a toggle button over their right edge,
 * and only one of the two fields is visible at a time. The PasswordBox always ends up with the
 * current password. Revealing copies it into the TextBox, typing while revealed copies it back,
 * and hiding copies it back once more and empties the TextBox. _sync is set around every copy the
 * control makes, so those writes do not raise PasswordChanged or start a copy in the other
 * direction.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace JallaLin.Core;

/// <summary>
/// Passwortfeld mit Augen-Button, der das Kennwort als Klartext zeigt, bis der Nutzer
/// es wieder verbirgt.
/// </summary>
public class RevealPasswordBox : UserControl
{
    private const double EyeWidth = 30.0;
    private const double EyeInset = 3.0;

    private readonly PasswordBox _pb;
    private readonly TextBox _tb;
    private readonly ToggleButton _eye;
    private readonly TextBlock _glyph;
    private bool _sync;
    /// <summary>
    /// Set once any padding has been applied, so the Loaded fallback does not overwrite a Padding
    /// given in markup or a style.
    /// </summary>
    private bool _padSet;

    public event RoutedEventHandler? PasswordChanged;

    public RevealPasswordBox()
    {
        _pb = new PasswordBox { VerticalContentAlignment = VerticalAlignment.Center };
        _tb = new TextBox { Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center };
        // Not focusable, so clicking the eye leaves keyboard focus in the password field.
        _eye = new ToggleButton
        {
            Width = EyeWidth,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, EyeInset, EyeInset, EyeInset),
            Focusable = false,
            IsTabStop = false,
            Cursor = Cursors.Arrow,
            ToolTip = Lang.T("Kennwort anzeigen"),
            Template = EyeTemplate,
        };
        _glyph = new TextBlock
        {
            Text = "\uE890", // Auge (offen)
            FontSize = 14,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        _eye.Content = _glyph;

        var grid = new Grid();
        grid.Children.Add(_pb);
        grid.Children.Add(_tb);
        grid.Children.Add(_eye);
        Content = grid;
        IsTabStop = false;

        // A bare ContentPresenter template shows the grid without UserControl's default chrome, so
        // Padding takes effect only through SetInnerPadding.
        Template = new ControlTemplate(typeof(RevealPasswordBox))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
        };

        // Without an explicit Padding, the PasswordBox's own padding becomes the base once the
        // control is loaded.
        Loaded += (_, _) => { if (!_padSet) SetInnerPadding(_pb.Padding); };

        // Ereignisse des PasswordBox weitergeben; im Klartext-Modus von der TextBox nachziehen
        _pb.PasswordChanged += (_, e) => { if (!_sync) PasswordChanged?.Invoke(this, e); };
        _tb.TextChanged += (_, _) =>
        {
            // Only user typing while revealed is mirrored; hidden mode and the control's own
            // copies are skipped.
            if (_eye.IsChecked != true || _sync) return;
            _sync = true; _pb.Password = _tb.Text; _sync = false;
            PasswordChanged?.Invoke(this, new RoutedEventArgs());
        };
        _eye.Checked += (_, _) =>
        {
            // Copied under _sync because the button is already checked here, and TextChanged would
            // otherwise copy the text back and raise PasswordChanged.
            _sync = true; _tb.Text = _pb.Password; _sync = false;
            _tb.Visibility = Visibility.Visible; _pb.Visibility = Visibility.Collapsed;
            _glyph.Text = "\uED1A"; // Auge (durchgestrichen)
            _eye.ToolTip = Lang.T("Kennwort verbergen");
            _tb.Focus(); _tb.CaretIndex = _tb.Text.Length;
        };
        _eye.Unchecked += (_, _) => Hide();
        // Becoming invisible hides the password, so the control never reappears showing plain
        // text.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Hide(); };
    }

    private void SetInnerPadding(Thickness p)
    {
        _padSet = true;
        // The right padding grows by the button width plus its inset so text never runs under the
        // eye; Padding 4,2,4,2 becomes 4,2,37,2.
        var t = new Thickness(p.Left, p.Top, p.Right + EyeWidth + EyeInset, p.Bottom);
        _pb.Padding = _tb.Padding = t;
    }

    private void Hide()
    {
        if (_tb.Visibility == Visibility.Visible) { _sync = true; _pb.Password = _tb.Text; _sync = false; }
        // Emptied under _sync: when hiding because the control became invisible, the eye is still
        // checked and TextChanged would otherwise copy the empty text into the password.
        _sync = true; _tb.Text = string.Empty; _sync = false;
        // Collapsing before unchecking matters: setting IsChecked to false raises Unchecked, which
        // calls Hide again, and that nested call must not copy the now-empty TextBox into the
        // password.
        _tb.Visibility = Visibility.Collapsed; _pb.Visibility = Visibility.Visible;
        _glyph.Text = "\uE890";
        _eye.ToolTip = Lang.T("Kennwort anzeigen");
        if (_eye.IsChecked == true) _eye.IsChecked = false;
    }

    public string Password
    {
        get => _eye.IsChecked == true ? _tb.Text : _pb.Password;
        // Writes under _sync, so setting Password from code raises no PasswordChanged.
        set { _sync = true; _pb.Password = value ?? ""; if (_eye.IsChecked == true) _tb.Text = value ?? ""; _sync = false; }
    }

    public SecureString SecurePassword
    {
        get
        {
            if (_eye.IsChecked == true) { _sync = true; _pb.Password = _tb.Text; _sync = false; } // _tb hält ggf. noch Eingaben
            return _pb.SecurePassword;
        }
    }

    internal bool Revealed
    {
        get => _eye.IsChecked == true;
        // Setting this goes through the toggle, so the Checked and Unchecked handlers do the
        // switching.
        set => _eye.IsChecked = value;
    }

    /// <summary>
    /// Clears both fields without events, then Hide puts the control back into hidden mode.
    /// </summary>
    public void Clear() { _sync = true; _pb.Clear(); _tb.Clear(); _sync = false; Hide(); }

    /// <summary>
    /// Hides UserControl.Focus so that focus goes to whichever field is visible.
    /// </summary>
    public new bool Focus() => _eye.IsChecked == true ? _tb.Focus() : _pb.Focus();

    /// <summary>
    /// Parsed once and shared by all instances; the transparent background keeps the whole button
    /// area clickable.
    /// </summary>
    private static readonly ControlTemplate EyeTemplate = (ControlTemplate)XamlReader.Parse(
    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
      "<Border x:Name='Bd' Background='Transparent' CornerRadius='3'>" +
        "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
      "</Border>" +
      "<ControlTemplate.Triggers>" +
        "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bd' Property='Background' Value='#1F808080'/></Trigger>" +
        "<Trigger Property='IsPressed' Value='True'><Setter TargetName='Bd' Property='Background' Value='#33808080'/></Trigger>" +
      "</ControlTemplate.Triggers>" +
    "</ControlTemplate>");

    /// <summary>Padding ans Innenfeld weiterreichen, mit Platz für den Augen-Button.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Any Padding change is forwarded with room for the button and also marks the padding as
        // set.
        if (e.Property == PaddingProperty) SetInnerPadding(Padding);
    }
}
