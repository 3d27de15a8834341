using System.Windows;
using System.Windows.Controls;
using ChipUidReader;

namespace PrileNia
{
    /// <summary>
    /// I2C EEPROM "other" tab: reads the chip's unique ID.
    /// </summary>
    public partial class IICEEPROMOther : Page
    {
        public IICEEPROMOther()
        {
            InitializeComponent();
        }

        // UQID
        private async void OnReadUqidClick(object c, RoutedEventArgs e) { await IUidOperations.RunUidSession(); }
    }
}
