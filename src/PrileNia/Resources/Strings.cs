namespace PrileNia.Resources
{
    /// <summary>
    /// Keys, formats and patterns shared by the controls: the style dictionary and keys NumberTextBox
    /// loads, the number patterns it checks and the manual's file extension.
    /// </summary>
    public static class Strings
    {
        public const string Res_91a2b5ad = "pack://application:,,,/PrileNia;component/PrileNia/Resources/Theme.xaml";
        public const string Style_7158aeb7 = "NumberTextBoxStyle";
        public const string ForegroundPrimaryHighContrastBrush_b7c8c530 = "PrimaryHueHighContrastBrush";
        public const string Regex_MatchNumQ = @"^\d+$";
        public const string Prefix_0X = "0X";
        public const string HexPrefixAlt = "0x";
        public const string HexDigits = "0123456789ABCDEFabcdef";
        public const string Hex_Format_X = "X";
        public const string Ext_Pdf = ".pdf";
    }
}
