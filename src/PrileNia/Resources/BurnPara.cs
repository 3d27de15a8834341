/*
 * Holds one shared set of burn settings and run state for data binding, and raises PropertyChanged
 * so bound pages refresh. Options are kept as the strings the user typed; read-only uint
 * properties parse them on each read, as hex for addresses and decimal for counts, and give 0 for
 * text that is empty or fails to parse. Header builds a one-line summary from the auto, bulk and
 * ID-fill options plus flags read from other classes, so setters that feed it also raise Header.
 * Changing the chip base address or the erase mode recomputes the erase start address. A
 * cancellation source that renews itself backs Stop and StopToken. A byte keeps the current
 * operation in its low seven bits and the auto-run flag in bit 7.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace PrileNia.Resources
{
    /// <summary>
    /// Most setters change the field and raise events only when the value differs, so writing the
    /// same value again causes no rebinding; the OTP flags and SelDevicePath below do not follow
    /// that rule.
    /// </summary>
    public  class BurnPara : INotifyPropertyChanged
    {
        // Process 低7位主状态机，最高位是自动操作标志
        public  enum ProcessEnum : byte
        {
            NO = 0x00,
            ERASE = 0x01,
            WRITE = 0x02,
            VERIFY = 0x03,
            READ = 0x04,
            CHECK_BLANK = 0x05,

            /// <summary>
            /// AUTO sits in bit 7 and is combined with one of the low values above; the Process
            /// property strips it and ProcessAuto reads it.
            /// </summary>
            AUTO = 0x80
        }

        private static BurnPara? _Instance;
        public static BurnPara Instance
        {
            // The instance is created on first read with ??=. The constructor is public, so other
            // instances can exist, and each one subscribes to LanguageChanged separately.
            get => _Instance ??= new BurnPara();
        }

        /// <summary>
        /// A cancellation source is created at once so StopToken and Stop have a source to work on
        /// from the start.
        /// </summary>
        public BurnPara()
        {
            EnsureCancel();
            // 监听语言改变
            Lang.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// The finalizer disposes the cancellation source. The LanguageChanged subscription keeps a
        /// reference to this object, so it may not run while that event source is alive.
        /// </summary>
        ~BurnPara()
        {
            FreeCancel();
        }

        private string _SelDevicePath = "";
        public string SelDevicePath
        {
            get => _SelDevicePath;
            // Runs on every assignment, even the same value, and raises no PropertyChanged. A
            // non-empty path resets the firmware version held by the chip probe. An empty path
            // clears the displayed firmware version.
            set
            {
                _SelDevicePath = value;
                if (!string.IsNullOrEmpty(value))
                {
                    // 连接时清空一下，防止当前算法版本不对
                    ChipInfoReader.ChipIdentityProbe.InitFirmwareVersion();
                }
                else
                {
                    VersionHelper.Instance.CurrentFirmVersion = "";
                }
            }
        }

        private bool _IsAutoCheckChip = true;
        /// <summary>
        /// Also raises Header, which pages use to refresh their summary line when this flag
        /// changes.
        /// </summary>
        public bool IsAutoCheckChip
        {
            get => _IsAutoCheckChip;
            set
            {
                // The equality check keeps a repeated assignment from raising events, which also
                // stops a binding from writing back into itself in a loop.
                if (_IsAutoCheckChip != value)
                {
                    _IsAutoCheckChip = value;
                    OnPropertyChanged(nameof(IsAutoCheckChip));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        private bool _IsAutoErase = true;
        public bool IsAutoErase
        {
            get => _IsAutoErase;
            set
            {
                if (_IsAutoErase != value)
                {
                    _IsAutoErase = value;
                    OnPropertyChanged(nameof(IsAutoErase));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        private bool _IsAutoWrite = true;
        public bool IsAutoWrite
        {
            get => _IsAutoWrite;
            set
            {
                if (_IsAutoWrite != value)
                {
                    _IsAutoWrite = value;
                    OnPropertyChanged(nameof(IsAutoWrite));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        private bool _IsAutoVerify = true;
        public bool IsAutoVerify
        {
            get => _IsAutoVerify;
            set
            {
                if (_IsAutoVerify != value)
                {
                    _IsAutoVerify = value;
                    OnPropertyChanged(nameof(IsAutoVerify));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        private bool _IsBulk = false;
        public bool IsBulk
        {
            get => _IsBulk;
            set
            {
                if (_IsBulk != value)
                {
                    _IsBulk = value;
                    OnPropertyChanged(nameof(IsBulk));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        private bool _IsFillID = false;
        public bool IsFillID
        {
            get => _IsFillID;
            set
            {
                if (_IsFillID != value)
                {
                    _IsFillID = value;
                    OnPropertyChanged(nameof(IsFillID));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }
        /// <summary>
        /// Hex text for the address where the ID is filled in. FillAddr parses it, and Header shows
        /// it as eight hex digits.
        /// </summary>
        private string _FillAddrStr = "0";
        public string FillAddrStr
        {
            get => _FillAddrStr;
            set
            {
                if (_FillAddrStr != value)
                {
                    _FillAddrStr = value;
                    OnPropertyChanged(nameof(FillAddrStr));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        /// <summary>
        /// Upper-cases the text, drops an optional 0x or 0X prefix and parses the rest as base 16.
        /// "0x1A" gives 26, while "" or a bare "0x" gives 0 because nothing is left to parse.
        /// </summary>
        private uint hexStrTouint(string s)
        {
            string s2 = s.ToUpper();
            string st;
            // The comparison ignores case, so it would also match without the ToUpper above, which
            // matters only for the digits passed to the parser.
            if (s2.StartsWith("0X", StringComparison.OrdinalIgnoreCase))  //判断是否为“十六进制”标记的数形如0x2A,
                st = s2.Substring(2);    // 从第3个字符到最后一个字符，单位为字节
            else
                st = s2;
            uint tmp;
            if (st.Length > 0)
            {
                try
                {
                    // The parse goes through Int64 and then to uint. Text that is not valid hex,
                    // such as "0xZZ", throws, and the catch turns that into 0. Callers therefore
                    // cannot tell bad input from a real 0.
                    tmp = (uint)Convert.ToInt64(st, 16);
                }
                catch
                {
                    tmp = 0;
                }
            }
            else
                return 0;
            return tmp;
        }

        /// <summary>
        /// The text is parsed on every read and the result is not cached, so a change to
        /// FillAddrStr shows at once.
        /// </summary>
        public uint FillAddr
        {
            get => hexStrTouint(FillAddrStr);
        }

        /// <summary>
        /// The decimal version of hexStrTouint: "1000" gives 1000, while empty text or text that
        /// long.Parse rejects, such as "12a", gives 0.
        /// </summary>
        private uint decStrTouint(string s)
        {
            uint tmp;
            if (s.Length > 0)
            {
                try
                {
                    tmp = (uint)long.Parse(s);
                }
                catch
                {
                    tmp = 0;
                }
            }
            else
                return 0;
            return tmp;
        }

        /// <summary>
        /// The start value for the ID fill, kept as decimal text. Its default of "1000" matches the
        /// default of TotalStr.
        /// </summary>
        private string _FillIDStr = "1000";
        public string FillIDStr
        {
            get => _FillIDStr;
            set
            {
                if (_FillIDStr != value)
                {
                    _FillIDStr = value;
                    OnPropertyChanged(nameof(FillIDStr));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        public uint FillID
        {
            get => decStrTouint(FillIDStr);
            // The setter writes through FillIDStr, so the equality check and the FillIDStr and
            // Header events all apply to numeric writes as well.
            set => FillIDStr = value.ToString();
        }

        private string _StepperStr = "1";
        public string StepperStr
        {
            get => _StepperStr;
            set
            {
                if (_StepperStr != value)
                {
                    _StepperStr = value;
                    OnPropertyChanged(nameof(StepperStr));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        /// <summary>
        /// The value is parsed from StepperStr on each read. Text that fails to parse, like empty
        /// text, reads as 0.
        /// </summary>
        public uint Stepper
        {
            get => decStrTouint(StepperStr);
        }


        private string _TotalStr = "1000";
        public string TotalStr
        {
            get => _TotalStr;
            set
            {
                if (_TotalStr != value)
                {
                    _TotalStr = value;
                    OnPropertyChanged(nameof(TotalStr));
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        /// <summary>
        /// Like FillID, the setter goes through the string property so binding events fire. Reads
        /// parse TotalStr as decimal.
        /// </summary>
        public uint Total
        {
            get => decStrTouint(TotalStr);
            set => TotalStr = value.ToString();
        }

        /// <summary>
        /// The summary is rebuilt from scratch on every read: four segments, each marked √ or ×,
        /// followed by the ID segment and then tags from other classes. Each segment ends with " |
        /// ". The words come from Langs, so the text follows the current language.
        /// </summary>
        public string Header
        {
            get
            {
                string str = "";
                str += "    ";
                if (IsAutoErase)
                    str += "√";
                else
                    str += "×";
                str += Langs.erase_one_word;
                str += " | ";
                if (IsAutoWrite)
                    str += "√";
                else
                    str += "×";
                str += Langs.write_one_word;
                str += " | ";
                if (IsAutoVerify)
                    str += "√";
                else
                    str += "×";
                str += Langs.verify_one_word;
                str += " | ";
                if (IsBulk)
                    str += "√";
                else
                    str += "×";
                str += Langs.bulk;
                str += " | ";
                // When ID fill is on, the segment shows address+start+step+total. With FillAddrStr
                // "100", FillIDStr "1000", StepperStr "1" and TotalStr "1000" it reads
                // "√ID0x00000100+1000+1+1000 ". When it is off, only "×ID" appears.
                if (IsFillID)
                {
                    str += "√";    // 勾
                    str += "ID";
                    str += "0x";
                    str += (FillAddr).ToString("X8");
                    str += "+";
                    str += FillID.ToString();
                    str += "+";
                    str += Stepper.ToString();
                    str += "+";
                    str += Total.ToString();
                    str += " ";
                }
                else
                {
                    str += "×";    // 叉
                    str += "ID";
                }
                str += " | ";
                // These four tags come from static checks in other classes, and changes to them
                // raise no event here. RefreshHeader is the way to make bound views reread the
                // text.
                if (OtpBurnerApp.OtpBurner.IsAutoAddToNormEnabled())
                    str += "exe";
                if (LockService.IIdPageWorkflow.CanAutoInsertIdPage())
                    str += "chip";
                if (ChipDriver.IIdPageWorkflow.CanInsertIdPageAuto())
                    str += "fPC";
                if (UqidChipEncoding.UqidChipHelper.IsUqidInsertEnabled())
                    str += "fPD";
                return str;
            }
        }

        /// <summary>
        /// Raises Header without changing any state, for callers whose outside flags change what
        /// the getter returns.
        /// </summary>
        public void RefreshHeader()
        {
            OnPropertyChanged(nameof(Header));
        }

        // 擦除时需要的起始地址
        private void UpdateEraseAddr()
        {
            // Aligns the erase start down to the block for each mode. Mode 1 clears the low 12
            // bits (4 KB), mode 2 the low 15 bits (32 KB) and mode 3 the low 16 bits (64 KB); mode
            // 0 starts at 0. With a base of 0x12345, mode 1 gives 0x12000 and modes 2 and 3 both
            // give 0x10000. Any other mode leaves the last value in place.
            if (EraseMode == 0)
                ChipEraseAddr = 0;
            else if (EraseMode == 1)
                ChipEraseAddr = ChipBaseAddr & (~0xFFFu);     //sector
            else if (EraseMode == 2)
                ChipEraseAddr = ChipBaseAddr & (~0x7FFFu);    //32K
            else if (EraseMode == 3)
                ChipEraseAddr = ChipBaseAddr & (~0xFFFFu);    //64K
        }

        /// <summary>
        /// The file-side start offset, in hex text. Unlike the chip base, changing it does not
        /// touch the erase address.
        /// </summary>
        private string _FileBaseAddrStr = "0";
        public string FileBaseAddrStr
        {
            get => _FileBaseAddrStr;
            set
            {
                if (_FileBaseAddrStr != value)
                {
                    _FileBaseAddrStr = value;
                    OnPropertyChanged(nameof(FileBaseAddrStr));
                }
            }
        }

        public uint FileBaseAddr
        {
            get => hexStrTouint(FileBaseAddrStr);
        }

        private string _ChipBaseAddrStr = "0";
        public string ChipBaseAddrStr
        {
            get => _ChipBaseAddrStr;
            set
            {
                if (_ChipBaseAddrStr != value)
                {
                    _ChipBaseAddrStr = value;
                    // The erase address is recomputed before this property's own event, so a
                    // handler for ChipBaseAddrStr already sees the new ChipEraseAddrStr.
                    UpdateEraseAddr();
                    OnPropertyChanged(nameof(ChipBaseAddrStr));
                }
            }
        }

        public uint ChipBaseAddr
        {
            get => hexStrTouint(ChipBaseAddrStr);
        }

        private string _ChipEraseAddrStr = "0";
        public string ChipEraseAddrStr
        {
            get => _ChipEraseAddrStr;
            // Private, so the erase address changes only through UpdateEraseAddr, reached from the
            // chip base address and erase mode setters.
            private set
            {
                if (_ChipEraseAddrStr != value)
                {
                    _ChipEraseAddrStr = value;
                    OnPropertyChanged(nameof(ChipEraseAddrStr));
                }
            }
        }

        public uint ChipEraseAddr
        {
            get => hexStrTouint(ChipEraseAddrStr);
            // Stores the value as "0x" plus eight upper-case hex digits, and the getter parses it
            // back with hexStrTouint, so the round trip keeps the value. 0x12000 is stored as
            // "0x00012000".
            private set => ChipEraseAddrStr = "0x" + value.ToString("X8");
        }

        /// <summary>
        /// Selects the alignment used in UpdateEraseAddr: 0 for a start of zero, then 1, 2 and 3
        /// for 4 KB, 32 KB and 64 KB blocks.
        /// </summary>
        private int _EraseMode = 0;          
        public int EraseMode   
        {
            get => _EraseMode;
            set
            {
                if (_EraseMode != value)
                {
                    _EraseMode = value;
                    UpdateEraseAddr();
                    OnPropertyChanged(nameof(EraseMode));
                }
            }
        }

        /// <summary>
        /// The protection and QE options below are stored and raised only. They are not part of
        /// Header and do not affect other properties here.
        /// </summary>
        private bool _IsEnableRemoveWP = false;
        public bool IsEnableRemoveWP
        {
            get => _IsEnableRemoveWP;
            set
            {
                if (_IsEnableRemoveWP != value)
                {
                    _IsEnableRemoveWP = value;
                    OnPropertyChanged(nameof(IsEnableRemoveWP));
                }
            }
        }

        private bool _IsRemoveQE = false;
        public bool IsRemoveQE
        {
            get => _IsRemoveQE;
            set
            {
                if (_IsRemoveQE != value)
                {
                    _IsRemoveQE = value;
                    OnPropertyChanged(nameof(IsRemoveQE));
                }
            }
        }

        private bool _IsEnableQE = false;
        public bool IsEnableQE
        {
            get => _IsEnableQE;
            set
            {
                if (_IsEnableQE != value)
                {
                    _IsEnableQE = value;
                    OnPropertyChanged(nameof(IsEnableQE));
                }
            }
        }

        private bool _IsEnableWP = false;
        public bool IsEnableWP
        {
            get => _IsEnableWP;
            set
            {
                if (_IsEnableWP != value)
                {
                    _IsEnableWP = value;
                    OnPropertyChanged(nameof(IsEnableWP));
                }
            }
        }

        private bool _IsWPSelBlock = false;
        public bool IsWPSelBlock
        {
            get => _IsWPSelBlock;
            set
            {
                if (_IsWPSelBlock != value)
                {
                    _IsWPSelBlock = value;
                    OnPropertyChanged(nameof(IsWPSelBlock));
                }
            }
        }

        private bool _IsWPBlockSelCmp = false;
        public bool IsWPBlockSelCmp
        {
            get => _IsWPBlockSelCmp;
            set
            {
                if (_IsWPBlockSelCmp != value)
                {
                    _IsWPBlockSelCmp = value;
                    OnPropertyChanged(nameof(IsWPBlockSelCmp));
                }
            }
        }

        private bool _IsWPBlockSelTB = false;
        public bool IsWPBlockSelTB
        {
            get => _IsWPBlockSelTB;
            set
            {
                if (_IsWPBlockSelTB != value)
                {
                    _IsWPBlockSelTB = value;
                    OnPropertyChanged(nameof(IsWPBlockSelTB));
                }
            }
        }

        private bool _IsWPBlockSelSec = false;
        public bool IsWPBlockSelSec
        {
            get => _IsWPBlockSelSec;
            set
            {
                if (_IsWPBlockSelSec != value)
                {
                    _IsWPBlockSelSec = value;
                    OnPropertyChanged(nameof(IsWPBlockSelSec));
                }
            }
        }

        /// <summary>
        /// BP0 through BP7 are eight separate flags with the same equality-checked setter, and
        /// nothing here combines them into one value.
        /// </summary>
        private bool _IsWPBlockSelBP0 = false;
        public bool IsWPBlockSelBP0
        {
            get => _IsWPBlockSelBP0;
            set
            {
                if (_IsWPBlockSelBP0 != value)
                {
                    _IsWPBlockSelBP0 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP0));
                }
            }
        }

        private bool _IsWPBlockSelBP1 = false;
        public bool IsWPBlockSelBP1
        {
            get => _IsWPBlockSelBP1;
            set
            {
                if (_IsWPBlockSelBP1 != value)
                {
                    _IsWPBlockSelBP1 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP1));
                }
            }
        }

        private bool _IsWPBlockSelBP2 = false;
        public bool IsWPBlockSelBP2
        {
            get => _IsWPBlockSelBP2;
            set
            {
                if (_IsWPBlockSelBP2 != value)
                {
                    _IsWPBlockSelBP2 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP2));
                }
            }
        }

        private bool _IsWPBlockSelBP3 = false;
        public bool IsWPBlockSelBP3
        {
            get => _IsWPBlockSelBP3;
            set
            {
                if (_IsWPBlockSelBP3 != value)
                {
                    _IsWPBlockSelBP3 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP3));
                }
            }
        }

        private bool _IsWPBlockSelBP4 = false;
        public bool IsWPBlockSelBP4
        {
            get => _IsWPBlockSelBP4;
            set
            {
                if (_IsWPBlockSelBP4 != value)
                {
                    _IsWPBlockSelBP4 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP4));
                }
            }
        }

        private bool _IsWPBlockSelBP5 = false;
        public bool IsWPBlockSelBP5
        {
            get => _IsWPBlockSelBP5;
            set
            {
                if (_IsWPBlockSelBP5 != value)
                {
                    _IsWPBlockSelBP5 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP5));
                }
            }
        }

        private bool _IsWPBlockSelBP6 = false;
        public bool IsWPBlockSelBP6
        {
            get => _IsWPBlockSelBP6;
            set
            {
                if (_IsWPBlockSelBP6 != value)
                {
                    _IsWPBlockSelBP6 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP6));
                }
            }
        }

        private bool _IsWPBlockSelBP7 = false;
        public bool IsWPBlockSelBP7
        {
            get => _IsWPBlockSelBP7;
            set
            {
                if (_IsWPBlockSelBP7 != value)
                {
                    _IsWPBlockSelBP7 = value;
                    OnPropertyChanged(nameof(IsWPBlockSelBP7));
                }
            }
        }

        private bool _IsWPSelGlobal = false;
        public bool IsWPSelGlobal
        {
            get => _IsWPSelGlobal;
            set
            {
                if (_IsWPSelGlobal != value)
                {
                    _IsWPSelGlobal = value;
                    OnPropertyChanged(nameof(IsWPSelGlobal));
                }
            }
        }

        private bool _IsWPSelArea = false;
        public bool IsWPSelArea
        {
            get => _IsWPSelArea;
            set
            {
                if (_IsWPSelArea != value)
                {
                    _IsWPSelArea = value;
                    OnPropertyChanged(nameof(IsWPSelArea));
                }
            }
        }

        /// <summary>
        /// Start and end of the protect area, as hex text read through hexStrTouint. No order
        /// between start and end is checked here.
        /// </summary>
        private string _WPAreaStartStr = "0";
        public string WPAreaStartStr
        {
            get => _WPAreaStartStr;
            set
            {
                if (_WPAreaStartStr != value)
                {
                    _WPAreaStartStr = value;
                    OnPropertyChanged(nameof(WPAreaStartStr));
                }
            }
        }

        public uint WPAreaStart
        {
            get => hexStrTouint(WPAreaStartStr);
        }

        private string _WPAreaEndStr = "0";
        public string WPAreaEndStr
        {
            get => _WPAreaEndStr;
            set
            {
                if (_WPAreaEndStr != value)
                {
                    _WPAreaEndStr = value;
                    OnPropertyChanged(nameof(WPAreaEndStr));
                }
            }
        }

        public uint WPAreaEnd
        {
            get => hexStrTouint(WPAreaEndStr);
        }

        /// <summary>
        /// The OTP flags below have no equality check, so every assignment raises PropertyChanged,
        /// even one that does not change the value.
        /// </summary>
        private bool _IsOTPMerge = false;
        public bool IsOTPMerge
        {
            get => _IsOTPMerge;
            set
            {
                _IsOTPMerge = value;
                OnPropertyChanged(nameof(IsOTPMerge));
            }
        }

        private bool _IsOTPAutoErase = true;
        public bool IsOTPAutoErase
        {
            get => _IsOTPAutoErase;
            set
            {
                _IsOTPAutoErase = value;
                OnPropertyChanged(nameof(IsOTPAutoErase));
            }
        }

        private bool _IsOTPAutoWrite = true;
        public bool IsOTPAutoWrite
        {
            get => _IsOTPAutoWrite;
            set
            {
                _IsOTPAutoWrite = value;
                OnPropertyChanged(nameof(IsOTPAutoWrite));
            }
        }

        private bool _IsOTPAutoVerify = true;
        public bool IsOTPAutoVerify
        {
            get => _IsOTPAutoVerify;
            set
            {
                _IsOTPAutoVerify = value;
                OnPropertyChanged(nameof(IsOTPAutoVerify));
            }
        }

        private bool _IsOTPAutoLock = false;
        public bool IsOTPAutoLock
        {
            get => _IsOTPAutoLock;
            set
            {
                _IsOTPAutoLock = value;
                OnPropertyChanged(nameof(IsOTPAutoLock));
            }
        }

        private bool _IsOTPAutoAddToNormAuto = false;
        public bool IsOTPAutoAddToNormAuto
        {
            get => _IsOTPAutoAddToNormAuto;
            set
            {
                _IsOTPAutoAddToNormAuto = value;
                OnPropertyChanged(nameof(IsOTPAutoAddToNormAuto));
            }
        }
        
        private bool _IsOTPAutoBulk = false;
        public bool IsOTPAutoBulk
        {
            get => _IsOTPAutoBulk;
            set
            {
                _IsOTPAutoBulk = value;
                OnPropertyChanged(nameof(IsOTPAutoBulk));
            }
        }

        /// <summary>
        /// The current source is replaced once it has been cancelled. CanToken caches its token so
        /// StopToken can return it without touching the source again.
        /// </summary>
        private CancellationTokenSource? _stop;
        private CancellationToken CanToken;
        /// <summary>
        /// Starts as true, so Stop reads true before any operation even though the token has not
        /// been cancelled.
        /// </summary>
        private bool _NeedStop = true;

        /// <summary>
        /// Disposes a source that has been cancelled and creates a new one; a source that is still
        /// live is kept. So a cancel affects only tokens already handed out, and the next StopToken
        /// read gets a token that is not cancelled.
        /// </summary>
        private void EnsureCancel()   // 即使先前操作被人掐断也能响应且允许连续操作
        {
            if (_stop != null)
                if (_stop.Token.IsCancellationRequested)
                {
                    _stop.Dispose();
                    _stop = null;
                }
            if (_stop == null)
            {
                _stop = new CancellationTokenSource();
                CanToken = _stop.Token;
            }
        }

        /// <summary>
        /// Disposes the source and clears the reference, so a later EnsureCancel would create a new
        /// one.
        /// </summary>
        private void FreeCancel()
        {
            _stop?.Dispose();
            _stop = null;
        }

        /// <summary>
        /// Setting true first ensures a live source and then cancels it, which signals every token
        /// handed out since the last renewal. Setting false records the flag and replaces a
        /// cancelled source, without cancelling anything.
        /// </summary>
        public bool Stop            // 用于中断操作，收到后下一条命令不会被执行
        {
            get => _NeedStop;
            set
            {
                _NeedStop = value;
                EnsureCancel();
                if (value)
                    _stop?.Cancel();
            }
        }

        /// <summary>
        /// Each read renews the source if it has already been cancelled. An operation should read
        /// this once at its start and keep that token, because a read taken after a Stop returns a
        /// fresh token that is not cancelled.
        /// </summary>
        public CancellationToken StopToken    // 用于中断操作，收到后下一条命令不会被执行
        {
            get
            {
                EnsureCancel();
                return CanToken;
            }
        }

        /// <summary>
        /// Bit 7 is the auto flag and bits 0 to 6 hold a ProcessEnum step. Both the Process and
        /// ProcessAuto properties share this byte.
        /// </summary>
        private byte _Process = (byte)ProcessEnum.NO;

        //Process 低7位代表主状态机， 最高位bit8代表是否自动操作，如果是，那么操作完后还自动进行下一个已经勾上了的操作
        public byte Process
        {
            // Masks off bit 7, so an auto erase stored as 0x81 reads as 1 (ERASE).
            get => (byte)(_Process & ~0x80);
            set
            {
                // Keeps only the auto bit, then puts in the low seven bits of the new value. With
                // 0x80 stored, setting 2 leaves 0x82, and a value with bit 7 set cannot turn auto
                // on through this path.
                _Process &= 0x80;
                _Process |= (byte)(value & 0x7F);
                OnPropertyChanged(nameof(Process));
            }
        }
        /// <summary>
        /// Layout index BlockReadAsync checks when the cell count is neither 1 nor 2.
        /// </summary>
        public int SetIndex { get; set; }

        /// <summary>
        /// Changes only bit 7. Process is raised too, since the pages set their buttons from
        /// Process and ProcessAuto on a Process change, and the auto runs end with ProcessAuto.
        /// </summary>
        public bool ProcessAuto
        {
            get => (_Process & 0x80) == 0x80;
            set
            {
                // Sets or clears bit 7 with OR or AND while leaving the step bits as they are, so
                // 0x02 becomes 0x82 and back.
                if (value)
                    _Process |= 0x80;
                else
                    _Process &= 0x7F;
                OnPropertyChanged(nameof(ProcessAuto));
                OnPropertyChanged(nameof(Process));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;        // 用于数据绑定
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed. The calls
        /// here pass nameof or a literal so a setter can raise events for other properties too,
        /// such as Header.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Header is built from Langs strings, so only Header needs raising for a language change.
        /// The other properties hold data that does not depend on the language.
        /// </summary>
        private void OnLanguageChanged()
        {
            OnPropertyChanged("Header");
        }
    }
}
