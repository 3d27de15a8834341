/*
 * Runs a device firmware upgrade on a background task, and provides two WPF controls: a chip-model
 * picker dialog and a tab navigator that swaps tab groups by chip type. StartUpgrade creates a
 * cancellation source and launches UpgradeDeviceAsync, and its continuation OnUpgradeFinished
 * reports faults and clears the token, task and session fields so another run can start. The
 * upgrade downloads firmware into memory, checks that it is newer, verifies the device, flashes
 * the image with progress reporting, and restores progress and busy state in its finally block.
 * FlashSelBox closes its dialog host with a ChipObj built from the selected list item.
 * ChipOperateNav reacts to UIInfo property changes by showing one of three tab groups and
 * remapping the selected index into that group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using MaterialDesignThemes.Wpf;
using PrileNia;
using PrileNia.Resources;
using ChipData;
using ChipProgramming;
using DialogHelpers;
using Localization;
using UsbSupport;
using static PrileNia.Resources.SoundPlayer;

namespace FirmwareUpdate {
	/// <summary>
	/// Works through the inherited devicePath, session, regInfo, cancellationSource and runningTask
	/// fields, which carry state between StartUpgrade, the upgrade body and OnUpgradeFinished.
	/// </summary>
	internal class FirmwareUpgrader : ChipProgrammer
	{
		public FirmwareUpgrader()
		{
		}
		
		public FirmwareUpgrader(string path)
			: base(path)
		{
		}
		
		public FirmwareUpgrader(string path, string name)
			: base(path)
		{
			// The path goes to the base constructor, and the name only sets DisplayName.
			DisplayName = name;
		}
		
		public void StartUpgrade()
		{
			cancellationSource = new CancellationTokenSource();
			// Task.Run with a Func<Task> unwraps the async body, so its exceptions fault the
			// returned task, and ContinueWith without options runs OnUpgradeFinished whether the
			// run completed, faulted or was cancelled.
			runningTask = Task.Run(new Func<Task>(UpgradeDeviceAsync), cancellationSource.Token).ContinueWith(new Action<Task>(OnUpgradeFinished));
		}
	
		private async Task UpgradeDeviceAsync()
		{
			// Set true only after VerifyDeviceAsync succeeds and false after the normal
			// CloseDevice, so the finally block closes the device only when an exception left it
			// open.
			bool deviceOpened = false;
			try
			{
				// Paired with EndBusy in the finally block, so busy state is cleared on every exit
				// path.
				ChipProgrammer.BeginBusy();
				if (string.IsNullOrEmpty(devicePath))
				{
					UIInfo.Instance.NoteAddLineString(Langs.no_device);
					// Only OperationCanceledException is caught below, so this and the later
					// throws fault the task and are shown by OnUpgradeFinished as an error with
					// the upgrade_fail title.
					throw new InvalidOperationException(ResourceDecryptor.LoadString(1838232859 ^ 1838267477));
				}
				(bool ok, byte[] firmware) = await VersionHelper.Instance.DownloadNewFirm2Buf(null);
				// A failed download and an empty buffer are both treated as a download failure.
				if (!ok || firmware.Length == 0)
				{
					UIInfo.Instance.NoteAddLineString(Langs.check_new_fail);
					throw new InvalidOperationException(Langs.check_new_fail);
				}
				// An up-to-date device is reported through an exception, so it ends with the same
				// error sound and dialog as a real failure.
				if (!VersionHelper.IsFirmwareNew())
				{
					UIInfo.Instance.NoteAddLineString(Langs.firmware_up_to_date);
					throw new InvalidOperationException(Langs.firmware_up_to_date);
				}
				// A device that fails verification only gets a warning and instructions, and the
				// task completes without a fault.
				if (await VerifyDeviceAsync())
				{
					deviceOpened = true;
					UIInfo.LogInsertTitle(Langs.upgrade);
					UIInfo.Instance.NoteAddLineString(Langs.start_upgrade);
					session?.StartCommand();
					// Flashes the whole buffer, reporting progress through SetProgress.
					// regInfo.Value throws InvalidOperationException if regInfo has no value,
					// which would fault the task.
					UsbFlashProgrammer.ProgramResult result = session.FlashImage(firmware, firmware.Length, regInfo.Value, new UsbFlashProgrammer.ProgressCallback(SetProgress));
					// Runs after FlashImage whatever the result, before the result is inspected.
					session.ResetCommand();
					// The default ProgramResult value counts as success, and any other value is
					// shown through its ToString as the failure reason.
					if (result == default(UsbFlashProgrammer.ProgramResult))
					{
						Play(SoundType.Success);
						// The device switches mode only after a successful flash.
						session.SwitchMode();
						UIInfo.Instance.NoteAddLineString(Langs.upgrade_ok);
						await MessageDialogs.ShowMessageAsync(Langs.upgrade_ok, null, null);
					}
					else
					{
						Play(SoundType.Error);
						UIInfo.Instance.NoteAddLineString(result.ToString());
						UIInfo.Instance.NoteAddLineString(Langs.upgrade_fail);
						await MessageDialogs.ShowMessageAsync(result.ToString(), null, Langs.upgrade_fail);
					}
					session.CloseDevice();
					deviceOpened = false;
				}
				else
				{
					Play(SoundType.Warning);
					UIInfo.Instance.NoteAddLineString(Langs.dev_not_in_dfu);
					UIInfo.Instance.NoteAddLineString(Langs.enter_dfu_note);
				}
			}
			catch (OperationCanceledException ex)
			{
				// Cancellation is reported as a warning, not as an upgrade failure.
				Play(SoundType.Warning);
				UIInfo.Instance.NoteAddLineString(ex.Message);
				await MessageDialogs.ShowMessageAsync(ex.Message, null, null);
			}
			finally
			{
				if (deviceOpened)
				{
					session?.CloseDevice();
				}
				// Progress is forced to 100 and the accumulated Note text is appended to the log
				// on every exit path.
				UIInfo.Instance.ProgressValue = 100;
				UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
				ChipProgrammer.EndBusy();
			}
		}

		/// <summary>
		/// Reports a run that failed, then clears the run state so a later StartUpgrade starts with a
		/// new token and session.
		/// </summary>
		private void OnUpgradeFinished(Task task)
		{
			if (task.IsFaulted)
			{
				// GetBaseException unwraps the AggregateException to the innermost exception, so
				// the user sees the message thrown inside UpgradeDeviceAsync.
				string message = task.Exception.GetBaseException().Message;
				Play(SoundType.Error);
				UIInfo.Instance.NoteAddLineString(message);
				// The dialog task is not awaited, so cleanup below runs without waiting for the
				// user to close it.
				MessageDialogs.ShowMessageAsync(message, null, Langs.upgrade_fail);
			}
			task.Dispose();
			cancellationSource.Dispose();
			cancellationSource = null;
			runningTask = null;
			session = null;
		}

		~FirmwareUpgrader()
		{
			// Runs on the finalizer thread and cancels, closes and disposes whatever run state is
			// still referenced.
			cancellationSource?.Cancel();
			cancellationSource?.Dispose();
			session?.CloseDevice();
			Task task = runningTask;
			if (task == null)
			{
				return;
			}
			task.Dispose();
		}
	}
}

namespace PrileNia.FlashSel
{
	/// <summary>
	/// FlashSelBox.xaml 的交互逻辑
	/// </summary>
	public partial class FlashSelBox : UserControl, IComponentConnector
	{
		private string manuName;

		private List<string> chipList;

		/// <summary>
		/// 厂牌
		/// </summary>
		public string Manu
		{
			get
			{
				return manuName;
			}
			set
			{
				manuName = value;
				// Writes straight to the named XAML element, so this setter must not run before
				// InitializeComponent.
				manu.Text = value;
			}
		}

		/// <summary>
		/// 芯片列表
		/// </summary>
		public List<string> Chips
		{
			get
			{
				return chipList;
			}
			set
			{
				chipList = value;
			}
		}

		/// <summary>
		/// 初始化
		/// </summary>
		public FlashSelBox()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 传入参数
		/// </summary>
		/// <param name="manu">厂牌</param>
		/// <param name="chips">芯片列表</param>
		public FlashSelBox(string manu, List<string> chips)
			: this()
		{
			// The : this() chain has already called InitializeComponent, so the manu element
			// exists when Manu is set.
			Manu = manu;
			Chips = chips;
			// ItemsSource is bound once here, and assigning Chips later only replaces the field
			// without refreshing the list.
			list.ItemsSource = Chips;
			list.SelectedIndex = 0;
		}

		/// <summary>
		/// Shared by the confirm button and list double-click. It does nothing unless both Manu and
		/// Chips were set through the two-argument constructor.
		/// </summary>
		private void ConfirmClick()
		{
			if (Manu != null && Chips != null)
			{
				if (list.SelectedIndex >= 0)
				{
					ChipObj chipObj = default(ChipObj);
					chipObj.Description = FlashVendorRegistry.type;
					chipObj.Manufacturer = Manu;
					chipObj.Model = list.SelectedItem.ToString();
					// DialogHost's close command returns chipObj as the dialog result to whoever
					// opened this box.
					DialogHost.CloseDialogCommand.Execute(chipObj, null);
				}
				else
				{
					// Reached when nothing is selected, for example after the list was emptied.
					MessageDialogs.ShowMessageAsync(Langs.pls_sel_chip + ResourceDecryptor.LoadString(-1727909401 ^ -1727918075), null, null);
				}
			}
		}

		
		private void SelChipConfirm(object sender, RoutedEventArgs e)
		{
			ConfirmClick();
		}

		
		private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ConfirmClick();
		}
	}
}

namespace PrileNia.MyControl
{
	/// <summary>
	/// ChipOperateNav.xaml 的交互逻辑
	/// </summary>
	public partial class ChipOperateNav : UserControl, IComponentConnector
	{
		public event Action<int> SelectChange;
		/// <summary>
		/// Index 0 is the tab shared by all groups, and positions 1 to 3 map to the flash tabs 1 to
		/// 3. rightIndex maps them to the 24-series EEPROM tabs 4 to 6, and rightIndex2 to the SPI
		/// EEPROM tabs 7 to 9.
		/// </summary>
		private int[] leftIndex = new int[4] { 0, 1, 2, 3 };

		private int[] rightIndex = new int[4] { 0, 4, 5, 6 };

		private int[] rightIndex2 = new int[4] { 0, 7, 8, 9 };

		public ChipOperateNav()
		{
			InitializeComponent();
			UIInfo.Instance.PropertyChanged += Instance_PropertyChanged;
		}

		/// <summary>
		/// Keeps the tab position within the new group: i=8 gives 8%3=2, so leftIndex[2]=2, and i=6
		/// gives 0, turned into 3, so tab 3. Index 0 stays 0.
		/// </summary>
		private int ToNomalTab(int i)
		{
			if (i == 0)
			{
				return 0;
			}
			i %= 3;
			if (i == 0)
			{
				i = 3;
			}
			if (leftIndex[i] < 0)
			{
				return 0;
			}
			return leftIndex[i];
		}

		private int ToNomalEepromTab1(int i)
		{
			if (i == 0)
			{
				return 0;
			}
			i %= 3;
			if (i == 0)
			{
				i = 3;
			}
			if (rightIndex[i] < 0)
			{
				return 0;
			}
			return rightIndex[i];
		}

		private int ToNomalEepromTab2(int i)
		{
			if (i == 0)
			{
				return 0;
			}
			i %= 3;
			if (i == 0)
			{
				i = 3;
			}
			if (rightIndex2[i] < 0)
			{
				return 0;
			}
			return rightIndex2[i];
		}

		
		private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts to only one UIInfo property name and ignores every other change notification.
			if (!(e.PropertyName == ResourceDecryptor.LoadString(2053564406 ^ 2053561560)))
			{
				return;
			}
			int selectedIndex;

			// Checked in order flash, 24-series EEPROM, SPI EEPROM. If none is true, visibility
			// and selection are left unchanged.
			if (UIInfo.Instance.IsFlashChipType)
			{
				proTab.IsEnabled = true;
				otpTab.IsEnabled = true;
				other.IsEnabled = true;
				proTab.Visibility = Visibility.Visible;
				otpTab.Visibility = Visibility.Visible;
				other.Visibility = Visibility.Visible;
				iiceeprompro.IsEnabled = false;
				iiceeprompro.Visibility = Visibility.Collapsed;
				iiceepromidpage.IsEnabled = false;
				iiceepromidpage.Visibility = Visibility.Collapsed;
				iiceepromother.IsEnabled = false;
				iiceepromother.Visibility = Visibility.Collapsed;
				spieeprompro.IsEnabled = false;
				spieeprompro.Visibility = Visibility.Collapsed;
				spieepromidpage.IsEnabled = false;
				spieepromidpage.Visibility = Visibility.Collapsed;
				spieepromother.IsEnabled = false;
				spieepromother.Visibility = Visibility.Collapsed;
				selectedIndex = tab.SelectedIndex;
				tab.SelectedIndex = ToNomalTab(selectedIndex);
			}
			else if (UIInfo.Instance.IsEeprom24ChipType)
			{
				proTab.IsEnabled = false;
				otpTab.IsEnabled = false;
				other.IsEnabled = false;
				proTab.Visibility = Visibility.Collapsed;
				otpTab.Visibility = Visibility.Collapsed;
				other.Visibility = Visibility.Collapsed;
				iiceeprompro.IsEnabled = true;
				iiceeprompro.Visibility = Visibility.Visible;
				iiceepromidpage.IsEnabled = true;
				iiceepromidpage.Visibility = Visibility.Visible;
				iiceepromother.IsEnabled = true;
				iiceepromother.Visibility = Visibility.Visible;
				spieeprompro.IsEnabled = false;
				spieeprompro.Visibility = Visibility.Collapsed;
				spieepromidpage.IsEnabled = false;
				spieepromidpage.Visibility = Visibility.Collapsed;
				spieepromother.IsEnabled = false;
				spieepromother.Visibility = Visibility.Collapsed;
				selectedIndex = tab.SelectedIndex;
				// For example, from SPI tab 8, 8%3=2 selects rightIndex[2], the EEPROM tab 5.
				tab.SelectedIndex = ToNomalEepromTab1(selectedIndex);
			}
			else if (UIInfo.Instance.IsSpiEepromChipType)
			{
				proTab.IsEnabled = false;
				otpTab.IsEnabled = false;
				other.IsEnabled = false;
				proTab.Visibility = Visibility.Collapsed;
				otpTab.Visibility = Visibility.Collapsed;
				other.Visibility = Visibility.Collapsed;
				iiceeprompro.IsEnabled = false;
				iiceeprompro.Visibility = Visibility.Collapsed;
				iiceepromidpage.IsEnabled = false;
				iiceepromidpage.Visibility = Visibility.Collapsed;
				iiceepromother.IsEnabled = false;
				iiceepromother.Visibility = Visibility.Collapsed;
				spieeprompro.IsEnabled = true;
				spieeprompro.Visibility = Visibility.Visible;
				spieepromidpage.IsEnabled = true;
				spieepromidpage.Visibility = Visibility.Visible;
				spieepromother.IsEnabled = true;
				spieepromother.Visibility = Visibility.Visible;
				selectedIndex = tab.SelectedIndex;
				tab.SelectedIndex = ToNomalEepromTab2(selectedIndex);
			}
		}

		private void tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Also fires when Instance_PropertyChanged or SetSelect changes the index, so
			// subscribers and UIInfo.SelTabIndex follow programmatic switches too.
			this.SelectChange?.Invoke(tab.SelectedIndex);
			UIInfo.Instance.SelTabIndex = tab.SelectedIndex;
			UIInfo.Instance.AutoShowRefresh = true;
		}

		private void ClipBorder_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Border border;
			if ((border = (sender as Border)) != null)
			{
				TabControl tabControl;
				if ((tabControl = (border.FindName(ResourceDecryptor.LoadString(-1052518901 ^ -1052512943)) as TabControl)) != null)
				{
					// Rebuilt on every size change: BorderClipConverter computes the TabControl's
					// clip from the border itself and one of its properties.
					MultiBinding multiBinding = new MultiBinding
					{
						Converter = new BorderClipConverter()
					};
					multiBinding.Bindings.Add(new Binding
					{
						Source = border
					});
					multiBinding.Bindings.Add(new Binding
					{
						Source = border,
						Path = new PropertyPath(ResourceDecryptor.LoadString(1271448785 ^ 1271463861))
					});
					tabControl.SetBinding(UIElement.ClipProperty, multiBinding);
				}
			}
		}

		public void SetSelect(int index)
		{
			// Setting a different index raises tab_SelectionChanged, which notifies SelectChange
			// subscribers and updates UIInfo.
			tab.SelectedIndex = index;
		}
	}
}
