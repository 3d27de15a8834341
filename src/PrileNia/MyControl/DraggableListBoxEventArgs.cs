/*
 * Event argument types for a list box whose items can be reordered and deleted. The move types
 * carry the old and new index, with only the finished move also carrying the item. The delete
 * types carry the item and its index.
 */
using System;
using System.Windows;

namespace PrileNia.MyControl
{
    public class ItemMovedEventArgs : RoutedEventArgs
    {
        public object? Item { get; }
        public int OldIndex { get; }
        public int NewIndex { get; }

        public ItemMovedEventArgs(object? item, int oldIndex, int newIndex)
        {
            Item = item;
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }
    }

    public class ItemMovingEventArgs : RoutedEventArgs
    {
        public int OldIndex { get; }
        public int NewIndex { get; }

        public ItemMovingEventArgs(int oldIndex, int newIndex)
        {
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }
    }

    public class ItemDeletingEventArgs : RoutedEventArgs
    {
        public object? Item { get; }
        public int Index { get; }
        /// <summary>
        /// Settable so a handler can ask for the deletion to be stopped; it only has effect where
        /// the raising code reads it back.
        /// </summary>
        public bool Cancel { get; set; } = false;

        public ItemDeletingEventArgs(object? item, int index)
        {
            Item = item;
            Index = index;
        }
    }
    // Delete事件参数类
    public class ItemDeletedEventArgs : RoutedEventArgs
    {
        public object? Item { get; }
        public int Index { get; }

        public ItemDeletedEventArgs(object? item, int index)
        {
            Item = item;
            Index = index;
        }
    }

}
