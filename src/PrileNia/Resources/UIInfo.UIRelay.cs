/*
 * Keeps the OTP block list in step with the rest of the view model. The private constructor
 * subscribes to the collection, and the collection handler attaches a property handler to each
 * added item and detaches it from each removed one. That property handler writes the item's
 * selection or file path into the matching Config slot, then recomputes the three-state select-all
 * value. The browse command picks a .bin file for one item, and OnPropertyChanged raises
 * notifications for the whole partial class.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PrileNia.Resources
{
    public partial class UIInfo : INotifyPropertyChanged
    {
        private UIInfo()
        {
            // The otp field initializer has already run, so OTP is non-null here; every later Add
            // or Remove passes through OTP_CollectionChanged.
            OTP.CollectionChanged += OTP_CollectionChanged;

            // RelayCommand<OTPInfo> hands the command parameter straight to OnBrowse, which reads
            // info.FilePath, so the bound parameter must be a non-null OTPInfo.
            browseFileCommand = new RelayCommand<OTPInfo>(OnBrowse);
        }

        /// <summary>
        /// Moves the item subscription along with the collection so only items currently held reach
        /// OnItemPropertyChanged, then refreshes the select-all state because the count or the
        /// selected set may have changed.
        /// </summary>
        private void OTP_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var obj in e.OldItems.OfType<INotifyPropertyChanged>())
                {
                    obj.PropertyChanged -= OnItemPropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var obj in e.NewItems.OfType<INotifyPropertyChanged>())
                {
                    obj.PropertyChanged += OnItemPropertyChanged;
                }
            }

            UpdateSelectAllState();
        }

        #region 檔案指令部份

        private readonly ICommand browseFileCommand;

        public ICommand BrowseFileCommand => browseFileCommand;


        private void OnBrowse(OTPInfo info)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

            if (!string.IsNullOrEmpty(info.FilePath))
            {
                openFileDialog.InitialDirectory = Path.GetDirectoryName(info.FilePath);
            }

            openFileDialog.Filter = "Bin Files (*.bin)|*.bin";
            openFileDialog.RestoreDirectory = true;
            // On cancel the item is left unchanged; on OK the new path is assigned, and if the
            // item reports that change, OnItemPropertyChanged stores it in Config.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                info.FilePath = openFileDialog.FileName;
            }
        }
        #endregion


        #region OTP 选择指令部份

        /// <summary>
        /// The item's position in OTP, not its IndexDec, picks the Config slot: index 0 to 3 map to
        /// Otp1 to Otp4, and any other index, such as -1 for an item no longer in the list, writes
        /// nothing. Each handled change saves Config at once.
        /// </summary>
        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is OTPInfo info)
            {
                int index = OTP.IndexOf(info);

                if (e.PropertyName == nameof(OTPInfo.IsSelected))
                {                    
                    switch (index)
                    {
                        case 0:
                            Config.Instance.Default.Otp1_sel = info.IsSelected;
                            Config.Instance.Save();
                            break;
                        case 1:
                            Config.Instance.Default.Otp2_sel = info.IsSelected;
                            Config.Instance.Save();
                            break;
                        case 2:
                            Config.Instance.Default.Otp3_sel = info.IsSelected;
                            Config.Instance.Save();
                            break;
                        case 3:
                            Config.Instance.Default.Otp4_sel = info.IsSelected;
                            Config.Instance.Save();
                            break;
                    }
                    // Runs for every selection change, even when no Config slot matched, so the
                    // header checkbox follows the items.
                    UpdateSelectAllState();
                }
                else if (e.PropertyName == nameof(OTPInfo.FilePath))
                {
                    switch (index)
                    {
                        case 0:                        
                            Config.Instance.Default.Otp1_file = info.FilePath;
                            Config.Instance.Save();
                            break;
                        case 1:
                            Config.Instance.Default.Otp2_file = info.FilePath;
                            Config.Instance.Save();
                            break;
                        case 2:
                            Config.Instance.Default.Otp3_file = info.FilePath;
                            Config.Instance.Save();
                            break;
                        case 3:                        
                            Config.Instance.Default.Otp4_file = info.FilePath;
                            Config.Instance.Save();
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// False when the list is empty or nothing is selected, true when every item is selected,
        /// null otherwise: 4 items with 2 selected give null. It writes the field directly,
        /// bypassing the IsAllOTPSelected setter and its fan-out to the items.
        /// </summary>
        private void UpdateSelectAllState()
        {
            int total = OTP.Count;

            if (total == 0)
            {
                isAllOTPSelected = false;
                OnPropertyChanged(nameof(IsAllOTPSelected));
                return;
            }

            int selected = OTP.Count(x => x.IsSelected);

            isAllOTPSelected = selected == 0 ? false : selected == total ? true : null;

            OnPropertyChanged(nameof(IsAllOTPSelected));
        }
        #endregion


        #region PropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
