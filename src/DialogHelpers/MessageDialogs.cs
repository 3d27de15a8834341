/*
 * Shows modal popups through MaterialDesign's DialogHost and lets callers await them: plain
 * messages, yes/no and yes/no/cancel questions, a color picker, a chip picker and a rules box.
 * Methods that take a host id store it in the shared static DialogHostId, so that host stays the
 * target for later calls that pass none. Exceptions from DialogHost.Show are caught. On failure
 * the yes/no questions return false, the three-way question returns Cancel and the chip picker
 * returns null.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PrileNia.Resources;
using Application = System.Windows.Application;

namespace DialogHelpers
{
    class MessageDialogs
    {
        /// <summary>
        /// Public, mutable and shared by every method, so any caller can change which host later
        /// dialogs open in.
        /// </summary>
        public static string DialogHostId = "RootDialog";
        static async Task ShowMessageBoxAsync(string c, string RootDlg = null, string title = null)
        {
            // Overwrites the shared id. Passing "Other" once makes later calls without an id also
            // open in "Other".
            if (RootDlg != null) DialogHostId = RootDlg;
            string message = c;
            string title2;
            // A null title falls back to the localized Langs.note text.
            if (title != null) title2 = title;
            else title2 = Langs.note;

            try
            {
                // Completes only when the dialog closes. The close result is discarded.
                await DialogHost.Show(new MyPopDlg.MtrMsgbox(title2, message), DialogHostId);
            }
            catch (Exception e)
            {
            }
        }

        public static async Task ShowMessageAsync( string c, string RootDlg = null, string title = null)
        {
            // DialogHost.Show needs the UI thread, so callers on other threads are sent through
            // the Dispatcher.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // InvokeAsync hands back the dialog's task; awaiting that too waits until it closes.
                await await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => ShowMessageBoxAsync(c, RootDlg, title));
                return;
            }
            await ShowMessageBoxAsync(c, RootDlg, title);
        }

        public static async Task<bool> ConfirmAsync( string c, string RootDlg = null, string title = null)
        {
            if (RootDlg != null) DialogHostId = RootDlg;

            string title2;
            
            if (title != null) title2 = title;
            else title2 = Langs.note;

            try
            {
                var boolic = await DialogHost.Show(new MyPopDlg.MtrMsgYNBox(title2, c), DialogHostId);
                // Only a boxed true counts as yes. A null result or any non-bool result counts as
                // no.
                if (boolic is bool && (bool)boolic == true)
                {
                    return true;
                }
                else return false;
            }
            catch (Exception e)
            {
                // If the dialog cannot be shown, the answer reads as no.
                return false;
            }
        }
        public static async Task<bool> ConfirmAlternateAsync(string c, string RootDlg = null, string title = null)
        {
            if (RootDlg != null) DialogHostId = RootDlg;
            string title2;
            
            if (title != null) title2 = title;
            else title2 = Langs.note;

            try
            {
                // Works the same way as ConfirmAsync, but shows the MtrMsgYNBox2 control.
                var boolic = await DialogHost.Show(new MyPopDlg.MtrMsgYNBox2(title2, c), DialogHostId);
                if (boolic is bool && (bool)boolic == true)
                {
                    return true;
                }
                else return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        
        
        public static async Task<MyPopDlg.MtrMsgYNCBox.MsgBoxYNCResult> AskYesNoCancelAsync( string c, string RootDlg = null, string title = null)
        {
            if (RootDlg != null) DialogHostId = RootDlg;
            string title2;
            
            if (title != null) title2 = title;
            else title2 = Langs.note;

            try
            {
                var boolic = await DialogHost.Show(new MyPopDlg.MtrMsgYNCBox(title2, c), DialogHostId);
                // Any result that is not the enum, including null, maps to Cancel.
                if (boolic is MyPopDlg.MtrMsgYNCBox.MsgBoxYNCResult)
                {
                    return (MyPopDlg.MtrMsgYNCBox.MsgBoxYNCResult)boolic;
                }
                else return MyPopDlg.MtrMsgYNCBox.MsgBoxYNCResult.Cancel;
            }
            catch (Exception e)
            {
                return MyPopDlg.MtrMsgYNCBox.MsgBoxYNCResult.Cancel;
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or learn when it closes. The
        /// parameter is a host id, not a color.
        /// </summary>
        public static async void ShowColorPicker(string c = null)
        {
            if (c !=null) DialogHostId = c;
            try
            {
                var boolic = await DialogHost.Show(new MyPopDlg.MyPopColorSel(), DialogHostId);
            }
            catch (Exception e)
            {
            }
        }
        
        
        public static async Task<ChipObj?> SelectChipAsync(string manu, List<string> chips,string RootDlg = null)
        {
            if (RootDlg != null) DialogHostId = RootDlg;
            try
            {
                // The method returns a chip only when the dialog closes with a ChipObj. Any other
                // close result, or a failure, gives null.
                var boolic = await DialogHost.Show(new PrileNia.FlashSel.FlashSelBox(manu, chips), DialogHostId);
                if (boolic is ChipObj)
                {
                    return (ChipObj)boolic;
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }
        
       
        
        /// <summary>
        /// Takes no host id, so it opens in whichever host was stored most recently.
        /// </summary>
        public static async Task ShowRulesAsync()
        {
            try
            {
                var boolic = await DialogHost.Show(new MyPopDlg.UQIDRulesBox(), DialogHostId);
                
            }
            catch (Exception e)
            {
            }
        }
    }
    
}
