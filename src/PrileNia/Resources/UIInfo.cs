/*
 * Holds the application's shared view-model state as a lazily created singleton and turns many
 * assignments into derived values plus change notifications. Loaded file bytes become a lane-wise
 * XOR checksum, a hex dump and an XOR with the user key, and a theme colour becomes sets of
 * translucent and white-blended brushes. Assigning ChipName drives the main flow: by ChipType it
 * clears the other chip families' state, looks the chip up in a vendor registry and fills the
 * voltage, range, OTP, ID-page and block-protect properties, then resets the lock state and file
 * buffers and refreshes BurnPara's header. ShowAuto combines the selected tab with these
 * capability flags and the user's insert-to-auto choices. Static helpers append text to a log
 * file, and the Note members keep a console text area.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PrileNia.Resources
{
    /// <summary>
    /// UI 信息類
    /// </summary>
    public partial class UIInfo : INotifyPropertyChanged
    {
        private static UIInfo? instance;

        /// <summary>
        /// The first read of Instance runs the private constructor, which wires the OTP collection
        /// handlers; later reads return the same object.
        /// </summary>
        public static UIInfo Instance => instance ??= new UIInfo();


        #region 右側面板-各頁面切換

        /// <summary>
        /// 切換顯示功能頁面
        /// 1. FlashToolPage	                    0
        /// 2. I2CEEPROMToolPage	                1
        /// 3. OTPEEPROMToolPage	                2
        /// 4. IDPageEEPROMToolPage	                5
        /// 5. UQIDPageEEPROMToolPage	            3
        /// 6. SPIEEPROMToolPage	                4
        /// 7. SPIEEPROMIDandSecurityEEPROMToolPage	8
        /// 8. SPIEEPROMSecurityEEPROMToolPage	    6
        /// 9. IS25x_WP_TOOL_SETTING_PAGE   	    7
        /// 
        /// 10.SinglePageUQIDOrEncode	            9
        /// 11.NO DEVICE PAGE                       10
        /// 12.IDPage Check OTP,UQID,IDPage Window  12
        /// </summary>
        private int selTabIndex;


        /// <summary>
        /// The setter always raises SelTabIndex, even for an equal value; ShowAuto, which depends
        /// on it, is recomputed on each read rather than stored.
        /// </summary>
        public int SelTabIndex
        {
            get => selTabIndex;
            set
            {
                selTabIndex = value;

                OnPropertyChanged(nameof(SelTabIndex));
            }
        }


        ///FlashToolPage
        ///I2CEEPROMToolPage
        ///OTPEEPROMToolPage
        ///IDPageEEPROMToolPage
        ///UQIDPageEEPROMToolPage
        ///SPIEEPROMToolPage
        ///SPIEEPROMIDandSecurityEEPROMToolPage
        ///SPIEEPROMSecurityEEPROMToolPage
        ///IS25x_WP_TOOL_SETTING_PAGE
        private bool IsShowAutoIcon_0_1_4_7()
        {
            // Tabs 0, 1, 4 and 7 show the auto icon with no further condition.
            if (SelTabIndex == 0 ||
                SelTabIndex == 1 ||
                SelTabIndex == 4 ||
                SelTabIndex == 7)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Write-only: nothing is stored and the assigned value is ignored; each assignment only
        /// raises a change notification under this name. The capability and insert-to-auto setters
        /// assign it when one of ShowAuto's inputs changes.
        /// </summary>
        public bool AutoShowRefresh
        {
            set
            {
                OnPropertyChanged(nameof(AutoShowRefresh));
            }
        }


        private bool IsShowAutoIcon_2_8()
        {
            // Checks tab 2 only: the chip must report OTP blocks and the user must have chosen to
            // add OTP to the normal auto run.
            if (SelTabIndex == 2 &&
                HasOtpBlocks &&
                IsOTPAutoAddToNormAuto)
            {
                return true;
            }

            return false;
        }


        private bool IsShowAutoICon_5_8()
        {            
            // Tab 5 needs an I2C ID page, tab 8 an SPI secondary area, and both need
            // IsIDPageInsertToAuto.
            if (SelTabIndex == 5 &&
                IsIdPageAvailable &&
                IsIDPageInsertToAuto)
            {
                return true;
            }
            else if (SelTabIndex == 8 &&
                     IsSpiSecondaryAvailable &&
                     IsIDPageInsertToAuto)
            {
                return true;
            }

            return false;
        }


        private bool IsShowAutoIcon_3_6_9()
        {
            // All three tabs share the IsSelUQIDInsertToAuto choice, but each needs its own
            // capability: tab 3 a selectable UQID from the flash lookup, tab 6 an I2C secondary
            // ID, tab 9 an SPI ID page.
            if (SelTabIndex == 3 &&
                IsSelUqidAvailable &&
                IsSelUQIDInsertToAuto)
            {
                return true;
            }
            else if (SelTabIndex == 6 &&
                     IsSecondaryIdAvailable &&
                     IsSelUQIDInsertToAuto)
            {
                return true;
            }
            else if (SelTabIndex == 9 &&
                     IsSpiIdPageAvailable &&
                     IsSelUQIDInsertToAuto)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// The helpers are tried in turn and the first true one makes the icon visible. Example:
        /// SelTabIndex 2 with HasOtpBlocks true but IsOTPAutoAddToNormAuto false gives Collapsed,
        /// since no other helper matches tab 2.
        /// </summary>
        public Visibility ShowAuto
        {
            get
            {
                if(IsShowAutoIcon_0_1_4_7())
                {
                    return Visibility.Visible;
                }
                else if (IsShowAutoIcon_2_8())
                {
                    return Visibility.Visible;
                }
                else if (IsShowAutoICon_5_8())
                {
                    return Visibility.Visible;
                }
                else if (IsShowAutoIcon_3_6_9())
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// 設置UQID功能欄位是否展開
        /// </summary>
        private bool uqidExpanderExpaneded = false;
        /// <summary>
        /// UQID功能欄位是否展開
        /// </summary>
        public bool IsUQIDExpanderExpaneded
        {
            get => uqidExpanderExpaneded;
            set
            {
                uqidExpanderExpaneded = value;

                OnPropertyChanged(nameof(IsUQIDExpanderExpaneded));
            }
        }


        private long fileSizeLen = 0;
        /// <summary>
        /// 原系統-儲存錄製或Bin檔案長度
        /// </summary>
        public long FileSize
        {
            get => fileSizeLen;
            // Every assignment also rebuilds FileSizeStr, raised before FileSize itself. Values of
            // 1 and below take the singular unit, so 0 gives "0  Byte" and 2 gives "2  Bytes",
            // with two spaces before the unit.
            set
            {
                fileSizeLen = value;

                if (fileSizeLen <= 1)
                {
                    FileSizeStr = fileSizeLen.ToString() + "  Byte";
                }
                else
                {
                    FileSizeStr = fileSizeLen.ToString() + "  Bytes";
                }
                
                OnPropertyChanged(nameof(FileSize));
            }
        }

        /// <summary>
        /// 文件大小的字符串
        /// </summary>
        private string fileSizeStr = "0  Byte";
        /// <summary>
        /// 指示顯示文件大小的字符串
        /// </summary>
        public string FileSizeStr
        {
            get => fileSizeStr;
            private set
            {
                fileSizeStr = value;

                OnPropertyChanged(nameof(FileSizeStr));
            }
        }


        private uint fileSum = 0;
        public uint FileSum
        {
            get => fileSum;
            set
            {
                fileSum = value;

                // X4 sets a minimum of four hex digits; a larger sum prints in full, so 0x1A2B3
                // becomes "0x1A2B3".
                FileSumStr = $"0x{fileSum:X4}";

                OnPropertyChanged(nameof(FileSum));
            }
        }

        private string? fileSumStr;
        public string FileSumStr
        {
            get => fileSumStr;
            private set
            {
                fileSumStr = value;

                OnPropertyChanged(nameof(FileSumStr));
            }
        }

        private byte[]? fileBytes = null;

        public byte[]? FileBytes
        {
            get => fileBytes;
            // FileChecksum is assigned first because its setter refreshes ChecksumStr, which the
            // FileContent text then interpolates. Null clears the text and resets the checksum to
            // zero, which also recomputes the key-checksum XOR; ChipName assigns null here after
            // every chip change.
            set
            {
                fileBytes = value;

                if (fileBytes == null)
                {
                    FileContent = "";
                    FileChecksum = 0x0000;
                }
                else
                {
                    FileChecksum = Calc_SFDP_Checksum(fileBytes);

                    // The dump comes from HexFormatter with each dash turned into a space, below a
                    // size line and a line that pairs the localized compress_uqid label with the
                    // checksum string.
                    FileContent = $"File Size  :  \t{fileBytes.Length}\r\n{Langs.compress_uqid}\t{ChecksumStr}\r\n\r\n{HexFormatting.HexFormatter.FormatHex(fileBytes).Replace("-", " ")}";
                }

                OnPropertyChanged(nameof(FileBytes));
            }
        }

        private string fileContent = "";

        public string FileContent
        {
            get => fileContent;
            private set
            {
                fileContent = value;

                OnPropertyChanged(nameof(FileContent));
            }
        }

        /// <summary>
        /// 計算檔案資料反交錯的Checksum
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private uint Calc_SFDP_Checksum(byte[] data)
        {
            // Each of four lanes XORs the bytes whose index has the same remainder mod 4, and lane
            // n lands in byte n of the result, with the lowest lane lowest. Example: bytes 01 02
            // 03 04 10 give c0 = 01 ^ 10 = 11, c1 = 02, c2 = 03, c3 = 04, so 0x04030211. An empty
            // array gives 0, and lanes past the end of a short array stay 0.
            uint c0 = 0, c1 = 0, c2 = 0, c3 = 0;

            for (int i = 0; i < data.Length; i += 4)
            {
                c0 ^= data[i];
            }
            for (int i = 1; i < data.Length; i += 4)
            {
                c1 ^= data[i];
            }
            for (int i = 2; i < data.Length; i += 4)
            {
                c2 ^= data[i];
            }
            for (int i = 3; i < data.Length; i += 4)
            {
                c3 ^= data[i];
            }

            // Each lane stays below 256, so the shifted values never overlap and OR keeps every
            // bit.
            uint c = (c3 << 24) | (c2 << 16) | (c1 << 8) | c0;


            return c;
        }


        /// <summary>
        /// 設置檔案的校驗和
        /// </summary>
        private uint fileChecksum = 0;
        /// <summary>
        /// 檔案的校驗和
        /// </summary>
        public uint FileChecksum
        {
            get => fileChecksum;
            // Recomputes UqidEncodeUsrKeyChecksum from the new checksum and the current key, the
            // same XOR that UqidEncodeUsrKey's setter performs, so the derived value follows
            // whichever of the two changes.
            set
            {
                fileChecksum = value;

                UqidEncodeUsrKeyChecksum = fileChecksum ^ UqidEncodeUsrKey;

                // X4 pads to at least four digits; a full 32-bit checksum such as 0x04030211
                // prints all eight.
                ChecksumStr = $"0x{fileChecksum:X4}";

                OnPropertyChanged(nameof(FileChecksum));
            }
        }

        /// <summary>
        /// 檔案的校驗和字符串
        /// </summary>
        private string? checksumStr;
        /// <summary>
        /// 指示檔案的校驗和字符串
        /// </summary>
        public string ChecksumStr
        {
            get => checksumStr;
            private set
            {
                checksumStr = value;

                OnPropertyChanged(nameof(ChecksumStr));
            }
        }


        private byte[]? sfdpBytes = null;

        public byte[]? SfdpBytes
        {
            get => sfdpBytes;
            // IsSFDPBufValid follows whether a buffer is held: true for any non-null array,
            // including an empty one, and false for null.
            set
            {
                sfdpBytes = value;

                if (sfdpBytes == null)
                {
                    SfdpContent = "";
                    IsSFDPBufValid = false;
                }
                else
                {
                    // Same dash-to-space hex dump as FileContent, headed by the buffer length.
                    SfdpContent = $"SFDP Size: {sfdpBytes.Length}\r\n\r\n{HexFormatting.HexFormatter.FormatHex(sfdpBytes).Replace("-", " ")}";
                    IsSFDPBufValid = true;
                }

                OnPropertyChanged(nameof(SfdpBytes));
            }
        }


        private bool isSFDPBufValid = false;

        public bool IsSFDPBufValid
        {
            get => isSFDPBufValid;
            set
            {
                isSFDPBufValid = value;

                OnPropertyChanged(nameof(IsSFDPBufValid));
            }
        }


        private string sfdpContent = "";

        public string SfdpContent
        {
            get => sfdpContent;
            private set
            {
                sfdpContent = value;

                OnPropertyChanged(nameof(SfdpContent));
            }
        }


        private bool isSelUQIDInsertToAuto = false;

        public bool IsSelUQIDInsertToAuto
        {
            get => isSelUQIDInsertToAuto;
            // This choice feeds ShowAuto for tabs 3, 6 and 9, hence AutoShowRefresh; BurnPara's
            // header is refreshed before this property's own notification.
            set
            {
                isSelUQIDInsertToAuto = value;

                AutoShowRefresh = true;

                BurnPara.Instance.RefreshHeader();

                OnPropertyChanged(nameof(IsSelUQIDInsertToAuto));
            }
        }
        #endregion

        #region UQID 格式
        /// <summary>
        /// UQID Encode Usr Key的字符串 
        /// 不包含0x
        /// </summary>
        private string encodeUsrKeyStr = "47EC0BBA";

        public string UQIDEncodeUsrKeyStr
        {
            get => encodeUsrKeyStr;
            set
            {
                encodeUsrKeyStr = value;

                // Parsing goes through MyTool.HexHelper.StringToUint; the key's private setter
                // then redoes the XOR with the file checksum before this string's notification is
                // raised.
                UqidEncodeUsrKey = MyTool.HexHelper.StringToUint(encodeUsrKeyStr);

                OnPropertyChanged(nameof(UQIDEncodeUsrKeyStr));
            }
        }


        /// <summary>
        /// encodeUsrKey
        /// </summary>
        private uint encodeUsrKey = 0;

        public uint UqidEncodeUsrKey
        {
            get => encodeUsrKey;
            // Private, so only UQIDEncodeUsrKeyStr changes the key and the text stays its single
            // input. Example of the derived XOR: key 0x0000FFFF with checksum 0x04030211 gives
            // 0x0403FDEE.
            private set
            {
                encodeUsrKey = value;

                UqidEncodeUsrKeyChecksum = encodeUsrKey ^ FileChecksum;

                OnPropertyChanged(nameof(UqidEncodeUsrKey));
            }
        }


        private uint encodeUsrKey_Checksum = 0;
        /// <summary>
        /// Encode Usr Key的Checksum
        /// </summary>
        public uint UqidEncodeUsrKeyChecksum
        {
            get => encodeUsrKey_Checksum;
            // Set only by the key and checksum setters; its X4 string pads to at least four hex
            // digits.
            private set
            {
                encodeUsrKey_Checksum = value;

                UqidEncodeUsrKeyChecksumStr = $"0x{encodeUsrKey_Checksum:X4}";

                OnPropertyChanged(nameof(UqidEncodeUsrKeyChecksum));
            }
        }

        /// <summary>
        /// Encode Usr Key的Checksum的字符串
        /// </summary>
        private string? encodeUsrKey_ChecksumStr;
        public string UqidEncodeUsrKeyChecksumStr
        {
            get => encodeUsrKey_ChecksumStr;
            private set
            {
                encodeUsrKey_ChecksumStr = value;

                OnPropertyChanged(nameof(UqidEncodeUsrKeyChecksumStr));
            }
        }

        private bool isAutoSelEncodeAllByUQID = false;

        public bool IsAutoSelEncodeAllByUQID
        {
            get => isAutoSelEncodeAllByUQID;
            set
            {
                isAutoSelEncodeAllByUQID = value;

                OnPropertyChanged(nameof(IsAutoSelEncodeAllByUQID));
            }
        }

        private bool isAutoSelEncodeAllByUsrKey = false;

        public bool IsAutoSelEncodeAllByUsrKey
        {
            get => isAutoSelEncodeAllByUsrKey;
            set
            {
                isAutoSelEncodeAllByUsrKey = value;

                OnPropertyChanged(nameof(IsAutoSelEncodeAllByUsrKey));
            }
        }


        private bool isAutoSelEncodeAllByAddr = false;

        public bool IsAutoSelEncodeAllByAddr
        {
            get => isAutoSelEncodeAllByAddr;
            set
            {
                isAutoSelEncodeAllByAddr = value;

                OnPropertyChanged(nameof(IsAutoSelEncodeAllByAddr));
            }
        }


        /// <summary>
        /// 是否选择将UQID写入到芯片
        /// </summary>
        private bool isAutoSelInsertUQIDToChip = false;
        /// <summary>
        /// 自动选择编程时是否将UQID信息写入到芯片中或取消
        /// </summary>
        public bool IsAutoSelInsertUQIDToChip
        {
            get => isAutoSelInsertUQIDToChip;
            set
            {
                isAutoSelInsertUQIDToChip = value;

                OnPropertyChanged(nameof(IsAutoSelInsertUQIDToChip));
            }
        }

        /// <summary>
        /// 是否勾选需要将UQID编码
        /// </summary>
        private bool isAutoSelInsertUQIDToChipEncodeByUsrKey = false;
        /// <summary>
        /// 指示是否勾选将UQID编码
        /// </summary>
        public bool IsAutoSelInsertUQIDToChipEncodeByUsrKey
        {
            get => isAutoSelInsertUQIDToChipEncodeByUsrKey;
            set
            {
                isAutoSelInsertUQIDToChipEncodeByUsrKey = value;

                OnPropertyChanged(nameof(IsAutoSelInsertUQIDToChipEncodeByUsrKey));
            }
        }


        /// <summary>
        /// 指示UQID Info Page的写入地址 单位Byte
        /// </summary>
        private uint uqidInsertToChipAddr = 0;
        /// <summary>
        /// 指示UQID Info Page的写入地址
        /// </summary>
        public uint UQIDInsertToChipAddr
        {
            get => uqidInsertToChipAddr;
            private set
            {
                uqidInsertToChipAddr = value;

                OnPropertyChanged(nameof(UQIDInsertToChipAddr));
            }
        }

        /// <summary>
        /// UQID要寫入到芯片的地址
        /// </summary>
        private string uqidInsertToChipAddrStr = "0x000050";
        /// <summary>
        /// 设置UQID要寫入到芯片的地址
        /// </summary>
        public string UQIDInsertToChipAddrStr
        {
            get => uqidInsertToChipAddrStr;
            set
            {
                uqidInsertToChipAddrStr = value;

                // The numeric address has a private setter and is derived only here, from the text
                // parsed by HexHelper.StringToUint.
                UQIDInsertToChipAddr = MyTool.HexHelper.StringToUint(uqidInsertToChipAddrStr);

                OnPropertyChanged(nameof(UQIDInsertToChipAddrStr));
            }
        }
        #endregion


        #region UI Theam Color Brush

        /// <summary>
        /// Mixes the colour over white by hand instead of using Opacity, so the result is fully
        /// opaque and hides whatever lies beneath. Each channel is 255·(1−opacity) +
        /// channel·opacity, truncated by the byte cast: channel 100 at opacity 0.2 gives 204 + 20 =
        /// 224, and opacity 1.0 returns the base colour.
        /// </summary>
        private SolidColorBrush CreateOpaqueBrush(Color baseColor, double opacity)
        {
            // 将白色和透明度的颜色混合
            byte r = (byte)((255 * (1 - opacity)) + (baseColor.R * opacity));
            byte g = (byte)((255 * (1 - opacity)) + (baseColor.G * opacity));
            byte b = (byte)((255 * (1 - opacity)) + (baseColor.B * opacity));
            var result = Color.FromArgb(255, r, g, b);
            return new SolidColorBrush(result);
        }

        /// <summary>
        /// 掃描 UI Theme顏色
        /// </summary>
        private Color themeColor;
        public Color ThemeColor
        {
            get => themeColor;
            // Builds two families from the new colour: translucent brushes that keep the colour
            // and set Opacity from 0.05 to 1.0, and solid brushes from CreateOpaqueBrush that look
            // alike over white. ThemeColor's own notification goes out before the brushes are
            // rebuilt, and each brush assignment then raises its own; ThemeBrush and ThemeBrush100
            // are built identically.
            set
            {
                themeColor = value;

                OnPropertyChanged(nameof(ThemeColor));

                ThemeBrush = new SolidColorBrush(ThemeColor);
                ThemeBrush.Opacity = 1.00;

                ThemeBrush05 = new SolidColorBrush(ThemeColor);
                ThemeBrush05.Opacity = 0.05;

                ThemeBrush10 = new SolidColorBrush(ThemeColor);
                ThemeBrush10.Opacity = 0.1;

                ThemeBrush20 = new SolidColorBrush(ThemeColor);
                ThemeBrush20.Opacity = 0.2;

                ThemeBrush30 = new SolidColorBrush(ThemeColor);
                ThemeBrush30.Opacity = 0.3;

                ThemeBrush40 = new SolidColorBrush(ThemeColor);
                ThemeBrush40.Opacity = 0.4;

                ThemeBrush50 = new SolidColorBrush(ThemeColor);
                ThemeBrush50.Opacity = 0.5;

                ThemeBrush60 = new SolidColorBrush(ThemeColor);
                ThemeBrush60.Opacity = 0.6;

                ThemeBrush70 = new SolidColorBrush(ThemeColor);
                ThemeBrush70.Opacity = 0.7;

                ThemeBrush80 = new SolidColorBrush(ThemeColor);
                ThemeBrush80.Opacity = 0.8;

                ThemeBrush90 = new SolidColorBrush(ThemeColor);
                ThemeBrush90.Opacity = 0.9;

                ThemeBrush100 = new SolidColorBrush(ThemeColor);
                ThemeBrush100.Opacity = 1.00;

                ThemeBrush10Opaque = CreateOpaqueBrush(themeColor, 0.10);

                ThemeBrush20Opaque = CreateOpaqueBrush(themeColor, 0.20);

                ThemeBrush30Opaque = CreateOpaqueBrush(themeColor, 0.30);

                ThemeBrush40Opaque = CreateOpaqueBrush(themeColor, 0.40);

                ThemeBrush50Opaque = CreateOpaqueBrush(themeColor, 0.50);

                ThemeBrush60Opaque = CreateOpaqueBrush(themeColor, 0.60);

                ThemeBrush70Opaque = CreateOpaqueBrush(themeColor, 0.70);

                ThemeBrush80Opaque = CreateOpaqueBrush(themeColor, 0.80);

                ThemeBrush90Opaque = CreateOpaqueBrush(themeColor, 0.90);

                ThemeBrush100Opaque = CreateOpaqueBrush(themeColor, 1.00);
            }
        }


        ///前景色
        #region 文字的前景色Brush, 如果要用UI顏色則看下面ThemeBrush

        private Brush? foregroundBrush03 = null;

        /// <summary>
        /// Unlike the ThemeBrush family, these are not touched by ThemeColor; each keeps whatever
        /// brush was last assigned, null at start.
        /// </summary>
        public Brush ForegroundBrush03
        {
            get => foregroundBrush03;
            set
            {
                foregroundBrush03 = value;

                OnPropertyChanged(nameof(ForegroundBrush03));
            }
        }


        private Brush? foregroundBrush05 = null;

        public Brush ForegroundBrush05
        {
            get => foregroundBrush05;
            set
            {
                foregroundBrush05 = value;

                OnPropertyChanged(nameof(ForegroundBrush05));
            }
        }


        private Brush? foregroundBrush10 = null;

        public Brush ForegroundBrush10
        {
            get => foregroundBrush10;
            set
            {
                foregroundBrush10 = value;

                OnPropertyChanged(nameof(ForegroundBrush10));
            }
        }


        private Brush? foregroundBrush20 = null;

        public Brush ForegroundBrush20
        {
            get => foregroundBrush20;
            set
            {
                foregroundBrush20 = value;

                OnPropertyChanged(nameof(ForegroundBrush20));
            }
        }


        private Brush? foregroundBrush40 = null;

        public Brush ForegroundBrush40
        {
            get => foregroundBrush40;
            set
            {
                foregroundBrush40 = value;

                OnPropertyChanged(nameof(ForegroundBrush40));
            }
        }


        private Brush? foregroundBrush60 = null;

        public Brush ForegroundBrush60
        {
            get => foregroundBrush60;
            set
            {
                foregroundBrush60 = value;

                OnPropertyChanged(nameof(ForegroundBrush60));
            }
        }


        private Brush? foregroundBrush80 = null;

        public Brush ForegroundBrush80
        {
            get => foregroundBrush80;
            set
            {
                foregroundBrush80 = value;

                OnPropertyChanged(nameof(ForegroundBrush80));
            }
        }
        #endregion ==========================================================


        /// <summary>
        /// The Opaque brushes are reassigned by the ThemeColor setter through CreateOpaqueBrush, so
        /// a direct assignment lasts only until the next ThemeColor change.
        /// </summary>
        private Brush? themeBrush10Opaque = null;

        public Brush ThemeBrush10Opaque
        {
            get => themeBrush10Opaque;
            set
            {
                themeBrush10Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush10Opaque));
            }
        }


        private Brush? themeBrush20Opaque = null;

        public Brush ThemeBrush20Opaque
        {
            get => themeBrush20Opaque;
            set
            {
                themeBrush20Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush20Opaque));
            }
        }


        private Brush? themeBrush30Opaque = null;

        public Brush ThemeBrush30Opaque
        {
            get => themeBrush30Opaque;
            set
            {
                themeBrush30Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush30Opaque));
            }
        }


        private Brush? themeBrush40Opaque = null;

        public Brush ThemeBrush40Opaque
        {
            get => themeBrush40Opaque;
            set
            {
                themeBrush40Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush40Opaque));
            }
        }


        private Brush? themeBrush50Opaque = null;

        public Brush ThemeBrush50Opaque
        {
            get => themeBrush50Opaque;
            set
            {
                themeBrush50Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush50Opaque));
            }
        }


        private Brush? themeBrush60Opaque = null;

        public Brush ThemeBrush60Opaque
        {
            get => themeBrush60Opaque;
            set
            {
                themeBrush60Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush60Opaque));
            }
        }


        private Brush? themeBrush70Opaque = null;

        public Brush ThemeBrush70Opaque
        {
            get => themeBrush70Opaque;
            set
            {
                themeBrush70Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush70Opaque));
            }
        }


        private Brush? themeBrush80Opaque = null;

        public Brush ThemeBrush80Opaque
        {
            get => themeBrush80Opaque;
            set
            {
                themeBrush80Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush80Opaque));
            }
        }


        private Brush? themeBrush90Opaque = null;

        public Brush ThemeBrush90Opaque
        {
            get => themeBrush90Opaque;
            set
            {
                themeBrush90Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush90Opaque));
            }
        }


        private Brush? themeBrush100Opaque = null;

        public Brush ThemeBrush100Opaque
        {
            get => themeBrush100Opaque;
            set
            {
                themeBrush100Opaque = value;

                OnPropertyChanged(nameof(ThemeBrush100Opaque));
            }
        }

        //半透明的線條顏色
        private Brush? themeBrush = null;

        /// <summary>
        /// Rebuilt by the ThemeColor setter at full opacity; the numbered brushes hold the same
        /// colour at the opacity in their name, 05 meaning 0.05 and 50 meaning 0.5.
        /// </summary>
        public Brush ThemeBrush
        {
            get => themeBrush;
            set
            {
                themeBrush = value;

                OnPropertyChanged(nameof(ThemeBrush));
            }
        }


        private Brush? themeBrush05 = null;

        public Brush ThemeBrush05
        {
            get => themeBrush05;
            set
            {
                themeBrush05 = value;

                OnPropertyChanged(nameof(ThemeBrush05));
            }
        }


        private Brush? themeBrush10 = null;

        public Brush ThemeBrush10
        {
            get => themeBrush10;
            set
            {
                themeBrush10 = value;

                OnPropertyChanged(nameof(ThemeBrush10));
            }
        }


        private Brush? themeBrush20 = null;

        public Brush ThemeBrush20
        {
            get => themeBrush20;
            set
            {
                themeBrush20 = value;

                OnPropertyChanged(nameof(ThemeBrush20));
            }
        }


        private Brush? themeBrush30 = null;

        public Brush ThemeBrush30
        {
            get => themeBrush30;
            set
            {
                themeBrush30 = value;

                OnPropertyChanged(nameof(ThemeBrush30));
            }
        }


        private Brush? themeBrush40 = null;

        public Brush ThemeBrush40
        {
            get => themeBrush40;
            set
            {
                themeBrush40 = value;

                OnPropertyChanged(nameof(ThemeBrush40));
            }
        }


        private Brush? themeBrush50 = null;

        public Brush ThemeBrush50
        {
            get => themeBrush50;
            set
            {
                themeBrush50 = value;

                OnPropertyChanged(nameof(ThemeBrush50));
            }
        }


        private Brush? themeBrush60 = null;

        public Brush ThemeBrush60
        {
            get => themeBrush60;
            set
            {
                themeBrush60 = value;

                OnPropertyChanged(nameof(ThemeBrush60));
            }
        }


        private Brush? themeBrush70 = null;

        public Brush ThemeBrush70
        {
            get => themeBrush70;
            set
            {
                themeBrush70 = value;

                OnPropertyChanged(nameof(ThemeBrush70));
            }
        }


        private Brush? themeBrush80 = null;

        public Brush ThemeBrush80
        {
            get => themeBrush80;
            set
            {
                themeBrush80 = value;

                OnPropertyChanged(nameof(ThemeBrush80));
            }
        }


        private Brush? themeBrush90 = null;

        public Brush ThemeBrush90
        {
            get => themeBrush90;
            set
            {
                themeBrush90 = value;

                OnPropertyChanged(nameof(ThemeBrush90));
            }
        }


        private Brush? themeBrush100 = null;

        public Brush ThemeBrush100
        {
            get => themeBrush100;
            set
            {
                themeBrush100 = value;

                OnPropertyChanged(nameof(ThemeBrush100));
            }
        }
        #endregion


        #region Log File

        /// <summary>
        /// Each log helper appends only when FolderFile.CheckAndCreateFile returns true and
        /// otherwise drops the text. This one writes a blank line, a timestamp line and the
        /// content, so each entry stands apart. In the pattern, HH is a 24-hour clock, and the
        /// slash and colon are the current culture's date and time separators.
        /// </summary>
        public static void LogAddContent(string content)
        {
            if (FolderFile.CheckAndCreateFile(WriterPath.LogFile,
                                              FolderFile.FileType.UTF8,
                                              ""))
            {
                string time = "\r\n\r\n" + DateTime.Now.ToString(@"yyyy/MM/dd-HH:mm:ss") + "   " + "\r\n";

                File.AppendAllText(WriterPath.LogFile, time + content + "\r\n");
            }
        }


        /// <summary>
        /// Writes the timestamp and three spaces with no line break, so a following
        /// LogAppendContent continues on the same line.
        /// </summary>
        public static void LogInsertTime()
        {
            if (FolderFile.CheckAndCreateFile(WriterPath.LogFile,
                                              FolderFile.FileType.UTF8,
                                              ""))
            {
                string time =  DateTime.Now.ToString(@"yyyy/MM/dd-HH:mm:ss") + "   ";

                File.AppendAllText(WriterPath.LogFile, time);
            }
        }


        /// <summary>
        /// Unlike LogAddContent, it starts with a single line break before the timestamp, then
        /// writes the title on its own line.
        /// </summary>
        public static void LogInsertTitle(string title)
        {
            if (FolderFile.CheckAndCreateFile(WriterPath.LogFile,
                                              FolderFile.FileType.UTF8,
                                              ""))
            {
                string time = "\r\n"+ DateTime.Now.ToString(@"yyyy/MM/dd-HH:mm:ss") + "   " + "\r\n"
                              + title
                              + "\r\n";

                File.AppendAllText(WriterPath.LogFile, time);
            }
        }


        /// <summary>
        /// Content is followed by three spaces, and a line break is added only when insert_new_line
        /// is true, so several calls can build one log line.
        /// </summary>
        public static void LogAppendContent(string content, bool insert_new_line = false)
        {
            if (FolderFile.CheckAndCreateFile(WriterPath.LogFile,
                                              FolderFile.FileType.UTF8,
                                              ""))
            {
                string str = content;
                str += "   ";

                if (insert_new_line)
                {
                    str += "\r\n";
                }

                File.AppendAllText(WriterPath.LogFile, str);
            }
        }
        #endregion


        #region Console Log
        private string note = "";

        /// <summary>
        /// Console Info文字区
        /// </summary>
        public string Note 
        {
            get => note;
            // Equal values are skipped, so appending an empty string raises nothing; any real
            // change raises Note once.
            set
            {
                if (note != value)
                {
                    note = value;

                    OnPropertyChanged(nameof(Note));
                }
            }
        }

        /// <summary>
        /// 清空Console Info文字區
        /// </summary>
        public void NoteClear()
        {
            Note = "";
        }
        /// <summary>
        /// 在Info文字區添加一行字符串
        /// </summary>
        /// <param name="line"></param>
        public void NoteAddLineString(string line)
        {
            // A CRLF goes before the line only when Note already has text, so the first line has
            // no leading break. With InsertTime on, the prefix uses hh, a 12-hour clock, with
            // milliseconds: 15:04:05.678 gives "03:04:05.678   ". The whole piece is added in one
            // assignment, so each line raises one notification.
            string temp = "";

            if (Note.Length > 0)
            {
                temp += "\r\n";
            }

            if (InsertTime)
            {
                DateTime dt = DateTime.Now;

                temp += dt.ToString("hh:mm:ss.fff") + "   ";
            }

            temp += line;

            Note += temp;
        }

        /// <summary>
        /// 在Info文字區添加一個字符串
        /// </summary>
        /// <param name="str"></param>
        public void NoteAddString(string str)
        {
            // Appends with no separator or timestamp, so the text continues the current line.
            Note += str;
        }

        /// <summary>
        /// 更換文字區內文字
        /// </summary>
        /// <param name="c"></param>
        public void NoteChangeLastChar(char c)
        {
            // Replaces the final character: "50%" with '!' becomes "50!"; on an empty Note the
            // character becomes the whole text.
            if (Note.Length > 0)
            {
                Note = Note.Substring(0, Note.Length - 1) + c;
            }
            else
            {
                Note = c.ToString();
            }
        }


        /// <summary>
        /// Plain field read by NoteAddLineString on each call; changing it raises nothing.
        /// </summary>
        public bool InsertTime = true;
        #endregion


        #region 檔案(Bin, S19)路徑
        private string binPath = "";

        public string BinPath
        {
            get => binPath;
            set
            {
                binPath = value;

                OnPropertyChanged(nameof(BinPath));
            }
        }

        /// <summary>
        /// Checks the disk on every read; an empty path is rejected before File.Exists is called.
        /// </summary>
        public bool IsHaveSelValidBinFile
        {
            get
            {
                if (BinPath.Length > 0 &&
                    File.Exists(BinPath))
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// Reads the size fresh on each access and gives 0 when no existing file is selected.
        /// </summary>
        public long BinFileLength
        {
            get
            {
                if (IsHaveSelValidBinFile)
                {
                    FileInfo fileInfo = new FileInfo(BinPath);

                    return (uint)fileInfo.Length;
                }

                return 0;
            }
        }
        #endregion


        #region 燒錄項目

        private int progressValue = 100;

        public int ProgressValue
        {
            get => progressValue;
            set
            {
                progressValue = value;

                OnPropertyChanged(nameof(ProgressValue));
            }
        }


        private bool progressAuto = false;

        public bool ProgressAuto
        {
            get => progressAuto;
            set
            {
                progressAuto = value;

                OnPropertyChanged(nameof(ProgressAuto));
            }
        }
        #endregion


        #region Chip 品牌
        /// <summary>
        /// These ChipType values choose the branch in the ChipName setter; any other value skips
        /// all three lookups and runs only the common tail.
        /// </summary>
        private const int ChipTypeFlash = 0;
        private const int ChipTypeI2cEeprom = 1;
        private const int ChipTypeSpiEeprom = 2;

        private int type = ChipTypeFlash;
        /// <summary>
        /// Setting ChipType triggers nothing else: family-specific state is rebuilt only when
        /// ChipName is next assigned, and that setter reads ChipType and ChipManufacturer, so both
        /// must be set first.
        /// </summary>
        public int ChipType
        {
            get => type;
            set
            {
                type = value;

                OnPropertyChanged(nameof(ChipType));
            }
        }


        /// <summary>
        /// The three type checks are derived from ChipType on each read and raise no notification
        /// of their own.
        /// </summary>
        public bool IsFlashChipType
        {
            get
            {
                if (ChipType == ChipTypeFlash)
                {
                    return true;
                }

                return false;
            }
        }


        public bool IsEeprom24ChipType
        {
            get
            {
                if (ChipType == ChipTypeI2cEeprom)
                {
                    return true;
                }

                return false;
            }
        }


        public bool IsSpiEepromChipType
        {
            get
            {
                if (ChipType == ChipTypeSpiEeprom)
                {
                    return true;
                }

                return false;
            }
        }

        private string manu = "";
        public string ChipManufacturer
        {
            get => manu;
            set
            {
                manu = value;

                OnPropertyChanged(nameof(ChipManufacturer));
            }
        }
        
        private string chip = "";
        public string ChipName
        {
            get => chip;
            // Each branch first clears the state of the other two families, then looks up the
            // manufacturer and name in its own registry; a failed lookup clears that family's
            // state too. Whatever the branch, the tail resets the ID-page lock state, refreshes
            // BurnPara's header and drops both file buffers.
            set
            {
                chip = value;

                if (ChipType == ChipTypeFlash)
                {
                    ClearI2CInfo();
                    ClearSPINAND();

                    // A missing entry yields no value and sends control to
                    // CleanSPI_EEPROM_OTP_Info below.
                    var chipInfo = ChipData.FlashVendorRegistry.Instance.FindChip(ChipManufacturer, ChipName);

                    if (chipInfo.HasValue)
                    {
                        // Registry voltages are in tenths of a volt: 18 becomes 1.8, which
                        // ChipVoltage's setter treats as low voltage.
                        ChipVoltage = (double)chipInfo.Value.Registers.Voltage / 10;

                        // IsOtpPresent follows the register HasOtp result, which is separate from
                        // the block count that drives HasOtpBlocks below.
                        if (chipInfo.Value.Registers.HasOtp() != 0)
                        {
                            IsOtpPresent = true;
                        }
                        else
                        {
                            IsOtpPresent = false;
                        }

                        // ChipDataValid must be set before the range flags below, because their
                        // getters and ValidRangeCount report false or 0 unless it is true, and the
                        // repeat checks read those getters.
                        if (chipInfo.Value.Registers.PrimaryFlag() != 0 ||
                            chipInfo.Value.Registers.RangeFlag() != 0 ||
                            chipInfo.Value.ExtendedBlock.SpecialBlock.SpecialFlag() != 0)
                        {
                            ChipDataValid = true;
                        }
                        else
                        {
                            ChipDataValid = false;
                        }

                        // Each extra range counts only when the range flag is set and its id is
                        // nonzero.
                        if (chipInfo.Value.Registers.RangeFlag() != 0 &&
                            chipInfo.Value.ExtendedBlock.RangeBlock.SecondRangeId != 0)
                        {
                            IsSecondRangeValid = true;
                        }
                        else
                        {
                            IsSecondRangeValid = false;
                        }

                        if (chipInfo.Value.Registers.RangeFlag() != 0 &&
                            chipInfo.Value.ExtendedBlock.RangeBlock.ThirdRangeId != 0)
                        {
                            IsThirdRangeValid = true;
                        }
                        else
                        {
                            IsThirdRangeValid = false;
                        }

                        if (chipInfo.Value.Registers.RangeFlag() != 0 &&
                            chipInfo.Value.ExtendedBlock.RangeBlock.FourthRangeId != 0)
                        {
                            IsFourthRangeValid = true;
                        }
                        else
                        {
                            IsFourthRangeValid = false;
                        }


                        // Starts from RangeCount and subtracts one for each extra range that
                        // shares the base id and mode and whose index lies in [BaseRangeIndex,
                        // BaseRangeIndex + RangeCount). Example: RangeCount 4, base index 0 and a
                        // second range with the same id and mode at index 2: that range repeats,
                        // so ValidRangeCount is 3.
                        if (chipInfo.Value.Registers.RangeFlag() != 0 &&
                            chipInfo.Value.ExtendedBlock.RangeBlock.RangeCount() > 0)
                        {
                            bool rpmc0_repeat1 = false;
                            bool rpmc1_repeat1 = false;
                            bool rpmc3_repeat1 = false;

                            ValidRangeCount = chipInfo.Value.ExtendedBlock.RangeBlock.RangeCount();

                            if (IsSecondRangeValid &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.SecondRangeId == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeId &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.SecondRangeMode == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeMode)
                            {
                                if (chipInfo.Value.ExtendedBlock.RangeBlock.SecondRangeIndex() >= chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() &&
                                    chipInfo.Value.ExtendedBlock.RangeBlock.SecondRangeIndex() < (chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() + chipInfo.Value.ExtendedBlock.RangeBlock.RangeCount()))
                                {
                                    rpmc0_repeat1 = true;
                                }
                            }
                            if (IsThirdRangeValid &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.ThirdRangeId == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeId &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.ThirdRangeMode == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeMode)
                            {
                                if (chipInfo.Value.ExtendedBlock.RangeBlock.ThirdRangeIndex() >= chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() &&
                                    chipInfo.Value.ExtendedBlock.RangeBlock.ThirdRangeIndex() < (chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() + chipInfo.Value.ExtendedBlock.RangeBlock.RangeCount()))
                                {
                                    rpmc1_repeat1 = true;
                                }
                            }
                            if (IsFourthRangeValid &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.FourthRangeId == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeId &&
                                chipInfo.Value.ExtendedBlock.RangeBlock.FourthRangeMode == chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeMode)
                            {
                                if (chipInfo.Value.ExtendedBlock.RangeBlock.FourthRangeIndex() >= chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() &&
                                    chipInfo.Value.ExtendedBlock.RangeBlock.FourthRangeIndex() < (chipInfo.Value.ExtendedBlock.RangeBlock.BaseRangeIndex() + chipInfo.Value.ExtendedBlock.RangeBlock.RangeCount()))
                                {
                                    rpmc3_repeat1 = true;
                                }
                            }

                            if (rpmc0_repeat1)
                            {
                                ValidRangeCount--;
                            }

                            if (rpmc1_repeat1)
                            {
                                ValidRangeCount--;
                            }

                            if (rpmc3_repeat1)
                            {
                                ValidRangeCount--;
                            }

                            // Set true whenever this branch runs, whether or not a repeat was
                            // found.
                            IsRPMC_INC_Repeat = true;
                        }
                        else
                        {
                            // No range data: the count and the repeat flag are both cleared.
                            ValidRangeCount = 0;
                            IsRPMC_INC_Repeat = false;
                        }

                        if (chipInfo.Value.ExtendedBlock.SpecialBlock.SpecialFlag() != 0)
                        {
                            IsSpecialRangeValid = true;
                        }
                        else
                        {
                            IsSpecialRangeValid = false;
                        }

                        if (chipInfo.Value.Registers.PrimaryFlag() != 0 &&
                            chipInfo.Value.ExtendedBlock.SpecialBlock.BlockedFlag != 0)
                        {
                            IsOtpRangeBlocked = true;
                        }
                        else
                        {
                            IsOtpRangeBlocked = false;
                        }



                        #region OTP 各顆晶片不完全相同，請勿移出 SPI_EEPROM OTP
                        // The list is rebuilt from scratch for every flash chip, even when the
                        // block count is unchanged; the clear also recomputes IsAllOTPSelected
                        // through the collection handler.
                        OTP.Clear();

                        if (chipInfo.Value.Timing.OtpBlockCount > 0)
                        {
                            HasOtpBlocks = true;

                            // With a lock-register flag, protection depends only on the register
                            // value being nonzero; without one, on the lock command matching one
                            // of the two listed opcodes.
                            bool otpe_regop =
                                    (chipInfo.Value.Timing.LockRegisterFlag != 0) ?
                                    (chipInfo.Value.Timing.LockRegisterValue != 0) :
                                    (chipInfo.Value.Timing.LockCommand == 0x3A ||
                                     chipInfo.Value.Timing.LockCommand == 0xB1);

                            if (otpe_regop)
                            {
                                IsOtpProtected = true;
                            }
                            else
                            {
                                IsOtpProtected = false;
                            }


                            // Only Block1's lock bit decides IsOtpLockEnabled for the whole chip.
                            if (chipInfo.Value.Timing.Block1.LockBit != 0)
                            {
                                IsOtpLockEnabled = true;
                            }
                            else
                            {
                                IsOtpLockEnabled = false;
                            }
                        }
                        else
                        {
                            HasOtpBlocks = false;

                            IsOtpProtected = false;

                            IsOtpLockEnabled = false;
                        }


                        // One OTPInfo per reported block, up to four, so a larger count still adds
                        // four. Selection and path are set before Add, while no handler is
                        // attached, so restoring them from Config does not write Config back. Add
                        // order fixes each item's position, which OnItemPropertyChanged uses to
                        // pick the Config slot, and each Add recomputes IsAllOTPSelected.
                        if (chipInfo.Value.Timing.OtpBlockCount > 0)
                        {
                            OTPInfo info1 = new OTPInfo();
                            info1.IsSelected = Config.Instance.Default.Otp1_sel;
                            info1.FilePath = Config.Instance.Default.Otp1_file;
                            info1.IndexDec = 0;
                            info1.AddrHex = chipInfo.Value.Timing.Block1.Address;
                            info1.SizeDec = chipInfo.Value.Timing.Block1.Size();
                            // Each item starts with an unknown lock state; nothing here reads it
                            // from the chip.
                            info1.LockState = OTPLockState.UNKNOW;
                            OTP.Add(info1);
                        }

                        if (chipInfo.Value.Timing.OtpBlockCount > 1)
                        {
                            OTPInfo info2 = new OTPInfo();
                            info2.IsSelected = Config.Instance.Default.Otp2_sel;
                            info2.FilePath = Config.Instance.Default.Otp2_file;
                            info2.IndexDec = 1;
                            info2.AddrHex = chipInfo.Value.Timing.Block2.Address;
                            info2.SizeDec = chipInfo.Value.Timing.Block2.Size();
                            info2.LockState = OTPLockState.UNKNOW;
                            OTP.Add(info2);
                        }

                        if (chipInfo.Value.Timing.OtpBlockCount > 2)
                        {
                            OTPInfo info3 = new OTPInfo();
                            info3.IsSelected = Config.Instance.Default.Otp3_sel;
                            info3.FilePath = Config.Instance.Default.Otp3_file;
                            info3.IndexDec = 2;
                            info3.AddrHex = chipInfo.Value.Timing.Block3.Address;
                            info3.SizeDec = chipInfo.Value.Timing.Block3.Size();
                            info3.LockState = OTPLockState.UNKNOW;
                            OTP.Add(info3);
                        }

                        if (chipInfo.Value.Timing.OtpBlockCount > 3)
                        {
                            OTPInfo info4 = new OTPInfo();
                            info4.IsSelected = Config.Instance.Default.Otp4_sel;
                            info4.FilePath = Config.Instance.Default.Otp4_file;
                            info4.IndexDec = 3;
                            info4.AddrHex = chipInfo.Value.Timing.Block4.Address;
                            info4.SizeDec = chipInfo.Value.Timing.Block4.Size();
                            info4.LockState = OTPLockState.UNKNOW;
                            OTP.Add(info4);
                        }

                        #endregion


                        // Both UQID flags come only from the flash lookup; the other branches and
                        // a failed lookup clear them through CleanSPI_EEPROM_OTP_Info.
                        if (chipInfo.Value.ExtendedBlock.SelUqidBlock.Supported != 0)
                        {
                            IsSelUqidAvailable = true;
                        }
                        else
                        {
                            IsSelUqidAvailable = false;
                        }

                        if (chipInfo.Value.ExtendedBlock.UqidPageBlock.Supported != 0)
                        {
                            IsHaveUQIDPageVersion = true;
                        }
                        else
                        {
                            IsHaveUQIDPageVersion = false;
                        }
                    }
                    else
                    {
                        // Unknown flash chip: clear the flash-side state; the I2C and SPI state
                        // was already cleared at the top of this branch.
                        CleanSPI_EEPROM_OTP_Info();
                    }
                }
                else if (ChipType == ChipTypeI2cEeprom)
                {
                    CleanSPI_EEPROM_OTP_Info();
                    ClearSPINAND();

                    // The flash-side OTP and range state and the SPI block-protect state are
                    // cleared before this lookup, so only I2C values remain to be set.
                    var info = EepromVendors.VendorRegistry.Instance.FindChip(ChipManufacturer, ChipName);

                    if (info.HasValue)
                    {
                        ChipVoltage = (double)info.Value.Info.OperatingVoltage / 10;

                        // The ID-page flags nest: the secondary flag needs the ID page and the
                        // tertiary flag needs the secondary one, so a chip without an ID page
                        // clears all three and the size.
                        if (info.Value.Info.IdPageSupported != 0)
                        {
                            IsIdPageAvailable = true;
                            IdPageValue = info.Value.Info.IdPageSize;

                            if (info.Value.Info.UqidPageSupported != 0)
                            {
                                IsIdPageSecondaryEnabled = true;

                                if (info.Value.Info.UqidExtendable != 0)
                                {
                                    IsIdPageTertiaryEnabled = true;
                                }
                                else
                                {
                                    IsIdPageTertiaryEnabled = false;
                                }
                            }
                            else
                            {
                                IsIdPageSecondaryEnabled = false;
                                IsIdPageTertiaryEnabled = false;
                            }
                        }
                        else
                        {
                            IsIdPageAvailable = false;
                            IsIdPageSecondaryEnabled = false;
                            IsIdPageTertiaryEnabled = false;
                            IdPageValue = 0;
                        }


                        // Security-page support feeds IsSecondaryIdAvailable and its size, which
                        // ShowAuto uses for tab 6.
                        if (info.Value.Info.SecurityPageSupported != 0)
                        {
                            IsSecondaryIdAvailable = true;
                            SecondaryIdValue = info.Value.Info.SecurityPageSize;
                        }
                        else
                        {
                            IsSecondaryIdAvailable = false;
                            SecondaryIdValue = 0;
                        }


                        // IdPageLength must be set before IdPageDump, because the dump's setter
                        // uses it to size the zero-padded remove text. The value prints with two
                        // hex digits per byte, so 2 bytes holding 0x0E give "0x000E".
                        if (info.Value.Info.WpRegisterSupported != 0)
                        {
                            HasIdPageContent = true;

                            IdPageLength = info.Value.Info.WpRegisterBytes;

                            IdPageDump = "0x" + info.Value.Info.WpRegisterEnableValue.ToString("X" + (IdPageLength * 2).ToString());
                        }
                        else
                        {
                            HasIdPageContent = false;
                            IdPageDump = "";
                            // Without a WP register the length falls back to 1, the same default
                            // ClearI2CInfo uses.
                            IdPageLength = 1;
                        }
                    }
                    else
                    {
                        ClearI2CInfo();
                    }
                }
                else if (ChipType == ChipTypeSpiEeprom)
                {
                    CleanSPI_EEPROM_OTP_Info();
                    ClearI2CInfo();

                    // The flash-side and I2C state are cleared first; ChipVoltage is not assigned
                    // in this branch.
                    var info = SpiEepromCatalog.VendorCatalog.Instance.FindChip(ChipManufacturer, ChipName);

                    if (info.HasValue)
                    {
                        // Assigning the mask also derives IsSpiProtectionActive and the four block
                        // flags in its setter.
                        SpiBlockProtectMask = info.Value.Info.BlockProtectMask;

                        if (info.Value.Info.IdPageSupported != 0)
                        {
                            IsSpiIdPageAvailable = true;
                            SpiIdPageFlag = info.Value.Info.IdPageFlag;
                        }
                        else
                        {
                            IsSpiIdPageAvailable = false;
                            SpiIdPageFlag = 0;
                        }


                        if (info.Value.Info.SecondarySupported != 0)
                        {
                            IsSpiSecondaryAvailable = true;
                            SpiSecondaryValue = info.Value.Info.SecondarySize;

                            // IsSpiSecondaryBlocked is set from the catalog only when a secondary
                            // area exists and is cleared otherwise.
                            if (info.Value.Info.SecondaryBlocked != 0)
                            {
                                IsSpiSecondaryBlocked = true;
                            }
                            else
                            {
                                IsSpiSecondaryBlocked = false;
                            }
                        }
                        else
                        {
                            IsSpiSecondaryAvailable = false;
                            IsSpiSecondaryBlocked = false;
                            SpiSecondaryValue = 0;
                        }
                    }
                    else
                    {
                        // Unknown SPI chip: its own state is cleared; the other families were
                        // cleared above.
                        ClearSPINAND();
                    }
                }
                

                // The lock state read for the previous chip no longer applies, so it returns to
                // Unknown for every chip type.
                IdPageLockState = UsbSupport.UsbFlashProgrammer.LockState.Unknown;

                BurnPara.Instance.RefreshHeader();

                // Dropping the buffers also clears both hex views, the checksum and
                // IsSFDPBufValid.
                FileBytes = null;
                SfdpBytes = null;
                // ChipName's own notification is raised last, after every derived property has
                // changed.
                OnPropertyChanged(nameof(ChipName));
            }
        }
        #endregion


        #region 燒錄時是否檢查芯片

        /// <summary>
        /// 燒錄時檢查芯片選項(-1, 0, 1, 2)
        /// </summary>
        private int checkChip = -1;
        /// <summary>
        /// 指示當前設置的燒錄前檢查的級別
        /// </summary>
        public int ChipCheckIndex
        {
            // With BurnPara's auto-check off, the getter reports 0 whatever was stored, so
            // IsChipCheckIndexValid is then true. With it on, the stored value is returned, and
            // the initial -1 reads as invalid until another value is set. The setter raises no
            // notification.
            get
            {
                if (BurnPara.Instance.IsAutoCheckChip)
                {
                    return checkChip;
                }
                else
                {
                    return 0;
                }
            }
            set => checkChip = value;
        }

        public bool IsChipCheckIndexValid
        {
            get
            {
                if (ChipCheckIndex >= 0)
                {
                    return true;
                }

                return false;
            }
        }
        #endregion


        #region 其他
        private uint chipSize = 0;

        /// <summary>
        /// Plain storage; the setter raises no notification.
        /// </summary>
        public uint ChipSize
        {
            get => chipSize;
            set
            {
                chipSize = value;
            }
        }

        /// <summary>
        /// Settings read by the normal mode's checks (BinVerification.Verifier): the switch mode,
        /// the flags of RunShowResultAsync and the range and layout of BlockReadAsync.
        /// </summary>
        public BinVerification.EnumSwitchMode SwitchMode { get; set; }
        public bool IsEraseMainData { get; set; }
        public bool EnableChipIDManage { get; set; }
        public bool IgnoredataWrittenDifferently { get; set; }
        public bool IgnorePartialDataDifferences { get; set; }
        internal UsbSupport.UsbFlashProgrammer.AddressCommand BlockReadCommand { get; set; }
        public bool ApplyProtectionOnBlockRead { get; set; }
        public CellLayout BlockCellLayout { get; set; } = new CellLayout();
        public uint EndAddress { get; set; }
        public uint FlashWriteStartAddr { get; set; }

        /// <summary>
        /// Holds only the cell count; BlockCellLayout starts with a new instance, so it is non-null
        /// until reassigned.
        /// </summary>
        public class CellLayout
        {
            public int CellNum { get; set; }
        }


        /// <summary>
        /// 設置系統是否允許螢幕關閉
        /// </summary>
        private bool isAllowScreenOff = true;
        /// <summary>
        /// 設置系統是否允許螢幕關閉
        /// </summary>
        public bool IsAllowScreenOff
        {
            get => isAllowScreenOff;
            set
            {
                isAllowScreenOff = value;

                OnPropertyChanged(nameof(IsAllowScreenOff));
            }
        }

        /// <summary>
        /// 設置系統阻止睡眠的模式
        /// 
        /// 0: System Idle
        /// 1: Screen Saver
        /// 2: Insert USB Driver
        /// 
        /// </summary>
        private int preventSleepMode = 0;
        /// <summary>
        /// 設置系統阻止睡眠的模式
        /// 
        /// 0: System Idle
        /// 1: Screen Saver
        /// 2: Insert USB Driver
        /// 
        /// </summary>
        public int PreventSleepMode
        {
            get => preventSleepMode;
            set
            {
                preventSleepMode = value;

                OnPropertyChanged(nameof(PreventSleepMode));
            }
        }

        private bool isEnableSound = true;
        /// <summary>
        /// 指示系統是否允許發聲
        /// </summary>
        public bool IsEnableSound
        {
            get => isEnableSound;
            set
            {
                isEnableSound = value;

                OnPropertyChanged(nameof(IsEnableSound));
            }
        }
        #endregion


        #region 炸機預防
        /// <summary>
        /// 當前燒錄模式的芯片電壓
        /// </summary>
        private double chipVol = 3.3;
        public double ChipVoltage
        {
            get => chipVol;
            // Below 2.5 V the low-voltage note is shown in dark red. At 2.5 V and above the normal
            // note is used with a brush from ThemeSet.GetColor(), and the note is hidden. Example:
            // 1.8 shows the warning, 3.3 hides it.
            set
            {
                chipVol = value;

                if (chipVol < 2.5)
                {
                    ChipVolNote = Langs._1P8_chip_note;
                    ChipVolNoteColor = Brushes.DarkRed;
                    ShowVolNote = true;
                }
                else
                {
                    ChipVolNote = Langs._3P3_chip_note;
                    ChipVolNoteColor = new SolidColorBrush(ThemeSet.GetColor());
                    ShowVolNote = false;
                }

                OnPropertyChanged(nameof(ChipVoltage));
            }
        }


        private bool showVolNote = false;

        public bool ShowVolNote
        {
            get => showVolNote;
            set
            {
                showVolNote = value;

                OnPropertyChanged(nameof(ShowVolNote));
            }
        }


        /// <summary>
        /// 文字標籤提示低電壓的顏色
        /// </summary>
        private Brush chipVolNoteColor = Brushes.Cyan;
        /// <summary>
        /// 文字標籤提示低電壓的顏色
        /// </summary>
        public Brush ChipVolNoteColor
        {
            get => chipVolNoteColor;
            private set
            {
                chipVolNoteColor = value;

                OnPropertyChanged(nameof(ChipVolNoteColor));
            }
        }

        /// <summary>
        /// 指示燒錄模式的芯片電壓
        /// </summary>
        private string chipVolNote = string.Empty;
        /// <summary>
        /// 指示燒錄模式的芯片電壓
        /// </summary>
        public string ChipVolNote
        {
            get => chipVolNote;
            set
            {
                chipVolNote = value;

                OnPropertyChanged(nameof(ChipVolNote));
            }
        }
        #endregion


        #region SPI EEPROM  IDPage功能
        private bool isOtpPresent = false;

        public bool IsOtpPresent
        {
            get => isOtpPresent;
            set
            {
                isOtpPresent = value;

                OnPropertyChanged(nameof(IsOtpPresent));
            }
        }


        private bool chipDataValid = false;

        public bool ChipDataValid
        {
            get => chipDataValid;
            set
            {
                chipDataValid = value;

                OnPropertyChanged(nameof(ChipDataValid));
            }
        }

        private bool isRPMC_INC_Repeat = false;

        public bool IsRPMC_INC_Repeat
        {
            // The range getters are gated by ChipDataValid, so clearing that flag hides them all
            // while the stored values remain; the setters store and notify without checking it.
            get => ChipDataValid && isRPMC_INC_Repeat;
            set
            {
                isRPMC_INC_Repeat = value;

                OnPropertyChanged(nameof(IsRPMC_INC_Repeat));
            }
        }


        private bool isSecondRangeValid = false;

        public bool IsSecondRangeValid
        {
            get => ChipDataValid && isSecondRangeValid;
            set
            {
                isSecondRangeValid = value;

                OnPropertyChanged(nameof(IsSecondRangeValid));
            }
        }

        private bool isThirdRangeValid = false;

        public bool IsThirdRangeValid
        {
            get => ChipDataValid && isThirdRangeValid;
            set
            {
                isThirdRangeValid = value;

                OnPropertyChanged(nameof(IsThirdRangeValid));
            }
        }

        private bool isFourthRangeValid = false;

        public bool IsFourthRangeValid
        {
            get => ChipDataValid && isFourthRangeValid;
            set
            {
                isFourthRangeValid = value;

                OnPropertyChanged(nameof(IsFourthRangeValid));
            }
        }


        private int validRangeCount = 0;

        public int ValidRangeCount
        {
            // Reports 0 while ChipDataValid is false, whatever count was stored.
            get => ChipDataValid ? validRangeCount : 0;
            set
            {
                validRangeCount = value;

                OnPropertyChanged(nameof(ValidRangeCount));
            }
        }


        private bool isSupport_Dual = false;

        public bool IsSpecialRangeValid
        {
            // Gated by ChipDataValid like the range flags.
            get => ChipDataValid && isSupport_Dual;
            set
            {
                isSupport_Dual = value;

                OnPropertyChanged(nameof(IsSpecialRangeValid));
            }
        }

        private bool isSupport_Quad = false;

        public bool IsOtpRangeBlocked
        {
            get => false;
            set
            {
                isSupport_Quad = false;

                OnPropertyChanged(nameof(IsOtpRangeBlocked));
            }
        }


        /// <summary>
        /// 當芯片品牌為SPI_EEPROM時, 清空與其相關芯片功能
        /// </summary>
        private void CleanSPI_EEPROM_OTP_Info()
        {
            // Resets the OTP list and the flash range, OTP and UQID flags; ChipVoltage,
            // IsOtpProtected and IsOtpLockEnabled are left as they are. Clearing OTP also drives
            // IsAllOTPSelected to false through the collection handler.
            OTP.Clear();
            HasOtpBlocks = false;
            IsOtpPresent = false;
            ChipDataValid = false;
            IsRPMC_INC_Repeat = false;
            IsSecondRangeValid = false;
            IsThirdRangeValid = false;
            IsFourthRangeValid = false;
            ValidRangeCount = 0;
            IsSpecialRangeValid = false;
            IsOtpRangeBlocked = false;
            IsSelUqidAvailable = false;
            IsHaveUQIDPageVersion = false;
        }
        #endregion


        #region OTP 指令
        /// <summary>
        /// Erase, write and verify start enabled and lock starts disabled; these setters only store
        /// and notify.
        /// </summary>
        private bool isOTPAutoErase = true;

        public bool IsOTPAutoErase
        {
            get => isOTPAutoErase;
            set
            {
                isOTPAutoErase = value;

                OnPropertyChanged(nameof(IsOTPAutoErase));
            }
        }


        private bool isOTPAutoWrite = true;

        public bool IsOTPAutoWrite
        {
            get => isOTPAutoWrite;
            set
            {
                isOTPAutoWrite = value;

                OnPropertyChanged(nameof(IsOTPAutoWrite));
            }
        }


        private bool isOTPAutoVerify = true;

        public bool IsOTPAutoVerify
        {
            get => isOTPAutoVerify;
            set
            {
                isOTPAutoVerify = value;

                OnPropertyChanged(nameof(IsOTPAutoVerify));
            }
        }


        private bool isOTPAutoLock = false;

        public bool IsOTPAutoLock
        {
            get => isOTPAutoLock;
            set
            {
                isOTPAutoLock = value;

                OnPropertyChanged(nameof(IsOTPAutoLock));
            }
        }


        private bool isOTPAutoAddToNormAuto = false;

        /// <summary>
        /// Feeds ShowAuto for tab 2, so it raises AutoShowRefresh, and BurnPara's header is
        /// refreshed after this property's own notification.
        /// </summary>
        public bool IsOTPAutoAddToNormAuto
        {
            get => isOTPAutoAddToNormAuto;
            set
            {
                isOTPAutoAddToNormAuto = value;

                AutoShowRefresh = true;

                OnPropertyChanged(nameof(IsOTPAutoAddToNormAuto));

                BurnPara.Instance.RefreshHeader();
            }
        }

        private bool isOTPAutoBulk = false;

        /// <summary>
        /// Also raises OTPAutoBulkIcon, which has no setter and is derived from this flag on each
        /// read.
        /// </summary>
        public bool IsOTPAutoBulk
        {
            get => isOTPAutoBulk;
            set
            {
                isOTPAutoBulk = value;

                OnPropertyChanged(nameof(IsOTPAutoBulk));

                OnPropertyChanged(nameof(OTPAutoBulkIcon));
            }
        }

        public PackIconKind OTPAutoBulkIcon
        {
            get
            {
                if (IsOTPAutoBulk)
                {
                    return PackIconKind.AutoFix;
                }
                else
                {
                    return PackIconKind.AutoFixOff;
                }
            }
        }

        /// <summary>
        /// Exposes the single readonly collection; every add or remove by any caller passes through
        /// OTP_CollectionChanged.
        /// </summary>
        public ObservableCollection<OTPInfo> OTP => otp;


        private bool hasOtpBlocks = false;

        /// <summary>
        /// Changed only by ChipName and CleanSPI_EEPROM_OTP_Info; it feeds ShowAuto for tab 2,
        /// hence AutoShowRefresh.
        /// </summary>
        public bool HasOtpBlocks
        {
            get => hasOtpBlocks;
            private set
            {
                hasOtpBlocks = value;

                AutoShowRefresh = true;

                OnPropertyChanged(nameof(HasOtpBlocks));
            }
        }


        private bool isOtpProtected = false;

        public bool IsOtpProtected
        {
            get => isOtpProtected;
            private set
            {
                isOtpProtected = value;

                OnPropertyChanged(nameof(IsOtpProtected));
            }
        }


        private bool isOtpLockEnabled = false;

        public bool IsOtpLockEnabled
        {
            get => isOtpLockEnabled;
            private set
            {
                isOtpLockEnabled = value;

                OnPropertyChanged(nameof(IsOtpLockEnabled));
            }
        }


        private bool isSelUqidAvailable = false;

        /// <summary>
        /// Feeds ShowAuto for tab 3, so it raises AutoShowRefresh.
        /// </summary>
        public bool IsSelUqidAvailable
        {
            get => isSelUqidAvailable;
            private set
            {
                isSelUqidAvailable = value;

                AutoShowRefresh = true;

                OnPropertyChanged(nameof(IsSelUqidAvailable));
            }
        }


        private bool isHaveUQIDPageVersion = false;

        public bool IsHaveUQIDPageVersion
        {
            get => isHaveUQIDPageVersion;
            private set
            {
                isHaveUQIDPageVersion = value;

                OnPropertyChanged(nameof(IsHaveUQIDPageVersion));
            }
        }


        /// <summary>
        /// The BP selections are user choices with no link to the chip-derived IsSpiBlock flags
        /// below.
        /// </summary>
        private bool isSPIEEPROMSelBP0;

        public bool IsSPIEEPROMSelBP0
        {
            get => isSPIEEPROMSelBP0;
            set
            {
                isSPIEEPROMSelBP0 = value;

                OnPropertyChanged(nameof(IsSPIEEPROMSelBP0));
            }
        }


        private bool isSPIEEPROMSelBP1;

        public bool IsSPIEEPROMSelBP1
        {
            get => isSPIEEPROMSelBP1;
            set
            {
                isSPIEEPROMSelBP1 = value;

                OnPropertyChanged(nameof(IsSPIEEPROMSelBP1));
            }
        }


        private bool isSPIEEPROMSelBP2;

        public bool IsSPIEEPROMSelBP2
        {
            get => isSPIEEPROMSelBP2;
            set
            {
                isSPIEEPROMSelBP2 = value;

                OnPropertyChanged(nameof(IsSPIEEPROMSelBP2));
            }
        }


        private bool isSPIEEPROMSelBP3;

        public bool IsSPIEEPROMSelBP3
        {
            get => isSPIEEPROMSelBP3;
            set
            {
                isSPIEEPROMSelBP3 = value;

                OnPropertyChanged(nameof(IsSPIEEPROMSelBP3));
            }
        }


        private readonly ObservableCollection<OTPInfo> otp = new ObservableCollection<OTPInfo>();

        /// <summary>
        /// OTP選擇全部 null指示只有Normal OTP選項, true指示全選, false指示沒有選擇
        /// </summary>
        private bool? isAllOTPSelected = false;

        /// <summary>
        /// OTP選擇全部 null指示只有Normal OTP選項, true指示全選, false指示沒有選擇
        /// </summary>
        public bool? IsAllOTPSelected
        {
            get => isAllOTPSelected;
            // Null is turned into a definite choice: true when the current value is false, false
            // otherwise, so an incoming null while the state is null clears every item. An
            // unchanged value returns early. When items report their IsSelected change,
            // OnItemPropertyChanged saves each Config slot and recomputes this field from the
            // items.
            set
            {
                if (value == null)
                {
                    if(isAllOTPSelected == false)
                    {
                        value = true;
                    }
                    else
                    {
                        value = false;
                    }
                }

                if (isAllOTPSelected == value)
                {
                    return;
                }
                isAllOTPSelected = value;

                if (isAllOTPSelected != null)
                {                    
                    for (int i = 0; i < OTP.Count; i++)
                    {
                        if (value == true)
                        {
                            OTP[i].IsSelected = true;
                        }
                        else
                        {
                            OTP[i].IsSelected = false;
                        }
                    }
                }

                OnPropertyChanged(nameof(IsAllOTPSelected));
            }
        }


        private bool isOTPMerge = false;

        public bool IsOTPMerge
        {
            get => isOTPMerge;
            set
            {
                isOTPMerge = value;

                OnPropertyChanged(nameof(IsOTPMerge));
            }
        }

        private string oTPMergeFilePath = "";

        public string OTPMergeFilePath
        {
            get => oTPMergeFilePath;
            set
            {
                oTPMergeFilePath = value;

                OnPropertyChanged(nameof(OTPMergeFilePath));
            }
        }
        #endregion


        #region SPI EEPROM IICEEPROM

        private bool iicEEPROMSupportWPRegister = false;

        /// <summary>
        /// Set from the I2C chip's WP-register support; ClearI2CInfo resets it.
        /// </summary>
        public bool HasIdPageContent
        {
            get => iicEEPROMSupportWPRegister;
            private set
            {
                iicEEPROMSupportWPRegister = value;

                OnPropertyChanged(nameof(HasIdPageContent));
            }
        }

        private string iicEEPROMWPRegShow = "";

        public string IdPageDump
        {
            get => iicEEPROMWPRegShow;
            // For a non-empty dump, the remove text is a fixed label plus zero printed with
            // 2·IdPageLength hex digits, so a length of 2 gives " Remove PWRegSftItem 0x0000"; an
            // empty dump clears it. The enable text always mirrors the dump.
            private set
            {
                iicEEPROMWPRegShow = value;

                if (string.IsNullOrEmpty(value) == false)
                {
                    int count = 0;
                    IICEEPROMWPRegRemoveShow = " Remove PWRegSftItem 0x" + count.ToString("X" + (IdPageLength * 2).ToString());
                }
                else
                {
                    IICEEPROMWPRegRemoveShow = "";
                }

                IICEEPROMWPRegEnableShow = value;

                OnPropertyChanged(nameof(IdPageDump));
            }
        }

        private int iicEEPROMBYTEWPRegisterIndex = 1;

        /// <summary>
        /// Byte width used only to size the hex strings; it must be current before IdPageDump is
        /// assigned.
        /// </summary>
        public int IdPageLength
        {
            get => iicEEPROMBYTEWPRegisterIndex;
            private set
            {
                iicEEPROMBYTEWPRegisterIndex = value;

                OnPropertyChanged(nameof(IdPageLength));
            }
        }


        private string iicEEPROMWPRegRemoveShow = " Remove WPRegOpItem ";

        public string IICEEPROMWPRegRemoveShow
        {
            get => iicEEPROMWPRegRemoveShow;
            set
            {
                iicEEPROMWPRegRemoveShow = value;

                OnPropertyChanged(nameof(IICEEPROMWPRegRemoveShow));
            }
        }


        private string iicEEPROMWPRegEnableShow = " Remove WPRegOpItem ";

        public string IICEEPROMWPRegEnableShow
        {
            get => iicEEPROMWPRegEnableShow;
            set
            {
                iicEEPROMWPRegEnableShow = value;

                OnPropertyChanged(nameof(IICEEPROMWPRegEnableShow));
            }
        }


        /// <summary>
        /// Self-assignment re-runs IdPageDump's setter, rebuilding the remove and enable texts from
        /// the current IdPageLength and raising their notifications again.
        /// </summary>
        public void IICEEPROMWPRegShowReset()
        {
            IdPageDump = IdPageDump;
        }


        private bool iicEEPROMSupportIDPage = false;

        public bool IsSecondaryIdAvailable
        {
            get => iicEEPROMSupportIDPage;
            private set
            {
                iicEEPROMSupportIDPage = value;

                OnPropertyChanged(nameof(IsSecondaryIdAvailable));
            }
        }

        private uint secondaryIdValue = 0;

        public uint SecondaryIdValue
        {
            get => secondaryIdValue;
            // A value of 0 or 1 picks the label "0x0" and anything larger "0x00"; the text is the
            // plain decimal value, so 32 gives "32".
            private set
            {
                secondaryIdValue = value;

                if (value <= 1)
                {
                    SecondaryIdLabel = "0x0";
                }
                else
                {
                    SecondaryIdLabel = "0x00";
                }

                SecondaryIdText = $"{value}";


                OnPropertyChanged(nameof(SecondaryIdValue));
            }
        }


        private string secondaryIdText = "32";

        public string SecondaryIdText
        {
            get => secondaryIdText;
            private set
            {
                secondaryIdText = value;

                OnPropertyChanged(nameof(SecondaryIdText));
            }
        }

        private string secondaryIdLabel = "";

        public string SecondaryIdLabel
        {
            get => secondaryIdLabel;
            private set
            {
                secondaryIdLabel = value;

                OnPropertyChanged(nameof(SecondaryIdLabel));
            }
        }

        private bool isHaveI2CEEPROMIDPageVersion = false;

        public bool IsIdPageAvailable
        {
            // Feeds ShowAuto for tab 5, so it raises AutoShowRefresh.
            get => isHaveI2CEEPROMIDPageVersion;
            private set
            {
                isHaveI2CEEPROMIDPageVersion = value;
                AutoShowRefresh = true;
                OnPropertyChanged(nameof(IsIdPageAvailable));
            }
        }

        private uint i2cEEPROMIDPageSizeByte = 0x00;

        public uint IdPageValue
        {
            get => i2cEEPROMIDPageSizeByte;
            // IdPageValueText tracks the decimal form; ClearI2CInfo sets 0, giving "0".
            private set
            {
                i2cEEPROMIDPageSizeByte = value;

                IdPageValueText = value.ToString();

                OnPropertyChanged(nameof(IdPageValue));
            }
        }


        private string idPageValueText = "";

        public string IdPageValueText
        {
            get => idPageValueText;
            set
            {
                idPageValueText = value;

                OnPropertyChanged(nameof(IdPageValueText));
            }
        }

        private bool isHaveI2CEEPROMUQIDPageVersion = false;

        public bool IsIdPageSecondaryEnabled
        {
            get => isHaveI2CEEPROMUQIDPageVersion;
            private set
            {
                isHaveI2CEEPROMUQIDPageVersion = value;

                OnPropertyChanged(nameof(IsIdPageSecondaryEnabled));
            }
        }

        private bool isI2CEEPROMUQIDPageVersionCanBeExtended = false;

        public bool IsIdPageTertiaryEnabled
        {
            get => isI2CEEPROMUQIDPageVersionCanBeExtended;
            private set
            {
                isI2CEEPROMUQIDPageVersionCanBeExtended = value;

                OnPropertyChanged(nameof(IsIdPageTertiaryEnabled));
            }
        }


        /// <summary>
        /// Resets the I2C capability values and the ID-page lock state; ChipVoltage is left alone.
        /// IdPageDump is emptied before the length returns to 1, and an empty dump clears the
        /// remove text whatever the length.
        /// </summary>
        private void ClearI2CInfo()
        {
            HasIdPageContent = false;
            IdPageDump = "";
            IdPageLength = 1;
            IsSecondaryIdAvailable = false;
            SecondaryIdValue = 0;
            IsIdPageAvailable = false;
            IdPageValue = 0;
            IsIdPageSecondaryEnabled = false;
            IsIdPageTertiaryEnabled = false;
            IdPageLockState = UsbSupport.UsbFlashProgrammer.LockState.Unknown;
        }
        #endregion


        #region SPINAND Info

        private string idPageFilePaht = "";

        public string IDPageFilePath
        {
            get => idPageFilePaht;
            set
            {
                idPageFilePaht = value;

                OnPropertyChanged(nameof(IDPageFilePath));
            }
        }

        private byte spiBlockProtectMask = 0x00;

        public byte SpiBlockProtectMask
        {
            get => spiBlockProtectMask;
            private set
            {
                spiBlockProtectMask = value;

                // Any nonzero mask marks protection active; zero clears it and all four block
                // flags.
                if (spiBlockProtectMask != 0)
                {
                    IsSpiProtectionActive = true;

                    int count = 0;

                    // Bits are scanned from 0 to 7, and the first four set bits, in ascending
                    // order, turn on IsSpiBlock0Active to IsSpiBlock3Active; flags past the number
                    // of set bits are cleared after the loop. Example: mask 0x1C has bits 2, 3 and
                    // 4 set, so blocks 0 to 2 are active and block 3 is not; a fifth set bit adds
                    // no flag.
                    for (int i = 0; i < 8; i++)
                    {
                        if ((spiBlockProtectMask & (1 << i)) != 0)
                        {
                            if (count == 0)
                            {
                                IsSpiBlock0Active = true;
                            }
                            else if (count == 1)
                            {
                                IsSpiBlock1Active = true;
                            }
                            else if (count == 2)
                            {
                                IsSpiBlock2Active = true;
                            }
                            else if (count == 3)
                            {
                                IsSpiBlock3Active = true;
                            }

                            count++;
                        }
                    }

                    if (count < 1)
                    {
                        IsSpiBlock0Active = false;
                    }

                    if (count < 2)
                    {
                        IsSpiBlock1Active = false;
                    }

                    if (count < 3)
                    {
                        IsSpiBlock2Active = false;
                    }

                    if (count < 4)
                    {
                        IsSpiBlock3Active = false;
                    }
                }
                else
                {
                    IsSpiProtectionActive = false;

                    IsSpiBlock0Active = false;

                    IsSpiBlock1Active = false;

                    IsSpiBlock2Active = false;

                    IsSpiBlock3Active = false;
                }


                OnPropertyChanged(nameof(SpiBlockProtectMask));
            }
        }


        private bool isHaveSPINAND_IDPageVersion = false;

        public bool IsSpiProtectionActive
        {
            get => isHaveSPINAND_IDPageVersion;
            private set
            {
                isHaveSPINAND_IDPageVersion = value;
                
                OnPropertyChanged(nameof(IsSpiProtectionActive));
            }
        }

        private bool isSPINAND_IDPage_HaveBP0 = false;

        public bool IsSpiBlock0Active
        {
            get => isSPINAND_IDPage_HaveBP0;
            private set
            {
                isSPINAND_IDPage_HaveBP0 = value;

                OnPropertyChanged(nameof(IsSpiBlock0Active));
            }
        }

        private bool isSPINAND_IDPage_HaveBP1 = false;

        public bool IsSpiBlock1Active
        {
            get => isSPINAND_IDPage_HaveBP1;
            private set
            {
                isSPINAND_IDPage_HaveBP1 = value;

                OnPropertyChanged(nameof(IsSpiBlock1Active));
            }
        }

        private bool isSPINAND_IDPage_HaveBP2 = false;

        public bool IsSpiBlock2Active
        {
            get => isSPINAND_IDPage_HaveBP2;
            private set
            {
                isSPINAND_IDPage_HaveBP2 = value;

                OnPropertyChanged(nameof(IsSpiBlock2Active));
            }
        }

        private bool isSPINAND_IDPage_HaveBP3 = false;

        public bool IsSpiBlock3Active
        {
            get => isSPINAND_IDPage_HaveBP3;
            private set
            {
                isSPINAND_IDPage_HaveBP3 = value;

                OnPropertyChanged(nameof(IsSpiBlock3Active));
            }
        }

        private bool isHaveSPINAND_UQIDPageVersion = false;

        public bool IsSpiIdPageAvailable
        {
            get => isHaveSPINAND_UQIDPageVersion;
            private set
            {
                isHaveSPINAND_UQIDPageVersion = value;

                OnPropertyChanged(nameof(IsSpiIdPageAvailable));
            }
        }

        private int spinandUQIDpageOffsetAddrInByte = 0;

        /// <summary>
        /// Taken from the catalog's IdPageFlag when an ID page is supported, otherwise 0.
        /// </summary>
        public int SpiIdPageFlag
        {
            get => spinandUQIDpageOffsetAddrInByte;
            private set
            {
                spinandUQIDpageOffsetAddrInByte = value;

                OnPropertyChanged(nameof(SpiIdPageFlag));
            }
        }


        private bool isHaveSPINAND_PlaneSelVersion = false;

        /// <summary>
        /// Feeds ShowAuto for tab 8, so it raises AutoShowRefresh.
        /// </summary>
        public bool IsSpiSecondaryAvailable
        {
            get => isHaveSPINAND_PlaneSelVersion;
            private set
            {
                isHaveSPINAND_PlaneSelVersion = value;

                AutoShowRefresh = true;

                OnPropertyChanged(nameof(IsSpiSecondaryAvailable));
            }
        }

        private int spinandPlaneSelSizeInByte = 0;

        /// <summary>
        /// SpiSecondaryValueText tracks the decimal form; ClearSPINAND sets 0, giving "0".
        /// </summary>
        public int SpiSecondaryValue
        {
            get => spinandPlaneSelSizeInByte;
            private set
            {
                spinandPlaneSelSizeInByte = value;

                SpiSecondaryValueText = value.ToString();

                OnPropertyChanged(nameof(SpiSecondaryValue));
            }
        }

        private string spiSecondaryValueText = "";

        public string SpiSecondaryValueText
        {
            get => spiSecondaryValueText;
            private set
            {
                spiSecondaryValueText = value;

                OnPropertyChanged(nameof(SpiSecondaryValueText));
            }
        }

        private bool IsUseQuadDefault = false;

        public bool IsSpiSecondaryBlocked
        {
            get => IsUseQuadDefault;
            private set
            {
                IsUseQuadDefault = value;

                OnPropertyChanged(nameof(IsSpiSecondaryBlocked));
            }
        }

        /// <summary>
        /// Zeroing the mask through its setter also clears IsSpiProtectionActive and the four block
        /// flags.
        /// </summary>
        private void ClearSPINAND()
        {
            SpiBlockProtectMask = 0;
            IsSpiIdPageAvailable = false;
            SpiIdPageFlag = 0;
            IsSpiSecondaryAvailable = false;
            SpiSecondaryValue = 0;
            IsSpiSecondaryBlocked = false;
        }
        
        #endregion


        #region SPI NOR Settings page
        private bool isIDPageInsertToAuto = false;

        /// <summary>
        /// Feeds ShowAuto for tabs 5 and 8, so it raises AutoShowRefresh; BurnPara's header is
        /// refreshed after this property's own notification.
        /// </summary>
        public bool IsIDPageInsertToAuto
        {
            get => isIDPageInsertToAuto;
            set
            {
                isIDPageInsertToAuto = value;

                AutoShowRefresh = true;

                OnPropertyChanged(nameof(IsIDPageInsertToAuto));

                BurnPara.Instance.RefreshHeader();
            }
        }
        #endregion


        #region SPI IDPage lock bit
        private UsbSupport.UsbFlashProgrammer.LockState idPageLockState = UsbSupport.UsbFlashProgrammer.LockState.Unknown;
        internal UsbSupport.UsbFlashProgrammer.LockState IdPageLockState
        {
            get => idPageLockState;
            // Maps each listed state to its localized text; any other value leaves the previous
            // text in place. ChipName and ClearI2CInfo return it to Unknown.
            set
            {
                idPageLockState = value;

                if (value == UsbSupport.UsbFlashProgrammer.LockState.Unlocked)
                {
                    IDPageLockStateText = Langs.unlocked;
                }
                else if (value == UsbSupport.UsbFlashProgrammer.LockState.Locked)
                {
                    IDPageLockStateText = Langs.locked;
                }
                else if (value == UsbSupport.UsbFlashProgrammer.LockState.Failed)
                {
                    IDPageLockStateText = Langs.get_failed;
                }
                else if (value == UsbSupport.UsbFlashProgrammer.LockState.CannotLock)
                {
                    IDPageLockStateText = Langs.cannot_lock;
                }
                else if (value == UsbSupport.UsbFlashProgrammer.LockState.Unknown)
                {
                    IDPageLockStateText = Langs.unknown;
                }

                OnPropertyChanged(nameof(IdPageLockState));
            }
        }


        /// <summary>
        /// Starts as the localized unknown text, matching the Unknown initial state.
        /// </summary>
        private string idPageLockStateText = Langs.unknown;

        public string IDPageLockStateText
        {
            get => idPageLockStateText;
            private set
            {
                idPageLockStateText = value;

                OnPropertyChanged(nameof(IDPageLockStateText));
            }
        }
        #endregion
    }
}
