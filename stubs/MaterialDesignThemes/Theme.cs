// Stand-in for MaterialDesignThemes' theme API and MaterialDesignColors' swatches (not served here):
// PaletteHelper keeps one Theme and writes its colours into the application's brush resources.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme { Inherit, Light, Dark }

    public struct ColorReference
    {
        public ColorReference(Color color) => Color = color;

        public Color Color { get; }

        public static implicit operator Color(ColorReference reference) => reference.Color;
    }

    public class Theme
    {
        private BaseTheme _base = BaseTheme.Light;

        public ColorReference PrimaryMid { get; set; } = new ColorReference(Color.FromRgb(0x67, 0x3A, 0xB7));
        public ColorReference Foreground { get; set; } = new ColorReference(Color.FromRgb(0, 0, 0));
        public ColorReference Background { get; set; } = new ColorReference(Color.FromRgb(0xFF, 0xFF, 0xFF));

        public void SetBaseTheme(BaseTheme baseTheme)
        {
            _base = baseTheme;
            bool dark = baseTheme == BaseTheme.Dark;
            Foreground = new ColorReference(dark ? Colors.White : Colors.Black);
            Background = new ColorReference(dark ? Color.FromRgb(0x30, 0x30, 0x30) : Colors.White);
        }

        public BaseTheme GetBaseTheme() => _base;

        public void SetPrimaryColor(Color color) => PrimaryMid = new ColorReference(color);

        internal Theme Copy() => (Theme)MemberwiseClone();
    }

    public class PaletteHelper
    {
        private static Theme _current = new Theme();

        public Theme GetTheme() => _current.Copy();

        public void SetTheme(Theme theme)
        {
            _current = theme.Copy();
            var resources = Application.Current?.Resources;
            if (resources == null)
            {
                return;
            }
            Color primary = theme.PrimaryMid;
            Color primaryForeground = primary.R * 0.299 + primary.G * 0.587 + primary.B * 0.114 > 160 ? Colors.Black : Colors.White;
            resources["MaterialDesign.Brush.Primary"] = new SolidColorBrush(primary);
            resources["MaterialDesign.Brush.Primary.Foreground"] = new SolidColorBrush(primaryForeground);
            resources["MaterialDesign.Brush.Primary.Background"] = new SolidColorBrush(Color.FromArgb(0x30, primary.R, primary.G, primary.B));
            resources["MaterialDesign.Brush.Background"] = new SolidColorBrush(theme.Background);
            resources["MaterialDesign.Brush.Foreground"] = new SolidColorBrush(theme.Foreground);
        }
    }
}

namespace MaterialDesignColors
{
    public class Hue
    {
        public Hue(string name, Color color, Color foreground)
        {
            Name = name;
            Color = color;
            Foreground = foreground;
        }

        public string Name { get; }
        public Color Color { get; }
        public Color Foreground { get; }
    }

    public class Swatch
    {
        public Swatch(string name, IEnumerable<Hue> primaryHues)
        {
            Name = name;
            PrimaryHues = primaryHues.ToList();
        }

        public string Name { get; }
        public IEnumerable<Hue> PrimaryHues { get; }
    }

    /// <summary>A small palette: each swatch's 500 hue and a lighter and a darker shade of it.</summary>
    public class SwatchesProvider
    {
        private static readonly (string Name, uint Rgb)[] Mids =
        {
            ("Red", 0xF44336), ("Pink", 0xE91E63), ("Purple", 0x9C27B0), ("DeepPurple", 0x673AB7), ("Indigo", 0x3F51B5),
            ("Blue", 0x2196F3), ("LightBlue", 0x03A9F4), ("Cyan", 0x00BCD4), ("Teal", 0x009688), ("Green", 0x4CAF50),
            ("LightGreen", 0x8BC34A), ("Lime", 0xCDDC39), ("Yellow", 0xFFEB3B), ("Amber", 0xFFC107), ("Orange", 0xFF9800),
            ("DeepOrange", 0xFF5722), ("Brown", 0x795548), ("Grey", 0x9E9E9E), ("BlueGrey", 0x607D8B),
        };

        public IEnumerable<Swatch> Swatches => Mids.Select(m => new Swatch(m.Name, new[]
        {
            MakeHue(m.Name, "Primary300", m.Rgb, 1.3), MakeHue(m.Name, "Primary500", m.Rgb, 1.0), MakeHue(m.Name, "Primary700", m.Rgb, 0.8),
        }));

        private static Hue MakeHue(string swatch, string name, uint rgb, double factor)
        {
            byte Scale(int shift) => (byte)System.Math.Min(255, ((rgb >> shift) & 0xFF) * factor);
            var color = Color.FromRgb(Scale(16), Scale(8), Scale(0));
            return new Hue(name, color, factor < 1 ? Colors.White : Colors.Black);
        }
    }
}
