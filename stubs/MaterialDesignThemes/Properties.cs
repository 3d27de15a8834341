// Stand-in for the MaterialDesignThemes / MaterialDesignColors packages (not served here).
// Maps the XAML namespace the program's files use onto the stand-in types.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
