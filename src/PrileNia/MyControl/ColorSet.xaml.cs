/*
 * Builds a palette picker from the MaterialDesign swatch catalogue and applies the chosen colour
 * to the app theme. The constructor fills the control's stacked rows once: the swatches are put
 * into the order of _targetColorNames, and each one becomes a horizontal row of at most ten square
 * buttons. A button click stores its colour in SelectedColor, pushes it to ThemeSet.SetColor, and
 * then raises ColorChanged with the same colour.
 */
using MaterialDesignColors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrileNia.MyControl
{
    public partial class ColorSet : UserControl
    {

        /// <summary>
        /// Holds the last colour picked from the grid. Only button clicks write it here, and
        /// assigning it from outside neither rebuilds the grid nor changes the theme.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorSet),
            new PropertyMetadata(default(Color)));

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        // 添加一个事件来通知颜色已更改
        public event EventHandler<ColorChangedEventArgs> ColorChanged;

        // 想要显示的颜色名称列表
        private readonly string[] _targetColorNames = new string[]
        {
            "Red", "Pink", "Purple", "DeepPurple", "Indigo", "Blue", "LightBlue",
            "Cyan", "Teal", "Green", "LightGreen", "Lime", "Yellow", "Amber",
            "Orange", "DeepOrange", "Brown", "Grey", "BlueGrey"
        };

        /// <summary>
        /// The grid is built once, right after InitializeComponent loads the XAML tree that
        /// InitializeColorGrid searches.
        /// </summary>
        public ColorSet()
        {
            InitializeComponent();
            InitializeColorGrid();
           
        }

        /// <summary>
        /// Expects the XAML content to be a ScrollViewer that wraps a StackPanel; any other layout
        /// makes this return silently and leaves the control empty.
        /// </summary>
        private void InitializeColorGrid()
        {
            var stackPanel = (Content as ScrollViewer)?.Content as StackPanel;
            if (stackPanel == null) return;

            stackPanel.Children.Clear();
            
            var provider = new SwatchesProvider();
            var swatches = provider.Swatches;

            // 按照预定义顺序对Swatch进行排序
            var orderedSwatches = GetOrderedSwatches(swatches);

            // 为每个Swatch创建颜色行
            foreach (var swatch in orderedSwatches)
            {

                var colorRow = CreateSwatchColorRow(swatch);
                stackPanel.Children.Add(colorRow);
            }
        }

        /// <summary>
        /// Keys drop the "material" part of each swatch name, in any case, so they can match the
        /// plain names in _targetColorNames. ToDictionary throws if two swatches reduce to the same
        /// key.
        /// </summary>
        private List<Swatch> GetOrderedSwatches(IEnumerable<Swatch> swatches)
        {
            var orderedSwatches = new List<Swatch>();

            // 将所有swatches转换为字典以便快速查找（忽略大小写）
            var swatchDict = swatches.ToDictionary(s => s.Name.Replace("material", "", StringComparison.OrdinalIgnoreCase), s => s, StringComparer.OrdinalIgnoreCase);

            // 按照目标颜色名称顺序添加存在的swatches
            foreach (var colorName in _targetColorNames)
            {
               
                // An exact match is added without a duplicate check, because each target name
                // appears only once and dictionary keys are unique.
                if (swatchDict.ContainsKey(colorName))
                {
                    orderedSwatches.Add(swatchDict[colorName]);
                }
                else
                {
                    // 尝试查找部分匹配的颜色名称
                    var matchingSwatch = swatchDict.FirstOrDefault(kvp =>
                        kvp.Key.Contains(colorName, StringComparison.OrdinalIgnoreCase) ||
                        colorName.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase)).Value;

                    // With no match, FirstOrDefault yields a default pair whose Value is null. The
                    // Contains check stops one swatch from being added twice: for example, a key
                    // "Blue" also partly matches "LightBlue".
                    if (matchingSwatch != null && !orderedSwatches.Contains(matchingSwatch))
                    {
                        orderedSwatches.Add(matchingSwatch);
                    }
                }
            }

            // 添加剩余的未被包含的swatches
            foreach (var swatch in swatches)
            {
                // Any swatch not matched by a target name keeps its provider order and goes after
                // the ordered ones, so no swatch is dropped.
                if (!orderedSwatches.Contains(swatch))
                {
                    orderedSwatches.Add(swatch);
                }
            }

            return orderedSwatches;
        }

        private StackPanel CreateSwatchColorRow(Swatch swatch)
        {
            var swatchPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(5, 2, 5, 2)
            };
            // mainRow and swatchPanel refer to the same panel.
            var mainRow = swatchPanel;

            // 创建彩色部分
            var hues = GetDisplayHues(swatch);
            int hueCount = 0;
            foreach (var hue in hues)
            {
                // Keeps a row at ten buttons; GetDisplayHues already trims its list to ten.
                if (hueCount >= 10) break;

                var colorButton = CreateColorButton(hue);
                mainRow.Children.Add(colorButton);
                hueCount++;
            }

            return mainRow;
        }

        /// <summary>
        /// Only primary hues are shown, and hues without a name are dropped. They sort by
        /// GetHueOrder, and ties go brightest first through the negated brightness.
        /// </summary>
        private List<Hue> GetDisplayHues(Swatch swatch)
        {
            var hues = new List<Hue>();

            // 添加主色调
            if (swatch.PrimaryHues != null)
            {
                hues.AddRange(swatch.PrimaryHues);
            }

            // 按照指定顺序排序
            var orderedHues = hues.Where(h => h.Name != null)
                                  .OrderBy(h => GetHueOrder(h))
                                  .ThenBy(h => -GetPerceivedBrightness(h.Color))
                                  .ToList();

            // 取前10个
            return orderedHues.Take(10).ToList();
        }


        /// <summary>
        /// Gives named shades a fixed display rank; for example, "50" gets 1, "500" gets 13 and
        /// "800" gets 14. Any other name, such as "900", gets 999 and sorts after all listed names.
        /// The map is rebuilt on every call.
        /// </summary>
        private int GetHueOrder(Hue hue)
        {
            var orderMap = new Dictionary<string, int>
            {
                {"50", 1 },
                {"Light", 2},
                {"Default",3 },
                {"A100", 4},
                {"100", 5},
                {"A200", 6},
                {"200", 7 },
                {"A400", 8 },
                {"400", 9},
                {"A700", 10 },
                {"700", 11 },
                {"A500", 12 },
                {"500",13 },
                {"800",14 }
                
            };

            if (!orderMap.ContainsKey(hue.Name))
                return 999;
            return orderMap[hue.Name];


           
        }
        /// <summary>
        /// Rec. 601 luma weights on 0–255 channels: white gives 255, pure red about 76.2 and pure
        /// blue about 29.1.
        /// </summary>
        private double GetPerceivedBrightness(Color color)
        {
            // 计算感知亮度
            return 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
        }

        private Button CreateColorButton(Hue hue)
        {
            // Each button owns its own brushes. The tooltip shows the shade name and the colour's
            // hex text.
            var button = new Button
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(hue.Color),
                BorderBrush = new SolidColorBrush(Colors.LightGray),
                BorderThickness = new Thickness(1),
                ToolTip = $"{hue.Name}: {hue.Color}",
                Cursor = Cursors.Hand,
                Content = "",
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // 应用自定义模板以确保一致性
            button.Template = GetButtonTemplate();
            // The hue is captured per button. The property is set before the theme update, so
            // SelectedColor is current even if that update fails. ColorChanged is still raised
            // afterwards, because UpdateMaterialDesignTheme catches its own errors.
            button.Click += (sender, e) =>
            {
                SelectedColor = hue.Color;
                UpdateMaterialDesignTheme(hue.Color);
                ColorChanged?.Invoke(this, new ColorChangedEventArgs(hue.Color));
            };

            return button;
        }

        /// <summary>
        /// Replaces the default button chrome with a plain rounded Border, so the swatch colour is
        /// drawn exactly as it is. Its background, border brush and thickness bind to the button's
        /// own values. A fresh template is built for each button.
        /// </summary>
        private ControlTemplate GetButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button));

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty,
                new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty,
                new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));

            template.VisualTree = border;

            // 添加鼠标悬停效果
            var trigger = new Trigger
            {
                Property = Button.IsMouseOverProperty,
                Value = true
            };
            // Hover feedback only dims the swatch to 80% opacity; it never changes its colour.
            trigger.Setters.Add(new Setter(Button.OpacityProperty, 0.8));
            template.Triggers.Add(trigger);

            return template;
        }
        private void UpdateMaterialDesignTheme(Color color)
        {
            try
            {
                PrileNia.Resources.ThemeSet.SetColor(color);              
            }
            catch (Exception ex)
            {
                // A failed theme update is reported to the user as a warning and is not rethrown.
                System.Windows.MessageBox.Show("Theme update notice: " + ex.Message, "Color Change", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

    }

    // 颜色更改事件参数
    public class ColorChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Read-only, and set once from the constructor.
        /// </summary>
        public Color SelectedColor { get; }

        public ColorChangedEventArgs(Color selectedColor)
        {
            SelectedColor = selectedColor;
        }
    }


}
