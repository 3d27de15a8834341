using System.Windows;
using System.Windows.Controls;
using ChipUid;

namespace PrileNia
{
    /// <summary>
    /// SPI EEPROM "other" tab: reads the chip's unique ID.
    /// </summary>
    public partial class SPIEEPROMOther : Page
    {
        public SPIEEPROMOther()
        {
            InitializeComponent();
        }

        // UQID
        private async void OnReadUqidClick(object c, RoutedEventArgs e) { await UidReader.RunUidFlowAsync(); }
    }
}
