// Stands in for TaskDialogInterop (a WPF wrapper of comctl32's TaskDialogIndirect), which is not served
// here. Compile-only: the members the certificate page calls. It shows the dialog as a message box.
using System.Windows;

namespace TaskDialogInterop
{
    public enum TaskDialogCommonButtons
    {
        Close
    }

    public enum VistaTaskDialogIcon
    {
        Error
    }

    public class TaskDialogOptions
    {
        public Window Owner { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public VistaTaskDialogIcon MainIcon { get; set; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string Content { get; set; }
        public string ExpandedInfo { get; set; }
        public bool ExpandedByDefault { get; set; }
        public bool ExpandToFooter { get; set; }
    }

    public static class TaskDialog
    {
        public static void Show(TaskDialogOptions options)
        {
            var text = options.MainInstruction + "\n\n" + options.Content + "\n\n" + options.ExpandedInfo;
            if (options.Owner != null)
                MessageBox.Show(options.Owner, text, options.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(text, options.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
