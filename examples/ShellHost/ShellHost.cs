// Does the host's part for the shell extension, as Explorer and regasm would, on the real class:
//   ShellHost register | unregister
//   ShellHost menu PATH... [--clipboard PATH...] [--invoke TEXT]
//   ShellHost columns FOLDER
//   ShellHost overlay PATH...
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ShellLib;
using velrito.winclient.WinClientShellExtensionContextMenu;

namespace ShellHost
{
    /// <summary>
    /// Explorer's data object for a selection: hands the paths out as a CF_HDROP drop.
    /// </summary>
    public class DropDataObject : ShellLib.IDataObject
    {
        /// <summary>
        /// This is the selection handed out by GetData, and each call makes a new drop of these
        /// paths.
        /// </summary>
        string[] paths;

        public DropDataObject(string[] paths)
        {
            this.paths = paths;
        }

        public void GetData(ref FORMATETC format, ref STGMEDIUM medium)
        {
            // Only CF_HDROP is served. A request for any other format leaves the medium as the
            // caller passed it.
            if (format.cfFormat == CLIPFORMAT.CF_HDROP) {
                medium.hGlobal = Helpers.CreateDrop(paths);
            }
        }
    }

    public class Program
    {
        /// <summary>
        /// Command ids handed to QueryContextMenu start here, and invoke subtracts this value to
        /// get the verb, so entry id 103 becomes verb 3.
        /// </summary>
        public const int idCmdFirst = 100;
        public const int idCmdLast = 0x7fff;
        /// <summary>
        /// These keys are printed after register or unregister to show whether each exists.
        /// register picks the root from the HKCR or HKLM prefix and drops those four characters
        /// together with the backslash.
        /// </summary>
        static string[] keys = {
            "HKCR\\*\\shellex\\ContextMenuHandlers\\desk4web",
            "HKCR\\Folder\\shellex\\ContextMenuHandlers\\desk4web",
            "HKCR\\Directory\\Background\\shellex\\ContextMenuHandlers\\desk4web",
            "HKCR\\Folder\\shellex\\ColumnHandlers\\{" + typeof(WinClientShellExtensionContextMenuClass).GUID + "}",
            "HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\desk4web"
        };

        /// <summary>
        /// Clipboard.SetDataObject in the menu command needs a single-threaded apartment, because
        /// Windows Forms throws ThreadStateException on an MTA thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0) {
                Console.Error.WriteLine("usage: ShellHost register | unregister | menu PATH... [--clipboard PATH...] [--invoke TEXT] | columns FOLDER | overlay PATH...");
                return 2;
            }
            // One instance serves the whole command, so Initialize and QueryContextMenu in query
            // and a later InvokeCommand all act on the same object.
            WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();
            if (args[0] == "register" || args[0] == "unregister") {
                register(args[0] == "register");
            }
            else if (args[0] == "menu") {
                ArrayList paths = new ArrayList();
                ArrayList clipboard = null;
                string invoke = null;
                // Plain arguments go to the selection until --clipboard and to the clipboard list
                // after it. --invoke takes the next argument as the entry text, but as the last
                // argument it counts as a path. For "menu a.txt --clipboard b.txt --invoke Lock"
                // the selection is a.txt, the clipboard holds b.txt and Lock is invoked.
                for (int i = 1; i < args.Length; i++) {
                    if (args[i] == "--clipboard") {
                        clipboard = new ArrayList();
                    }
                    else if (args[i] == "--invoke" && i + 1 < args.Length) {
                        invoke = args[++i];
                    }
                    else {
                        (clipboard ?? paths).Add(Path.GetFullPath(args[i]));
                    }
                }
                if (clipboard != null) {
                    // The clipboard is filled before the menu is queried so the extension can read
                    // it at that time. The copy flag true keeps the data there after this process
                    // exits.
                    System.Windows.Forms.Clipboard.SetDataObject(new System.Windows.Forms.DataObject(
                        System.Windows.Forms.DataFormats.FileDrop, clipboard.ToArray(typeof(string))), true);
                }
                // The result of menu is the exit code, while the other commands fall through to 0.
                return menu(extension, (string[])paths.ToArray(typeof(string)), invoke);
            }
            else if (args[0] == "columns" && args.Length == 2) {
                columns(extension, Path.GetFullPath(args[1]));
            }
            else if (args[0] == "overlay") {
                overlay(extension, args);
            }
            else {
                Console.Error.WriteLine("unknown command: " + args[0]);
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// regasm's part: calls the method marked with the attribute in the folder that holds the
        /// assemblies; before registering, records the install path as setup does.
        /// </summary>
        public static void register(bool install)
        {
            // The assembly folder, without a trailing separator, becomes the current directory
            // and, on install, the InstallPath value. Relative paths used during the register call
            // therefore resolve against that folder.
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            Directory.SetCurrentDirectory(folder);
            if (install) {
                RegistryKey pathKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\velrito\\galraVex");
                pathKey.SetValue("InstallPath", folder);
                pathKey.Close();
            }
            // Every static method of the class that carries the register or unregister attribute
            // is invoked with the class's CLSID key name. If no method has the attribute, nothing
            // is called.
            Type attribute = install ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            Type type = typeof(WinClientShellExtensionContextMenuClass);
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (method.IsDefined(attribute, false)) {
                    method.Invoke(null, new object[] { "HKEY_CLASSES_ROOT\\CLSID\\{" + type.GUID + "}" });
                }
            }
            // Each key is then reported either as present, with its default value, or as absent.
            foreach (string key in keys) {
                RegistryKey root = key.StartsWith("HKCR") ? Registry.ClassesRoot : Registry.LocalMachine;
                RegistryKey found = root.OpenSubKey(key.Substring(5));
                Console.WriteLine((found != null ? "present: " : "absent:  ") + key + (found != null ? " = " + found.GetValue("") : ""));
                if (found != null) {
                    found.Close();
                }
            }
        }

        /// <summary>
        /// Explorer's right-click: Initialize with the selection, then QueryContextMenu on a menu of
        /// ten items; gives that menu.
        /// </summary>
        public static HMenu query(WinClientShellExtensionContextMenuClass extension, string[] paths)
        {
            // Initialize gets the data object as an IUnknown pointer, a null folder and no ProgID
            // key.
            IntPtr dataObject = Marshal.GetIUnknownForObject(new DropDataObject(paths));
            ((IShellExtInit)extension).Initialize(IntPtr.Zero, dataObject, 0);
            HMenu hMenu = Helpers.CreatePopupMenu();
            // Ten items with ids 1 to 10 stand for Explorer's own entries, so the extension adds
            // its entries to a menu that already has content. Position 0 is passed as the place to
            // insert.
            for (int i = 1; i <= 10; i++) {
                Helpers.AppendMenu(hMenu, MFMENU.MF_UNCHECKED, new IntPtr(i), "Explorer item " + i);
            }
            // The extension may use ids from 100 to 0x7fff for its commands. The returned count is
            // only printed.
            int count = ((IContextMenu)extension).QueryContextMenu(hMenu, 0, idCmdFirst, idCmdLast, CMF.EXPLORE | CMF.CANRENAME);
            Console.WriteLine("QueryContextMenu: " + count);
            return hMenu;
        }

        /// <summary>
        /// InvokeCommand for the entry with the command id, its verb being the id less idCmdFirst.
        /// </summary>
        public static void invoke(WinClientShellExtensionContextMenuClass extension, IntPtr id)
        {
            // An entry listed with id 102 is invoked as verb 2.
            INVOKECOMMANDINFO commandInfo = new INVOKECOMMANDINFO();
            commandInfo.verb = id.ToInt32() - idCmdFirst;
            // The structure is copied to unmanaged memory because InvokeCommand takes a pointer,
            // and that memory is freed after the call returns.
            IntPtr pici = Marshal.AllocHGlobal(Marshal.SizeOf(commandInfo));
            Marshal.StructureToPtr(commandInfo, pici, false);
            ((IContextMenu)extension).InvokeCommand(pici);
            Marshal.FreeHGlobal(pici);
        }

        static int menu(WinClientShellExtensionContextMenuClass extension, string[] paths, string invoke)
        {
            HMenu hMenu = query(extension, paths);
            MenuEntry chosen = null;
            // The loop lists top-level items and, for each popup, its items, found by the submenu
            // handle held in the popup item's id. Only popup items are compared with the --invoke
            // text, and the last one with that text is chosen.
            foreach (MenuEntry item in Helpers.GetMenuItems(hMenu.handle)) {
                Console.WriteLine(describe(item, "  "));
                if ((item.flags & MFMENU.MF_POPUP) != 0) {
                    foreach (MenuEntry entry in Helpers.GetMenuItems(item.id)) {
                        Console.WriteLine(describe(entry, "      "));
                        if (entry.text == invoke) {
                            chosen = entry;
                        }
                    }
                }
            }
            // If a named entry was not found, the program exits with 1 after the listing, without
            // invoking anything.
            if (invoke != null && chosen == null) {
                Console.Error.WriteLine("no entry: " + invoke);
                return 1;
            }
            if (chosen != null) {
                Console.WriteLine("InvokeCommand: " + invoke);
                Program.invoke(extension, chosen.id);
            }
            return 0;
        }

        /// <summary>
        /// Separators print as ---- whatever their text. For example, a greyed command with id 101
        /// and a bitmap prints as "  Lock (id 101) [greyed] [icon]", and a popup prints as "  Name
        /// &gt;".
        /// </summary>
        static string describe(MenuEntry item, string indent)
        {
            if ((item.flags & MFMENU.MF_SEPARATOR) != 0) {
                return indent + "----";
            }
            string text = indent + item.text + ((item.flags & MFMENU.MF_POPUP) != 0 ? " >" : " (id " + item.id + ")");
            text += (item.flags & MFMENU.MF_GRAYED) != 0 ? " [greyed]" : "";
            return text + (item.bitmapUnchecked != IntPtr.Zero ? " [icon]" : "");
        }

        static void columns(WinClientShellExtensionContextMenuClass extension, string folder)
        {
            Console.WriteLine("Initialize: " + extension.Initialize(new LPCSHCOLUMNINIT { wszFolder = folder }));
            ArrayList shown = new ArrayList();
            // Columns 0 to 2 are requested. Only those whose call returns 0 are kept, in index
            // order, and they supply the values read for each entry below.
            for (int i = 0; i <= 2; i++) {
                SHCOLUMNINFO info;
                int result = extension.GetColumnInfo(i, out info);
                Console.WriteLine("GetColumnInfo " + i + ": " + result + (result == 0 ? " " + info.wszTitle : ""));
                if (result == 0) {
                    shown.Add(info.scid);
                }
            }
            // Sorting makes the rows independent of the order in which the file system lists the
            // entries.
            string[] entries = Directory.GetFileSystemEntries(folder);
            Array.Sort(entries);
            foreach (string entry in entries) {
                string line = Path.GetFileName(entry);
                foreach (SHCOLUMNID scid in shown) {
                    object value;
                    // There is one GetItemData call per entry and kept column, passing the entry's
                    // attributes. Its return code is ignored, and a null value prints as nothing
                    // after the separator.
                    LPCSHCOLUMNDATA data = new LPCSHCOLUMNDATA { wszFile = entry, dwFileAttributes = (uint)File.GetAttributes(entry) };
                    extension.GetItemData(new LPCSHCOLUMNID { fmtid = scid.fmtid, pid = scid.pid }, data, out value);
                    line += " | " + value;
                }
                Console.WriteLine(line);
            }
        }

        static void overlay(WinClientShellExtensionContextMenuClass extension, string[] args)
        {
            int priority;
            extension.GetPriority(out priority);
            Console.WriteLine("GetPriority: " + priority);
            // The 520 bytes hold 260 UTF-16 characters, the size passed below. The first character
            // is zeroed so the buffer reads as an empty string if GetOverlayInfo writes no path.
            IntPtr buffer = Marshal.AllocHGlobal(520);
            Marshal.WriteInt16(buffer, 0, 0);
            int iconIndex;
            uint flags;
            extension.GetOverlayInfo(buffer, 260, out iconIndex, out flags);
            string icon = Marshal.PtrToStringUni(buffer);
            Console.WriteLine("GetOverlayInfo: " + icon + (File.Exists(icon) ? " (exists)" : " (missing)") + ", index " + iconIndex + ", flags " + flags);
            Marshal.FreeHGlobal(buffer);
            for (int i = 1; i < args.Length; i++) {
                string path = Path.GetFullPath(args[i]);
                // A result of 0 (S_OK) means the overlay applies to the path, and other codes are
                // printed as they are.
                int member = extension.IsMemberOf(path, (uint)File.GetAttributes(path));
                Console.WriteLine("IsMemberOf " + path + ": " + member + (member == 0 ? " (locked overlay)" : ""));
            }
        }
    }
}
