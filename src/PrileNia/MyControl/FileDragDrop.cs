/*
 * Makes a WPF drop target for files. OnDragOver offers a Copy effect only when the drag carries
 * file-drop data. OnDragEnter highlights the dashed frame, and OnDragLeave or OnDrop turns it gray
 * again. OnDrop passes the dropped paths that are existing files to FilesDropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PrileNia.MyControl
{
    /// <summary>
    /// Drop zone for files from the file manager: a dashed frame that raises FilesDropped with the
    /// dropped paths (folders are left out).
    /// </summary>
    public class FileDragDrop : UserControl
    {
        public event System.Action<string[]>? FilesDropped;

        private readonly Rectangle frame;

        public FileDragDrop()
        {
            AllowDrop = true;
            // A transparent background makes the whole area hit-testable for drops.
            Background = Brushes.Transparent;
            frame = new Rectangle
            {
                Stroke = Brushes.Gray,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 8,
                RadiusY = 8,
                Margin = new Thickness(8)
            };
            Content = frame;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Marking it handled stops the event from routing further, so the effect set above is
            // the one reported.
            e.Handled = true;
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // Other data types leave the frame gray, matching the None effect set in OnDragOver.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                frame.Stroke = SystemColors.HighlightBrush;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            frame.Stroke = Brushes.Gray;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            // A drop ends the drag, so the highlight from OnDragEnter is cleared here as well.
            frame.Stroke = Brushes.Gray;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                // File.Exists is false for directories and missing paths, so dropping only folders
                // raises the event with an empty array.
                FilesDropped?.Invoke(System.Array.FindAll(paths, System.IO.File.Exists));
                e.Handled = true;
            }
        }
    }
}
