// Stand-in for ShellLib, the COM interop of the Windows shell: Explorer's interfaces and structures,
// and the user32/shell32 menu and drop calls. There is no user32 or shell32 here, so Helpers keeps
// menus and drops in memory and does their work on them.
using System;
using System.Collections;
using System.Text;

namespace ShellLib
{
    public enum MFMENU : uint
    {
        MF_UNCHECKED = 0x0000,
        MF_GRAYED = 0x0001,
        MF_DISABLED = 0x0002,
        MF_POPUP = 0x0010,
        MF_BYPOSITION = 0x0400,
        MF_SEPARATOR = 0x0800
    }

    public enum CMF : uint
    {
        NORMAL = 0x0000,
        EXPLORE = 0x0004,
        CANRENAME = 0x0010
    }

    public enum CLIPFORMAT : ushort
    {
        CF_HDROP = 15
    }

    public enum DVASPECT : uint
    {
        DVASPECT_CONTENT = 1
    }

    public enum TYMED : uint
    {
        TYMED_HGLOBAL = 1
    }

    public enum VARENUM : uint
    {
        VT_BSTR = 8
    }

    public enum LVCFMT : uint
    {
        LEFT = 0x0000
    }

    public enum SHCOLSTATE : uint
    {
        TYPE_STR = 0x00000001,
        ONBYDEFAULT = 0x00000010,
        SLOW = 0x00000020
    }

    public enum FILE_ATTRIBUTES : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x00000010
    }

    public struct HMenu
    {
        public IntPtr handle;
    }

    public struct FORMATETC
    {
        public CLIPFORMAT cfFormat;
        public uint ptd;
        public DVASPECT dwAspect;
        public int lindex;
        public TYMED tymed;
    }

    public struct STGMEDIUM
    {
        public UInt32 hGlobal;
    }

    public struct INVOKECOMMANDINFO
    {
        public int verb;
    }

    public struct SHCOLUMNID
    {
        public Guid fmtid;
        public uint pid;
    }

    public struct SHCOLUMNINFO
    {
        public SHCOLUMNID scid;
        public uint vt;
        public LVCFMT fmt;
        public uint cChars;
        public SHCOLSTATE csFlags;
        public string wszTitle;
        public string wszDescription;
    }

    public class LPCSHCOLUMNINIT
    {
        public string wszFolder;
    }

    public class LPCSHCOLUMNID
    {
        public Guid fmtid;
        public uint pid;
    }

    public class LPCSHCOLUMNDATA
    {
        public uint dwFileAttributes;
        public string wszFile;
    }

    public interface IDataObject
    {
        void GetData(ref FORMATETC format, ref STGMEDIUM medium);
    }

    public interface IShellExtInit
    {
        int Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID);
    }

    public interface IContextMenu
    {
        int QueryContextMenu(HMenu hMenu, int iMenu, int idCmdFirst, int idCmdLast, CMF uFlags);
        void InvokeCommand(IntPtr pici);
        void GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax);
    }

    public interface IShellIconOverlayIdentifier
    {
        int IsMemberOf(string path, uint attributes);
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags);
        int GetPriority(out int priority);
    }

    public abstract class ColumnProvider
    {
        public abstract int Initialize(LPCSHCOLUMNINIT psci);
        public abstract int GetColumnInfo(int dwIndex, out SHCOLUMNINFO psci);
        public abstract int GetItemData(LPCSHCOLUMNID pscid, LPCSHCOLUMNDATA pscd, out object pvarData);
    }

    /// <summary>
    /// One item of a menu: its flags, its command id (for MF_POPUP the popup's handle), its text and
    /// the bitmaps SetMenuItemBitmaps gave it.
    /// </summary>
    public class MenuEntry
    {
        public MFMENU flags;
        public IntPtr id;
        public string text;
        public IntPtr bitmapUnchecked;
        public IntPtr bitmapChecked;
    }

    public class Helpers
    {
        static Hashtable menus = new Hashtable();
        static Hashtable drops = new Hashtable();
        static int nextHandle = 1;

        public static HMenu CreatePopupMenu()
        {
            HMenu menu = new HMenu();
            lock (menus) {
                menu.handle = new IntPtr(nextHandle++);
                menus[menu.handle] = new ArrayList();
            }
            return menu;
        }

        public static bool AppendMenu(HMenu hMenu, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
        {
            return InsertMenu(hMenu, -1, uFlags | MFMENU.MF_BYPOSITION, uIDNewItem, lpNewItem);
        }

        /// <summary>
        /// Inserts before the item at position uPosition; a position past the end appends.
        /// </summary>
        public static bool InsertMenu(HMenu hMenu, int uPosition, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
        {
            ArrayList items = (ArrayList)menus[hMenu.handle];
            if (items == null || (uFlags & MFMENU.MF_BYPOSITION) == 0) {
                return false;
            }
            MenuEntry item = new MenuEntry();
            item.flags = uFlags & ~MFMENU.MF_BYPOSITION;
            item.id = uIDNewItem;
            item.text = lpNewItem;
            if (uPosition < 0 || uPosition > items.Count) {
                uPosition = items.Count;
            }
            items.Insert(uPosition, item);
            return true;
        }

        public static bool SetMenuItemBitmaps(HMenu hMenu, int uPosition, MFMENU uFlags, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked)
        {
            ArrayList items = (ArrayList)menus[hMenu.handle];
            if (items == null || uPosition < 0 || uPosition >= items.Count) {
                return false;
            }
            MenuEntry item = (MenuEntry)items[uPosition];
            item.bitmapUnchecked = hBitmapUnchecked;
            item.bitmapChecked = hBitmapChecked;
            return true;
        }

        /// <summary>
        /// The host's way to read a menu back, popups by the handle in their item's id.
        /// </summary>
        public static MenuEntry[] GetMenuItems(IntPtr hMenu)
        {
            ArrayList items = (ArrayList)menus[hMenu];
            return items == null ? new MenuEntry[0] : (MenuEntry[])items.ToArray(typeof(MenuEntry));
        }

        /// <summary>
        /// The host's way to make a drop (an HDROP) of a list of paths.
        /// </summary>
        public static UInt32 CreateDrop(string[] paths)
        {
            lock (menus) {
                UInt32 hDrop = (UInt32)nextHandle++;
                drops[hDrop] = (string[])paths.Clone();
                return hDrop;
            }
        }

        /// <summary>
        /// For iFile 0xFFFFFFFF the count of names in the drop; otherwise copies the name at iFile,
        /// cut to cch - 1 characters, into lpszFile and gives its length.
        /// </summary>
        public static uint DragQueryFile(UInt32 hDrop, UInt32 iFile, StringBuilder lpszFile, int cch)
        {
            string[] paths = (string[])drops[hDrop];
            if (paths == null) {
                return 0;
            }
            if (iFile == UInt32.MaxValue) {
                return (uint)paths.Length;
            }
            if (iFile >= paths.Length) {
                return 0;
            }
            string name = paths[iFile];
            if (lpszFile == null) {
                return (uint)name.Length;
            }
            if (name.Length > cch - 1) {
                name = name.Substring(0, Math.Max(cch - 1, 0));
            }
            lpszFile.Length = 0;
            lpszFile.Append(name);
            return (uint)name.Length;
        }
    }
}
