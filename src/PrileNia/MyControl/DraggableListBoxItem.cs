/*
 * List box item container bound to the DraggableListBox given at construction. While loaded it
 * subscribes to the parent's ShowDeleteButtonChanged event and unsubscribes on unload, so the
 * parent's event does not keep an item that has left the tree reachable. When its template is
 * applied, it looks up a button named PART_DeleteButton and forwards that button's clicks to the
 * parent's RequestDeleteItem.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    public class DraggableListBoxItem : ListBoxItem
    {
        private DraggableListBox _parentListBox;
        private Button _deleteButton;

        public DraggableListBoxItem(DraggableListBox parentListBox)
        {
            _parentListBox = parentListBox;
            
            this.Loaded += OnItemLoaded;
            this.Unloaded += OnItemUnloaded;
        }

        public DraggableListBox ParentListBox => _parentListBox;
        
        private void OnItemLoaded(object? sender, RoutedEventArgs e)
        {
            // 监听ListBox的属性变化
            if (_parentListBox != null)
            {
                _parentListBox.ShowDeleteButtonChanged += OnParentPropertyChanged;
            }
        }
        private void OnItemUnloaded(object? sender, RoutedEventArgs e)
        {
            // 清理事件订阅
            if (_parentListBox != null)
            {
                _parentListBox.ShowDeleteButtonChanged -= OnParentPropertyChanged;
            }
        }
        

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            
            // The template part is optional; a template without it leaves the item without a
            // delete path.
            _deleteButton = GetTemplateChild("PART_DeleteButton") as Button;
            if (_deleteButton != null)
            {
                _deleteButton.Click += OnDeleteButtonClick;
            }
        }

        private void OnParentPropertyChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
        }
        

        private void OnDeleteButtonClick(object? sender, RoutedEventArgs e)
        {
            // The button, not this item, is passed on as the sender.
            _parentListBox?.RequestDeleteItem(sender, e);
            e.Handled = true; // 防止冒泡到ListBoxItem的点击事件
        }
        
    }
}
