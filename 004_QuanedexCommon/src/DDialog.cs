/*
 * Static helpers that give WinForms windows a shared look and show message and input dialogs. The
 * window title joins DOffice.MainTitle and DSystem.Title. Icon, back colour and logo depend on
 * DOffice.Company. Icons and bitmaps are read lazily from embedded resources on first use and are
 * then cached in static fields for the life of the process. The message methods go through
 * MessageBox with that title and DefaultMessageBoxOptions. InputBox builds a small modal form at
 * run time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quanedex.Common.Database;

namespace Quanedex.Common
{
    public static class DDialog
    {
        /// <summary>
        /// Computed once when the type is first used, so later changes to MainTitle or Title do not
        /// reach dialogs.
        /// </summary>
        private static readonly string _title = DOffice.MainTitle + " - " + DSystem.Title;
        private static Color QuanedexColor { get; } = Color.FromArgb(208, 224, 240);
        private static Color TalrotorLohnColor { get; } = Color.FromArgb(224, 224, 224);
        private static Bitmap _quanedexBitmap;
        private static Bitmap _talrotorLohnBitmap;
        private static Icon _quanedexIcon;
        private static Icon _talrotorLohnIcon;
        /// <summary>
        /// Public and mutable; every message box shown here passes its current value, and 0 adds no
        /// options.
        /// </summary>
        public static MessageBoxOptions DefaultMessageBoxOptions = 0;

        /// <summary>
        /// Each image is built on first read and kept afterwards.
        /// </summary>
        private static Bitmap QuanedexBitmap => _quanedexBitmap ?? (_quanedexBitmap = LoadBitmap("quanedex.gif"));
        /// <summary>
        /// The Talrotor bitmap is drawn from its icon rather than loaded from a file.
        /// </summary>
        private static Bitmap TalrotorLohnBitmap => _talrotorLohnBitmap ?? (_talrotorLohnBitmap = TalrotorLohnIcon.ToBitmap());
        private static Icon QuanedexIcon => _quanedexIcon ?? (_quanedexIcon = LoadIcon("quanedex.ico"));
        private static Icon TalrotorLohnIcon => _talrotorLohnIcon ?? (_talrotorLohnIcon = LoadIcon("talrotor.ico"));
        /// <summary>
        /// The product chosen by DOffice.Company decides icon, logo and back colour; any company
        /// other than Talrotor gets the Quanedex look.
        /// </summary>
        private static Icon ProductIcon => DOffice.Company == DOffice.CompanyType.Talrotor ? TalrotorLohnIcon : QuanedexIcon;
        private static Bitmap ProductBitmap => DOffice.Company == DOffice.CompanyType.Talrotor ? TalrotorLohnBitmap : QuanedexBitmap;
        private static Color ProductColor => DOffice.Company == DOffice.CompanyType.Talrotor ? TalrotorLohnColor : QuanedexColor;

        /// <summary>
        /// Formular initialisieren
        /// </summary>		
        public static void SetLayout(Form form)
        {
            // Overwrites the title, font, icon and back colour, so any values set on the form
            // earlier are lost.
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Text = _title;
            form.Font = new Font("Tahoma", 8.25f);
            form.Icon = ProductIcon;
            form.BackColor = ProductColor;
        }

        /// <summary>
        /// The fixed-size path also hides the maximise and minimise buttons; the logo, if shown,
        /// sits at the SetLogo default position of 16,16.
        /// </summary>
        public static void SetLayout(Form form, bool fixedSize, bool showLogo)
        {
            SetLayout(form);
            if (fixedSize)
            {
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
            }
            if (showLogo)
                SetLogo(form);

        }

        /// <summary>
        /// Adds a PictureBox 4 pixels larger than the bitmap in each direction to fit the 3D
        /// border. For example, a 100x50 bitmap gives a 104x54 box at (x, y). Setting Parent makes
        /// the form own the box.
        /// </summary>
        public static void SetLogo(Form form, int x = 16, int y = 16)
        {
            Bitmap b = ProductBitmap;
            PictureBox pic = new PictureBox
            {
                Image = b,
                Bounds = new Rectangle(x, y, b.Width + 4, b.Height + 4),
                BorderStyle = BorderStyle.Fixed3D,
                Parent = form
            };
        }

        // Message-Methoden
        public static void Msg(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(text, _title, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, DefaultMessageBoxOptions);
        }

        public static void MsgError(string text)
        {
            Msg(text, MessageBoxIcon.Error);
        }

        public static void MsgInfo(string text)
        {
            Msg(text, MessageBoxIcon.Information);
        }

        public static void MsgWarning(string text)
        {
            Msg(text, MessageBoxIcon.Warning);
        }

        public static bool MsgYesNo(string text)
        {
            // Yes is the default button, so pressing Enter confirms; only Yes returns true.
            return MessageBox.Show(text, _title, MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, DefaultMessageBoxOptions) == DialogResult.Yes;
        }

        // Eingabefenster, Rückgabe null wenn nicht bestätigt
        public static string InputBox(string text, int len, bool passwordChar = false)
        {
            // The form is disposed when the method returns, after its text has been read. len caps
            // how many characters can be typed, and closing the window by its close box yields
            // null.
            using var wnd = new Form();
            var label = new Label();
            var textbox = new TextBox();
            var button = new Button();

            // With OK as the accept button, Enter confirms the input.
            wnd.AcceptButton = button;
            wnd.AutoScaleMode = AutoScaleMode.Font;
            // The bounds below are laid out for a 6x13 font and rescale to the font actually used.
            wnd.AutoScaleDimensions = new SizeF(6f, 13f);
            wnd.ClientSize = new Size(600, 144);
            // SetLayout fixes the size and sets the title and icon; its product back colour is
            // then replaced by the system control colour.
            SetLayout(wnd, true, false);
            wnd.BackColor = SystemColors.Control;

            label.Parent = wnd;
            label.Bounds = new Rectangle(16, 16, 568, 32);
            label.Text = text;

            textbox.Parent = wnd;
            textbox.Bounds = new Rectangle(16, 64, 568, 20);
            textbox.UseSystemPasswordChar = passwordChar;
            textbox.MaxLength = len;

            button.Parent = wnd;
            button.Bounds = new Rectangle(216, 104, 168, 24);
            button.BackColor = SystemColors.Control;
            button.UseVisualStyleBackColor = true;
            button.Text = "OK";
            button.TabIndex = 1;
            button.DialogResult = DialogResult.OK;

            return wnd.ShowDialog() == DialogResult.OK ? textbox.Text : null;
        }

        private static Icon LoadIcon(string iconFileName)
        {
            // Resources must be embedded under the Quanedex.Common.Resources namespace; a missing
            // one throws InvalidOperationException.
            using (var s = typeof(DDialog).Assembly.GetManifestResourceStream($"Quanedex.Common.Resources.{iconFileName}"))
            {
                return new Icon(s ?? throw new InvalidOperationException($"Das Icon {iconFileName} konnte nicht geladen werden"));
            }
        }

        /// <summary>
        /// Each call decodes the resource again and returns a new bitmap that the caller owns.
        /// </summary>
        public static Bitmap LoadBitmap(string bitmapFileName)
        {
            // A copy is returned, since a bitmap read from a stream needs that stream for its whole
            // lifetime.
            using (var s = typeof(DDialog).Assembly.GetManifestResourceStream($"Quanedex.Common.Resources.{bitmapFileName}"))
            using (var bitmap = new Bitmap(s ?? throw new InvalidOperationException($"Das Bitmap {bitmapFileName} konnte nicht geladen werden")))
            {
                return new Bitmap(bitmap);
            }
        }
    }
}
