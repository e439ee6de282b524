// Stands in for the native half of the MFC dialog code of 005_part: the MFC/ATL runtime and the C
// runtime, user32/gdi32, the native CPro framework (ProCommonLib) and the native members of the
// dialogs themselves (constructors, message maps, save and reload). Module1 derives from this class,
// so its calls reach these members by name. Compile-only: user32/gdi32 are bound to the real DLLs,
// everything else throws, since it exists only in the native build on Windows x86.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public abstract unsafe class NativeModule {
    static Exception Native() => new PlatformNotSupportedException("native MFC code, Windows x86 only");

    // user32 / gdi32
    [DllImport("user32.dll")]
    public static extern int SendMessageW(int hWnd, uint Msg, uint wParam, int lParam);
    [DllImport("user32.dll")]
    public static extern int GetParent(int hWnd);
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateSolidBrush(uint color);

    // MFC / ATL / C runtime
    public static CWnd* ipy(CWnd* wnd, int nID) => throw Native();
    public static CWnd* isv(int hWnd) => throw Native();
    public static int ipz(CWnd* wnd, int nCmdShow) => throw Native();
    public static int iru(CWnd* wnd) => throw Native();
    public static int iuy(CWnd* wnd) => throw Native();
    public static int irz(CWnd* wnd, int bEnable) => throw Native();
    public static uint ius(CWnd* wnd, int nIDButton) => throw Native();
    public static void irg(CWnd* wnd, int nIDButton, uint nCheck) => throw Native();
    public static void ipw(CWnd* wnd, int state) => throw Native();
    public static int ipu(CWnd* wnd) => throw Native();
    public static int iqd(CGdiObject* gdiObject, void* hObject) => throw Native();
    public static ATL.ek* ipq(ATL.ek* target, ATL.ek* source) => throw Native();
    public static int iqv(ATL.ek* str, char* psz) => throw Native();
    public static std.strong_ordering cmb;
    public static std.strong_ordering cmc;
    public static std.strong_ordering cmd;
    public static bool fuj(ATL.COleDateTime* left, ATL.COleDateTime* right) => throw Native();
    public static bool fut(ATL.COleDateTime* left, ATL.COleDateTime* right) => throw Native();
    public static void DDX_Control(CDataExchange* pDX, int nIDC, CWnd* control) => throw Native();
    public static void DDX_Text(CDataExchange* pDX, int nIDC, int* value) => throw Native();
    public static CRuntimeClass* itw() => throw Native();
    public static CRuntimeClass* ire() => throw Native();
    public static void* @new(uint size) => throw Native();
    public static void ftg(void* memory) => throw Native();
    public static void ___CxxCallUnwindDelDtor(delegate*<void*, void> dtor, void* memory) => throw Native();

    // CPro framework
    public static int ivw(CProComboBoxNet* combo) => throw Native();
    public static void ivt(CProComboBoxNet* combo) => throw Native();
    public static void iuu(CProFormView* view, uint command, int value) => throw Native();
    public static void ivl(CProFormView* view, int nID) => throw Native();
    public static int itb(CProFormView* view, char* lpszClassName, char* lpszWindowName, uint dwRequestedStyle, tagRECT* rect, CWnd* pParentWnd, uint nID, CCreateContext* pContext) => throw Native();
    public static int isu(CProFormView* view, tagCREATESTRUCTW* cs) => throw Native();
    public static void isl(CProGridControl* grid) => throw Native();
    public static void fwn(CProSet* set) => throw Native();
    public static void ProUnlockRecord(void** lockHandle) => throw Native();
    public static void ProDDX_DoubleMitFormat(CDataExchange* pDX, int nIDC, double* value, int format, int decimals, int flags) => throw Native();
    public static double ProRunden(double value, int decimals) => throw Native();
    public static NHibernate.ISession gaj(kt* holder) => throw Native();
    public static Dictionary<int, Quanedex.Lohn.Common.Legacy.Persondaten.SchluesselBezeichnung> gvq(abw* holder) => throw Native();

    // the dialogs' native members
    public static void gyw(CPerStSVSVDlg* dlg, CWnd* control, int flags) => throw Native();
    public static void hao(CPerStSVSVDlg* dlg, int mode) => throw Native();
    public static void gzo(CPerStSVSVDlg* dlg) => throw Native();
    public static CPerStSVSVListe* hbp(CPerStSVSVListe* memory) => throw Native();
    public static AFX_MSGMAP* hbu() => throw Native();
    public static AFX_MSGMAP* hdg() => throw Native();
    public static CGefahrenklasseDlg* hej(CGefahrenklasseDlg* memory) => throw Native();
    public static AFX_MSGMAP* heq() => throw Native();
    public static int hfd(CGefahrenklasseDlg* dlg) => throw Native();
    public static int hff(CGefahrenklasseDlg* dlg, uint flags, int id) => throw Native();
    public static void hfr(CGefahrenklasseDlg* dlg, int month) => throw Native();
    public static void hfq(CGefahrenklasseDlg* dlg) => throw Native();
    public static void hga(CGefahrenklasseDlg* dlg, CWnd* control, int flags) => throw Native();
}
