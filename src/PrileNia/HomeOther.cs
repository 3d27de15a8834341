/*
 * WPF page whose buttons start the UID and SFDP reads through ChipIdentityProbe, and write the
 * SFDP bytes held in UIInfo.Instance to a file the user picks. If there are no SFDP bytes, a
 * message dialog is shown instead.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ChipInfoReader;
using DialogHelpers;
using PrileNia.Resources;

namespace PrileNia
{
    public partial class HomeOther : Page
    {
        public HomeOther()
        {
            InitializeComponent();
        }

        // UQID
        private async void OnReadUqidClick(object c, RoutedEventArgs e) { await ChipIdentityProbe.CheckUid(); }
        // SFDP
        private async void OnReadSfdpClick(object c, RoutedEventArgs e) { await ChipIdentityProbe.CheckSfdp(); }
        // сохранить SFDP в файл
        private async void OnSaveSfdpClick(object c, RoutedEventArgs e)
        {
            if (UIInfo.Instance.SfdpBytes != null)
            {
                // The suggested name joins chip name and byte count, e.g. a 256-byte table gives
                // "<ChipName>_256.bin".
                string path = FolderFile.ShowSaveFileDialog(Langs.save, "bin", "",
                    $"{UIInfo.Instance.ChipName}_{UIInfo.Instance.SfdpBytes.Length}.bin");
                if (!string.IsNullOrEmpty(path))
                {
                    File.WriteAllBytes(path, UIInfo.Instance.SfdpBytes);
                }
                // Returning here means a cancelled dialog shows no message.
                return;
            }
            await MessageDialogs.ShowMessageAsync(Langs.no_valid_data + "~", null, null);
        }
    }
}
