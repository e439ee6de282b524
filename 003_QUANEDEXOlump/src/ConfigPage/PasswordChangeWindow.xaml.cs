using System.Security;
using System.Windows;
using Eve.Crypt;
using Quanedex.Entities;

namespace QUANEDEX.Olump.ConfigPage
{
    /// <summary>
    /// Asks for the old and the new password of a certificate entry. OK is taken only when the old
    /// password is the entry's and the new one is given twice alike; it is then in
    /// <see cref="DecryptedNewPassword"/>.
    /// </summary>
    public partial class PasswordChangeWindow : Window
    {
        private readonly EveCertStore _certEntry;

        public PasswordChangeWindow(string message, EveCertStore certEntry)
        {
            InitializeComponent();
            Message.Text = message;
            Title = Properties.Resources.AppTitle;
            _certEntry = certEntry;
        }

        public SecureString DecryptedNewPassword { get; private set; }

        private void BtnOkClick(object sender, RoutedEventArgs e)
        {
            if (OldPassword.Password != CertStoreDatabase.ToString(CertStoreDatabase.DecryptPassword(_certEntry.CertStorePwd)))
            {
                MessageBox.Show(this, "Das alte Passwort ist falsch.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (NewPassword.Password.Length == 0 || NewPassword.Password != NewPasswordRepeat.Password)
            {
                MessageBox.Show(this, "Das neue Passwort ist leer oder stimmt nicht mit der Wiederholung überein.", Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DecryptedNewPassword = NewPassword.SecurePassword;
            DialogResult = true;
        }
    }
}
