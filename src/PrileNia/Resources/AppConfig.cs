/*
 * Holds the application's settings as observable fields with default values. The CommunityToolkit
 * MVVM source generator turns each [ObservableProperty] field into a public property whose setter
 * raises the PropertyChanging and PropertyChanged events inherited from ObservableObject, so bound
 * views update when a value changes. The class must stay partial so the generated half can be
 * merged in. The fields fall into groups: general interface and programming options, OTP and
 * write-protect options, automatic-sequence flags, ID-page settings and UQID settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace PrileNia.Resources
{
    /// <summary>
    /// Main application configuration.
    /// </summary>
    public partial class AppConfig : ObservableObject
    {
        // Language
        [ObservableProperty]
        private int lang;

        /// <summary>
        /// The generated setter compares the new value with the current one using the default
        /// equality comparer, so assigning the same theme string again raises no change events.
        /// </summary>
        [ObservableProperty]
        private string theme = "#FF673AB7";

        [ObservableProperty]
        private bool dark;

        /// <summary>
        /// Base addresses of the update server (version information, announcements, lost-device list),
        /// separated by ';'.
        /// </summary>
        [ObservableProperty]
        private string updateServer = "http://127.0.0.1:5080/";

        [ObservableProperty]
        private string fontfamily = "Arial";

        /// <summary>
        /// Width and height are doubles, so a new instance starts at 920 by 720.
        /// </summary>
        [ObservableProperty]
        private double width = 920;

        [ObservableProperty]
        private double height = 720;

        /// <summary>
        /// The generator only upper-cases the first character of the field name, so this field
        /// becomes the property BAutoCheck.
        /// </summary>
        [ObservableProperty]
        private bool bAutoCheck = true;

        [ObservableProperty]
        private bool bErase = true;

        [ObservableProperty]
        private bool bWrite = true;

        [ObservableProperty]
        private bool bVerify = true;

        [ObservableProperty]
        private bool bBulk;

        [ObservableProperty]
        private bool bFillID;

        [ObservableProperty]
        private string fillAddr = "000000";

        [ObservableProperty]
        private string fillID = "FFFFFFFFFFFFFF";

        [ObservableProperty]
        private string stepper = "";

        [ObservableProperty]
        private string idTotal = "";

        /// <summary>
        /// Underscores inside a name are kept, so this field becomes Erase_max_time.
        /// </summary>
        [ObservableProperty]
        private int erase_max_time = 500;

        /// <summary>
        /// This flag is true on every newly constructed instance until something sets it to false.
        /// </summary>
        [ObservableProperty]
        private bool first_run = true;

        [ObservableProperty]
        private bool bAllowScreenOff = true;

        /// <summary>
        /// The explicit 0 matches int's default, so it changes nothing at construction.
        /// </summary>
        [ObservableProperty]
        private int preventSleepMode = 0;

        [ObservableProperty]
        private bool isEnableSound = true;

        /// <summary>
        /// Both base addresses are six-character hex-digit strings rather than numbers, which keeps
        /// their leading zeros.
        /// </summary>
        [ObservableProperty]
        private string fileBaseAddr = "000000";

        [ObservableProperty]
        private string chipBaseAddr = "000000";

        // OTP

        [ObservableProperty]
        private int eraseMode;

        [ObservableProperty]
        private bool isEnableRemoveWP;

        [ObservableProperty]
        private bool isRemoveQE;

        [ObservableProperty]
        private bool isEnableQE;

        [ObservableProperty]
        private bool isEnableWP;

        /// <summary>
        /// Block selection starts enabled while the global and area selections start false.
        /// </summary>
        [ObservableProperty]
        private bool isWPSelBlock = true;

        [ObservableProperty]
        private bool isWPBlockSelCMP;

        [ObservableProperty]
        private bool isWPBlockSelTB;

        [ObservableProperty]
        private bool isWPBlockSelSec;

        /// <summary>
        /// Each of the eight bits BP0 to BP7 has its own bool property rather than sharing an
        /// array, so each one raises its own change events.
        /// </summary>
        [ObservableProperty]
        private bool isWPBlockSelBP0;

        [ObservableProperty]
        private bool isWPBlockSelBP1;

        [ObservableProperty]
        private bool isWPBlockSelBP2;

        [ObservableProperty]
        private bool isWPBlockSelBP3;

        [ObservableProperty]
        private bool isWPBlockSelBP4;

        [ObservableProperty]
        private bool isWPBlockSelBP5;

        [ObservableProperty]
        private bool isWPBlockSelBP6;

        [ObservableProperty]
        private bool isWPBlockSelBP7;

        [ObservableProperty]
        private bool isWPSelGlobal;

        [ObservableProperty]
        private bool isWPSelArea;

        /// <summary>
        /// The area bounds use the same six-character text form as the other addresses, with
        /// defaults of "000000" and "080000".
        /// </summary>
        [ObservableProperty]
        private string wPAreaStartAddr = "000000";

        [ObservableProperty]
        private string wPAreaEndAddr = "080000";

        [ObservableProperty]
        private bool otp1_sel;

        [ObservableProperty]
        private bool otp2_sel;

        [ObservableProperty]
        private bool otp3_sel;

        [ObservableProperty]
        private bool otp4_sel;

        /// <summary>
        /// The OTP file paths default to empty strings rather than null.
        /// </summary>
        [ObservableProperty]
        private string otp1_file = "";

        [ObservableProperty]
        private string otp2_file = "";

        [ObservableProperty]
        private string otp3_file = "";

        [ObservableProperty]
        private string otp4_file = "";

        [ObservableProperty]
        private bool otp_merge;

        [ObservableProperty]
        private string otp_merge_file = "";

        // Auto

        [ObservableProperty]
        private bool isOTPAutoErase = true;

        /// <summary>
        /// Erase, write and verify default to on in the OTP automatic sequence, while lock,
        /// add-to-normal-auto and bulk default to off.
        /// </summary>
        [ObservableProperty]
        private bool isOTPAutoWrite = true;

        [ObservableProperty]
        private bool isOTPAutoVerify = true;

        [ObservableProperty]
        private bool isOTPAutoLock;

        [ObservableProperty]
        private bool isOTPAutoAddToNormAuto;

        [ObservableProperty]
        private bool isOTPAutoBulk;

        // ID Page Read

        [ObservableProperty]
        private string iDPageFilePath = "";

        /// <summary>
        /// This field becomes IDPageInsertToAuto, and the path field above becomes IDPageFilePath,
        /// because only the first letter is raised.
        /// </summary>
        [ObservableProperty]
        private bool isIDPageInsertToAuto;

        [ObservableProperty]
        private bool isIDPageAutoWrite = true;

        [ObservableProperty]
        private bool isIDPageAutoVerify = true;

        [ObservableProperty]
        private bool isIDPageAutoLock;

        [ObservableProperty]
        private bool isIDPageAutoBulk = true;

        // Sel UQID

        [ObservableProperty]
        private bool isSelUQIDInsertToAuto;

        /// <summary>
        /// The generated property is UQIDEncodeUsrKeyStr, and its default is a non-empty string.
        /// </summary>
        [ObservableProperty]
        private string uQIDEncodeUsrKeyStr = "XI4KD616W39QPBTM";

        [ObservableProperty]
        private bool isAutoSelEncodeAllByUQID;

        [ObservableProperty]
        private bool isAutoSelEncodeAllByUsrKey;

        [ObservableProperty]
        private bool isAutoSelInsertUQIDToChip;

        [ObservableProperty]
        private bool isAutoSelInsertUQIDToChipEncodeByUsrKey;

        [ObservableProperty]
        private string uQIDInsertToChipAddrStr = "000000";

        [ObservableProperty]
        private bool isAutoSelEncodeAllByAddr;

        /// <summary>
        /// The SPI EEPROM has its own four bits, BP0 to BP3, separate from the eight write-protect
        /// block bits above.
        /// </summary>
        [ObservableProperty]
        private bool isSPIEEPROMSelBP0;

        [ObservableProperty]
        private bool isSPIEEPROMSelBP1;

        [ObservableProperty]
        private bool isSPIEEPROMSelBP2;

        [ObservableProperty]
        private bool isSPIEEPROMSelBP3;

        /// <summary>
        /// This flag defaults to false like the other SPI EEPROM options, since bool fields start
        /// as false.
        /// </summary>
        [ObservableProperty]
        private bool isSPIEEPROMSelRemoveWP;
    }
}
