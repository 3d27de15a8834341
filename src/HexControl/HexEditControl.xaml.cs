/*
 * A WPF user control that shows a file as hex through its child `label`, whose `Window` reads the
 * file and whose `Changes` list holds pending byte edits as address, old byte and new byte. The
 * control's brushes, fonts and flags are passed on to `label` through bindings made once the
 * control has loaded. Its scroll bar is kept in step with the window position at 16 bytes per row.
 * Edits stay in `Changes` until `SaveModify` writes them into the open file or `SaveAs` writes
 * them into a copy. `GetCheckSum` adjusts the window's checksum by the pending edits, and the
 * label's edit and file-change notices are raised again as this control's own events.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using EditRecords;


namespace HexControl
{
    /// <summary>
    /// HexEditControl.xaml 的交互逻辑
    /// </summary>
    public partial class HexEditControl : UserControl
    {
        /// <summary>
        /// Parameterless delegate types used by the two custom events below.
        /// </summary>
        public delegate void HexEdit();
        public delegate void FileChange();

        /// <summary>
        /// Multicast backing fields for the custom event accessors; null while nothing is
        /// subscribed, hence the `?.Invoke` calls.
        /// </summary>
        private HexEdit hexEditHandler;
        private FileChange fileChangeHandler;

        /// <summary>
        /// Raised with the path of the first dropped file only.
        /// </summary>
        public event EventHandler<string> OnDropFile;


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:命名样式", Justification = "<挂起1>")]
        public event HexEdit OnHexEdit
        {
            add { hexEditHandler += value; }
            remove { hexEditHandler -= value; }
        }

        /// <summary>
        /// 已修改区域
        /// </summary>
        public bool isModified => label.Changes.Count > 0;
        /// <summary>
        /// Raised after the window reports a file change, once the scroll bar has been updated on
        /// the UI thread.
        /// </summary>
        public event FileChange OnFileChange
        {
            add { fileChangeHandler += value; }
            remove { fileChangeHandler -= value; }
        }

        /// <summary>
        /// Bindings to `label` are not made here but in the Loaded handler. The transparent
        /// background reaches `label` through the `Background` binding made there.
        /// </summary>
        public HexEditControl()
        {
            InitializeComponent();
            Focus();
            Background = Brushes.Transparent;
        }

        /// <summary>
        /// Every binding uses this control as its source, so setting a property here later restyles
        /// `label` with no extra code.
        /// </summary>
        void InitBindings()
        {
            // These font values are set as local values at load time and reach `label` through the
            // font bindings below.
            FontFamily = new FontFamily("Courier New");
            FontStretch = FontStretches.Normal;
            FontWeight = FontWeights.Normal;

            label.SetBinding(BackgroundProperty, new Binding("Background") { Source = this });
            // The border brush follows `Background`, not a brush of its own, so the label's border
            // takes the background colour.
            label.SetBinding(BorderBrushProperty, new Binding("Background") { Source = this });
            label.SetBinding(ForegroundProperty, new Binding("Foreground") { Source = this });
            label.SetBinding(FontFamilyProperty, new Binding("FontFamily") { Source = this });
            label.SetBinding(FontSizeProperty, new Binding("FontSize") { Source = this });
            label.SetBinding(FontWeightProperty, new Binding("FontWeight") { Source = this });
            label.SetBinding(FontStretchProperty, new Binding("FontStretch") { Source = this });

            // Each custom dependency property of this control is mirrored onto the `HexLabel`
            // property of the same name.
            label.SetBinding(HexLabel.TextOutBrushProperty, new Binding("TextOutBrush") { Source = this });
            label.SetBinding(HexLabel.TitleBgBrushProperty, new Binding("TitleBgBrush") { Source = this });
            label.SetBinding(HexLabel.TextSelBgBrushProperty, new Binding("TextSelBgBrush") { Source = this });
            label.SetBinding(HexLabel.SelRowColBgBrushProperty, new Binding("SelRowColBgBrush") { Source = this });
            label.SetBinding(HexLabel.TextSelFlashBgBrushProperty, new Binding("TextSelFlashBgBrush") { Source = this });
            label.SetBinding(HexLabel.ModifyTextBrushProperty, new Binding("ModifyTextBrush") { Source = this });
            label.SetBinding(HexLabel.DrawBackgroundProperty, new Binding("DrawBackground") { Source = this });
            label.SetBinding(HexLabel.DrawSelRowColBgProperty, new Binding("DrawSelRowColBg") { Source = this });
            label.SetBinding(HexLabel.EnableEditProperty, new Binding("EnableEdit") { Source = this });
        }

        /// <summary>
        /// 获取校验和
        /// </summary>
        /// <returns></returns>
        public uint GetCheckSum()
        {
            uint Sum = 0;

            // Starts from the window's stored checksum and patches it for each pending edit by
            // removing the old byte and adding the new one. Example: checksum 1000 and an edit at
            // address 5 from 0x10 to 0x20 gives 1000 - 16 + 32 = 1016. Any wrap in the uint
            // arithmetic cancels out modulo 2^32.
            Sum = label.Window.GetChecksum();
            if (label.Window.GetFileLength() > 0)
            {
                foreach (AddressRecord item in label.Changes)
                {
                    // Edits at or past the current file length are left out of the sum. With an
                    // empty file, no edit is counted at all.
                    if (item.addr < label.Window.GetFileLength())
                    {
                        Sum -= item.FirstByte;
                        Sum += item.SecondByte;
                    }
                }
            }

            return Sum;
        }

        /// <summary>
        /// 获取文件长度
        /// </summary>
        /// <returns></returns>
        public long GetFileLength()
        {
            return label.Window.GetFileLength();
        }

        public bool SaveModify()
        {
            bool ret = false;
            // Reading is paused while the edits are written through the same window, and it is
            // resumed below whether or not the writes succeed.
            label.Window.PauseReading();

            try
            {
                // Records are written in list order, so if one address appears twice, the later
                // record's byte is the one left in the file.
                foreach (AddressRecord item in label.Changes)
                {
                    label.Window.Seek(item.addr, SeekOrigin.Begin);
                    label.Window.WriteByte(item.SecondByte);
                }

                label.Window.Flush();
                // The edit list is cleared only after the flush succeeds. Any exception skips
                // this, so the edits stay pending and the method returns false.
                label.Changes.Clear();

                ret = true;
            }
            catch (Exception)
            {
                ;
            }

            label.Window.ResumeReading();

            if (ret == true)
            {
                // Runs only after a successful save: the checksum is recomputed, the buffer is
                // reloaded from the file, and then the view is redrawn.
                label.Window.UpdateChecksum();
                // 文件大小可能发生变化
                label.Window.FillBuffer();
                label.RefreshView();
            }

            return ret;
        }

        /// <summary>
        /// 另存为文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool SaveAs(string path)
        {
            // Returns false when there is no open path or the source file no longer exists.
            // Exceptions from copying or opening are not caught here, unlike in `SaveModify`.
            if (label.Window.Path == null)
                return false;

            if (File.Exists(label.Window.Path) == false)
                return false;

            // 备份文件
            File.Copy(label.Window.Path, path, true);
            // The copy at `path`, which overwrites any existing file there, gets the edits; the
            // file open in the window is left as it was.
            FileStream f = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

            // A single one-byte buffer is reused for every edit written.
            byte[] arrWrite = new byte[1];
            foreach (AddressRecord item in label.Changes)
            {
                f.Seek(item.addr, SeekOrigin.Begin);
                arrWrite[0] = item.SecondByte;
                f.Write(arrWrite, 0, 1);
            }
            // 刷入文件、清空修改记录
            f.Flush();
            // Pending edits are dropped once they have been flushed into the copy.
            label.Changes.Clear();

            // 关闭文件
            f.Close();

            return true;
        }

        public Brush TextOutBrush
        {
            get => (Brush)GetValue(TextOutBrushProperty);
            set => SetValue(TextOutBrushProperty, value);
        }
        /// <summary>
        /// Default colours apply until a host sets the properties; `InitBindings` forwards them all
        /// to `label`.
        /// </summary>
        public static readonly DependencyProperty TextOutBrushProperty =
            DependencyProperty.Register("TextOutBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.DarkGray));

        public Brush TitleBgBrush
        {
            get => (Brush)GetValue(TitleBgBrushProperty);
            set => SetValue(TitleBgBrushProperty, value);
        }
        public static readonly DependencyProperty TitleBgBrushProperty =
            DependencyProperty.Register("TitleBgBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.LightGray));

        public Brush TextSelBgBrush
        {
            get => (Brush)GetValue(TextSelBgBrushProperty);
            set => SetValue(TextSelBgBrushProperty, value);
        }
        public static readonly DependencyProperty TextSelBgBrushProperty =
            DependencyProperty.Register("TextSelBgBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.DarkGray));

        public Brush SelRowColBgBrush
        {
            get => (Brush)GetValue(SelRowColBgBrushProperty);
            set => SetValue(SelRowColBgBrushProperty, value);
        }
        public static readonly DependencyProperty SelRowColBgBrushProperty =
            DependencyProperty.Register("SelRowColBgBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.LightSeaGreen));

        public Brush TextSelFlashBgBrush
        {
            get => (Brush)GetValue(TextSelFlashBgBrushProperty);
            set => SetValue(TextSelFlashBgBrushProperty, value);
        }
        public static readonly DependencyProperty TextSelFlashBgBrushProperty =
            DependencyProperty.Register("TextSelFlashBgBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.DarkCyan));

        public Brush ModifyTextBrush
        {
            get => (Brush)GetValue(ModifyTextBrushProperty);
            set => SetValue(ModifyTextBrushProperty, value);
        }
        public static readonly DependencyProperty ModifyTextBrushProperty =
            DependencyProperty.Register("ModifyTextBrush", typeof(Brush),
                typeof(HexEditControl), new PropertyMetadata(Brushes.Red));

        public bool DrawBackground
        {
            get => (bool)GetValue(DrawBackgroundProperty);
            set => SetValue(DrawBackgroundProperty, value);
        }
        public static readonly DependencyProperty DrawBackgroundProperty =
            DependencyProperty.Register("DrawBackground", typeof(bool),
            typeof(HexEditControl), new PropertyMetadata(true));

        public bool DrawSelRowColBg
        {
            get => (bool)GetValue(DrawSelRowColBgProperty);
            set => SetValue(DrawSelRowColBgProperty, value);
        }
        public static readonly DependencyProperty DrawSelRowColBgProperty =
            DependencyProperty.Register("DrawSelRowColBg", typeof(bool),
                typeof(HexEditControl), new PropertyMetadata(true));

        public bool EnableEdit
        {
            get => (bool)GetValue(EnableEditProperty);
            set => SetValue(EnableEditProperty, value);
        }
        public static readonly DependencyProperty EnableEditProperty =
            DependencyProperty.Register("EnableEdit", typeof(bool),
            typeof(HexEditControl), new PropertyMetadata(true));

        /// <summary>
        /// Passes the label's modification notice on to `OnHexEdit` subscribers.
        /// </summary>
        void label_OnHexModify()
        {
            // 修改了数据
            hexEditHandler?.Invoke();
        }

        void OnWindowFileChanged()
        {
            // `Dispatcher.Invoke` runs the scroll bar update synchronously on the control's
            // thread, so it also works when the notice arrives on another thread. The subscribers
            // below then run on the calling thread.
            Dispatcher.Invoke(new Action(UpdateScrollBarOnUi));
            // 其他元素变化
            fileChangeHandler?.Invoke();
        }

        private void UpdateScrollBarOnUi()
        {
            UpdateScrollBar();
        }

        void UpdateScrollBar()
        {
            // The row count is the file length rounded up to 16-byte rows, and the bar only
            // scrolls past what `label.MaxLines` shows. Example: length 1000 gives 1015 / 16 = 63
            // rows; with 20 visible lines the maximum is 43, and it is 0 when every row fits.
            bar.Maximum = ((label.Window.GetFileLength() + 15) / 16 > label.MaxLines) ?
                ((label.Window.GetFileLength() + 15) / 16 - label.MaxLines) : 0;
            // Example: window position 35 puts the thumb on row 2.
            bar.Value = label.Window.GetPosition() / 16;
        }

        void HexEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitBindings();
            UpdateScrollBar();

            // The bar is refreshed on every position change, file change and file open the window
            // reports.
            label.Window.AddPositionChanged(UpdateScrollBar);
            label.Window.AddFileChanged(OnWindowFileChanged);
            // A newly opened file resets the bar to its length.
            label.Window.AddFileOpened(UpdateScrollBar);

            label.OnHexModify += label_OnHexModify;
        }

        private void bar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.ScrollEventType == ScrollEventType.SmallDecrement)
            {
                // A one-row step up happens only when at least 16 bytes lie before the window, so
                // the position never goes negative.
                if (label.Window.GetPosition() >= 16)
                {
                    label.Window.SetPosition(label.Window.GetPosition() - 16);
                    label.RefreshView();
                }
            }
            else if (e.ScrollEventType == ScrollEventType.SmallIncrement)
            {
                // A one-row step down happens only while bytes remain past the last visible byte.
                if ((label.Window.GetWindowEnd() + 1) < label.Window.GetFileLength())
                {
                    label.Window.SetPosition(label.Window.GetPosition() + 16);
                    label.RefreshView();
                }
            }
            else
            {
                // Thumb drags, page steps and other scroll types jump straight to a row. Example:
                // NewValue 3.7 truncates to 3, which sets position 48.
                uint NewBase = (uint)e.NewValue;
                label.Window.SetPosition(NewBase * 16);
                label.RefreshView();
            }
        }

        public void SetShowBaseAddr(uint addr)
        {
            // The address is passed straight to the label's selection setter.
            label.SetSelAddr(addr);
        }

        private void HexEditControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The maximum is recomputed against `label.MaxLines` after a resize.
            UpdateScrollBar();
        }

        private void HexEditControl_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Note that you can have more than one file.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // When several files are dropped, only the first path is reported.
                if (files?.Length > 0)
                {
                    OnDropFile?.Invoke(this, files[0]);
                }
            }
        }

        private void HexEditControl_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops show the copy cursor; `Handled` stops the default drag handling
                // from overriding this choice.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
    }
}
