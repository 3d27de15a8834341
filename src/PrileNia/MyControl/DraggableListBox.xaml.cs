/*
 * A ListBox whose items the user can reorder by dragging and delete through a button inside each
 * item. A left press records the start point and the item under it. Once the mouse moves past the
 * system drag distance, a drag-drop starts with that item as its data, and a drag visual goes into
 * the adorner layer. OnDragOver moves that visual and keeps a single drop indicator at the top or
 * bottom half of the hovered item. OnDrop works out the new index and moves the item, and the
 * adorner fields shared by these handlers are cleared through RemoveAdorners.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DragAdorners;
using DragFeedback;

namespace PrileNia.MyControl
{
    /// <summary>
    /// ListBox whose items are reordered by dragging and removed with their delete button. Moves
    /// and deletions change the ItemsSource list (or Items when there is none).
    /// </summary>
    public partial class DraggableListBox : ListBox
    {
        /// <summary>
        /// The default is true, and each change raises ShowDeleteButtonChanged on the instance
        /// whose value changed.
        /// </summary>
        public static readonly DependencyProperty ShowDeleteButtonProperty =
            DependencyProperty.Register(nameof(ShowDeleteButton), typeof(bool), typeof(DraggableListBox),
                new PropertyMetadata(true, (d, e) => ((DraggableListBox)d).ShowDeleteButtonChanged?.Invoke(d, e)));

        public bool ShowDeleteButton
        {
            get => (bool)GetValue(ShowDeleteButtonProperty);
            set => SetValue(ShowDeleteButtonProperty, value);
        }

        public event DependencyPropertyChangedEventHandler? ShowDeleteButtonChanged;
        public event ItemMovingEventHandler? ItemMoving;
        public event ItemMovedEventHandler? ItemMoved;
        public event ItemDeletingEventHandler? ItemDeleting;
        public event ItemDeletedEventHandler? ItemDeleted;

        private Point _dragStart;
        private DraggableListBoxItem? _dragItem;
        private DragVisualAdorner? _dragAdorner;
        private DropIndicatorAdorner? _dropAdorner;
        private FrameworkElement? _dropTarget;

        public DraggableListBox()
        {
            InitializeComponent();
        }

        protected override DependencyObject GetContainerForItemOverride() => new DraggableListBoxItem(this);

        protected override bool IsItemItsOwnContainerOverride(object item) => item is DraggableListBoxItem;

        /// <summary>
        /// When ItemsSource is an IList, moves and deletions change it directly, because WPF does
        /// not allow Items to be modified while ItemsSource is in use.
        /// </summary>
        private IList SourceList => ItemsSource as IList ?? Items;

        /// <summary>
        /// Called by an item's delete button. ItemDeleting may cancel; ItemDeleted follows the
        /// removal.
        /// </summary>
        public void RequestDeleteItem(object? sender, RoutedEventArgs e)
        {
            // Nothing happens unless the sender lies inside one of this list's item containers.
            if (sender is not DependencyObject element || ContainerFromElement(element) is not DraggableListBoxItem container)
                return;
            int index = ItemContainerGenerator.IndexFromContainer(container);
            if (index < 0)
                return;
            // The item is read before it is removed, so both events can carry it.
            object item = Items[index];
            var deleting = new ItemDeletingEventArgs(item, index);
            ItemDeleting?.Invoke(this, deleting);
            if (deleting.Cancel)
                return;
            SourceList.RemoveAt(index);
            ItemDeleted?.Invoke(this, new ItemDeletedEventArgs(item, index));
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _dragStart = e.GetPosition(this);
            // A press on the delete button starts no drag.
            _dragItem = e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) == null
                ? ContainerFromElement(d) as DraggableListBoxItem : null;
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // _dragItem is null after a press on the delete button, after a press outside an item,
            // or once a drag has already started from this press.
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector diff = e.GetPosition(this) - _dragStart;
            // The drag is ignored only while both axes stay under their thresholds. For example,
            // with a 4 px minimum, a 5 px horizontal move starts the drag.
            if (System.Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            DraggableListBoxItem item = _dragItem;
            // DoDragDrop blocks until the drop or cancel, and clearing the field first lets each
            // press start at most one drag.
            _dragItem = null;
            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null)
            {
                _dragAdorner = new DragVisualAdorner(this, item);
                layer.Add(_dragAdorner);
            }
            try
            {
                DragDrop.DoDragDrop(item, new DataObject(typeof(DraggableListBoxItem), item), DragDropEffects.Move);
            }
            finally
            {
                // The adorners are removed here even when the drag is cancelled or dropped outside
                // the list.
                RemoveAdorners();
            }
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            if (!e.Data.GetDataPresent(typeof(DraggableListBoxItem)))
                return;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            _dragAdorner?.SetPosition(e.GetPosition(this));

            // Over empty space there is no container, so the indicator stays where it was.
            var target = e.OriginalSource is DependencyObject d ? ContainerFromElement(d) as FrameworkElement : null;
            if (target == null)
                return;
            // For example, with an item 20 px high, Y = 9 counts as the top half.
            bool top = e.GetPosition(target).Y < target.ActualHeight / 2;
            // A new target replaces the indicator, while the same target only flips it between top
            // and bottom.
            if (target != _dropTarget)
            {
                RemoveDropIndicator();
                AdornerLayer? layer = AdornerLayer.GetAdornerLayer(this);
                if (layer == null)
                    return;
                Brush brush = Foreground ?? Brushes.Gray;
                _dropAdorner = new DropIndicatorAdorner(this, target, top, brush);
                _dropTarget = target;
                layer.Add(_dropAdorner);
            }
            else
            {
                _dropAdorner?.SetShowAtTop(top);
            }
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            RemoveDropIndicator();
        }

        /// <summary>
        /// Drops above or below the item under the mouse, by which half of it is hit.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            if (e.Data.GetData(typeof(DraggableListBoxItem)) is not DraggableListBoxItem dragged)
                return;
            e.Handled = true;
            int oldIndex = ItemContainerGenerator.IndexFromContainer(dragged);
            var target = e.OriginalSource is DependencyObject d ? ContainerFromElement(d) as FrameworkElement : null;
            // A drop on empty space moves the item to the last index.
            int newIndex = Items.Count - 1;
            if (target != null)
            {
                newIndex = ItemContainerGenerator.IndexFromContainer(target);
                // For example, with A B C D E and B (index 1) dropped on D's lower half, newIndex
                // becomes 4, then 3 after the decrement. Removing B gives A C D E, and inserting
                // at 3 gives A C D B E.
                if (e.GetPosition(target).Y >= target.ActualHeight / 2)
                    newIndex++;
                if (newIndex > oldIndex)
                    newIndex--;
            }
            // The adorners are cleared before the early return, so a rejected drop also leaves
            // none behind.
            RemoveAdorners();
            // oldIndex is -1 when the dragged container does not belong to this list.
            if (oldIndex < 0 || newIndex < 0 || newIndex == oldIndex)
                return;

            // ItemMoving offers no cancel and is raised before the list changes.
            ItemMoving?.Invoke(this, new ItemMovingEventArgs(oldIndex, newIndex));
            object item = Items[oldIndex];
            IList list = SourceList;
            list.RemoveAt(oldIndex);
            list.Insert(newIndex, item);
            SelectedIndex = newIndex;
            ItemMoved?.Invoke(this, new ItemMovedEventArgs(item, oldIndex, newIndex));
        }

        private void RemoveDropIndicator()
        {
            if (_dropAdorner != null)
                AdornerLayer.GetAdornerLayer(this)?.Remove(_dropAdorner);
            _dropAdorner = null;
            _dropTarget = null;
        }

        private void RemoveAdorners()
        {
            RemoveDropIndicator();
            if (_dragAdorner != null)
                AdornerLayer.GetAdornerLayer(this)?.Remove(_dragAdorner);
            _dragAdorner = null;
        }

        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            // Visual parents are followed where possible. Elements that are not visuals, such as
            // text content, fall back to their logical parent.
            while (d != null && d is not T)
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }
    }
}
