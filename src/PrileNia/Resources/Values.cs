/*
 * Shared helpers for colors, theme, fonts, commands and device state. ColorSwitch converts Media
 * colors to and from "#AARRGGBB" and "R,G,B,A" text. ThemeSet changes the MaterialDesign base
 * theme or primary color, rebuilds the translucent foreground brushes on UIInfo and broadcasts a
 * GlobalCommands key through App.SendGlobalMessage. FontFamilySet applies a font to the main
 * window and the app resources, and Writer holds device constants plus the current serial, which
 * it checks against optional lost and found lists.
 */
using MaterialDesignThemes.Wpf;

namespace PrileNia.Resources
{
    public static class ColorSwitch
    {
        public static string ToHexString(this System.Windows.Media.Color color)
        {
            // Always eight hex digits with alpha first, so opaque red gives "#FFFF0000".
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        public static string ToRgbaString(this System.Windows.Media.Color color)
        {
            // Alpha comes last here, unlike in the hex form, so opaque red gives "255,0,0,255".
            return $"{color.R},{color.G},{color.B},{color.A}";
        }

        /// <summary>
        /// Reads both forms written above. Malformed input throws: non-hex digits raise a
        /// FormatException, too few hex digits or fewer than four comma parts raise an out-of-range
        /// or index error, and text with neither "#" nor "," reaches the FormatException at the
        /// end.
        /// </summary>
        public static System.Windows.Media.Color ParseMediaColor(string colorString)
        {
            if (colorString.StartsWith("#"))
            {
                string hex = colorString.Replace("#", "");
                byte a = 255;

                // Eight digits carry alpha first; with six, alpha stays 255, so "#336699" is
                // opaque.
                if (hex.Length == 8)
                {
                    a = Convert.ToByte(hex.Substring(0, 2), 16);
                    hex = hex.Substring(2);
                }

                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);

                return System.Windows.Media.Color.FromArgb(a, r, g, b);
            }
            else if (colorString.Contains(","))
            {
                // Parts are read as R,G,B,A; byte.Parse rejects values above 255 and tolerates
                // spaces around each number.
                string[] parts = colorString.Split(',');
                return System.Windows.Media.Color.FromArgb(
                    byte.Parse(parts[3]),
                    byte.Parse(parts[0]),
                    byte.Parse(parts[1]),
                    byte.Parse(parts[2])
                );
            }

            throw new FormatException("Invalid color format");
        }
    }

    public static class ThemeSet
    {
        public static void SetDark(bool dark)
        {
            PaletteHelper ph = new PaletteHelper();
            Theme theme = ph.GetTheme();

            // The brushes are built after SetBaseTheme so they take the new base theme's
            // foreground color, and SetTheme runs before the broadcast so listeners read the
            // applied theme.
            if (dark)
            {
                theme.SetBaseTheme(BaseTheme.Dark);
            }
            else
            {
                theme.SetBaseTheme(BaseTheme.Light);
            }
            MaterialDesignThemes.Wpf.ColorReference cr = theme.Foreground;

            // Seven brushes share that foreground color at opacities from 3% to 80%; SetColor
            // rebuilds the same set.
            UIInfo.Instance.ForegroundBrush03 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.03 };
            UIInfo.Instance.ForegroundBrush05 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.05 };
            UIInfo.Instance.ForegroundBrush10 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.1 };
            UIInfo.Instance.ForegroundBrush20 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.2 };
            UIInfo.Instance.ForegroundBrush40 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.4 };
            UIInfo.Instance.ForegroundBrush60 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.6 };
            UIInfo.Instance.ForegroundBrush80 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.8 };

            ph.SetTheme(theme);
            App.SendGlobalMessage(null, GlobalCommands.base_theme_changed);
        }
        /// <summary>
        /// Reads the current theme on every call; ColorDepthConverter uses it to pick its shading
        /// direction.
        /// </summary>
        public static BaseTheme GetBaseTheme()
        {
            return new PaletteHelper().GetTheme().GetBaseTheme();
        }
        /// <summary>
        /// Sets the primary color, applies it, records it in UIInfo.ThemeColor, rebuilds the
        /// foreground brushes and then broadcasts base_theme_color_changed.
        /// </summary>
        public static void SetColor(System.Windows.Media.Color color)
        {
            PaletteHelper paletteHelper = new PaletteHelper();
            Theme theme = paletteHelper.GetTheme();
            theme.SetPrimaryColor(color);
            paletteHelper.SetTheme(theme);
            UIInfo.Instance.ThemeColor = color;

            MaterialDesignThemes.Wpf.ColorReference cr = theme.Foreground;

            UIInfo.Instance.ForegroundBrush03 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.03 };
            UIInfo.Instance.ForegroundBrush05 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.05 };
            UIInfo.Instance.ForegroundBrush10 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.1 };
            UIInfo.Instance.ForegroundBrush20 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.2 };
            UIInfo.Instance.ForegroundBrush40 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.4 };
            UIInfo.Instance.ForegroundBrush60 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.6 };
            UIInfo.Instance.ForegroundBrush80 = new System.Windows.Media.SolidColorBrush(cr) { Opacity = 0.8 };

            App.SendGlobalMessage(null, GlobalCommands.base_theme_color_changed);
        }
        public static System.Windows.Media.Color GetColor()
        {
            // Reads the mid tone of the primary palette from the current theme.
            return new PaletteHelper().GetTheme().PrimaryMid.Color;
        }
    }

    public static class FontFamilySet
    {
        public static void SetFontFamily(string fontFamily)
        {
            try
            {
                // Nothing is applied while there is no main window; otherwise both the window font
                // and the app-wide resource keyed by Control.FontFamilyProperty get the new
                // family.
                if (System.Windows.Application.Current.MainWindow != null)
                {
                    System.Windows.Application.Current.MainWindow.FontFamily
                        = new System.Windows.Media.FontFamily(fontFamily);
                    System.Windows.Application.Current.Resources[System.Windows.Controls.Control.FontFamilyProperty]
                        = new System.Windows.Media.FontFamily(fontFamily);
                }
            }
            catch (Exception)
            {
                // If creating or applying the font throws, only the main window falls back to
                // "Microsoft Yahei UI"; the app resource keeps its prior value.
                System.Windows.Application.Current.MainWindow.FontFamily
                = new System.Windows.Media.FontFamily("Microsoft Yahei UI");
            }
        }
        public static string GetFontFamily()
        {
            // Returns the same default name when there is no main window or no font.
            return System.Windows.Application.Current.MainWindow?.FontFamily?.ToString() ?? "Microsoft Yahei UI";
        }
    }

    public static class AppCommands
    {
        /// <summary>
        /// Routed commands owned by AppCommands; they act only where an element binds a handler to
        /// them.
        /// </summary>
        public static readonly System.Windows.Input.RoutedUICommand ReloadAllSettings
            = new System.Windows.Input.RoutedUICommand("Reload all settings", "ReloadAllSettings", typeof(AppCommands));
        public static readonly System.Windows.Input.RoutedUICommand RestartApplication
            = new System.Windows.Input.RoutedUICommand("Restart application", "RestartApplication", typeof(AppCommands));
    }

    public static class Writer
    {
        public static readonly string guid_str = "f17df2b6-e278-4148-ba78-78ff3badb67e";
        /// <summary>
        /// Parsed from guid_str when the class initializes, so the two always match.
        /// </summary>
        public static readonly Guid guid = new Guid(guid_str);
        public static readonly string DeviceSimpleName = "NEX";

        public static readonly uint DfuInfAddr = 0x08000200;
        public static readonly uint RegInfAddr = 0x08005000;
        public static readonly uint MarkAddr = 0x0801F800;
        public static readonly uint MaxAppSize = 0x19800;

        /// <summary>
        /// Starts empty, so both device checks return false until a serial is set.
        /// </summary>
        public static string DeviceSN { get; set; } = string.Empty;
        public static List<uint>? LostSn { get; set; } = null;
        public static List<uint>? FindSn { get; set; } = null;
        private static bool IsThisSnLost(uint sn) { return LostSn != null && LostSn.Contains(sn); }
        public static bool IsThisDeviceLost()
        {
            // DeviceSN must parse as an int and is then compared as a uint against LostSn, so
            // "12345" matches 12345, while empty or non-numeric text or a null list gives false.
            return int.TryParse(DeviceSN, out int sn) && IsThisSnLost((uint)sn);
        }
        private static bool IsThisSnFind(uint sn) { return FindSn != null && FindSn.Contains(sn); }
        public static bool IsThisDeviceFound()
        {
            return int.TryParse(DeviceSN, out int sn) && IsThisSnFind((uint)sn);
        }
    }

    public static class GlobalCommands
    {
        /// <summary>
        /// Message keys for App.SendGlobalMessage; ThemeSet sends the two theme keys.
        /// </summary>
        public static readonly string usb_start_busy = "usb_start_busy";
        public static readonly string usb_stop_busy = "usb_stop_busy";
        public static readonly string check_chip = "check_chip";
        public static readonly string base_theme_changed = "base_theme_changed";
        public static readonly string base_theme_color_changed = "base_theme_color_changed";
        public static readonly string cmp_theme = "cmp_theme";
    }
}
