// Stands in for Ookii.Dialogs.Wpf (TaskDialog over comctl32's TaskDialogIndirect), which is not served
// here. Compile-only: the members the certificate page calls. It shows the dialog as a message box.
using System.Collections.ObjectModel;
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public enum ButtonType
    {
        Ok
    }

    public enum TaskDialogIcon
    {
        Error
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(ButtonType buttonType)
        {
            ButtonType = buttonType;
        }

        public ButtonType ButtonType { get; }
    }

    public class TaskDialog
    {
        public string MainInstruction { get; set; }
        public bool AllowDialogCancellation { get; set; }
        public string ExpandedInformation { get; set; }
        public string Content { get; set; }
        public string WindowTitle { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public bool CenterParent { get; set; }
        public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

        /// <summary>
        /// Shows an OK error message box, ignoring MainIcon, and returns the first button, unlike
        /// Ookii, which shows a task dialog and returns the clicked one.
        /// </summary>
        public TaskDialogButton ShowDialog(Window owner)
        {
            var text = MainInstruction + "\n\n" + Content + "\n\n" + ExpandedInformation;
            if (owner != null)
                MessageBox.Show(owner, text, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(text, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return Buttons.Count > 0 ? Buttons[0] : null;
        }
    }
}
