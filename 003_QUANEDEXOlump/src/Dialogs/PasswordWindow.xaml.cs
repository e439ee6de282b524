using System.Security;
using System.Windows;

namespace Quanedex.Oluemp.Dialogs
{
    /// <summary>
    /// Asks for a password; after OK the entered password is in <see cref="DecryptedPassword"/>.
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public PasswordWindow(string message, string title)
        {
            InitializeComponent();
            Message.Text = message;
            Title = title;
        }

        public SecureString DecryptedPassword { get; private set; }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            DecryptedPassword = Password.SecurePassword;
            DialogResult = true;
        }
    }
}
