/*
 * A clickable list entry with bindable icon and name content, whose selected state lives in the
 * Tag of its inner border as the string "Selected" or "UnSelect". A left click only ever sets it
 * to selected; clearing it is done from outside, as ListNav does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PrileNia.MyControl
{
    /// <summary>
    /// ListItem.xaml 的交互逻辑
    /// </summary>
    public partial class ListItem : UserControl
    {
        public ListItem()
        {
            InitializeComponent();
            MouseLeftButtonDown += ListItem_MouseLeftButtonDown;
        }

        /// <summary>
        /// Registered with no metadata, so the value is null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty IconContentProperty =
            DependencyProperty.Register(
                nameof(IconContent),
                typeof(object),
                typeof(ListItem));

        public object IconContent
        {
            get => GetValue(IconContentProperty);
            set => SetValue(IconContentProperty, value);
        }

        public static readonly DependencyProperty NameContentProperty =
            DependencyProperty.Register(
                nameof(NameContent),
                typeof(object),
                typeof(ListItem));

        public object NameContent
        {
            get => GetValue(NameContentProperty);
            set => SetValue(NameContentProperty, value);
        }


        public bool Selected
        {
            // Any Tag other than the string "Selected", including null, reads as not selected.
            get { return (border.Tag as string) == "Selected"; }
            set 
            { 
                if(value)
                    border.Tag = "Selected";
                else
                    border.Tag = "UnSelect";
            }
        }

        private void ListItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Selected = true;
        }
    }
}
