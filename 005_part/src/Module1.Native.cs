// The native half of Module1 (MFC/ATL, user32/gdi32, the CPro framework and the dialogs' native
// members) is reached through NativeModule, whose members the calls in Module1.cs name.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Backend.Tests")]

internal partial class Module1 : NativeModule {
}
