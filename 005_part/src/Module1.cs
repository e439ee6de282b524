/*
 * Helper routines for several MFC-style dialogs and list views reach every field and child control
 * of a native object through fixed byte offsets from its pointer. Working values are copied into a
 * second block of slots (gyy, hft), and hfc compares the CGefahrenklasseDlg pairs to tell whether
 * anything changed. Control state is driven by dialog IDs through ipy and irz, and combo-box data
 * is read and set with raw Win32 combo messages sent with SendMessageW. Dialogs and list views
 * find each other through the object obtained for their parent window, reading pointers at offsets
 * 704, 708 and 748, and forward custom messages such as 10026 and 10040 along that path. Many
 * handlers bracket their work with ipw(…, 1) and ipw(…, 0), and hbl and hef allocate through @new
 * and run an unwind destructor if construction throws.
 */
using System;
using System.Transactions;

using Quanedex.Common.Dialogs;
using Quanedex.Controls.ProCommonLib;
using Quanedex.Lohn.Common.Legacy;
using Quanedex.Lohn.Common.Legacy.Persondaten;

internal partial class Module1 {
    /// <summary>
    /// Copies each working field into its paired snapshot slot. The five combo values at 328–1128
    /// go through ivw into 3108–3124, while ints and doubles are copied directly, for example
    /// 1328→3128, 2352→3200 and 1352→3152. The snapshot layout does not mirror the source layout,
    /// so adding a field means adding both offsets here.
    /// </summary>
    internal static unsafe void gyy(CPerStSVSVDlg* dlg) {
        *(int*)((nint)dlg + 3108) = ivw((CProComboBoxNet*)((nint)dlg + 328));
        *(int*)((nint)dlg + 3112) = ivw((CProComboBoxNet*)((nint)dlg + 528));
        *(int*)((nint)dlg + 3116) = ivw((CProComboBoxNet*)((nint)dlg + 728));
        *(int*)((nint)dlg + 3120) = ivw((CProComboBoxNet*)((nint)dlg + 928));
        *(int*)((nint)dlg + 3124) = ivw((CProComboBoxNet*)((nint)dlg + 1128));
        *(int*)((nint)dlg + 3128) = *(int*)((nint)dlg + 1328);
        *(int*)((nint)dlg + 3132) = *(int*)((nint)dlg + 1332);
        *(int*)((nint)dlg + 3200) = *(int*)((nint)dlg + 2352);
        *(int*)((nint)dlg + 3204) = *(int*)((nint)dlg + 2356);
        *(int*)((nint)dlg + 3208) = *(int*)((nint)dlg + 2360);
        *(int*)((nint)dlg + 3212) = *(int*)((nint)dlg + 2364);
        *(int*)((nint)dlg + 3228) = *(int*)((nint)dlg + 2368);
        *(int*)((nint)dlg + 3232) = *(int*)((nint)dlg + 2372);
        *(int*)((nint)dlg + 3136) = *(int*)((nint)dlg + 1336);
        *(int*)((nint)dlg + 3140) = *(int*)((nint)dlg + 1340);
        *(int*)((nint)dlg + 3144) = *(int*)((nint)dlg + 1344);
        *(int*)((nint)dlg + 3100) = *(int*)((nint)dlg + 3096);
        *(int*)((nint)dlg + 3072) = *(int*)((nint)dlg + 2424);
        *(double*)((nint)dlg + 3152) = *(double*)((nint)dlg + 1352);
        *(double*)((nint)dlg + 3160) = *(double*)((nint)dlg + 1360);
        *(double*)((nint)dlg + 3168) = *(double*)((nint)dlg + 1368);
        *(double*)((nint)dlg + 3176) = *(double*)((nint)dlg + 1376);
        *(double*)((nint)dlg + 3184) = *(double*)((nint)dlg + 1384);
        *(double*)((nint)dlg + 3192) = *(double*)((nint)dlg + 1392);
        *(double*)((nint)dlg + 3040) = *(double*)((nint)dlg + 2392);
        *(double*)((nint)dlg + 3048) = *(double*)((nint)dlg + 2400);
        *(double*)((nint)dlg + 3056) = *(double*)((nint)dlg + 2408);
        *(double*)((nint)dlg + 3064) = *(double*)((nint)dlg + 2416);
        *(int*)((nint)dlg + 3024) = *(int*)((nint)dlg + 2376);
        *(int*)((nint)dlg + 3028) = *(int*)((nint)dlg + 2384);
        *(int*)((nint)dlg + 3032) = *(int*)((nint)dlg + 2380);
        *(int*)((nint)dlg + 3036) = *(int*)((nint)dlg + 2388);
        // The value at 2216 is copied through ipq instead of plain assignment. Its neighbour at
        // 2220, the index gzi stores, is copied as an int right after.
        ipq((ATL.ek*)((nint)dlg + 3216), (ATL.ek*)((nint)dlg + 2216));
        *(int*)((nint)dlg + 3220) = *(int*)((nint)dlg + 2220);
        *(int*)((nint)dlg + 2576) = *(int*)((nint)dlg + 2428);
        *(double*)((nint)dlg + 2584) = *(double*)((nint)dlg + 2432);
        *(int*)((nint)dlg + 2592) = *(int*)((nint)dlg + 2596);
        *(double*)((nint)dlg + 3240) = *(double*)((nint)dlg + 2600);
        *(double*)((nint)dlg + 3248) = *(double*)((nint)dlg + 2608);
        *(int*)((nint)dlg + 3256) = *(int*)((nint)dlg + 3080);
        *(int*)((nint)dlg + 3260) = *(int*)((nint)dlg + 3084);
        *(double*)((nint)dlg + 3264) = *(double*)((nint)dlg + 3088);
        *(int*)((nint)dlg + 3344) = *(int*)((nint)dlg + 3328);
        *(int*)((nint)dlg + 3348) = *(int*)((nint)dlg + 3332);
        *(double*)((nint)dlg + 3352) = *(double*)((nint)dlg + 3336);
    }
    /// <summary>
    /// Resolves a control ID to its window with ipy and hands it to the three-argument gyw with 0.
    /// An ID with no control is skipped silently, which lets hab pass a fixed ID list.
    /// </summary>
    internal static unsafe void gyw(CPerStSVSVDlg* dlg, int iID) {
        CWnd* control = ipy((CWnd*)dlg, iID);
        if (control != null) {
            gyw(dlg, control, 0);
        }
    }
    /// <summary>
    /// Takes the object isv returns for the parent window and reads a window pointer at its offset
    /// 708; when that pointer is set, ipz is called on it with 5. gze is the counterpart that
    /// passes 0.
    /// </summary>
    internal static unsafe int gzd(CPerStSVSVDlg* dlg, uint wParam, int lParam) {
        if (*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 708) != 0) {
            ipz((CWnd*)(*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 708)), 5);
        }
        return 0;
    }
    /// <summary>
    /// Calls ipz with 0 on the same parent-held window gzd uses. For a nonzero lParam it then calls
    /// ivt on each of the five combos whose iru value differs from lParam, so the combo matching
    /// lParam is left untouched. A zero lParam skips the combos entirely.
    /// </summary>
    internal static unsafe int gze(CPerStSVSVDlg* dlg, uint wParam, int lParam) {
        if (*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 708) != 0) {
            ipz((CWnd*)(*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 708)), 0);
        }
        if (lParam != 0) {
            CPerStSVSVDlg* combo5, combo4, combo3, combo2;
            CPerStSVSVDlg* combo1 = (CPerStSVSVDlg*)((nint)dlg + 1128);
            if (iru((CWnd*)combo1) != lParam) {
                ivt((CProComboBoxNet*)combo1);
            }
            combo2 = (CPerStSVSVDlg*)((nint)dlg + 528);
            if (iru((CWnd*)combo2) != lParam) {
                ivt((CProComboBoxNet*)combo2);
            }
            combo3 = (CPerStSVSVDlg*)((nint)dlg + 928);
            if (iru((CWnd*)combo3) != lParam) {
                ivt((CProComboBoxNet*)combo3);
            }
            combo4 = (CPerStSVSVDlg*)((nint)dlg + 728);
            if (iru((CWnd*)combo4) != lParam) {
                ivt((CProComboBoxNet*)combo4);
            }
            combo5 = (CPerStSVSVDlg*)((nint)dlg + 328);
            if (iru((CWnd*)combo5) != lParam) {
                ivt((CProComboBoxNet*)combo5);
            }
        }
        return 0;
    }
    /// <summary>
    /// Derives an enable flag from the combo at 328 (a nonzero ivw result gives 1) and applies it
    /// to controls by ID. Control 3004 follows the field at 2428 instead, and 3097 is enabled only
    /// when both 1328 and 3328 are nonzero. A zero at 1328 forces the flag to 0 for 3098, 3099,
    /// 3101 and the return value. For example, combo value 1 with 1328 = 0 returns 0, while 3002,
    /// 3025 and 1007 stay enabled.
    /// </summary>
    internal static unsafe int gzh(CPerStSVSVDlg* dlg) {
        int enabled = 0;
        int value;
        if (ivw((CProComboBoxNet*)((nint)dlg + 328)) == 0) {
            value = enabled;
        } else {
            value = 1;
        }
        enabled = value;
        // Control 3002 is touched only when its current state, read through iuy, differs from the
        // flag.
        if (iuy(ipy((CWnd*)dlg, 3002)) != enabled) {
            irz(ipy((CWnd*)dlg, 3002), enabled);
        }
        if (*(int*)((nint)dlg + 2428) != 0) {
            irz(ipy((CWnd*)dlg, 3004), 1);
        } else {
            irz(ipy((CWnd*)dlg, 3004), 0);
        }
        irz(ipy((CWnd*)dlg, 3025), enabled);
        irz(ipy((CWnd*)dlg, 1007), enabled);
        if (*(int*)((nint)dlg + 1328) != 0) {
            if (*(int*)((nint)dlg + 3328) != 0) {
                irz(ipy((CWnd*)dlg, 3097), 1);
            } else {
                irz(ipy((CWnd*)dlg, 3097), 0);
            }
        } else {
            enabled = 0;
            irz(ipy((CWnd*)dlg, 3097), 0);
        }
        irz(ipy((CWnd*)dlg, 3098), enabled);
        irz(ipy((CWnd*)dlg, 3099), enabled);
        irz(ipy((CWnd*)dlg, 3101), enabled);
        return enabled;
    }
    /// <summary>
    /// Reads the item data of the current selection in the combo whose handle sits at 2256 (327 is
    /// CB_GETCURSEL, 336 is CB_GETITEMDATA), stores that value minus one at 2220 and chooses the
    /// hao mode from it. For example, item data 2 gives index 1, which calls hao(dlg, 2) unless the
    /// group at 3284 is 109 or 110 or the key at 3280 is 5 or 18; in those cases mode 1 is used. An
    /// index outside 0–3, such as -2 when nothing is selected and CB_ERR comes back, calls hao not
    /// at all.
    /// </summary>
    internal static unsafe void gzi(CPerStSVSVDlg* dlg) {
        ipw((CWnd*)dlg, 1);
        int selection = SendMessageW(*(int*)((nint)dlg + 2256), 327u, 0u, 0);
        int index = SendMessageW(*(int*)((nint)dlg + 2256), 336u, (uint)selection, 0) - 1;
        *(int*)((nint)dlg + 2220) = index;
        switch (index) {
        case 0:
        case 3:
            hao(dlg, 1);
            break;
        case 1: {
            int group = *(int*)((nint)dlg + 3284);
            int key = *(int*)((nint)dlg + 3280);
            if (group == 109 || group == 110 || key == 5 || key == 18) {
                hao(dlg, 1);
            } else {
                hao(dlg, 2);
            }
            break;
        }
        case 2: {
            int group = *(int*)((nint)dlg + 3284);
            int key = *(int*)((nint)dlg + 3280);
            if (group == 109 || group == 110 || key == 5 || key == 18) {
                hao(dlg, 1);
            } else {
                hao(dlg, 3);
            }
            break;
        }
        }
        ipw((CWnd*)dlg, 0);
    }
    /// <summary>
    /// Loads the person whose ID is at 3372 through the NHibernate session held at 3404 and,
    /// depending on that person's status fields, clears flags and disables controls when the field
    /// at 2356 is set. ISession.Get returns null for an unknown ID, and the property read below
    /// would then throw.
    /// </summary>
    internal static unsafe void gzk(CPerStSVSVDlg* dlg) {
        bool ignored = true;
        ipw((CWnd*)dlg, 1);
        NHibernate.ISession session = gaj((kt*)((nint)dlg + 3404));
        Quanedex.Entities.Person person;
        System.ValueType id = (System.ValueType)(*(int*)((nint)dlg + 3372));
        person = session.Get<Quanedex.Entities.Person>((object)id);
        System.Nullable<int> aboStatus = person.Dabpv_Abo_Status;
        // A null status counts as 0 through GetValueOrDefault, so only status 1 with
        // DabpvIgnorieren not true takes the first branch. There, a set 2356 clears just 2360 and
        // disables 3382. In the second branch a set 2356 also clears 2364 and 2352 and disables
        // 3383 and 3390. With status 1 and 2356 clear nothing changes; otherwise a clear 2356
        // enables 3390.
        if (aboStatus.GetValueOrDefault() == 1 && person.DabpvIgnorieren != ignored) {
            if (*(int*)((nint)dlg + 2356) != 0) {
                *(int*)((nint)dlg + 2360) = 0;
                irz(ipy((CWnd*)dlg, 3382), 0);
            }
        } else if (*(int*)((nint)dlg + 2356) != 0) {
            *(int*)((nint)dlg + 2360) = 0;
            *(int*)((nint)dlg + 2364) = 0;
            *(int*)((nint)dlg + 2352) = 0;
            irz(ipy((CWnd*)dlg, 3382), 0);
            irz(ipy((CWnd*)dlg, 3383), 0);
            irz(ipy((CWnd*)dlg, 3390), 0);
        } else {
            irz(ipy((CWnd*)dlg, 3390), 1);
        }
        ipw((CWnd*)dlg, 0);
    }
    /// <summary>
    /// Mirrors gzk but is driven by the field at 2360. With status 1 and not ignored, a set 2360
    /// only clears 2356. Otherwise a set 2360 clears 2356 and enables 3382, 3383 and 3390, while a
    /// clear 2360 zeroes 2364 together with 3212, the slot gyy fills from 2364.
    /// </summary>
    internal static unsafe void gzl(CPerStSVSVDlg* dlg) {
        bool ignored = true;
        ipw((CWnd*)dlg, 1);
        Quanedex.Entities.Person person;
        CPerStSVSVDlg* sessionHolder = (CPerStSVSVDlg*)((nint)dlg + 3404);
        NHibernate.ISession session = gaj((kt*)sessionHolder);
        System.ValueType id = (System.ValueType)(*(int*)((nint)dlg + 3372));
        person = session.Get<Quanedex.Entities.Person>((object)id);
        System.Nullable<int> aboStatus = person.Dabpv_Abo_Status;
        if (aboStatus.GetValueOrDefault() == 1 && person.DabpvIgnorieren != ignored) {
            if (*(int*)((nint)dlg + 2360) != 0) {
                *(int*)((nint)dlg + 2356) = 0;
            }
        } else if (*(int*)((nint)dlg + 2360) != 0) {
            *(int*)((nint)dlg + 2356) = 0;
            gaj((kt*)sessionHolder).Get<Quanedex.Entities.Person>((object)(*(int*)((nint)dlg + 3372)));
            irz(ipy((CWnd*)dlg, 3382), 1);
            irz(ipy((CWnd*)dlg, 3383), 1);
            irz(ipy((CWnd*)dlg, 3390), 1);
        } else {
            *(int*)((nint)dlg + 2364) = 0;
            *(int*)((nint)dlg + 3212) = 0;
        }
        ipw((CWnd*)dlg, 0);
    }
    /// <summary>
    /// Sets 2360 and clears 2356 only when 2364 is positive; a zero or negative value leaves both
    /// unchanged. As in gzk and gzl, this keeps 2356 and 2360 from ending up both set.
    /// </summary>
    internal static unsafe void gzm(CPerStSVSVDlg* dlg) {
        ipw((CWnd*)dlg, 1);
        if (*(int*)((nint)dlg + 2364) > 0) {
            *(int*)((nint)dlg + 2360) = 1;
            *(int*)((nint)dlg + 2356) = 0;
        }
        ipw((CWnd*)dlg, 0);
    }
    /// <summary>
    /// Forwards to gzo; hax does the same.
    /// </summary>
    internal static unsafe void gzn(CPerStSVSVDlg* dlg) {
        gzo(dlg);
    }
    internal static unsafe int gzp(CPerStSVSVDlg* dlg) {
        return *(int*)((nint)dlg + 3376);
    }
    /// <summary>
    /// Calls irg on 3022 with 1 only when ius reports a nonzero value for 3021; otherwise 3022 is
    /// left as it is.
    /// </summary>
    internal static unsafe void gzs(CPerStSVSVDlg* dlg) {
        if (ius((CWnd*)dlg, 3021) != 0u) {
            irg((CWnd*)dlg, 3022, 1u);
        }
    }
    /// <summary>
    /// Passes thirteen control IDs through gyw, which skips any ID the dialog lacks.
    /// </summary>
    internal static unsafe void hab(CPerStSVSVDlg* dlg) {
        gyw(dlg, 3011);
        gyw(dlg, 3002);
        gyw(dlg, 3366);
        gyw(dlg, 3012);
        gyw(dlg, 3014);
        gyw(dlg, 3016);
        gyw(dlg, 3026);
        gyw(dlg, 3004);
        gyw(dlg, 3027);
        gyw(dlg, 3028);
        gyw(dlg, 3098);
        gyw(dlg, 3099);
        gyw(dlg, 3097);
    }
    /// <summary>
    /// Calls iuu with message number 10021 and a zero argument, then returns 1 regardless.
    /// </summary>
    internal static unsafe int hac(CPerStSVSVDlg* dlg, uint lReturn, int pszReturn) {
        iuu((CProFormView*)dlg, 10021u, 0);
        return 1;
    }
    /// <summary>
    /// Releases the record lock handle at 260 through ProUnlockRecord and zeroes it, so a second
    /// call finds 0 and does nothing. hfk does the same for CGefahrenklasseDlg.
    /// </summary>
    internal static unsafe void hae(CPerStSVSVDlg* dlg) {
        CPerStSVSVDlg* lockHandle = (CPerStSVSVDlg*)((nint)dlg + 260);
        if (*(int*)lockHandle != 0) {
            ProUnlockRecord((void**)lockHandle);
            *(int*)lockHandle = 0;
        }
    }
    /// <summary>
    /// After ivl with the ID, selects the whole edit text (EM_SETSEL with 0 and -1) and scrolls the
    /// caret into view (EM_SCROLLCARET). The ID is expected to belong to an edit control in this
    /// dialog.
    /// </summary>
    internal static unsafe void hag(CPerStSVSVDlg* dlg, uint nID) {
        ivl((CProFormView*)dlg, (int)nID);
        CEdit* edit = (CEdit*)ipy((CWnd*)dlg, (int)nID);
        SendMessageW(*(int*)((nint)edit + 32), 177u, 0u, -1);
        SendMessageW(*(int*)((nint)edit + 32), 183u, 0u, 0);
    }
    internal static unsafe int haj(CPerStSVSVDlg* dlg, double dProRundenWert1, double dProRundenWert2) {
        int result;
        // Compares at cent precision by rounding both values times 100 to whole cents, so 1.239 and
        // 1.241 both become 124 and count as equal. Returns 1 only when the first rounded value
        // is strictly greater.
        if ((int)System.Math.Round(dProRundenWert1 * 100d, System.MidpointRounding.AwayFromZero) > (int)System.Math.Round(dProRundenWert2 * 100d, System.MidpointRounding.AwayFromZero)) {
            result = 1;
        } else {
            result = 0;
        }
        return result;
    }
    /// <summary>
    /// Turns iqv's signed result into a strong_ordering: zero gives cmd, a negative value gives cmc
    /// and a positive one gives cmb.
    /// </summary>
    internal static unsafe std.strong_ordering has(ATL.ek* str1, char* psz2) {
        std.strong_ordering result;
        int comparison = iqv(str1, psz2);
        if (comparison == 0) {
            result = cmd;
        } else {
            std.strong_ordering ordering;
            if (comparison < 0) {
                ordering = cmc;
            } else {
                ordering = cmb;
            }
            result = ordering;
        }
        return result;
    }
    /// <summary>
    /// Returns tens plus units. With t = Zahl / 10, the expression Zahl - 9t equals t + Zahl % 10.
    /// For example, 47 gives 47 - 36 = 11 = 4 + 7, and 123 gives t = 12 and 15. Integer division
    /// truncates toward zero, so -47 gives -11.
    /// </summary>
    internal static unsafe int hat(CPerStSVSVDlg* dlg, int Zahl) {
        int tens = Zahl / 10;
        return Zahl - tens * 9;
    }
    internal static unsafe void hax(CPerStSVSVDlg* dlg) {
        gzo(dlg);
    }
    /// <summary>
    /// Enables control 3023 only when ius is nonzero for both 3024 and 3062. Otherwise irg sets
    /// 3023 to 0 before the control is disabled.
    /// </summary>
    internal static unsafe void hay(CPerStSVSVDlg* dlg) {
        if (ius((CWnd*)dlg, 3024) != 0u && ius((CWnd*)dlg, 3062) != 0u) {
            irz(ipy((CWnd*)dlg, 3023), 1);
        } else {
            irg((CWnd*)dlg, 3023, 0u);
            irz(ipy((CWnd*)dlg, 3023), 0);
        }
    }
    /// <summary>
    /// Selects the item for schluessel in cb and returns its index. The values from gvq at 3408 are
    /// scanned only when cb's window handle matches the combo at 2224, counting entries until one
    /// has this Schluessel; for any other combo the index stays 0. For example, keys 3, 7 and 9
    /// with schluessel 9 give 2. No match gives the value count, and an empty collection gives 0.
    /// Message 334 is CB_SETCURSEL.
    /// </summary>
    internal static unsafe int hba(CPerStSVSVDlg* dlg, CComboBox* cb, int schluessel) {
        int index = 0;
        CWnd* groupCombo = (CWnd*)((nint)dlg + 2224);
        int handle;
        if (groupCombo == null) {
            handle = 0;
        } else {
            handle = *(int*)((nint)groupCombo + 32);
        }
        if (handle == *(int*)((nint)cb + 32)) {
            System.Collections.Generic.Dictionary<int, Quanedex.Lohn.Common.Legacy.Persondaten.SchluesselBezeichnung>.ValueCollection.Enumerator enumerator = gvq((abw*)((nint)dlg + 3408)).Values.GetEnumerator();
            if (enumerator.MoveNext()) {
                while (enumerator.Current.Schluessel != schluessel) {
                    index = index + 1;
                    if (!enumerator.MoveNext()) {
                        break;
                    }
                }
            }
        }
        SendMessageW(*(int*)((nint)cb + 32), 334u, (uint)index, 0);
        return index;
    }
    /// <summary>
    /// Selects characters nStartChar to nEndChar with EM_SETSEL (0 and -1 select all, as in hag).
    /// The caret is scrolled into view only when bNoScroll is 0.
    /// </summary>
    internal static unsafe void hbe(CEdit* edit, int nStartChar, int nEndChar, int bNoScroll) {
        SendMessageW(*(int*)((nint)edit + 32), 177u, (uint)nStartChar, nEndChar);
        if (bNoScroll == 0) {
            SendMessageW(*(int*)((nint)edit + 32), 183u, 0u, 0);
        }
    }
    /// <summary>
    /// Returns true when fuj or fut holds for the two dates; fut is not called when fuj is already
    /// true.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool hbf(ATL.COleDateTime* value, ATL.COleDateTime* date) {
        int result;
        if (!fuj(value, date) && !fut(value, date)) {
            result = 0;
        } else {
            result = 1;
        }
        return (byte)result != 0;
    }
    /// <summary>
    /// The placement delete does nothing, because placement new did not allocate.
    /// </summary>
    internal static unsafe void delete(void* A_0, void* A_1, cm.__clr_placement_new_t A_2) {
    }
    /// <summary>
    /// Placement new returns _Where unchanged, so the constructor runs in memory the caller
    /// supplies.
    /// </summary>
    internal static unsafe void* @new(uint __unnamed000, void* _Where, cm.__clr_placement_new_t __unnamed002) {
        return _Where;
    }
    /// <summary>
    /// Forwards the creation request unchanged to itb on the view base; hdz and hgf do the same for
    /// their types.
    /// </summary>
    internal static unsafe int hbg(CPerStSVSVListe* list, char* lpszClassName, char* lpszWindowName, uint dwRequestedStyle, tagRECT* rect, CWnd* pParentWnd, uint nID, CCreateContext* pContext) {
        return itb((CProFormView*)list, lpszClassName, lpszWindowName, dwRequestedStyle, rect, pParentWnd, nID, pContext);
    }
    /// <summary>
    /// Returns the dialog pointer stored at offset 704 of the view, the same slot hbv and hbw read
    /// through the list's parent.
    /// </summary>
    internal static unsafe CPerStSVSVDlg* hbk(CPerStSVView* view) {
        return (CPerStSVSVDlg*)(*(int*)((nint)view + 704));
    }
    /// <summary>
    /// Allocates 2552 bytes, runs hbp on them and returns the result as CObject*, or null when the
    /// allocation returns null. The constructed flag is set only after hbp returns, so an exception
    /// from hbp makes the finally block pass the raw memory to ___CxxCallUnwindDelDtor with ftg.
    /// </summary>
    internal static unsafe CObject* hbl() {
        CPerStSVSVListe* memory = (CPerStSVSVListe*)@new(2552u);
        bool constructed = false;
        CPerStSVSVListe* list;
        try {
            if (memory != null) {
                list = hbp(memory);
            } else {
                list = null;
            }
            constructed = true;
        } finally {
            if (!constructed) {
                ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&ftg), (void*)memory);
            }
        }
        return (CObject*)list;
    }
    internal static unsafe CRuntimeClass* hbm() {
        return itw();
    }
    /// <summary>
    /// Empty data exchange: this list binds no controls or fields.
    /// </summary>
    internal static unsafe void hbs(CPerStSVSVListe* list, CDataExchange* pDX) {
    }
    internal static unsafe AFX_MSGMAP* hbt(CPerStSVSVListe* list) {
        return hbu();
    }
    /// <summary>
    /// Finds the dialog through the slot at 704 of the parent-window object and forwards message
    /// 10040 with the same wParam and lParam. A null slot drops the message. Returns 1 either way;
    /// hbw does the same with 10026.
    /// </summary>
    internal static unsafe int hbv(CPerStSVSVListe* list, uint lReturn, int pszReturn) {
        CPerStSVSVDlg* dialog = (CPerStSVSVDlg*)(*(int*)((nint)isv(GetParent(*(int*)((nint)list + 32))) + 704));
        if (dialog != null) {
            SendMessageW(*(int*)((nint)dialog + 32), 10040u, lReturn, pszReturn);
        }
        return 1;
    }
    internal static unsafe int hbw(CPerStSVSVListe* list, uint lReturn, int pszReturn) {
        CPerStSVSVDlg* dialog = (CPerStSVSVDlg*)(*(int*)((nint)isv(GetParent(*(int*)((nint)list + 32))) + 704));
        if (dialog != null) {
            SendMessageW(*(int*)((nint)dialog + 32), 10026u, lReturn, pszReturn);
        }
        return 1;
    }
    /// <summary>
    /// Clears bits 0x00300000 from the style field at offset 32 of CREATESTRUCTW, since -3145729 is
    /// ~0x300000. Those bits are WS_HSCROLL and WS_VSCROLL, so isu creates the window without those
    /// scroll-bar styles.
    /// </summary>
    internal static unsafe int hbx(CPerStSVSVListe* list, tagCREATESTRUCTW* cs) {
        *(int*)((nint)cs + 32) = *(int*)((nint)cs + 32) & -3145729;
        return isu((CProFormView*)list, cs);
    }
    /// <summary>
    /// Calls isl on the grid control embedded at offset 336.
    /// </summary>
    internal static unsafe void hbz(CPerStSVSVListe* list) {
        isl((CProGridControl*)((nint)list + 336));
    }
    /// <summary>
    /// The same placement pair as above, selected by a different tag type.
    /// </summary>
    internal static unsafe void delete(void* A_0, void* A_1, ax.__clr_placement_new_t A_2) {
    }
    internal static unsafe void* @new(uint __unnamed000, void* _Where, ax.__clr_placement_new_t __unnamed002) {
        return _Where;
    }
    internal static unsafe CRuntimeClass* hcd() {
        return ire();
    }
    internal static unsafe CRuntimeClass* hck() {
        return ire();
    }
    /// <summary>
    /// Calls fwn on the set viewed as CProSet; hds does the same for CUrlaubsAnspruchSet.
    /// </summary>
    internal static unsafe void hcp(CsetGkbs* set) {
        fwn((CProSet*)set);
    }
    internal static unsafe CRuntimeClass* hct() {
        return ire();
    }
    /// <summary>
    /// Binds control 26100 to the member at 168.
    /// </summary>
    internal static unsafe void hde(CTermineELSTAMDlg* dlg, CDataExchange* pDX) {
        DDX_Control(pDX, 26100, (CWnd*)((nint)dlg + 168));
    }
    internal static unsafe AFX_MSGMAP* hdf(CTermineELSTAMDlg* dlg) {
        return hdg();
    }
    /// <summary>
    /// Returns -1 when ipu reports nonzero, the WM_CREATE result that makes window creation fail.
    /// Otherwise it builds the background colour and brush and returns 0.
    /// </summary>
    internal static unsafe int hdi(CTermineELSTAMDlg* dlg, tagCREATESTRUCTW* lpcs) {
        if (ipu((CWnd*)dlg) != 0) {
            return -1;
        }
        int colorRef;
        uint brushColor;
        int greenBlue, blue;
        // Packs the theme background into a COLORREF as R | G << 8 | B << 16, like the Win32 RGB
        // macro; for example, R = G = B = 240 gives 0xF0F0F0. The value is kept at 620, and a
        // solid brush of it is attached through iqd to the object at 612.
        System.Windows.Media.Color color = Quanedex.Controls.ProCommonLib.QuanedexThemes.QuanedexTheme.Current.DefaultDialogBackgroundColor;
        blue = color.B << 8;
        greenBlue = (color.G | blue) << 8;
        colorRef = color.R | greenBlue;
        *(int*)((nint)dlg + 620) = colorRef;
        brushColor = (uint)colorRef;
        iqd((CGdiObject*)((nint)dlg + 612), (void*)CreateSolidBrush(brushColor));
        return 0;
    }
    internal static unsafe CRuntimeClass* hdn() {
        return ire();
    }
    internal static unsafe void hds(CUrlaubsAnspruchSet* set) {
        fwn((CProSet*)set);
    }
    internal static unsafe void delete(void* A_0, void* A_1, df.__clr_placement_new_t A_2) {
    }
    internal static unsafe void* @new(uint __unnamed000, void* _Where, df.__clr_placement_new_t __unnamed002) {
        return _Where;
    }
    internal static unsafe int hdv(CPerStSVBeschDlg* dlg) {
        return *(int*)((nint)dlg + 3028);
    }
    /// <summary>
    /// Stores value under name in the dictionary held by the command at offset 52. The indexer adds
    /// a new key or overwrites an existing one, and a null name throws.
    /// </summary>
    internal static unsafe void hdw(CProGridNetSourceDbCommand* command, string name, object value) {
        hgc((mi*)((nint)command + 52))[name] = value;
    }
    internal static unsafe int hdz(CGefahrenklasseDlg* dlg, char* lpszClassName, char* lpszWindowName, uint dwRequestedStyle, tagRECT* rect, CWnd* pParentWnd, uint nID, CCreateContext* pContext) {
        return itb((CProFormView*)dlg, lpszClassName, lpszWindowName, dwRequestedStyle, rect, pParentWnd, nID, pContext);
    }
    /// <summary>
    /// Returns the pointer at offset 748 of the view, the slot hfl and hfm check through the parent
    /// window.
    /// </summary>
    internal static unsafe CGefahrenklasseListe* hec(CPerStSVView* view) {
        return (CGefahrenklasseListe*)(*(int*)((nint)view + 748));
    }
    internal static unsafe int hed(CBesonderheitenUVDlg* dlg) {
        return *(int*)((nint)dlg + 168);
    }
    /// <summary>
    /// Returns 1 when the int at 172 is zero and 0 otherwise.
    /// </summary>
    internal static unsafe int hee(CBesonderheitenUVDlg* dlg) {
        return *(int*)((nint)dlg + 172) == 0 ? 1 : 0;
    }
    /// <summary>
    /// Uses the same guarded construction as hbl, with 1744 bytes and hej as the constructor.
    /// </summary>
    internal static unsafe CObject* hef() {
        CGefahrenklasseDlg* memory = (CGefahrenklasseDlg*)@new(1744u);
        bool constructed = false;
        CGefahrenklasseDlg* dialog;
        try {
            if (memory != null) {
                dialog = hej(memory);
            } else {
                dialog = null;
            }
            constructed = true;
        } finally {
            if (!constructed) {
                ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&ftg), (void*)memory);
            }
        }
        return (CObject*)dialog;
    }
    internal static unsafe CRuntimeClass* heg() {
        return itw();
    }
    /// <summary>
    /// Binds controls 4539 and 14020 to the combos at 368 and 568, the ones hfl and hfm run ivt on.
    /// Field 3081 is exchanged with the int at 336, and field 3082 with the double at 344. Controls
    /// 3004 and 3005 go to the members at 1344 and 1472, whose window handles hfv and hfw read at
    /// 1376 and 1504.
    /// </summary>
    internal static unsafe void heo(CGefahrenklasseDlg* dlg, CDataExchange* pDX) {
        DDX_Control(pDX, 4539, (CWnd*)((nint)dlg + 368));
        DDX_Control(pDX, 14020, (CWnd*)((nint)dlg + 568));
        DDX_Text(pDX, 3081, (int*)((nint)dlg + 336));
        ProDDX_DoubleMitFormat(pDX, 3082, (double*)((nint)dlg + 344), 0, 2, 0);
        DDX_Control(pDX, 3082, (CWnd*)((nint)dlg + 768));
        DDX_Control(pDX, 3004, (CWnd*)((nint)dlg + 1344));
        DDX_Control(pDX, 3005, (CWnd*)((nint)dlg + 1472));
    }
    internal static unsafe AFX_MSGMAP* hep(CGefahrenklasseDlg* dlg) {
        return heq();
    }
    /// <summary>
    /// Resets the working fields at 328, 332, 336 and 344 and their saved copies at 1704, 1708,
    /// 1700 and 1712 to the same defaults (0, 0, 1, 100.0), so hfc reports no change right after.
    /// </summary>
    internal static unsafe void hfb(CGefahrenklasseDlg* dlg) {
        *(int*)((nint)dlg + 336) = 1;
        *(int*)((nint)dlg + 1700) = 1;
        *(double*)((nint)dlg + 344) = 100d;
        *(double*)((nint)dlg + 1712) = 100d;
        *(int*)((nint)dlg + 328) = 0;
        *(int*)((nint)dlg + 1704) = 0;
        *(int*)((nint)dlg + 332) = 0;
        *(int*)((nint)dlg + 1708) = 0;
    }
    /// <summary>
    /// Returns 1 when any working field differs from the copy saved by hft or hfb. The ints compare
    /// exactly, and the doubles compare after ProRunden with 2 on both sides. For example, a saved
    /// 1 at 1700 against 2 at 336 returns 1.
    /// </summary>
    internal static unsafe int hfc(CGefahrenklasseDlg* dlg) {
        int changed;
        if (*(int*)((nint)dlg + 1704) == *(int*)((nint)dlg + 328) && *(int*)((nint)dlg + 1708) == *(int*)((nint)dlg + 332) && *(int*)((nint)dlg + 1700) == *(int*)((nint)dlg + 336) && ProRunden(*(double*)((nint)dlg + 1712), 2) == ProRunden(*(double*)((nint)dlg + 344), 2)) {
            changed = 0;
        } else {
            changed = 1;
        }
        return changed;
    }
    /// <summary>
    /// Normalises hfd's result to 0 or 1.
    /// </summary>
    internal static unsafe int hfe(CGefahrenklasseDlg* dlg) {
        int result;
        if (hfd(dlg) != 0) {
            result = 1;
        } else {
            result = 0;
        }
        return result;
    }
    /// <summary>
    /// With the flag at 1724 set, returns hff's verdict for the ID at 1720 as 0 or 1. Without the
    /// flag, hff is consulted only for a positive ID, so an ID of 0 or less returns 1 without any
    /// call.
    /// </summary>
    internal static unsafe int hfg(CGefahrenklasseDlg* dlg) {
        if (*(int*)((nint)dlg + 1724) != 0) {
            if (hff(dlg, 0u, *(int*)((nint)dlg + 1720)) != 0) {
                return 1;
            }
            return 0;
        }
        int id = *(int*)((nint)dlg + 1720);
        if (id > 0 && hff(dlg, 0u, id) == 0) {
            return 0;
        }
        return 1;
    }
    /// <summary>
    /// Calls iuu with message number 10096 and returns 1.
    /// </summary>
    internal static unsafe int hfh(CGefahrenklasseDlg* dlg, uint wParam, int lParam) {
        iuu((CProFormView*)dlg, 10096u, 0);
        return 1;
    }
    internal static unsafe void hfk(CGefahrenklasseDlg* dlg) {
        CGefahrenklasseDlg* lockHandle = (CGefahrenklasseDlg*)((nint)dlg + 260);
        if (*(int*)lockHandle != 0) {
            ProUnlockRecord((void**)lockHandle);
            *(int*)lockHandle = 0;
        }
    }
    /// <summary>
    /// When slot 748 of the parent-window object is set, calls ipz with 0 on that window and on the
    /// member at 520 of the same object. A nonzero lParam then runs ivt on each of the two combos
    /// at 368 and 568 whose iru value differs from lParam.
    /// </summary>
    internal static unsafe int hfl(CGefahrenklasseDlg* dlg, uint wParam, int lParam) {
        if (*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 748) != 0) {
            ipz((CWnd*)(*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 748)), 0);
            ipz((CWnd*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 520), 0);
        }
        if (lParam != 0) {
            CGefahrenklasseDlg* combo2;
            CGefahrenklasseDlg* combo1 = (CGefahrenklasseDlg*)((nint)dlg + 368);
            if (iru((CWnd*)combo1) != lParam) {
                ivt((CProComboBoxNet*)combo1);
            }
            combo2 = (CGefahrenklasseDlg*)((nint)dlg + 568);
            if (iru((CWnd*)combo2) != lParam) {
                ivt((CProComboBoxNet*)combo2);
            }
        }
        return 0;
    }
    /// <summary>
    /// Unlike hfl, runs ivt on both combos unconditionally and then calls ipz with 5 on the same
    /// two windows.
    /// </summary>
    internal static unsafe int hfm(CGefahrenklasseDlg* dlg, uint wParam, int lParam) {
        ivt((CProComboBoxNet*)((nint)dlg + 368));
        ivt((CProComboBoxNet*)((nint)dlg + 568));
        if (*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 748) != 0) {
            ipz((CWnd*)(*(int*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 748)), 5);
            ipz((CWnd*)((nint)isv(GetParent(*(int*)((nint)dlg + 32))) + 520), 5);
        }
        return 0;
    }
    internal static unsafe int hfo(CGefahrenklasseDlg* dlg) {
        return *(int*)((nint)dlg + 1732);
    }
    /// <summary>
    /// Calls the overload taking an int with -1; hfw uses this form after a year wrap.
    /// </summary>
    internal static unsafe void hfr(CGefahrenklasseDlg* dlg) {
        hfr(dlg, -1);
    }
    /// <summary>
    /// Saves the four working fields into the copies hfc compares against, so hfc returns 0 until a
    /// field changes again.
    /// </summary>
    internal static unsafe void hft(CGefahrenklasseDlg* dlg) {
        *(int*)((nint)dlg + 1704) = *(int*)((nint)dlg + 328);
        *(int*)((nint)dlg + 1708) = *(int*)((nint)dlg + 332);
        *(int*)((nint)dlg + 1700) = *(int*)((nint)dlg + 336);
        *(double*)((nint)dlg + 1712) = *(double*)((nint)dlg + 344);
    }
    /// <summary>
    /// Steps the month and year combos back one month, using item data as values (326 is
    /// CB_GETCOUNT), and calls hfq afterwards. For example, March 2020 gives month 2, and with 2020
    /// inside 1995–2025 the items whose data are 2 and 2020 are selected. January gives 0, so the
    /// item for the previous year is selected and hfr is called with 12, without the range check.
    /// In the other branch a year outside the range changes nothing.
    /// </summary>
    internal static unsafe void hfv(CGefahrenklasseDlg* dlg) {
        ipw((CWnd*)dlg, 1);
        int monthSelection = SendMessageW(*(int*)((nint)dlg + 1376), 327u, 0u, 0);
        int month = SendMessageW(*(int*)((nint)dlg + 1376), 336u, (uint)monthSelection, 0);
        int yearSelection = SendMessageW(*(int*)((nint)dlg + 1504), 327u, 0u, 0);
        int year = SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)yearSelection, 0);
        month = month - 1;
        if (month <= 0) {
            year = year - 1;
            int yearCount = SendMessageW(*(int*)((nint)dlg + 1504), 326u, 0u, 0);
            for (int i = 0; i < yearCount; i++) {
                if (SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)i, 0) == year) {
                    SendMessageW(*(int*)((nint)dlg + 1504), 334u, (uint)i, 0);
                    break;
                }
            }
            hfr(dlg, 12);
        } else if (year >= 1995 && year <= 2025) {
            int monthCount = SendMessageW(*(int*)((nint)dlg + 1376), 326u, 0u, 0);
            for (int i = 0; i < monthCount; i++) {
                if (SendMessageW(*(int*)((nint)dlg + 1376), 336u, (uint)i, 0) == month) {
                    SendMessageW(*(int*)((nint)dlg + 1376), 334u, (uint)i, 0);
                    break;
                }
            }
            int yearCount = SendMessageW(*(int*)((nint)dlg + 1504), 326u, 0u, 0);
            for (int i = 0; i < yearCount; i++) {
                if (SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)i, 0) == year) {
                    SendMessageW(*(int*)((nint)dlg + 1504), 334u, (uint)i, 0);
                    break;
                }
            }
        }
        ipw((CWnd*)dlg, 0);
        hfq(dlg);
    }
    /// <summary>
    /// Steps forward one month. Month 13 wraps to month 1 of the next year, selects that year's
    /// item and calls hfr(dlg); the range check below then reselects month and year, so December
    /// 2020 ends on January 2021. These loops do not stop at the first match, so with duplicate
    /// item data the last matching item stays selected.
    /// </summary>
    internal static unsafe void hfw(CGefahrenklasseDlg* dlg) {
        ipw((CWnd*)dlg, 1);
        int year, yearIndex, monthIndex, nextYearIndex, month, yearCount, monthCount, nextYearCount, yearSelection;
        int monthSelection = SendMessageW(*(int*)((nint)dlg + 1376), 327u, 0u, 0);
        month = SendMessageW(*(int*)((nint)dlg + 1376), 336u, (uint)monthSelection, 0);
        yearSelection = SendMessageW(*(int*)((nint)dlg + 1504), 327u, 0u, 0);
        year = SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)yearSelection, 0);
        month = month + 1;
        if (month >= 13) {
            month = 1;
            year = year + 1;
            nextYearCount = SendMessageW(*(int*)((nint)dlg + 1504), 326u, 0u, 0);
            nextYearIndex = 0;
            if (0 < nextYearCount) {
                do {
                    if (SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)nextYearIndex, 0) == year) {
                        SendMessageW(*(int*)((nint)dlg + 1504), 334u, (uint)nextYearIndex, 0);
                    }
                    nextYearIndex = nextYearIndex + 1;
                } while (nextYearIndex < nextYearCount);
            }
            hfr(dlg);
        }
        // This check also runs after the December wrap. December 2025 becomes 2026, fails the
        // check and leaves the month combo untouched.
        if (year >= 1995 && year <= 2025) {
            monthCount = SendMessageW(*(int*)((nint)dlg + 1376), 326u, 0u, 0);
            monthIndex = 0;
            if (0 < monthCount) {
                do {
                    if (SendMessageW(*(int*)((nint)dlg + 1376), 336u, (uint)monthIndex, 0) == month) {
                        SendMessageW(*(int*)((nint)dlg + 1376), 334u, (uint)monthIndex, 0);
                    }
                    monthIndex = monthIndex + 1;
                } while (monthIndex < monthCount);
            }
            yearCount = SendMessageW(*(int*)((nint)dlg + 1504), 326u, 0u, 0);
            yearIndex = 0;
            if (0 < yearCount) {
                do {
                    if (SendMessageW(*(int*)((nint)dlg + 1504), 336u, (uint)yearIndex, 0) == year) {
                        SendMessageW(*(int*)((nint)dlg + 1504), 334u, (uint)yearIndex, 0);
                    }
                    yearIndex = yearIndex + 1;
                } while (yearIndex < yearCount);
            }
        }
        ipw((CWnd*)dlg, 0);
        hfq(dlg);
    }
    /// <summary>
    /// Uses the same ID-to-window lookup as gyw, here for CGefahrenklasseDlg; an unknown ID is
    /// skipped.
    /// </summary>
    internal static unsafe void hga(CGefahrenklasseDlg* dlg, int iID) {
        CWnd* control = ipy((CWnd*)dlg, iID);
        if (control != null) {
            hga(dlg, control, 0);
        }
    }
    /// <summary>
    /// Treats the int at holder as a GCHandle value and returns its target as a
    /// Dictionary&lt;string, object&gt;. A zero handle makes the GCHandle conversion throw
    /// InvalidOperationException, and a target of another type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe System.Collections.Generic.Dictionary<string, object> hgc(mi* holder) {
        nint pointer = new System.IntPtr(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        return (System.Collections.Generic.Dictionary<string, object>)handle.Target;
    }
    internal static unsafe void delete(void* A_0, void* A_1, di.__clr_placement_new_t A_2) {
    }
    internal static unsafe void* @new(uint __unnamed000, void* _Where, di.__clr_placement_new_t __unnamed002) {
        return _Where;
    }
    internal static unsafe int hgf(CGefahrenklasseListe* list, char* lpszClassName, char* lpszWindowName, uint dwRequestedStyle, tagRECT* rect, CWnd* pParentWnd, uint nID, CCreateContext* pContext) {
        return itb((CProFormView*)list, lpszClassName, lpszWindowName, dwRequestedStyle, rect, pParentWnd, nID, pContext);
    }
}
