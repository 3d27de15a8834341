/*
 * Shows the connected USB devices as radio buttons and keeps the selected one in step with the
 * main window's device list and BurnPara. The host calls DevicesListChanged to rebuild the list,
 * and DevicesListSelChanged or UsrSelChanged to move the check mark by device name. Checking a
 * button, by the user or by code, runs sel_Checked, which writes the name into uSBDevices.SelName
 * and copies uSBDevices.SelPath into BurnPara.Instance.SelDevicePath. Once loaded, the note label
 * binds to uSBDevices.Initilized.
 */
using PrileNia.Resources;
using PrileNia.USBs;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace PrileNia.MyControl
{
    /// <summary>
    /// Devices.xaml 的交互逻辑
    /// </summary>
    public partial class Devices : UserControl
    {
        /// <summary>
        /// Loaded can fire again each time the control re-enters the visual tree, so this flag
        /// keeps the binding from being set up twice.
        /// </summary>
        bool isInit = false;
        public Devices()
        {
            InitializeComponent();
            Loaded += DeviceRadioButtons_Loaded;
        }

        

        private void DeviceRadioButtons_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isInit)
            {
                isInit = true;
                
                // The binding needs a hosting MainWindow; under any other window type, or none,
                // note stays unbound.
                var window = Window.GetWindow(this) as MainWindow;
                if (window != null)
                {
                    Binding binding = new Binding("Initilized"); // "Initilized" 是绑定源的属性名
                    binding.Source = window.uSBDevices;
                    binding.Mode = BindingMode.OneWay; // 单向绑定，如果需要双向绑定设置为 BindingMode.TwoWay
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged; // 属性更改时更新源

                    note.SetBinding(ContentControl.ContentProperty, binding);
                }
            }
        }

        /// <summary>
        /// A null list leaves the current buttons untouched; an empty list clears them and resets
        /// the selection below. Buttons are matched to devices only through their displayed name.
        /// </summary>
        public void DevicesListChanged(List<DeviceInfo>? list, string? selName)
        { 
            if(list == null) return;
            stack.Children.Clear();
            foreach (var device in list)
            {
                // 创建 RadioButton 并添加到 StackPanel
                var radioButton = new RadioButton();
                radioButton.Content = device.name; // 设置 RadioButton 的内容为项目名称
                // The handler is attached before IsChecked is set. Checking the button for selName
                // therefore runs sel_Checked at once, which writes that name and its path back to
                // uSBDevices and BurnPara.
                radioButton.Checked += sel_Checked; // 绑定选中事件
                radioButton.Height = 24;
                radioButton.FontSize = 14;
                radioButton.VerticalAlignment = VerticalAlignment.Bottom;
                if (selName == device.name)
                {
                    radioButton.IsChecked = true;
                }
                else
                {
                    radioButton.IsChecked = false;
                }
                stack.Children.Add(radioButton); // 将 RadioButton 添加到 StackPanel
            }
            // With no devices, the selected name is blanked and the chip id is cleared.
            // SelDevicePath takes whatever SelPath reports after that reset.
            if(stack.Children.Count == 0)
            {
                //没有设备
                var window = Window.GetWindow(this) as MainWindow;
                if (window != null)
                {
                    window.uSBDevices.SelName = "";
                    window.HomePage.clear_chip_id();
                    BurnPara.Instance.SelDevicePath = window.uSBDevices.SelPath;
                }
            }
        }
        /// <summary>
        /// Only the null check uses the list; the check state comes from comparing each button's
        /// text with selName. A name that matches no button leaves every button unchecked.
        /// </summary>
        public void DevicesListSelChanged(List<DeviceInfo>? list, string? selName)
        {
            if (list == null) return;

            // The cast assumes every child of stack is a RadioButton, which holds as long as only
            // DevicesListChanged fills it.
            foreach (RadioButton radioButton in stack.Children)
            {
                if (radioButton.Content != null)
                {
                    if (radioButton.Content as string == selName)
                    {
                        radioButton.IsChecked = true;
                    }
                    else
                    {
                        radioButton.IsChecked = false;
                    }
                }
            }
        }
        /// <summary>
        /// Works like DevicesListSelChanged, but a null name leaves the buttons as they are.
        /// Checking a button here also runs sel_Checked.
        /// </summary>
        public void UsrSelChanged(string? name)
        {
            if(name != null)
            {
                foreach (RadioButton radioButton in stack.Children)
                {
                    if (radioButton.Content != null)
                    {
                        if (radioButton.Content as string == name)
                        {
                            radioButton.IsChecked = true;
                        }
                        else
                        {
                            radioButton.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when a button becomes checked, never when it is unchecked. SelPath is read
        /// only after SelName has been assigned.
        /// </summary>
        private void sel_Checked(object? sender, RoutedEventArgs e)
        {
            if(sender != null)
            {
                var radioButton = sender as RadioButton; 
                if (radioButton != null && radioButton.Content != null)
                {
                    string? name = radioButton.Content as string;
                    if (name != null)
                    {
                        var window = Window.GetWindow(this) as MainWindow;
                        if (window != null)
                        {
                            window.uSBDevices.SelName = name;
                            BurnPara.Instance.SelDevicePath = window.uSBDevices.SelPath;
                        }
                           
                    }
                }   
            }
        }
    }
}
