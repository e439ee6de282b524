// Stands in for the native C++ types that the MFC dialog code of 005_part reaches through pointers:
// MFC/ATL classes, Win32 structures, the CPro framework classes, the dialogs' own classes and the
// gcroot holders. Compile-only: they are opaque, their layout lives in the native half on Windows x86.

public struct CWnd { }
public struct CEdit { }
public struct CComboBox { }
public struct CObject { }
public struct CRuntimeClass { }
public struct CDataExchange { }
public struct AFX_MSGMAP { }
public struct CCreateContext { }
public struct CGdiObject { }
public struct tagRECT { }
public struct tagCREATESTRUCTW { }

public struct CProComboBoxNet { }
public struct CProFormView { }
public struct CProGridControl { }
public struct CProSet { }
public struct CProGridNetSourceDbCommand { }

public struct CPerStSVSVDlg { }
public struct CPerStSVSVListe { }
public struct CPerStSVView { }
public struct CPerStSVBeschDlg { }
public struct CGefahrenklasseDlg { }
public struct CGefahrenklasseListe { }
public struct CBesonderheitenUVDlg { }
public struct CTermineELSTAMDlg { }
public struct CsetGkbs { }
public struct CUrlaubsAnspruchSet { }

public struct kt { }
public struct abw { }
public struct mi { }

namespace ATL {
    public struct ek { }
    public struct COleDateTime { }
}

namespace std {
    public struct strong_ordering { }
}

namespace cm {
    public struct __clr_placement_new_t { }
}

namespace ax {
    public struct __clr_placement_new_t { }
}

namespace df {
    public struct __clr_placement_new_t { }
}

namespace di {
    public struct __clr_placement_new_t { }
}
