/*
 * Code-behind for a page of binary-file tools: it can generate a file of zeros, 0xFF bytes or
 * random bytes, pad an existing file, split a file into pieces, and join a list of files into one.
 * Command methods run on the UI thread and check their inputs first. They then hand the file work
 * to Task.Run, and the background methods read control values and show result messages through
 * Dispatcher calls. Split and join report bad input by throwing exceptions, and the command's
 * catch block shows each exception's message. The page is its own DataContext, and its mode
 * properties raise PropertyChanged so bound controls and the worker methods share the same
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PrileNia.MyControl;
using System.Windows.Threading;
using System.Linq;
using PrileNia.Resources;
using DialogHelpers;

namespace PrileNia
{
    public partial class ToolPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Path of the file that FillTheFile pads; FillFile refuses to start while it is empty or
        /// names no existing path.
        /// </summary>
        private string fillFilePath = "";
        public string FillFilePath
        {
            get => fillFilePath;
            set
            {
                fillFilePath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 0 means the fill size is the number of bytes to append; any other value means it is the
        /// total length the file should reach.
        /// </summary>
        private int fillMode;
        public int FillMode
        {
            get => fillMode;
            set
            {
                fillMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Byte pattern for padding: 0 writes 0x00, 1 writes 0xFF, 2 (the starting value) writes
        /// random bytes.
        /// </summary>
        private int fillType = 2;
        public int FillType
        {
            get => fillType;
            set
            {
                fillType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Selects how DivBinaryFile splits: 0 into equal parts, 1 at listed addresses, anything
        /// else into fixed-size pieces.
        /// </summary>
        private int divMode;
        public int DivMode
        {
            get => divMode;
            set
            {
                divMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Source file for splitting; the pieces are written next to it in the same folder.
        /// </summary>
        private string divPath = "";
        public string DivPath
        {
            get => divPath;
            set
            {
                divPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 0 joins files back to back; 1 pads each file with 0xFF up to the expansion length before
        /// the next one starts.
        /// </summary>
        private int combineMode;
        public int CombineMode
        {
            get => combineMode;
            set
            {
                combineMode = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this with
        /// no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Files to join, in list order; each entry caches its length and formatted size, which
        /// RefreshFiles re-reads from disk.
        /// </summary>
        public ObservableCollection<FileItem> FileList { get; set; }

        public ToolPage()
        {
            InitializeComponent();

            // 初始化数据绑定
            FileList = [];
            // Bound directly as ItemsSource, so adds and clears on this collection show up in the
            // list box.
            fileListBox.ItemsSource = FileList;
            // Setting the page itself as DataContext lets bindings without an explicit source
            // reach FillMode, DivPath and the other properties.
            DataContext = this;
        }

        // 切换 分割 UI
        private void UpdateModeUI()
        {
            // Index 0 shows the equal-parts note and count field, index 1 the address note and
            // list, and any other index the fixed-size ones; exactly one of each trio stays
            // visible.
            if (div_mode.SelectedIndex == 0)
            {
                div_mode_note_avg.Visibility = Visibility.Visible;
                div_mode_note_addr.Visibility = Visibility.Collapsed;
                div_mode_note_fix.Visibility = Visibility.Collapsed;
                div_avg_para.Visibility = Visibility.Visible;
                div_addr_para.Visibility = Visibility.Collapsed;
                div_fix_para.Visibility = Visibility.Collapsed;
            }
            else if (div_mode.SelectedIndex == 1)
            {
                div_mode_note_avg.Visibility = Visibility.Collapsed;
                div_mode_note_addr.Visibility = Visibility.Visible;
                div_mode_note_fix.Visibility = Visibility.Collapsed;
                div_avg_para.Visibility = Visibility.Collapsed;
                div_addr_para.Visibility = Visibility.Visible;
                div_fix_para.Visibility = Visibility.Collapsed;
            }
            else
            {
                div_mode_note_avg.Visibility = Visibility.Collapsed;
                div_mode_note_addr.Visibility = Visibility.Collapsed;
                div_mode_note_fix.Visibility = Visibility.Visible;
                div_avg_para.Visibility = Visibility.Collapsed;
                div_addr_para.Visibility = Visibility.Collapsed;
                div_fix_para.Visibility = Visibility.Visible;
            }
        }

        // 切换 合并 UI
        private void UpdateCombineModeUI()
        {
            // Plain joining needs no target size, so index 0 hides the expansion length field.
            if (combine_mode.SelectedIndex == 0) { // 按拼接顺序
                expanse_para.Visibility = Visibility.Collapsed ;
                combine_direct_note.Visibility = Visibility.Visible;
                combine_expansion_note.Visibility = Visibility.Collapsed;
            }
            else
            {
                expanse_para.Visibility = Visibility.Visible;
                combine_direct_note.Visibility = Visibility.Collapsed;
                combine_expansion_note.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Stays false until the first Loaded event, so the SelectionChanged handlers below leave
        /// the visibility alone until then.
        /// </summary>
        private bool isUIInitialized = false;

        private void ToolPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded applies the layout; later Loaded events, such as when the page
            // is shown again, keep whatever the handlers last set.
            if (!isUIInitialized)
            {
                isUIInitialized = true;
                UpdateModeUI();
                UpdateCombineModeUI();
            }
        }

        private void div_mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUIInitialized)
            {
                UpdateModeUI();
            }
        }

        private void fileListBox_ItemMoved(object sender, ItemMovedEventArgs e)
        {

        }

        [RelayCommand]
        private void AddFile()
        {
            // Multiselect lets several files join the list in one pick, in the order the dialog
            // returns them.
            var dialog = new OpenFileDialog
            {
                Filter = "Binary Files|*.bin|All Files|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                AddFilePaths(dialog.FileNames);
            }
        }

        private void AddFilePaths(string[] paths)
        {
            // Each path is added even if it is already listed, so the same file can be joined more
            // than once.
            foreach (string path in paths)
            {
                // FileInfo reads the current size from disk; the length is kept as a number for
                // the expansion checks and as text for display.
                System.IO.FileInfo fi = new(path);
                FileList.Add(new FileItem
                {
                    FilePath = path,
                    FileLength = fi.Length,//文件大小
                    FileSize = FormatSize(fi.Length)//文件大小壳
                });
            }
        }

        /// <summary>
        /// Files dropped on the drop zone join the list like files picked with Add.
        /// </summary>
        private void FileDragDrop_FilesDropped(string[] paths)
        {
            AddFilePaths(paths);
        }

        [RelayCommand]
        private void ClearFiles() => FileList.Clear();

        [RelayCommand]
        private void RefreshFiles()
        {
            // Updates items in place, so the list order and count stay the same and only the
            // cached sizes change.
            foreach (var item in FileList)
            {
                System.IO.FileInfo fi = new(item.FilePath);
                item.FileLength = fi.Length;//文件大小
                item.FileSize = FormatSize(fi.Length);//文件大小壳
            }
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private string FormatSize(long bytes)
        {
            // Divides by 1024 until the value drops below 1024 or GB is reached, e.g. 1536 gives
            // 1.5KB, 1048576 gives 1MB, and two terabytes stay at 2048GB because there is no
            // larger unit.
            string[] sizes = ["Bytes", "KB", "MB", "GB"];
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            // The "0.##" format keeps at most two decimals and drops trailing zeros, with no space
            // before the unit.
            return $"{len:0.##}{sizes[order]}";
        }

        private void combine_mode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUIInitialized)
            {
                UpdateCombineModeUI();
            }
        }

        /// <summary>
        /// GenerateFile runs through Task.Run, so it reads controls and shows dialogs through the
        /// Dispatcher rather than touching them directly.
        /// </summary>
        [RelayCommand]
        private async void CreateFile()
        {
            // 在后台生成文件
            await Task.Run(GenerateFile);
        }

        [RelayCommand]
        private async void FillFile()
        {
            // These checks run on the UI thread before any background work, so a missing path only
            // shows a message and nothing is opened.
            if (string.IsNullOrEmpty(FillFilePath))
            {
                await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + "\n", null, null);
                return;
            }
            if (!Path.Exists(FillFilePath))
            {
                await MessageDialogs.ShowMessageAsync(Langs.file_not_exist + "\n", null, null);
                return;
            }
            // FillTheFile opens the file itself and reads the fill size through the Dispatcher
            // from the worker thread.
            await Task.Run(FillTheFile);
        }

        [RelayCommand]
        private async void DivFile()
        {
            if (string.IsNullOrEmpty(DivPath))
            {
                await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + "\n", null, null);
                return;
            }
            if (!Path.Exists(DivPath))
            {
                await MessageDialogs.ShowMessageAsync(Langs.file_not_exist + "\n", null, null);
                return;
            }
            try
            {
                // DivBinaryFile reports bad parameters by throwing; awaiting the task rethrows the
                // exception here, and the catch shows its message.
                await Task.Run(DivBinaryFile);
            }
            catch (Exception e)
            {
                await Dispatcher.InvokeAsync(() => MessageDialogs.ShowMessageAsync(e.Message ?? "", null, null));
            }
        }

        /// <summary>
        /// 打开填充文件图标
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenFill(object sender, RoutedEventArgs e)
        {
            // Binary files are listed first in the filter, the title uses the localized prompt,
            // and only one file may be chosen.
            var dialog = new OpenFileDialog
            {
                Filter = "Binary Files|*.bin|" + Langs.all_files + "|*.*",
                Title = Langs.pls_open_bin_file,
                Multiselect = false
            };
            if (dialog.ShowDialog() == true)
            {
                string filename = dialog.FileName;
                // Setting the property rather than the field raises PropertyChanged, so a bound
                // path box shows the choice.
                FillFilePath = filename;
            }
        }

        private void OpenDiv(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Binary Files|*.bin|" + Langs.all_files + "|*.*",
                Title = Langs.pls_open_bin_file,
                Multiselect = false
            };
            if (dialog.ShowDialog() == true)
            {
                string filename = dialog.FileName;
                DivPath = filename;
            }
        }

        /// <summary>
        /// 生成文件
        /// </summary>
        /// <returns></returns>
        private async Task GenerateFile()
        {
            // These locals are written inside the Dispatcher callback and read afterwards on the
            // worker thread; Invoke waits until the callback has finished, so the values are set
            // by then.
            int size = 0; // 文件长度
            int type = 0; // 文件类型
            string? name = null; // 文件名字
            Dispatcher.Invoke(() =>
            {
                // The value is cast to int, so file sizes are limited to the int range.
                size = (int)file_size.GetValue(); // 0 - n
                type = create_type.SelectedIndex; // 0全0  1全1  2随机数
            });
            // A size of zero or less stops before any save dialog appears.
            if (size <= 0)
            {
                await Dispatcher.Invoke(() => MessageDialogs.ShowMessageAsync(Langs.length_err + "\n", null, null));
                return;
            }
            // The save dialog must run on the UI thread; the suggested name records type and size,
            // e.g. type 1 with 2048 bytes suggests full1_2KB.
            await Dispatcher.InvokeAsync(() =>
            {
                string filename;
                if (type == 0)
                {
                    filename = $"full0_{FormatSize(size)}";
                }
                else if (type == 1)
                {
                    filename = $"full1_{FormatSize(size)}";
                }
                else
                {
                    filename = $"random_{FormatSize(size)}";
                }
                name = FolderFile.ShowSaveFileDialog(Langs.save_file, "*.bin", "", filename);// 选择路径
            });
            // 判断是否存在名字
            if (name != null && FolderFile.CheckAndCreateFile(name, FolderFile.FileType.Binary))
            {
                // 创建文件
                using (FileStream fs = new(name, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    // For the 0x00 and 0xFF types the 4096-byte buffer is filled once and reused
                    // for every chunk; random data is regenerated for each chunk.
                    byte[] buffer = new byte[4096];
                    int lenTmp;
                    Random rd = new();
                    if (type == 0) Array.Fill(buffer, (byte)0x00);
                    else if (type == 1) Array.Fill(buffer, (byte)0xFF);
                    // Writes full buffers until the last chunk, e.g. 10000 bytes go out as 4096,
                    // 4096 and 1808; ii then passes size and the loop ends.
                    for (int ii = 0; ii < size;)
                    {
                        lenTmp = buffer.Length;
                        // Trims the final chunk so the file ends at exactly size bytes.
                        if (ii + lenTmp > size) lenTmp = size - ii;
                        if (type == 2) // 随机数
                        {
                            for (int jj = 0; jj < lenTmp; jj++)
                            {
                                buffer[jj] = (byte)(rd.Next(256));
                            }
                        }
                        fs.Write(buffer, 0, lenTmp);
                        ii += buffer.Length;
                    }
                }
                // The success message is shown only when a file was created; cancelling the dialog
                // ends without a message.
                await Dispatcher.Invoke(() => MessageDialogs.ShowMessageAsync(Langs.generate_ok + "\n", null, null)); // 提示消息
            }
        }

        /// <summary>
        /// 填充文件
        /// </summary>
        /// <returns></returns>
        private async Task FillTheFile()
        {
            using FileStream fs = new(FillFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            // The file is already open in read-write mode before the fill size is read from the
            // UI.
            var count = 0;
            Dispatcher.Invoke(() => { count = (int)fill_size.GetValue(); });
            // In mode 0 the count is appended as is; in any other mode the count is the target
            // length and must exceed the current length.
            if (FillMode == 0)
            {
            }
            else if (count > fs.Length)
            {
                // Converts the target length into the bytes still needed, e.g. a 1000-byte file
                // with a fill size of 4096 gets 3096 bytes appended.
                count -= (int)fs.Length;
            }
            else
            {
                // 填充文件的长度必须大于文件的长度
                await Dispatcher.Invoke(() => MessageDialogs.ShowMessageAsync(Langs.length_must_larger_file + "\n", null, null));
                return;
            }
            // A count of zero or less skips writing but still shows the success message.
            if (count > 0)
            {
                // Seeking to the end makes the padding follow the existing content without
                // overwriting any byte.
                fs.Seek(0, SeekOrigin.End);
                // 开始填充
                byte[] buffer = new byte[4096];
                // Same chunk scheme as GenerateFile: a fixed pattern is set once, and random bytes
                // are redrawn for each chunk.
                if (FillType == 0) Array.Fill(buffer, (byte)0x00);
                else if (FillType == 1) Array.Fill(buffer, (byte)0xFF);
                Random rd = new();
                int lenTmp;
                for (int ii = 0; ii < count;)
                {
                    lenTmp = buffer.Length;
                    // Shortens the last chunk so that exactly count bytes are appended.
                    if (ii + lenTmp > count) lenTmp = count - ii;
                    if (FillType == 2) // 随机数
                    {
                        for (int jj = 0; jj < lenTmp; jj++)
                        {
                            buffer[jj] = (byte)(rd.Next(256));
                        }
                    }
                    fs.Write(buffer, 0, lenTmp);
                    ii += buffer.Length;
                }
            }
            await Dispatcher.Invoke(() => MessageDialogs.ShowMessageAsync(Langs.fill_ok + "\n", null, null));
        }

        /// <summary>
        /// 分割文件功能
        /// </summary>
        /// <returns></returns>
        private async Task DivBinaryFile()
        {
            using FileStream fs = new(DivPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            // All three mode parameters are read in one Dispatcher call, though only the one for
            // DivMode is used.
            int sb_num = 0;
            int fix_size = 0;
            string addr_nodes = "";
            Dispatcher.Invoke(() =>
            {
                sb_num = (int)div_avg_count.GetValue();
                fix_size = (int)div_fix_size.GetValue();
                addr_nodes = div_addr_nodes.Text;
            });
            // 检查分割模式合法性
            if (DivMode == 0)
            {
                // Equal parts need at least one piece and no more pieces than bytes, so each piece
                // holds at least one byte.
                if (sb_num <= 0)
                {
                    // 值不小于0
                    throw new Exception($"{Langs.para_error}\n");
                }
                if (sb_num > fs.Length)
                {
                    // 分割数不能大于文件长度
                    throw new Exception($"{Langs.file_too_small_to_div}\n");
                }
            }
            // Fixed-size mode needs a positive piece size; address mode is checked later, when its
            // list is parsed.
            if (DivMode == 2)
            {
                if (fix_size <= 0)
                {
                    // 值不小于0
                    throw new Exception($"{Langs.para_error}\n");
                }
            }
            // 这里截取文件的文件名和后缀名
            string filename = Path.GetFileNameWithoutExtension(DivPath);
            // Keeps everything up to and including the last directory separator, so new names are
            // built in the source folder.
            string filepath = DivPath[..(DivPath.LastIndexOf(Path.DirectorySeparatorChar) + 1)];
            string fileExtensions = Path.GetExtension(DivPath);
            int start = 0;
            int end = 0; // 分割文件范围的索引
            int ii;
            if (DivMode == 0)
            {
                // 求分割单位
                int val = (int)(fs.Length / sb_num);
                for (ii = 0; ii < sb_num; ii++)
                {
                    // 分割下标
                    if (ii == sb_num - 1)
                    {
                        end = (int)fs.Length - 1;
                    }
                    else
                    {
                        end = start + val - 1;
                    }
                    // Piece names carry a 1-based index and the inclusive byte range, e.g.
                    // data_div_2_3-5.bin.
                    string newpath = $"{filepath}{filename}_div_{ii + 1}_{start}-{end}{fileExtensions}";
                    await CopyToFile(fs, start, end, newpath);
                    // start also advances after the last piece, but the loop ends right after, so
                    // that value is never used.
                    start += val;
                }
            }
            else if (DivMode == 1)
            {
                // 根据首地址划分
                (bool result, string err, int[] addrArr) res = ParseAddressNodes(addr_nodes);
                if (!res.result)
                {
                    // 解析错误
                    throw new Exception(res.err);
                }
                // Only the last address needs a bound check, because the parser already required
                // strictly ascending order.
                int[] addr = res.addrArr;
                // 这里进行切割
                if (addr[addr.Length - 1] > fs.Length)
                {
                    // 最后地址超出文件长度
                    throw new Exception($"{Langs.para_error}\n{Langs.addr_out_file}\n");
                }
                for (ii = 0; ii < addr.Length; ii++)
                {
                    // The first piece always starts at 0; a listed address of 0 gives an end of
                    // -1, which CopyToFile turns into an empty file.
                    if (ii == 0)
                    {
                        start = 0;
                        end = addr[0] - 1;
                    }
                    else
                    {
                        start = addr[ii - 1];
                        end = addr[ii] - 1;
                    }
                    string newpath = $"{filepath}{filename}_div_{ii + 1}_{start}-{end}{fileExtensions}";
                    await CopyToFile(fs, start, end, newpath);
                }
                // After the loop, ii equals the number of addresses, so the tail piece gets the
                // next index; if the last address equals the file length there is no tail.
                if (end < fs.Length - 1)
                {
                    start = end + 1;
                    end = (int)fs.Length - 1;
                    string newpath = $"{filepath}{filename}_div_{ii + 1}_{start}-{end}{fileExtensions}";
                    await CopyToFile(fs, start, end, newpath);
                }
            }
            else
            {
                // 固定长度分割
                ii = 0;
                // 分割固定大小
                for (start = 0; ; start += fix_size)
                {
                    // Each piece spans fix_size bytes; for a 10-byte file with size 4 the ranges
                    // are 0-3, 4-7 and 8-11, and the last copy stops when Read returns 0, so that
                    // piece holds 2 bytes.
                    end = start + fix_size - 1;//数组下标
                    string newpath = $"{filepath}{filename}_div_{ii + 1}_{start}-{end}{fileExtensions}";
                    // 将文件内容写入到其中
                    await CopyToFile(fs, start, end, newpath);
                    // Stops once a piece reaches or passes the last byte, so a length that is an
                    // exact multiple creates no empty extra piece.
                    if (end + 1 >= fs.Length)
                    {
                        break;
                    }
                    ii++;
                }
            }
            // The pieces land in the source file's folder, and the message tells the user so.
            await Dispatcher.Invoke(() => MessageDialogs.ShowMessageAsync(Langs.div_ok + $"\n{Langs.file_in_orig_dict}\n", null, null));
        }

        /// <summary>
        /// 检查地址是否合法  ,分隔地址 [addr1,addr2,...,addrn] 排序亲首地址
        /// </summary>
        /// <param name="addrs"> ',' 分隔的字符串 </param>
        /// <returns></returns>
        private (bool result, string err, int[] addrArr) ParseAddressNodes(string addrs)
        {
            // Blank or whitespace-only input is rejected with the parameter error.
            if (string.IsNullOrWhiteSpace(addrs))
            {
                return (false, Langs.para_error, []);
            }
            // Full-width commas and line breaks are treated as commas, so "4，8\n12" yields 4, 8
            // and 12; empty entries are dropped.
            string[] parts = addrs.Replace("，", ",").Replace("\n", ",").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var arrList = new List<int>();
            foreach (string istr in parts)
            {
                // Trimming allows spaces around numbers; TryParse takes decimal integers only, so
                // any other token rejects the whole list.
                string part = istr.Trim();
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                if (!int.TryParse(part, out var addr))
                {
                    return (false, Langs.para_error, []);
                }
                arrList.Add(addr);
            }

            // 检查升序
            for (int ii = 1; ii < arrList.Count; ii++)
            {
                // Each address must be greater than the one before; equal or descending values
                // fail, which keeps every listed piece at least one byte long.
                if (arrList[ii] <= arrList[ii - 1])
                {
                    return (false, Langs.para_error, []);
                }
            }
            return (true, string.Empty, [.. arrList]);
        }

        /// <summary>
        /// 拷贝文件到从srcFile的[start,end]到newpath拷贝
        /// </summary>
        /// <param name="srcFile"> 原始文件 </param>
        /// <param name="start"> 其实位置 </param>
        /// <param name="end"> 结束位置含 </param>
        /// <param name="newpath"> 新文件路径 </param>
        /// <returns></returns>
        private async Task<bool> CopyToFile(FileStream srcFile, int start, int end, string newpath)
        {
            // 将文件内容写入到其中
            using FileStream it = new(newpath, FileMode.Create, FileAccess.Write);
            // Each call sets its own position, so DivBinaryFile can pass the same open source
            // stream for every piece.
            srcFile.Seek(start, SeekOrigin.Begin);
            byte[] buffer = new byte[4096];
            int read;
            // end is inclusive, so the range 3-5 copies three bytes.
            int remaining = end - start + 1;
            // Reading stops when the range is fully copied or the source runs out, whichever comes
            // first.
            while (remaining > 0 && (read = srcFile.Read(buffer, 0, Math.Min(buffer.Length, remaining))) > 0)
            {
                it.Write(buffer, 0, read);
                remaining -= read;
            }
            return true;
        }

        [RelayCommand]
        private async void CombineFiles()
        {
            try
            {
                int expanse_len = 0;
                // At least two files are required; a list with one file or none throws before any
                // dialog.
                if (FileList.Count <= 1)
                {
                    throw new Exception($"{Langs.select_combine_files}\n");
                }
                // This handler runs on the UI thread, so Invoke here runs the delegate directly.
                Dispatcher.Invoke(() =>
                {
                    expanse_len = (int)expanse_size.GetValue();
                });
                if (CombineMode == 1)
                {
                    // 按文件长度
                    if (expanse_len == 0)
                    {
                        throw new Exception($"{Langs.para_error}\n");
                    }
                    // Sizes are re-read from disk before the check, so a file that grew after it
                    // was added is judged by its current length.
                    RefreshFiles();
                    for (int ii = 0; ii < FileList.Count; ii++)
                    {
                        // Each file must fit in one expansion slot; a file longer than expanse_len
                        // stops the join.
                        if (expanse_len < FileList[ii].FileLength)
                        {
                            throw new Exception($"{Langs.para_small_than_file}\n");
                        }
                    }
                }
                // The save dialog and the final message go back to the UI thread through the
                // Dispatcher; exceptions inside this task reach the catch below because the task
                // is awaited.
                await Task.Run(async () =>
                {
                    string? name = null;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        name = FolderFile.ShowSaveFileDialog(Langs.save_file, "*.bin", "", "combined");// 选择路径
                    });
                    // 判断是否存在名字
                    if (string.IsNullOrEmpty(name))
                    {
                        // Cancelling the dialog ends the join with no file and no message.
                        return;
                    }
                    // 创建文件
                    using (FileStream dest = new(name, FileMode.Create, FileAccess.Write))
                    {
                        dest.Seek(0, SeekOrigin.Begin);

                        if (CombineMode == 0)
                        {
                            // 按拼接顺序
                            for (int ii = 0; ii < FileList.Count; ii++)
                            {
                                // FileShare.ReadWrite lets a source be read while another process
                                // has it open for writing.
                                using var src = new FileStream(FileList[ii].FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                src.Seek(0, SeekOrigin.Begin);
                                src.CopyTo(dest);
                            }
                        }
                        else
                        {
                            int length;
                            for (int ii = 0; ii < FileList.Count; ii++)
                            {
                                // 按扩展后文件长度拼接
                                using var src = new FileStream(FileList[ii].FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                // Padding needed for this slot, e.g. files of 3000 and 5000 bytes
                                // with an expansion length of 8192 get 5192 and 3192 bytes of
                                // 0xFF, 16384 bytes in all.
                                length = expanse_len - (int)src.Length;//扩展长度
                                src.Seek(0, SeekOrigin.Begin);
                                src.CopyTo(dest);
                                if (length > 0)
                                {
                                    byte[] buffer = new byte[4096];
                                    // Padding in this mode is always 0xFF, whatever FillType is
                                    // set to.
                                    Array.Fill(buffer, (byte)0xFF);
                                    while (length > 0)
                                    {
                                        var toWrite = Math.Min(buffer.Length, length);
                                        dest.Write(buffer, 0, toWrite);
                                        length -= toWrite;
                                    }
                                }
                            }
                        }
                    }
                    await Dispatcher.InvokeAsync(() => MessageDialogs.ShowMessageAsync(Langs.combine_success + "\n", null, null));
                });
            }
            catch (Exception e)
            {
                await Dispatcher.InvokeAsync(() => MessageDialogs.ShowMessageAsync(e.Message ?? "", null, null));
            }
        }
    }
}
