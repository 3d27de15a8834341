/*
 * Resets the configuration to defaults and saves it, then asks the user to confirm a restart and,
 * if they confirm, runs the restart command against the main window.
 */
using System.Windows;
using PrileNia.Resources;
using DialogHelpers;

namespace PrileNia.MyControl;

public partial class Restore
{
    public Restore()
    {
        InitializeComponent();
    }

    private async void button_Click(object sender, RoutedEventArgs e)
    {
        Config.Instance.Reset();
        // Saved before the dialog, so the reset stays even if the restart is declined.
        Config.Instance.Save();

        bool msgRequested = await MessageDialogs.ConfirmAsync(Langs.restart_note, null, null);
        if (msgRequested)
        {
            var command = AppCommands.RestartApplication;
            object? parameter = null;
            var target = Application.Current.MainWindow;
            if (command.CanExecute(parameter, target))
            {
                command.Execute(parameter, target);
            }
        }
    }
}
