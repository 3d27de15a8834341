/*
 * Draws a scrolling hex editor inside a WPF Label and lets the user overwrite bytes with the
 * keyboard. Each row shows an eight-digit hex address, sixteen bytes as two-digit hex and the same
 * bytes as printable characters. Bytes come from a FileTailReader whose GetPosition value is used
 * as the address of buffer[0], so LoadWindow must run after every position change before buffer is
 * indexed again. Edits are not written into buffer: RecordChange keeps at most one AddressRecord
 * per address in Changes, and FindChange, GetByte, ComposeNibble and the drawing loops lay those
 * values over the loaded bytes. Each keystroke also pushes a record onto undoStack, and Ctrl+Z and
 * Ctrl+Y move records between undoStack and redoStack and apply them through SetByte. Every paint
 * calls UpdateLayoutRects first, so the selection and cursor boxes follow selAddr, highNibble and
 * asciiMode, while a timer toggles flashOn to blink the cursor.
 */
using System;
using System.Globalization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Buffering;
using EditRecords;
using Point = System.Windows.Point;

namespace HexControl;
/// <summary>
/// The brush and flag properties below have private CLR wrappers, so outside code reaches them only
/// through the public DependencyProperty fields, for example with SetValue. Any change to them
/// repaints through OnPropertyChanged.
/// </summary>
public class HexLabel : Label
{
    /// <summary>
    /// Parameterless callback type for OnHexModify, which RecordChange raises whenever an edit is
    /// stored, updated or reverted.
    /// </summary>
    public delegate void HexModify();
    /// <summary>
    /// Brush for cells past bufferLength, which the drawing loops fill with FF so every row keeps
    /// sixteen cells.
    /// </summary>
    public static readonly DependencyProperty TextOutBrushProperty = DependencyProperty.Register(nameof(TextOutBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.DarkGray));
    /// <summary>
    /// Used only as the pen colour of the rounded outline that DrawFrame draws around the title and
    /// address area.
    /// </summary>
    public static readonly DependencyProperty TitleBgBrushProperty = DependencyProperty.Register(nameof(TitleBgBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.LightGray));
    /// <summary>
    /// Fill for the selected hex cell, and for the selected text cell in hex mode or while editing
    /// is off.
    /// </summary>
    public static readonly DependencyProperty TextSelBgBrushProperty = DependencyProperty.Register(nameof(TextSelBgBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.DarkGray));
    /// <summary>
    /// Fill for the column band and the row band through the selection, drawn only while
    /// DrawSelRowColBg is true.
    /// </summary>
    public static readonly DependencyProperty SelRowColBgBrushProperty = DependencyProperty.Register(nameof(SelRowColBgBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.LightSeaGreen));
    /// <summary>
    /// Fill for the blinking cursor: the nibble box in hex mode, or the whole text cell in text
    /// mode.
    /// </summary>
    public static readonly DependencyProperty TextSelFlashBgBrushProperty = DependencyProperty.Register(nameof(TextSelFlashBgBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.DarkCyan));
    /// <summary>
    /// Text colour for any byte that has an entry in Changes, in both the hex and the text column.
    /// </summary>
    public static readonly DependencyProperty ModifyTextBrushProperty = DependencyProperty.Register(nameof(ModifyTextBrush), typeof(Brush), typeof(HexLabel), new PropertyMetadata(Brushes.Red));
    /// <summary>
    /// Read by DrawRoundedBox to choose between a filled box and an outline-only box when its
    /// caller passes respectBackground as true.
    /// </summary>
    public static readonly DependencyProperty DrawBackgroundProperty = DependencyProperty.Register(nameof(DrawBackground), typeof(bool), typeof(HexLabel), new PropertyMetadata(true));
    /// <summary>
    /// Gates both the computing of selColRect and selRowRect in UpdateLayoutRects and their drawing
    /// in DrawAll.
    /// </summary>
    public static readonly DependencyProperty DrawSelRowColBgProperty = DependencyProperty.Register(nameof(DrawSelRowColBg), typeof(bool), typeof(HexLabel), new PropertyMetadata(true));
    /// <summary>
    /// When false, OnPreviewKeyDown handles no keys at all, navigation included, the flash timer
    /// stops repainting and no cursor is drawn.
    /// </summary>
    public static readonly DependencyProperty EnableEditProperty = DependencyProperty.Register(nameof(EnableEdit), typeof(bool), typeof(HexLabel), new PropertyMetadata(true));
    private Brush TextOutBrush
    {
        get => (Brush)this.GetValue(TextOutBrushProperty);
        set => this.SetValue(TextOutBrushProperty, value);
    }
    private Brush TitleBgBrush
    {
        get => (Brush)this.GetValue(TitleBgBrushProperty);
        set => this.SetValue(TitleBgBrushProperty, value);
    }
    private Brush TextSelBgBrush
    {
        get => (Brush)this.GetValue(TextSelBgBrushProperty);
        set => this.SetValue(TextSelBgBrushProperty, value);
    }
    private Brush SelRowColBgBrush
    {
        get => (Brush)this.GetValue(SelRowColBgBrushProperty);
        set => this.SetValue(SelRowColBgBrushProperty, value);
    }
    private Brush TextSelFlashBgBrush
    {
        get => (Brush)this.GetValue(TextSelFlashBgBrushProperty);
        set => this.SetValue(TextSelFlashBgBrushProperty, value);
    }
    private Brush ModifyTextBrush
    {
        get => (Brush)this.GetValue(ModifyTextBrushProperty);
        set => this.SetValue(ModifyTextBrushProperty, value);
    }
    private bool DrawBackground
    {
        get => (bool)this.GetValue(DrawBackgroundProperty);
        set => this.SetValue(DrawBackgroundProperty, value);
    }
    private bool DrawSelRowColBg
    {
        get => (bool)this.GetValue(DrawSelRowColBgProperty);
        set => this.SetValue(DrawSelRowColBgProperty, value);
    }
    private bool EnableEdit
    {
        get => (bool)this.GetValue(EnableEditProperty);
        set => this.SetValue(EnableEditProperty, value);
    }
    /// <summary>
    /// Counts the whole character heights that fit, using "0", minus one for the header row.
    /// Example: ActualHeight 300 and a line height of 15 give floor(20) - 1 = 19 byte rows. A
    /// height under one line gives -1, so the row loops draw nothing.
    /// </summary>
    public int MaxLines
    {
        get
        {
            FormattedText charText = this.CreateFormattedText("0");
            return (int)Math.Floor(ActualHeight / charText.Height) - 1;
        }
    }

    /// <summary>
    /// Selection position relative to the window start. Example: selAddr 0x125 with the window at
    /// 0x100 gives offset 37, row 2 (37 / 16) and column 5 (37 % 16).
    /// </summary>
    private int SelOffset => (int)(selAddr - Window.GetPosition());
    private int SelRow => (int)((selAddr - Window.GetPosition()) / 16);

    private int SelColumn => (int)((selAddr - Window.GetPosition()) % 16);
    /// <summary>
    /// Sixteen bytes per row; OnRenderSizeChanged and ApplyFileOpened hand this to the reader as
    /// its window size.
    /// </summary>
    public int MaxShowBytes => MaxLines * 16;

    /// <summary>
    /// Measured from "X" through MeasureChar, and each read builds a new FormattedText.
    /// </summary>
    private double CharWidth => MeasureChar().CharWidth;

    /// <summary>
    /// These four rectangles are recomputed by UpdateLayoutRects at the start of every paint from
    /// the current size and font.
    /// </summary>
    private Rect addressRect;
    private Rect titleRect;
    private Rect hexRect;
    private Rect asciiRect;
    /// <summary>
    /// These nullable boxes are null whenever there is nothing to draw, and DrawRoundedBox skips a
    /// null box.
    /// </summary>
    private Rect? selHexRect;
    private Rect? selAsciiRect;
    private Rect? cursorRect;
    private Rect? selRowRect;
    private Rect? selColRect;

    /// <summary>
    /// Its position is the address that buffer[0] holds, so every buffer index in this class is an
    /// address minus GetPosition().
    /// </summary>
    internal FileTailReader Window;

    /// <summary>
    /// Absolute address of the selected byte, kept in file coordinates rather than relative to the
    /// window.
    /// </summary>
    private uint selAddr;

    /// <summary>
    /// True while the cursor is on the left hex digit; ComposeNibble then replaces the upper four
    /// bits, and otherwise the lower four.
    /// </summary>
    private bool highNibble;
    /// <summary>
    /// Set only by a mouse click in the text or hex column; it picks the key handler in
    /// OnPreviewKeyDown and the cursor style in DrawAll.
    /// </summary>
    private bool asciiMode;

    /// <summary>
    /// Loaded window bytes. Only the first bufferLength entries are file data; later cells are
    /// drawn as FF in TextOutBrush.
    /// </summary>
    private byte[] buffer;
    private uint bufferLength;

    /// <summary>
    /// Toggled by the timer, and forced to true after a handled key or a click so the cursor shows
    /// at once.
    /// </summary>
    private bool flashOn;
    private System.Timers.Timer flashTimer;

    /// <summary>
    /// At most one record per address, because RecordChange removes any existing entry before it
    /// adds. FirstByte holds the loaded value and SecondByte the value to show.
    /// </summary>
    internal System.Collections.ObjectModel.Collection<AddressRecord> Changes;

    /// <summary>
    /// A new keystroke clears redoStack in PushEdit, while PopRedo refills undoStack through
    /// PushUndo, which leaves redoStack alone.
    /// </summary>
    private System.Collections.Generic.Stack<AddressRecord> redoStack;
    private System.Collections.Generic.Stack<AddressRecord> undoStack;

    /// <summary>
    /// Raised after RecordChange stores, updates or removes an entry in Changes.
    /// </summary>
    public event HexModify OnHexModify;

    public HexLabel()
    {
        // With the input method off, typed characters come in as plain key events, which KeyToChar
        // maps itself.
        InputMethod.SetIsInputMethodEnabled(this, false);
        this.Content = null;

        // The reader fills this array through CopyWindow in LoadWindow, and bufferLength records
        // how much of it is valid.
        buffer = new byte[3200];

        this.bufferLength = 0;
        this.Margin = new Thickness(0);
        this.Padding = new Thickness(0);
        this.BorderThickness = new Thickness(0);

        // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnFlashTimerElapsed
        // reaches the control only through Dispatcher.Invoke.
        this.flashTimer = new System.Timers.Timer(500);
        this.flashTimer.Elapsed += new ElapsedEventHandler(this.OnFlashTimerElapsed);
        this.flashTimer.AutoReset = true;
        this.flashTimer.Enabled = true;
        this.Focusable = true;

        this.Changes = new();
        this.Changes.Clear();
        this.undoStack = new();
        this.redoStack = new();

        this.undoStack.Clear();
        this.redoStack.Clear();

        // Both reader callbacks pass through Dispatcher.Invoke in OnFileChanged and OnFileOpened
        // before they touch the control.
        this.Window = new FileTailReader();
        this.Window.AddFileChanged(this.OnFileChanged);
        this.Window.AddFileOpened(this.OnFileOpened);

        // The window size is not set here; OnRenderSizeChanged and ApplyFileOpened set it once the
        // control has a height.
        this.Window.SetPosition(0);
        this.LoadWindow();
    }

    /// <summary>
    /// Runs only when the garbage collector finalizes the control; it stops the timer and closes
    /// the reader's file.
    /// </summary>
    ~HexLabel()
    {
        this.undoStack.Clear();
        this.redoStack.Clear();
        this.Changes.Clear();
        this.flashTimer.Close();
        this.Window.CloseFile();
    }
    /// <summary>
    /// Pushes without touching redoStack, so PopRedo can move a record back to undoStack and keep
    /// the rest of the redo history.
    /// </summary>
    private void PushUndo(AddressRecord c)
    {
        this.undoStack.Push(c);
    }

    /// <summary>
    /// Records one keystroke for undo: the old shown value and the new value at addr. A new edit
    /// drops what was undone, so a later redo cannot overwrite it.
    /// </summary>
    private void PushEdit(uint addr, byte oldByte, byte newByte)
    {
        this.redoStack.Clear();
        // FirstByte is the value shown before the key, taken through GetByte so earlier edits
        // count, and SecondByte the value after it; undo writes FirstByte back and redo writes
        // SecondByte.
        AddressRecord record = new()
        {
            addr = addr,
            SecondByte = newByte,
            FirstByte = oldByte
        };
        this.PushUndo(record);
    }

    /// <summary>
    /// Returns null on an empty stack; otherwise the record also moves to redoStack so Ctrl+Y can
    /// reapply it.
    /// </summary>
    private AddressRecord? PopUndo()
    {
        AddressRecord? record = null;
        if (this.undoStack.Count > 0)
        {
            record = this.undoStack.Pop();
            this.redoStack.Push(record.Value);
        }
        return record;
    }

    /// <summary>
    /// Reverse of PopUndo: the record goes back onto undoStack, and null is returned when nothing
    /// is left to redo.
    /// </summary>
    private AddressRecord? PopRedo()
    {
        AddressRecord? record = null;
        if (this.redoStack.Count > 0)
        {
            record = this.redoStack.Pop();
            this.PushUndo(record.Value);
        }
        return record;
    }

    /// <summary>
    /// Every buffer read assumes this has run since the last SetPosition, because indices are
    /// measured from the current position.
    /// </summary>
    private void LoadWindow()
    {
        this.bufferLength = this.Window.CopyWindow(ref this.buffer);
    }

    /// <summary>
    /// Reloads and then asks for a repaint, for callers that move the window or react to file
    /// events.
    /// </summary>
    internal void RefreshView()
    {
        this.LoadWindow();
        this.InvalidateVisual();
    }

    /// <summary>
    /// Lays out the columns in widths and heights of "0". Every width and height is clamped so that
    /// a small control gives zero sizes instead of negative ones. The boxes for the selection come
    /// from SelRow and SelColumn. Example: with a character width of 8, byte column 5 starts at 72
    /// + 5 * 24 = 192 and its two digits cover 16 pixels.
    /// </summary>
    private void UpdateLayoutRects()
    {
        FormattedText charText = this.CreateFormattedText("0");
        Rect drawR = default;

        titleRect.X = 1;
        titleRect.Y = 1;
        // 73 character widths covers the 9-width address gutter, the 48-width hex column and the
        // 16-width text column; a narrower control uses whatever width remains.
        titleRect.Width = (ActualWidth >= 73.0 * charText.Width) ? 73.0 * charText.Width : ((ActualWidth > titleRect.Left) ? ActualWidth - titleRect.Left : 0);
        titleRect.Height = (ActualHeight > charText.Height) ? charText.Height : ActualHeight;

        addressRect.X = 1;
        addressRect.Y = 1;
        addressRect.Width = (ActualWidth > charText.Width * 8) ? charText.Width * 8 : ActualWidth;
        addressRect.Height = ActualHeight > addressRect.Top + 1 ? ActualHeight - addressRect.Top - 1 : 0;

        // Hex cells start after 8 address digits and one gap, and one line below the header row.
        hexRect.X = charText.Width * 9;
        hexRect.Y = charText.Height + 1;
        // 48 widths are sixteen cells of two digits and a space each.
        hexRect.Width = ActualWidth - hexRect.Left - 1 >= charText.Width * 48 ? charText.Width * 48 : ((ActualWidth - 1 - hexRect.Left > 0) ? ActualWidth - hexRect.Left - 1 : 0);
        hexRect.Height = ActualHeight > hexRect.Top + 1 ? ActualHeight - hexRect.Top - 1 : 0;

        // Unlike hexRect, this starts at Y = 1, so the text-cell box further down adds one line
        // height to clear the header.
        asciiRect.X = hexRect.Right + 1;
        asciiRect.Y = 1;
        asciiRect.Width = ActualWidth - hexRect.Right - 1 >= charText.Width * 16 ? charText.Width * 16 : (ActualWidth - hexRect.Right - 1 > 0 ? ActualWidth - hexRect.Right - 1 : 0);
        asciiRect.Height = addressRect.Height;

        if (this.DrawSelRowColBg)
        {
            if (hexRect.Width > 0)
            {
                // The column band runs the full height from Y = 1 and covers the two digits of the
                // selected column, cut off at the hex column's right edge.
                drawR.X = hexRect.Left + (this.SelColumn * charText.Width * 3);
                drawR.Y = 1;
                drawR.Height = addressRect.Height;
                drawR.Width = hexRect.Right - drawR.Left > charText.Width * 2 ? charText.Width * 2 : (hexRect.Right > drawR.Left ? hexRect.Right - drawR.Left : 0);
                if (drawR.Width > 0)
                {
                    selColRect = new Rect(drawR.X, drawR.Y, drawR.Width, drawR.Height);
                }
                else
                {
                    selColRect = null;
                }
            }
            else
            {
                selColRect = null;
            }
            if (hexRect.Height > 0)
            {
                drawR.X = 1;
                // The row band spans titleRect's width, so it crosses the address, hex and text
                // columns on the selected row.
                drawR.Y = hexRect.Top + (this.SelRow * charText.Height);
                drawR.Width = titleRect.Width;
                drawR.Height = hexRect.Bottom - drawR.Top > charText.Height ? charText.Height : (hexRect.Bottom > drawR.Top ? hexRect.Bottom - drawR.Top : 0);
                if (drawR.Height > 0)
                {
                    selRowRect = new Rect(drawR.X, drawR.Y, drawR.Width, drawR.Height);
                }
                else
                {
                    selRowRect = null;
                }
            }
            else
            {
                selRowRect = null;
            }
        }
        // The selection boxes exist only while the selected byte falls within the rows that fit;
        // otherwise all three are cleared and nothing is drawn.
        if (this.SelOffset < this.MaxShowBytes)
        {
            drawR.X = asciiRect.Left + (this.SelColumn * charText.Width);
            drawR.Y = asciiRect.Top + this.SelRow * charText.Height + charText.Height;
            drawR.Width = ActualWidth - drawR.Left > charText.Width ? charText.Width : (ActualWidth > drawR.Left ? ActualWidth - drawR.Left : 0);
            drawR.Height = ActualHeight - drawR.Top > charText.Height ? charText.Height : (ActualHeight > drawR.Top ? ActualHeight - drawR.Top : 0);
            selAsciiRect = new Rect(drawR.X, drawR.Y, drawR.Width, drawR.Height);

            drawR.X = hexRect.Left + (this.SelColumn * charText.Width * 3);
            drawR.Y = hexRect.Top + (this.SelRow * charText.Height);
            drawR.Width = ActualWidth - drawR.Left > charText.Width * 2 ? charText.Width * 2 : (ActualWidth - drawR.Left > 0 ? ActualWidth - drawR.Left : 0);
            drawR.Height = ActualHeight - drawR.Top > charText.Height ? charText.Height : (ActualHeight > drawR.Top ? ActualHeight - drawR.Top : 0);
            selHexRect = new Rect(drawR.X, drawR.Y, drawR.Width, drawR.Height);

            // Text mode has no nibble cursor; DrawAll blinks the whole text cell instead.
            if (this.asciiMode)
            {
                cursorRect = null;
                return;
            }
            // The cursor covers the first digit for the high nibble, or is shifted one character
            // width to the second digit for the low nibble.
            if (this.highNibble)
            {
                drawR = selHexRect.Value;
                drawR.Width = ActualWidth - drawR.Left > charText.Width ? charText.Width : (ActualWidth - drawR.Left > 0 ? ActualWidth - drawR.Left : 0);
            }
            else
            {
                drawR = selHexRect.Value;
                drawR.Width = 0;
                drawR.X = drawR.X + charText.Width;
                drawR.Width = ActualWidth - drawR.Left > charText.Width ? charText.Width : (ActualWidth - drawR.Left > 0 ? ActualWidth - drawR.Left : 0);
            }
            cursorRect = new Rect(drawR.X, drawR.Y, drawR.Width, drawR.Height);
        }
        else
        {
            selAsciiRect = null;
            selHexRect = null;
            cursorRect = null;
        }
    }

    /// <summary>
    /// All measuring and drawing go through this, so sizes follow the control's font family, size,
    /// style, weight and foreground.
    /// </summary>
    private FormattedText CreateFormattedText(string c)
    {
        FormattedText fd = new FormattedText(c, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            new Typeface(this.FontFamily.ToString()), this.FontSize, this.Foreground);
        fd.SetFontFamily(this.FontFamily);
        fd.SetFontSize(this.FontSize);
        fd.SetFontStyle(this.FontStyle);
        fd.SetFontWeight(this.FontWeight);
        fd.SetForegroundBrush(this.Foreground);
        fd.SetCulture(CultureInfo.CurrentCulture);
        fd.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        fd.Trimming = TextTrimming.CharacterEllipsis;
        return fd;
    }
    /// <summary>
    /// Measures "X", while UpdateLayoutRects and MaxLines measure "0".
    /// </summary>
    private (double CharWidth, double CharHeight) MeasureChar()
    {
        FormattedText charText = this.CreateFormattedText("X");
        return (charText.Width, charText.Height);
    }
    /// <summary>
    /// The pen is 1 / DpiScaleX device-independent units wide, which is one physical pixel at the
    /// current scale, e.g. about 0.67 at 150%. The outline reaches 5 units left of the address
    /// column and 2 above the title.
    /// </summary>
    private void DrawFrame(DrawingContext c)
    {
        Rect frame = default;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double penWidth = 1 / dpi.DpiScaleX;

        frame.X = addressRect.Left - 5;
        frame.Y = titleRect.Top - 2;
        frame.Width = titleRect.Width + 10;
        frame.Height = addressRect.Height + 4;
        // Corners are floored and then moved by half a unit, so a thin pen centred on the edge
        // covers whole pixels instead of spreading over two at 100% scaling.
        Rect snapped = new Rect(Math.Floor(frame.X) + 0.5, Math.Floor(frame.Y) + 0.5, Math.Floor(frame.Width), Math.Floor(frame.Height));
        c.DrawRoundedRectangle(null, new Pen(this.TitleBgBrush, penWidth), snapped, 5, 5);
    }

    /// <summary>
    /// Drawing order matters, because later calls paint over earlier ones: layout, border, bands,
    /// selection boxes and cursor first, then the outline, and the text last so it stays readable
    /// on top of the boxes.
    /// </summary>
    private void DrawAll(DrawingContext c)
    {
        this.UpdateLayoutRects();

        this.DrawBorder(c);

        if (this.DrawSelRowColBg)
        {
            if (selColRect != null)
            {
                this.DrawRoundedBox(c, selColRect, this.SelRowColBgBrush, false);
            }
            if (selRowRect != null)
            {
                Rect e = selRowRect.Value;
                // The row band is widened by 3 units on each side so its rounded corners do not
                // clip the first and last characters.
                e.X -= 3;
                e.Width += 6;
                this.DrawRoundedBox(c, e, this.SelRowColBgBrush, false);
            }
        }

        this.DrawRoundedBox(c, selHexRect, this.TextSelBgBrush, false);
        // In text mode the text cell is drawn only while flashOn is set and the control has focus,
        // so it blinks. In hex mode the nibble cursor blinks and the text cell stays solid. With
        // editing off there is no cursor.
        if (this.EnableEdit)
        {
            if (this.asciiMode)
            {
                if (this.flashOn && this.IsFocused)
                {
                    this.DrawRoundedBox(c, selAsciiRect, this.TextSelFlashBgBrush, false);
                }
            }
            else
            {
                if (this.flashOn && this.IsFocused)
                {
                    this.DrawRoundedBox(c, cursorRect, this.TextSelFlashBgBrush, false);
                }
                this.DrawRoundedBox(c, selAsciiRect, this.TextSelBgBrush, false);
            }
        }
        else
        {
            this.DrawRoundedBox(c, selAsciiRect, this.TextSelBgBrush, false);
        }
        this.DrawFrame(c);

        this.DrawHeader(c);
        this.DrawAddresses(c);
        this.DrawHexBytes(c);
        this.DrawAsciiBytes(c);
    }

    /// <summary>
    /// Skips a null or zero-sized box. Every call in this class passes respectBackground as false,
    /// which always fills the box with the same brush as its outline.
    /// </summary>
    private void DrawRoundedBox(DrawingContext c, Rect? e, Brush bgBrush, bool respectBackground)
    {
        if (e != null)
        {
            Rect d = e.Value;
            if (d.Width > 0 && d.Height > 0)
            {
                if (respectBackground)
                {
                    if (this.DrawBackground)
                    {
                        c.DrawRoundedRectangle(bgBrush, new Pen(bgBrush, 1), d, 3, 3);
                    }
                    else
                    {
                        c.DrawRoundedRectangle(null, new Pen(bgBrush, 1), d, 3, 3);
                    }
                }
                else
                {
                    c.DrawRoundedRectangle(bgBrush, new Pen(bgBrush, 1), d, 3, 3);
                }
            }
        }
    }

    /// <summary>
    /// Drawn by hand at 1 unit with BorderBrush, apart from BorderThickness, which the constructor
    /// sets to 0.
    /// </summary>
    private void DrawBorder(DrawingContext c)
    {
        c.DrawRectangle(null, new Pen(this.BorderBrush, 1), new Rect(0, 0, ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Draws one line clipped to f in the control's Foreground, without the zero-size check that
    /// DrawColoredText makes.
    /// </summary>
    private void DrawText(DrawingContext c, string e, Rect f)
    {
        FormattedText fd = this.CreateFormattedText(e);
        fd.MaxTextWidth = f.Width;
        fd.MaxTextHeight = f.Height;
        fd.MaxLineCount = 1;
        fd.SetForegroundBrush(this.Foreground);
        c.DrawText(fd, new Point(f.Left, f.Top));
    }

    /// <summary>
    /// Does nothing for an empty rectangle; otherwise draws one clipped line in brush h.
    /// </summary>
    private void DrawColoredText(DrawingContext c, string e, Rect f, Brush h)
    {
        if (f.Width > 0 && f.Height > 0)
        {
            FormattedText fd = this.CreateFormattedText(e);
            fd.MaxTextWidth = f.Width;
            fd.MaxTextHeight = f.Height;
            fd.MaxLineCount = 1;
            fd.SetForegroundBrush(h);
            c.DrawText(fd, new Point(f.Left, f.Top));
        }
    }

    /// <summary>
    /// The label starts at 9.5 character widths, which puts it over the hex column.
    /// </summary>
    private void DrawHeader(DrawingContext c)
    {
        string str = "Offset: ";
        double left = this.MeasureChar().CharWidth * 9.5;
        this.DrawText(c, str, new Rect(left, 1, ActualWidth >= left ? ActualWidth - left : 0, ActualHeight));
    }

    /// <summary>
    /// Row Y starts at 1 and moves down one line before each row, so the first address lines up
    /// with the first hex row below the header. Each row adds 16; for example 0x1A0 prints as
    /// "000001A0".
    /// </summary>
    private void DrawAddresses(DrawingContext c)
    {
        string str;
        int i;
        uint addr;
        Rect _drawR = default;

        (double CharWidth, double CharHeight) cw = this.MeasureChar();
        addr = this.Window.GetPosition();

        _drawR.X = 0;
        _drawR.Y = 1;
        _drawR.Width = 8 * cw.CharWidth;
        _drawR.Height = cw.CharHeight;

        for (i = 0; i < MaxLines; i++)
        {
            _drawR.Y += cw.CharHeight;
            str = addr.ToString("X8");
            this.DrawText(c, str, _drawR);
            addr += 16;
        }
    }

    /// <summary>
    /// Digits, ASCII letters, space and the listed punctuation show as themselves; any other byte,
    /// including control codes and bytes from 0x7F up, shows as '.'.
    /// </summary>
    private string ToPrintable(byte c)
    {
        bool e = false;
        char d = (char)c;
        if (d >= '0' && d <= '9')
        {
            e = true;
        }
        else if (d >= 'a' && d <= 'z')
        {
            e = true;
        }
        else if (d >= 'A' && d <= 'Z')
        {
            e = true;
        }
        else if ("`~!@#$%^&*()_-+=\\|{}[]';/?><.,\" ".Contains(d))
        {
            e = true;
        }

        if (e)
        {
            return d.ToString();
        }
        return ".";
    }

    /// <summary>
    /// Builds each row as runs of cells that share a brush, drawing one string per run. When the
    /// brush changes, the pending run is drawn and a new run begins at cell l's X. Example: with
    /// bytes 0 to 3 unchanged and byte 4 edited, "xx xx xx xx " is drawn in Foreground and the next
    /// run starts at left + 4 * 3 character widths. Brushes are compared as references.
    /// </summary>
    private void DrawHexBytes(DrawingContext c)
    {
        string rowText;
        int a, l, m;
        uint addr;
        double left;
        byte curByte;
        Brush fill = null;
        Rect _drawR = default;

        (double CharWidth, double CharHeight) cw = this.MeasureChar();
        left = cw.CharWidth * 9;
        addr = this.Window.GetPosition();

        _drawR.Y = 1;
        _drawR.Height = cw.CharHeight;
        _drawR.X = left;
        _drawR.Width = this.ActualWidth >= left ? this.ActualWidth - left : 0;
        for (a = 0; a < MaxLines; a++)
        {
            fill = null;
            rowText = "";
            _drawR.Y += cw.CharHeight;
            _drawR.X = left;
            for (l = 0; l < 16; l++)
            {
                m = a * 16 + l;
                if (m < this.bufferLength)
                {
                    (bool isChanged, byte changedByte) = FindChange((uint)(addr + m));
                    if (isChanged)
                    {
                        if (fill != null && fill != this.ModifyTextBrush)
                        {
                            // Each run gets the width up to the hex column's right edge; the text
                            // is one line long, so only the run's own characters appear before the
                            // next run is drawn.
                            _drawR.Width = hexRect.Right > _drawR.X ? hexRect.Right - _drawR.X : 0;
                            this.DrawColoredText(c, rowText, _drawR, fill);
                            _drawR.X = left + (l * cw.CharWidth * 3);
                            rowText = "";
                        }
                        fill = this.ModifyTextBrush;
                        curByte = changedByte;
                    }
                    else
                    {
                        if (fill != null && fill != this.Foreground)
                        {
                            _drawR.Width = hexRect.Right > _drawR.X ? hexRect.Right - _drawR.X : 0;
                            this.DrawColoredText(c, rowText, _drawR, fill);
                            _drawR.X = left + (l * cw.CharWidth * 3);
                            rowText = "";
                        }
                        fill = this.Foreground;
                        curByte = buffer[m];
                    }
                }
                else
                {
                    if (fill != null && fill != this.TextOutBrush)
                    {
                        _drawR.Width = hexRect.Right > _drawR.X ? hexRect.Right - _drawR.X : 0;
                        this.DrawColoredText(c, rowText, _drawR, fill);
                        _drawR.X = left + (l * cw.CharWidth * 3);
                        rowText = "";
                    }
                    fill = TextOutBrush;
                    // Cells past the loaded data show FF in TextOutBrush, so the row still has
                    // sixteen cells.
                    curByte = 0xFF;
                }
                // Two uppercase digits and a space make three characters per cell, which matches
                // the three-width cell spacing used by the layout and the mouse mapping.
                rowText += curByte.ToString("X2") + " ";
            }
            if (fill != null)
            {
                _drawR.Width = hexRect.Right > _drawR.X ? hexRect.Right - _drawR.X : 0;
                this.DrawColoredText(c, rowText, _drawR, fill);
            }
        }
    }

    /// <summary>
    /// Same run grouping as DrawHexBytes, with one character per byte. Nothing is drawn when the
    /// text column is narrower than three characters.
    /// </summary>
    private void DrawAsciiBytes(DrawingContext c)
    {
        string rowText;
        int a, l, m;
        uint addr;
        double left;
        byte curByte;
        Brush fill = null;
        Rect _drawR = default;

        (double CharWidth, double CharHeight) cw = this.MeasureChar();
        if (asciiRect.Width < cw.CharWidth * 3)
        {
            return;
        }

        left = asciiRect.Left;
        addr = Window.GetPosition();

        _drawR.Y = 1;
        _drawR.Height = cw.CharHeight;
        _drawR.X = left;
        _drawR.Width = this.asciiRect.Right - left;
        for (a = 0; a < MaxLines; a++)
        {
            fill = null;
            rowText = "";
            _drawR.Y += cw.CharHeight;
            _drawR.X = left;
            for (l = 0; l < 16; l++)
            {
                m = a * 16 + l;
                if (m < this.bufferLength)
                {
                    (bool isChanged, byte changedByte) = FindChange((uint)(addr + m));
                    if (isChanged)
                    {
                        if (fill != null && fill != this.ModifyTextBrush)
                        {
                            // Runs in this column are clipped at the control's right edge rather
                            // than at asciiRect.
                            _drawR.Width = this.ActualWidth > _drawR.Left ? this.ActualWidth - _drawR.Left : 0;
                            this.DrawColoredText(c, rowText, _drawR, fill);
                            _drawR.X = left + (l * cw.CharWidth);
                            rowText = "";
                        }
                        fill = this.ModifyTextBrush;
                        curByte = changedByte;
                    }
                    else
                    {
                        if (fill != null && fill != this.Foreground)
                        {
                            _drawR.Width = this.ActualWidth > _drawR.Left ? this.ActualWidth - _drawR.Left : 0;
                            this.DrawColoredText(c, rowText, _drawR, fill);
                            _drawR.X = left + (l * cw.CharWidth);
                            rowText = "";
                        }
                        fill = this.Foreground;
                        curByte = buffer[m];
                    }
                }
                else
                {
                    if (fill != null && fill != this.TextOutBrush)
                    {
                        _drawR.Width = this.ActualWidth > _drawR.Left ? this.ActualWidth - _drawR.Left : 0;
                        this.DrawColoredText(c, rowText, _drawR, fill);
                        _drawR.X = left + (l * cw.CharWidth);
                        rowText = "";
                    }
                    fill = TextOutBrush;
                    curByte = 0xFF;
                }
                rowText += this.ToPrintable(curByte);
            }
            if (fill != null)
            {
                _drawR.Width = this.ActualWidth > _drawR.Left ? ActualWidth - _drawR.Left : 0;
                this.DrawColoredText(c, rowText, _drawR, fill);
            }
        }
    }

    /// <summary>
    /// c is the address, e the loaded byte and f the new value. An existing entry whose FirstByte
    /// equals f is dropped, since the byte is back to its loaded value. Any other existing entry
    /// gets SecondByte = f and moves to the end of the list. With no entry, one is added only when
    /// f differs from e. Example: loaded 0x41, typing 0x42 stores {41, 42}; typing 0x41 again
    /// removes it.
    /// </summary>
    private void RecordChange(uint c, byte e, byte f)
    {
        bool isOri = false;
        bool isExist = false;
        AddressRecord z = new();

        for (int i = 0; i < this.Changes.Count; i++)
        {
            if (this.Changes[i].addr == c)
            {
                isExist = true;
                if (this.Changes[i].FirstByte == f)
                {
                    isOri = true;
                }
                else
                {
                    z = this.Changes[i];
                }
                this.Changes.RemoveAt(i);
                break;
            }
        }

        if (!isOri)
        {
            if (isExist)
            {
                z.SecondByte = f;
                this.Changes.Add(z);
                this.OnHexModify?.Invoke();
            }
            else
            {
                if (e != f)
                {
                    z.addr = c;
                    z.FirstByte = e;
                    z.SecondByte = f;
                    this.Changes.Add(z);
                    this.OnHexModify?.Invoke();
                }
            }
        }
        else
        {
            // Reverting to the loaded value still raises the event, because Changes has shrunk.
            this.OnHexModify?.Invoke();
        }
    }

    /// <summary>
    /// A linear scan of Changes that returns (false, 0) when the address has no entry. The drawing
    /// loops call it for every visible byte, so the cost of a paint grows with the number of edits.
    /// </summary>
    private (bool isChanged, byte changedByte) FindChange(uint c)
    {
        (bool isChanged, byte changedByte) d = (false, 0);
        foreach (AddressRecord item in this.Changes)
        {
            if (item.addr == c)
            {
                d.isChanged = true;
                d.changedByte = item.SecondByte;
                break;
            }
        }
        return d;
    }

    /// <summary>
    /// Does nothing when c is larger than selAddr, so the selection stops at address 0. When the
    /// selection goes above the window, the window steps up 16 bytes at a time until it covers
    /// selAddr. Example: window 0x40, selAddr 0x42, Up gives 0x32 and the window moves to 0x30.
    /// </summary>
    private void MoveBack(uint c)
    {
        if (this.selAddr >= c)
        {
            this.selAddr -= c;
            if (this.selAddr < Window.GetPosition())
            {
                while (this.Window.GetPosition() > this.selAddr)
                {
                    this.Window.SetPosition(this.Window.GetPosition() - 16);
                }
                this.LoadWindow();
            }
        }
    }

    /// <summary>
    /// The new address is clamped to the last byte. Example: file length 0x105, selAddr 0x100,
    /// Down: 0x10F &lt; 0x114 passes, 0x110 is clamped to 0x104. With an empty file it is clamped
    /// to 0. If the selection passes the window end, the window steps down one row at a time and is
    /// reloaded.
    /// </summary>
    private void MoveForward(uint c)
    {
        if (this.selAddr + c - 1 < this.Window.GetFileLength() + 15)
        {
            this.selAddr += c;
            if (this.selAddr + 1 >= this.Window.GetFileLength())
            {
                this.selAddr = (uint)(this.Window.GetFileLength() > 1 ? this.Window.GetFileLength() - 1 : 0);
            }
            if (this.selAddr > this.Window.GetWindowEnd())
            {
                while (this.selAddr > this.Window.GetWindowEnd())
                {
                    this.Window.SetPosition(this.Window.GetPosition() + 16);
                }
                this.LoadWindow();
            }
        }
    }

    /// <summary>
    /// Above the window, the window jumps to the selected row's start. Below it, the address is
    /// clamped to the last byte and the window moves so that row becomes the last visible one.
    /// Example: MaxLines 20, window 0x100 (row 0x10), selAddr 0x3F5 (row 0x3F): the window advances
    /// 0x3F + 1 - 0x10 - 20 = 0x1C rows to 0x2C0.
    /// </summary>
    private void MoveTo(uint c)
    {
        uint startRow = 0, selRow;
        this.selAddr = c;
        if (this.selAddr < this.Window.GetPosition())
        {
            // The mask clears the low four bits so the window starts on a row boundary, e.g.
            // 0x1234 becomes 0x1230.
            this.Window.SetPosition(this.selAddr & 4294967280);
            this.LoadWindow();

        }
        else if (this.selAddr > this.Window.GetWindowEnd())
        {
            if (this.selAddr >= this.Window.GetFileLength())
            {
                this.selAddr = (uint)(this.Window.GetFileLength() >= 1 ? this.Window.GetFileLength() - 1 : 0);
            }
            if (this.selAddr > this.Window.GetWindowEnd())
            {
                startRow = this.Window.GetPosition() >> 4;
                selRow = this.selAddr >> 4;
                if (selRow > startRow + (this.MaxLines - 1))
                {
                    this.Window.SetPosition(this.Window.GetPosition() + (((selRow + 1 - startRow - (uint)this.MaxLines)) << 4));
                    this.LoadWindow();
                }
            }
        }
    }

    /// <summary>
    /// Works out a window start without moving anything. A visible address keeps the current start,
    /// an address above the window gets its own row start, and one below gets the start that makes
    /// its row the last one. Example: MaxLines 20 and address 0x3F5 give (0x40 - 20) &lt;&lt; 4 =
    /// 0x2C0.
    /// </summary>
    private uint GetViewStartFor(uint c)
    {
        if (c >= this.Window.GetPosition() && c <= this.Window.GetWindowEnd())
        {
            return (this.Window.GetPosition());
        }

        uint startRow = (this.Window.GetPosition() >> 4), curRow;
        curRow = (c >> 4);
        if (curRow < startRow)
        {
            return ((curRow << 4));
        }
        else
        {
            return (uint)(((curRow + 1) - this.MaxLines) << 4);
        }
    }

    /// <summary>
    /// Edited value first, then the loaded byte. The caller must make sure c lies inside the loaded
    /// window, because the index is c minus the window position.
    /// </summary>
    private byte GetByte(uint c)
    {
        (bool isChanged, byte changedByte) = FindChange(c);
        if (isChanged)
        {
            return changedByte;
        }
        return buffer[(int)(c - this.Window.GetPosition())];
    }

    /// <summary>
    /// Passes the loaded byte as the baseline, so RecordChange can tell whether e restores the
    /// loaded value.
    /// </summary>
    private void SetByte(uint c, byte e)
    {
        byte f = buffer[(int)(c - this.Window.GetPosition())];
        this.RecordChange(c, f, e);
    }

    /// <summary>
    /// Starts from the shown value, the edit if any, and replaces one nibble with e. Example: shown
    /// 0x3C and e = 0xA give 0xAC at the high nibble and 0x3A at the low one.
    /// </summary>
    private byte ComposeNibble(uint c, byte e)
    {
        byte p;
        byte o, q;
        p = buffer[(int)(c - Window.GetPosition())];
        (bool isExist, byte curCnt) = this.FindChange(c);
        if (isExist)
        {
            p = curCnt;
        }

        if (highNibble)
        {
            o = (byte)(p & 0xF);
            q = (byte)(e << 4);
            p = (byte)(o | q);
        }
        else
        {
            o = (byte)(p & 0xF0);
            q = (byte)(e & 0xF);
            p = (byte)(o | q);
        }
        return p;
    }

    /// <summary>
    /// Same baseline rule as SetByte: the loaded byte goes to RecordChange with the composed value.
    /// </summary>
    private void SetHexByte(uint c, byte e)
    {
        byte f = buffer[(int)(c - this.Window.GetPosition())];
        this.RecordChange(c, f, e);
    }

    /// <summary>
    /// The char is cut to its low 8 bits; KeyToChar only yields ASCII characters.
    /// </summary>
    private void SetChar(uint c, char e)
    {
        byte f = buffer[(int)(c - this.Window.GetPosition())];
        this.RecordChange(c, f, (byte)e);
    }

    /// <summary>
    /// Returns '\0' whenever Ctrl or Alt is held or the key has no mapping, and callers treat '\0'
    /// as "not a character". The mapping is fixed in code and does not consult the active keyboard
    /// layout. Letters take their case from Caps Lock XOR Shift, digits and punctuation look only
    /// at Shift, and number-pad keys ignore both.
    /// </summary>
    internal char KeyToChar(Key c)
    {
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
        {
            return '\0';
        }

        bool capsLock = Console.CapsLock;
        bool shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        bool isUpper = (capsLock && !shift) || (!capsLock && shift);

        switch (c)
        {
            // Enter and Tab become the bytes 10 and 9 in text mode. Because they count as handled
            // there, Tab does not move focus away.
            case Key.Enter:
                return '\n';
            case Key.A:
                return isUpper ? 'A' : 'a';
            case Key.B:
                return isUpper ? 'B' : 'b';
            case Key.C:
                return isUpper ? 'C' : 'c';
            case Key.D:
                return isUpper ? 'D' : 'd';
            case Key.E:
                return isUpper ? 'E' : 'e';
            case Key.F:
                return isUpper ? 'F' : 'f';
            case Key.G:
                return isUpper ? 'G' : 'g';
            case Key.H:
                return isUpper ? 'H' : 'h';
            case Key.I:
                return isUpper ? 'I' : 'i';
            case Key.J:
                return isUpper ? 'J' : 'j';
            case Key.K:
                return isUpper ? 'K' : 'k';
            case Key.L:
                return isUpper ? 'L' : 'l';
            case Key.M:
                return isUpper ? 'M' : 'm';
            case Key.N:
                return isUpper ? 'N' : 'n';
            case Key.O:
                return isUpper ? 'O' : 'o';
            case Key.P:
                return isUpper ? 'P' : 'p';
            case Key.Q:
                return isUpper ? 'Q' : 'q';
            case Key.R:
                return isUpper ? 'R' : 'r';
            case Key.S:
                return isUpper ? 'S' : 's';
            case Key.T:
                return isUpper ? 'T' : 't';
            case Key.U:
                return isUpper ? 'U' : 'u';
            case Key.V:
                return isUpper ? 'V' : 'v';
            case Key.W:
                return isUpper ? 'W' : 'w';
            case Key.X:
                return isUpper ? 'X' : 'x';
            case Key.Y:
                return isUpper ? 'Y' : 'y';
            case Key.Z:
                return isUpper ? 'Z' : 'z';

            case Key.D0:
                return shift ? ')' : '0';
            case Key.D1:
                return shift ? '!' : '1';
            case Key.D2:
                return shift ? '@' : '2';
            case Key.D3:
                return shift ? '#' : '3';
            case Key.D4:
                return shift ? '$' : '4';
            case Key.D5:
                return shift ? '%' : '5';
            case Key.D6:
                return shift ? '^' : '6';
            case Key.D7:
                return shift ? '&' : '7';
            case Key.D8:
                return shift ? '*' : '8';
            case Key.D9:
                return shift ? '(' : '9';

            case Key.OemPlus:
                return shift ? '+' : '=';
            case Key.OemMinus:
                return shift ? '_' : '-';
            case Key.OemQuestion:
                return shift ? '?' : '/';
            case Key.OemComma:
                return shift ? '<' : ',';
            case Key.OemPeriod:
                return shift ? '>' : '.';
            case Key.OemOpenBrackets:
                return shift ? '{' : '[';
            case Key.OemQuotes:
                return shift ? '"' : '\'';
            case Key.OemSemicolon:
                return shift ? ':' : ';';
            case Key.OemTilde:
                return shift ? '~' : '`';
            case Key.OemPipe:
                return shift ? '|' : '\\';
            case Key.OemCloseBrackets:
                return shift ? '}' : ']';
            case Key.Tab:
                return '\t';
            case Key.Space:
                return ' ';
                
            case Key.NumPad0:
                return '0';
            case Key.NumPad1:
                return '1';
            case Key.NumPad2:
                return '2';
            case Key.NumPad3:
                return '3';
            case Key.NumPad4:
                return '4';
            case Key.NumPad5:
                return '5';
            case Key.NumPad6:
                return '6';
            case Key.NumPad7:
                return '7';
            case Key.NumPad8:
                return '8';
            case Key.NumPad9:
                return '9';
            case Key.Subtract:
                return '-';
            case Key.Add:
                return '+';
            case Key.Decimal:
                return '.';
            case Key.Divide:
                return '/';
            case Key.Multiply:
                return '*';
            default:
                return '\0';
        }
    }

    /// <summary>
    /// Keys that work the same in both modes. It returns false for any other key so the calling
    /// mode handler can try it. Undo and redo also go through here, so Ctrl+Z and Ctrl+Y behave the
    /// same in text and hex mode.
    /// </summary>
    private bool HandleNavigationKey(KeyEventArgs c)
    {
        bool handled = true;

        if (c.Key == Key.Up)
        {
            MoveBack(16);
        }
        else if (c.Key == Key.Down)
        {
            MoveForward(16);
        }
        else if (c.Key == Key.Home)
        {
            MoveTo(0);
            highNibble = true;
        }
        else if (c.Key == Key.End)
        {
            MoveTo((uint)(Window.GetFileLength() - 1));
            highNibble = true;
        }
        else if (c.Key == Key.PageUp)
        {
            // Moves selection and window up one page together. Example: page 320 bytes, selAddr
            // 512 and window 384 become 192 and 64. Near the top, whole rows are removed so the
            // selection keeps its column in row 0, e.g. 0x35 becomes 0x05.
            if (selAddr >= MaxShowBytes)
            {
                selAddr -= (uint)MaxShowBytes;
                if (Window.GetPosition() >= MaxShowBytes)
                {
                    Window.SetPosition(Window.GetPosition() - (uint)MaxShowBytes);
                }
                else
                {
                    Window.SetPosition(0);
                }
            }
            else
            {
                uint u = selAddr >> 4;
                selAddr -= u * 16;
                Window.SetPosition(0);
            }
            LoadWindow();
        }
        else if (c.Key == Key.PageDown)
        {
            // With a full page left, selection and window both move one page. Otherwise the
            // selection moves down by whole rows as long as it stays at or before the last byte,
            // e.g. length 0x1000 and selAddr 0xF23 give 0xDC, which rounds to 0xD0, so 0xFF3. The
            // window then steps down until its end reaches the last byte.
            if (selAddr + MaxShowBytes < Window.GetFileLength())
            {
                selAddr += (uint)MaxShowBytes;
                Window.SetPosition(Window.GetPosition() + (uint)MaxShowBytes);
            }
            else if (Window.GetFileLength() > 0)
            {
                uint u = (uint)(Window.GetFileLength() - 1) - selAddr;
                u >>= 4;
                u <<= 4;
                selAddr += u;
                while (Window.GetWindowEnd() < Window.GetFileLength() - 1)
                {
                    Window.SetPosition(Window.GetPosition() + 16);
                }
            }
            LoadWindow();
        }
        else if (c.Key == Key.Z && this.EnableEdit && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
        {
            AddressRecord? ct = PopUndo();
            if (ct != null)
            {
                AddressRecord x = ct.Value;
                selAddr = x.addr;
                uint viewStart = this.GetViewStartFor(selAddr);
                if (viewStart != this.Window.GetPosition())
                {
                    this.Window.SetPosition(viewStart);
                    this.LoadWindow();
                }
                // Compares the low digit before the write, so the cursor lands on the low nibble
                // when that digit is the one that changes, and on the high nibble otherwise.
                if ((this.GetByte(selAddr) & 0xF) != (x.FirstByte & 0xF))
                {
                    highNibble = false;
                }
                else
                {
                    highNibble = true;
                }
                // Writing FirstByte through RecordChange removes the Changes entry when FirstByte
                // equals the loaded value.
                this.SetByte(x.addr, x.FirstByte);
            }
        }
        else if (c.Key == Key.Y && this.EnableEdit && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
        {
            AddressRecord? ct = PopRedo();
            if (ct != null)
            {
                AddressRecord x = ct.Value;
                selAddr = x.addr;
                uint viewStart = GetViewStartFor(selAddr);
                if (viewStart != Window.GetPosition())
                {
                    Window.SetPosition(viewStart);
                    LoadWindow();
                }
                // Same nibble choice as undo, compared with the value being redone.
                if ((GetByte(selAddr) & 0xF) != (x.SecondByte & 0xF))
                {
                    highNibble = false;
                }
                else
                {
                    highNibble = true;
                }
                SetByte(x.addr, x.SecondByte);
            }
        }
        else
        {
            handled = false;
        }

        return handled;
    }
    private bool HandleAsciiKey(KeyEventArgs c)
    {
        bool handled = true;

        if (!this.HandleNavigationKey(c))
        {
            // A wheel scroll leaves selAddr where it was, and the edits below index buffer
            // relative to the window, so the window is first brought back over selAddr.
            this.SetSelAddr(this.selAddr);
            // In text mode each step is one whole byte; MoveBack and MoveForward do the scrolling
            // and the clamping.
            if (c.Key == Key.Left)
            {
                MoveBack(1);
            }
            else if (c.Key == Key.Right)
            {
                MoveForward(1);
            }
            else if (c.Key == Key.Delete && this.EnableEdit)
            {
                // Delete and Backspace both write 0; Delete then moves forward and Backspace moves
                // back.
                PushEdit(selAddr, GetByte(selAddr), 0);
                SetByte(selAddr, 0);
                MoveForward(1);
            }
            else if (c.Key == Key.Back && this.EnableEdit)
            {
                PushEdit(selAddr, GetByte(selAddr), 0);
                SetByte(selAddr, 0);
                MoveBack(1);
            }
            else if (c.Key == Key.Space && this.EnableEdit)
            {
                // Space is handled here, before KeyToChar, so it writes 0x20 but leaves the cursor
                // on the same byte, unlike other typed characters.
                PushEdit(selAddr, GetByte(selAddr), (byte)' ');
                this.SetChar(selAddr, ' ');
            }
            else
            {
                char charS = this.KeyToChar(c.Key);
                if (charS != '\0' && this.EnableEdit)
                {
                    PushEdit(selAddr, GetByte(selAddr), (byte)charS);
                    this.SetChar(selAddr, charS);
                    MoveForward(1);
                }
                else
                {
                    handled = false;
                }
            }
        }

        return handled;
    }

    private bool HandleHexKey(KeyEventArgs c)
    {
        bool handled = true;

        if (!this.HandleNavigationKey(c))
        {
            // A wheel scroll leaves selAddr where it was, and the edits below index buffer
            // relative to the window, so the window is first brought back over selAddr.
            this.SetSelAddr(this.selAddr);
            // Left and Right move one nibble. From a high nibble, Left goes to the previous byte's
            // low nibble, and Right from a low nibble goes to the next byte's high nibble only
            // when that byte exists.
            if (c.Key == Key.Left)
            {
                if (!this.highNibble)
                {
                    this.highNibble = true;
                }
                else
                {
                    if (selAddr > 0)
                    {
                        MoveBack(1);
                        this.highNibble = false;
                    }
                }
            }
            else if (c.Key == Key.Right)
            {
                if (this.highNibble)
                {
                    this.highNibble = false;
                }
                else
                {
                    if (selAddr + 1 < this.Window.GetFileLength())
                    {
                        this.highNibble = true;
                        MoveForward(1);
                    }
                }
            }
            else if (c.Key == Key.Delete && this.EnableEdit)
            {
                // Clears the current nibble to 0 and then advances like a typed digit; at the last
                // byte's low nibble the cursor stays put.
                byte modifyBt = ComposeNibble(selAddr, 0);
                PushEdit(selAddr, GetByte(selAddr), modifyBt);
                SetHexByte(selAddr, modifyBt);
                if (this.highNibble)
                {
                    this.highNibble = false;
                }
                else
                {
                    if (selAddr + 1 < this.Window.GetFileLength())
                    {
                        this.highNibble = true;
                        MoveForward(1);
                    }
                }
            }
            else if (c.Key == Key.Back && this.EnableEdit)
            {
                // Clears the current nibble to 0 and then steps back one nibble, stopping at
                // address 0's high nibble.
                byte modifyByte = ComposeNibble(selAddr, 0);
                PushEdit(selAddr, GetByte(selAddr), modifyByte);
                SetHexByte(selAddr, modifyByte);
                if (!this.highNibble)
                {
                    this.highNibble = true;
                }
                else
                {
                    if (selAddr > 0)
                    {
                        MoveBack(1);
                        this.highNibble = false;
                    }
                }
            }
            else
            {
                char key = KeyToChar(c.Key);
                // The '\0' that KeyToChar returns for non-character keys is not in this set, so
                // such keys fall through as unhandled.
                if ("0123456789abcdefABCDEF".Contains(key) && this.EnableEdit)
                {
                    if (key >= 'a' && key <= 'z')
                    {
                        key = (char)('A' + (key - 'a'));
                    }
                    // Example: 'c' becomes 'C' and then 12; '7' becomes 7.
                    byte vl = (byte)((key >= 'A') ? (key - 'A' + 10) : (key - '0'));
                    byte modifyByte = ComposeNibble(selAddr, vl);
                    PushEdit(selAddr, GetByte(selAddr), modifyByte);
                    SetHexByte(selAddr, modifyByte);
                    if (this.highNibble)
                    {
                        this.highNibble = false;
                    }
                    else
                    {
                        // At the last byte the cursor stays on the low nibble, so more digits keep
                        // replacing that digit.
                        if (selAddr + 1 < this.Window.GetFileLength())
                        {
                            this.highNibble = true;
                            MoveForward(1);
                        }
                    }
                }
                else
                {
                    handled = false;
                }
            }
        }

        return handled;
    }

    /// <summary>
    /// Handled keys are marked Handled, so no later handler sees them, and flashOn is set so the
    /// cursor is visible right after the key.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if (this.EnableEdit)
        {
            bool h;
            if (asciiMode)
            {
                h = this.HandleAsciiKey(e);
            }
            else
            {
                h = this.HandleHexKey(e);
            }
            if (h)
            {
                e.Handled = true;
                flashOn = true;
                this.InvalidateVisual();
            }
        }
    }
    /// <summary>
    /// Dispatcher.Invoke runs the handler on the UI thread and blocks the reader's calling thread
    /// until it returns.
    /// </summary>
    private void OnFileChanged()
    {
        Dispatcher.Invoke(ApplyFileChanged);
    }

    private void OnFileOpened()
    {
        this.Dispatcher.Invoke(this.ApplyFileOpened);
    }

    /// <summary>
    /// flashOn is flipped on the timer thread and read by the next paint. Any exception from Invoke
    /// is swallowed so it never escapes the timer callback.
    /// </summary>
    private void OnFlashTimerElapsed(object sender, ElapsedEventArgs c)
    {
        flashOn = !flashOn;
        try
        {
            this.Dispatcher.Invoke(this.RepaintIfEditable);
        }
        catch(Exception)
        {
        }
    }

    /// <summary>
    /// Maps a click in the hex or text column to a byte and, in hex mode, a nibble. A click on a
    /// cell past the file end selects the last byte.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        this.Focus();

        Point clickPoint = e.GetPosition(this);
        // Accepts clicks from one character left of the hex column to the right edge of the text
        // column, within the byte rows.
        if (clickPoint.X >= (hexRect.Left - this.CharWidth) && clickPoint.X <= (asciiRect.Right)
            && clickPoint.Y >= hexRect.Top && clickPoint.Y < hexRect.Bottom)
        {
            (double Item1, double Item2) sfm = MeasureChar();
            // One line height is taken off first for the header. Example: line height 16 and y =
            // 50 give (50 - 16) / 16 = row 2.
            int row = (int)((clickPoint.Y - sfm.Item2) / sfm.Item2);
            // Columns are counted from 8 character widths. Example with width 8: x = 72 gives col
            // 1, byte 0, high nibble; x = 80 gives col 2, low nibble; the trailing space of byte
            // 15 gives 48, which is mapped to 47; the text column at 457 gives col 49, text byte
            // 0.
            int col = (int)((clickPoint.X - (sfm.Item1 * 8)) / sfm.Item1);
            if (col == 48)
            {
                col = 47;
            }
            if (row >= 0 && col >= 0)
            {
                if (col >= 49)
                {
                    asciiMode = true;
                    this.SetSelAddr(this.Window.GetPosition() + (uint)(row * 16 + (col - 49)));
                }
                else
                {
                    asciiMode = false;
                    this.SetSelAddr(this.Window.GetPosition() + (uint)(row * 16 + (col / 3)));
                    if ((col % 3) == 2)
                    {
                        highNibble = false;
                    }
                    else
                    {
                        highNibble = true;
                    }
                }
            }
            flashOn = true;
            this.InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        this.Content = "";
        base.OnRender(dc);
        // Everything is redrawn from the current state on each render.
        this.DrawAll(dc);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // The window size follows the number of rows that fit, e.g. 20 rows ask for 320 bytes, and
        // the buffer is reloaded at that size.
        this.Window.SetWindowSize((uint)(this.MaxShowBytes));
        this.LoadWindow();
    }

    /// <summary>
    /// This is called when a property on the Control changes
    /// This includes changes done by the parent object, or bindings
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        // Allow for the Base class to handle the DependencyPropertyChangedEventArgs
        base.OnPropertyChanged(e);
        // Force the InvalidateVisual to be called on this control
        // This causes the system to do a redraw of this control
        this.InvalidateVisual();
    }

    /// <summary>
    /// Scrolls three rows (48 bytes) per notch without moving selAddr, and never above address 0.
    /// Near the end it scrolls by the remaining bytes rounded up to whole rows. Example: window end
    /// 0xFEF and length 0x1008 leave 0x18, and (0x18 + 15) &gt;&gt; 4 &lt;&lt; 4 = 0x20, so two
    /// rows.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Delta > 0)
        {
            if (this.Window.GetPosition() >= 48)
            {
                this.Window.SetPosition(this.Window.GetPosition() - 48);
                this.RefreshView();
            }
            else if (this.Window.GetPosition() > 0)
            {
                this.Window.SetPosition(0);
                this.RefreshView();
            }
        }
        else if (e.Delta < 0)
        {
            if (this.Window.GetWindowEnd() + 1 + 48 <= this.Window.GetFileLength())
            {
                this.Window.SetPosition(this.Window.GetPosition() + 48);
                this.RefreshView();
            }
            else if (this.Window.GetWindowEnd() + 1 <= this.Window.GetFileLength())
            {
                uint modifyRowCnt = (uint)(this.Window.GetFileLength() - 1) - this.Window.GetWindowEnd();
                modifyRowCnt += 15;
                modifyRowCnt >>= 4;
                modifyRowCnt <<= 4;

                this.Window.SetPosition(this.Window.GetPosition() + modifyRowCnt);

                this.RefreshView();
            }
        }
    }

    /// <summary>
    /// Does nothing for an empty file, and clamps a past-the-end address to the last byte. When the
    /// address lies outside the window, the window jumps so the address's row is at the top, e.g.
    /// 0x1234 shows from 0x1230. The view is reloaded and repainted in every case.
    /// </summary>
    public void SetSelAddr(uint addr)
    {
        if (this.Window.GetFileLength() > 0)
        {
            if (addr + 1 >= this.Window.GetFileLength())
            {
                addr = (uint)(this.Window.GetFileLength() > 1 ? this.Window.GetFileLength() - 1 : 0);
            }
            this.selAddr = addr;
            if (this.selAddr < this.Window.GetPosition())
            {
                this.Window.SetPosition(this.selAddr & 4294967280);
                this.LoadWindow();
            }
            else if (this.selAddr > this.Window.GetWindowEnd())
            {
                this.Window.SetPosition(this.selAddr & 4294967280);
                this.LoadWindow();
            }
            this.RefreshView();
        }
    }

    private void ApplyFileChanged()
    {
        // Only a selection that the file no longer covers is reset; Changes and the undo history
        // are kept.
        if (this.selAddr >= this.Window.GetFileLength())
        {
            this.selAddr = 0;
            this.highNibble = true;
        }
        this.RefreshView();
    }

    private void ApplyFileOpened()
    {
        // Edits and history refer to addresses in the previous file, so all of them are dropped
        // along with the selection.
        this.undoStack.Clear();
        this.redoStack.Clear();
        this.Changes.Clear();
        this.selAddr = 0;
        this.highNibble = true;
        this.Window.SetWindowSize((uint)(this.MaxShowBytes));
        this.RefreshView();
    }

    /// <summary>
    /// With editing off there is no cursor to blink, so the timer ticks cause no repaint.
    /// </summary>
    private void RepaintIfEditable()
    {
        if (this.EnableEdit)
        {
            this.InvalidateVisual();
        }
    }
}
