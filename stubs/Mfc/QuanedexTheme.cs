// Stands in for the theme of the native CPro framework's managed part (ProCommonLib), which the
// MFC dialogs of 005_part read their background colour from. Compile-only.

namespace Quanedex.Controls.ProCommonLib.QuanedexThemes {
    public class QuanedexTheme {
        public static QuanedexTheme Current => throw new System.PlatformNotSupportedException("ProCommonLib runs on Windows only");

        public System.Windows.Media.Color DefaultDialogBackgroundColor => throw new System.PlatformNotSupportedException("ProCommonLib runs on Windows only");
    }
}
