/*
 * A text box that accepts only a decimal or hexadecimal integer between MinValue and MaxValue.
 * Every text change is validated. Text that fails the mode's pattern, or that parses to a value
 * outside the range, is replaced by the last accepted text and the caret is moved to its end.
 * _lastValidText is refreshed on focus and on each accepted change. Validation is held off until
 * OnInitialized sets _initialized. Key presses are also passed to KeyDown_OutCommand, and text
 * changes raise NumberChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using PrileNia.Resources;

namespace PrileNia.MyControl;

public class NumberTextBox : TextBox
{
    /// <summary>
    /// Chooses which validator ValidateAndFixInput uses and how GetValue and SetValue read and
    /// write the text; Dec is the default.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(ModeType), typeof(NumberTextBox), new PropertyMetadata(ModeType.Dec));

    /// <summary>
    /// Inclusive bounds compared against GetValue. The defaults cover the whole long range, so
    /// unless they are set, only the pattern check rejects text.
    /// </summary>
    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register("MinValue", typeof(long), typeof(NumberTextBox),
            new PropertyMetadata(long.MinValue));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register("MaxValue", typeof(long), typeof(NumberTextBox),
            new PropertyMetadata(long.MaxValue));

    /// <summary>
    /// What the number counts, e.g. LENGTH for a byte count.
    /// </summary>
    public static readonly DependencyProperty UnitTypeProperty =
        DependencyProperty.Register(nameof(UnitType), typeof(string), typeof(NumberTextBox), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Command run on every key press in the box, with the KeyEventArgs as parameter.
    /// </summary>
    public static readonly DependencyProperty KeyDown_OutCommandProperty =
        DependencyProperty.Register(nameof(KeyDown_OutCommand), typeof(ICommand), typeof(NumberTextBox), new PropertyMetadata(null));

    /// <summary>
    /// Text restored when an edit is rejected. It starts empty, so a rejection before any focus or
    /// accepted edit empties the box.
    /// </summary>
    private string _lastValidText = string.Empty;
    /// <summary>
    /// While false, ValidateAndFixInput returns at once, so no text is checked or reverted before
    /// OnInitialized.
    /// </summary>
    private bool _initialized = false;
    private System.ComponentModel.IContainer? components;

    public ModeType Mode
    {
        get { return (ModeType)GetValue(ModeProperty); }
        set { SetValue(ModeProperty, value); }
    }

    public long MinValue
    {
        get { return (long)GetValue(MinValueProperty); }
        set { SetValue(MinValueProperty, value); }
    }

    public long MaxValue
    {
        get { return (long)GetValue(MaxValueProperty); }
        set { SetValue(MaxValueProperty, value); }
    }

    public string UnitType
    {
        get { return (string)GetValue(UnitTypeProperty); }
        set { SetValue(UnitTypeProperty, value); }
    }

    public ICommand? KeyDown_OutCommand
    {
        get { return (ICommand?)GetValue(KeyDown_OutCommandProperty); }
        set { SetValue(KeyDown_OutCommandProperty, value); }
    }

    /// <summary>
    /// Raised after validation, so handlers see the corrected text. A rejected edit raises it
    /// twice: once from the nested change that restores the text, and once for the original event.
    /// </summary>
    public event EventHandler<TextChangedEventArgs>? NumberChanged;

    public NumberTextBox()
    {
        _lastValidText = string.Empty;

        InitializeComponent();

        // Set IME mode to Disable to prevent IME from appearing
        InputMethod.SetIsInputMethodEnabled(this, false);

        // Looks up a style by key in a resource dictionary. The indexer gives null for a missing
        // key, so the box then falls back to a transparent background and a dynamic foreground
        // reference that follows resource changes.
        System.Windows.Style? s = new System.Windows.ResourceDictionary() { Source = new System.Uri(Strings.Res_91a2b5ad) }[Strings.Style_7158aeb7] as System.Windows.Style;
        if (s != null)
        {
            this.Style = s;
        }
        else
        {
            this.Background = System.Windows.Media.Brushes.Transparent;
            this.SetResourceReference(Control.ForegroundProperty, Strings.ForegroundPrimaryHighContrastBrush_b7c8c530);
        }
    }

    /// <summary>
    /// Empty text counts as valid so the box can be cleared. Otherwise the result rests only on the
    /// pattern in Strings.Regex_MatchNumQ.
    /// </summary>
    private bool ValidateDecInput(string input)
    {
        if (string.IsNullOrEmpty(input)) return true;

        Regex regex = new(Strings.Regex_MatchNumQ);
        try
        {
            return regex.IsMatch(input);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uppercases first, so the prefix comparison and the HexDigits lookup see uppercase letters. A
    /// bare prefix is accepted so typing can continue after it, and after a prefix only the
    /// characters following the first two are checked.
    /// </summary>
    private bool ValidateHexInput(string input)
    {
        if (string.IsNullOrEmpty(input)) return true;

        input = input.ToUpper();

        if (input == Strings.Prefix_0X) return true;

        // Handle 0x prefix
        if (input.StartsWith(Strings.Prefix_0X, StringComparison.OrdinalIgnoreCase))
        {
            string hexPart = input.Substring(2);
            try
            {
                return hexPart.All(c => Strings.HexDigits.Contains(c));
            }
            catch
            {
                return false;
            }
        }

        // Check if it's a valid hex string
        try
        {
            return input.All(c => Strings.HexDigits.Contains(c));
        }
        catch
        {
            return false;
        }
    }

    protected override void OnGotFocus(RoutedEventArgs e)
    {
        base.OnGotFocus(e);
        // Takes the current text as the revert point when the box is entered.
        _lastValidText = this.Text;
    }

    /// <summary>
    /// Both modes use the same two steps: pattern first, then range. Example in Hex mode with
    /// MinValue 0 and MaxValue 255: FF parses to 255, so it is kept. Adding another F gives 4095,
    /// which is out of range, so the text reverts to FF. Empty text passes the pattern and skips
    /// the range check, whatever MinValue is.
    /// </summary>
    private void ValidateAndFixInput()
    {
        if (!_initialized) return;

        if (Mode == ModeType.Dec)
        {
            if (!ValidateDecInput(this.Text))
            {
                // Restore last valid text
                this.Text = _lastValidText;
                this.SelectionStart = this.Text.Length;
                return;
            }

            if (this.Text.Length > 0)
            {
                long val = GetValue();
                if (val >= MinValue && val <= MaxValue)
                {
                    _lastValidText = this.Text;
                }
                else
                {
                    // Out of range, restore last valid text
                    this.Text = _lastValidText;
                    this.SelectionStart = this.Text.Length;
                }
            }
        }
        else if (Mode == ModeType.Hex)
        {
            if (!ValidateHexInput(this.Text))
            {
                // Restore last valid text
                this.Text = _lastValidText;
                this.SelectionStart = this.Text.Length;
                return;
            }

            if (this.Text.Length > 0)
            {
                long val = GetValue();
                if (val >= MinValue && val <= MaxValue)
                {
                    _lastValidText = this.Text;
                }
                else
                {
                    // Out of range, restore last valid text
                    this.Text = _lastValidText;
                    this.SelectionStart = this.Text.Length;
                }
            }
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Runs after base handling, and CanExecute and Execute both receive the KeyEventArgs.
        if (KeyDown_OutCommand?.CanExecute(e) == true)
        {
            KeyDown_OutCommand.Execute(e);
        }
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);

        // Only validate after initialization
        ValidateAndFixInput();

        NumberChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Returns 0 for any text it cannot parse, so 0 also comes back for empty text, a bare prefix
    /// or a number too large for long. In Hex mode, sixteen digits with the top bit set read as
    /// negative; for example, FFFFFFFFFFFFFFFF gives -1.
    /// </summary>
    public long GetValue()
    {
        if (Mode == ModeType.Dec)
        {
            try
            {
                return long.Parse(this.Text);
            }
            catch
            {
                return 0;
            }
        }
        else if (Mode == ModeType.Hex)
        {
            string input = this.Text.ToUpper();

            // Handle 0x prefix
            string hexPart = input.StartsWith(Strings.Prefix_0X, StringComparison.OrdinalIgnoreCase)
                ? input.Substring(2)
                : input;

            // An empty remainder skips parsing and falls through to the final return of 0.
            if (hexPart.Length > 0)
            {
                try
                {
                    return Convert.ToInt64(hexPart, 16);
                }
                catch
                {
                    return 0;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// _initialized must be set before this call, or ValidateAndFixInput returns without checking
    /// the text present at that point.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Delay validation to ensure XAML properties are fully applied
        _initialized = true;
        ValidateAndFixInput();
    }

    /// <summary>
    /// In Hex mode it keeps whichever prefix the current text starts with, checking HexPrefixAlt
    /// before Prefix_0X. The new text passes through OnTextChanged, so a value outside MinValue and
    /// MaxValue is reverted to the last valid text.
    /// </summary>
    public void SetValue(long value)
    {
        if (Mode == ModeType.Dec)
        {
            this.Text = value.ToString();
        }
        else if (Mode == ModeType.Hex)
        {
            if (this.Text.StartsWith(Strings.HexPrefixAlt))
            {
                this.Text = Strings.HexPrefixAlt + value.ToString(Strings.Hex_Format_X);
            }
            else if (this.Text.StartsWith(Strings.Prefix_0X))
            {
                this.Text = Strings.Prefix_0X + value.ToString(Strings.Hex_Format_X);
            }
            else
            {
                this.Text = value.ToString(Strings.Hex_Format_X);
            }
        }
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }

    public enum ModeType
    {
        Dec,
        Hex
    }
}
