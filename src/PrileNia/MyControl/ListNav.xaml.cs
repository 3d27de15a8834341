/*
 * Makes every ListItem found below this control into one single-selection menu. On the first
 * Loaded it collects the items by a depth-first visual-tree walk, hooks their clicks and selects
 * index 0. A click maps the item to its index and goes through SelectedIndex, which clears all
 * items, marks one and raises NavSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrileNia.MyControl
{
    /// <summary>
    /// ListNav.xaml 的交互逻辑
    /// </summary>
    public partial class ListNav : UserControl
    {
        public event Action<int> NavSelected;
        private int _selectedIndex = 0;
        /// <summary>
        /// Needs ListItems, which is filled on the first Loaded; an index at or above the item
        /// count is ignored, and repeating the current index still raises NavSelected.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (value < ListItems.Count)
                {
                    NoSelect(); //原来的nav取消选中
                    _selectedIndex = value;
                    Select(value);
                    NavSelected?.Invoke(value);
                }
            }
        }
        private List<ListItem> ListItems;
        private bool loaded = false;
        public ListNav()
        {
            InitializeComponent();
            this.Loaded += ListNav_Loaded;
        }

        private void ListNav_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the tree; the flag stops the items
            // from being hooked twice.
            if (!loaded)
            {
                loaded = true;
                Init();
                SelectedIndex = 0;
            }
        }

        private List<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            List<T> list = new List<T>();
            FindChildrenRecursive(parent, list);
            return list;
        }

        /// <summary>
        /// Adds each child before its descendants, and never adds the start element itself.
        /// </summary>
        private void FindChildrenRecursive<T>(
            DependencyObject parent,
            List<T> list)
                where T : DependencyObject
        {
            if (parent == null)
                return;

            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T tChild)
                    list.Add(tChild);

                FindChildrenRecursive(child, list);
            }
        }

        private void Init()
        {
            //获取所有item
            ListItems = this.FindChildren<ListItem>(this);

            //设置点击事件
            foreach (var item in ListItems)
            {
                item.MouseLeftButtonDown += ListItemClickHandler;
            }
        }

        int FindIndex(object source)
        {
            for (int i = 0; i < ListItems.Count; i++)
            {
                if (ListItems[i] == source as ListItem)
                    return i;
            }
            // A sender that is not in the list falls back to index 0.
            return 0;
        }

        void NoSelect()
        {
            foreach (var item in ListItems)
            {
                item.Selected=false;
            }
        }

        bool Select(int index)
        {
            if(index<ListItems.Count)
            {
                ListItems[index].Selected = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The item's own handler, hooked in its constructor, has already marked it; this one
        /// clears all items, re-marks the clicked one and reports it, e.g. the third of three items
        /// gives 2.
        /// </summary>
        private void ListItemClickHandler(object sender, MouseButtonEventArgs e)
        {
            var index = FindIndex(sender);
            this.SelectedIndex = index;
        }
    }
}
