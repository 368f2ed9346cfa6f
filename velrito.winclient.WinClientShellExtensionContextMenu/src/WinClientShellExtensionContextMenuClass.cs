/*
 * Exposes one COM object to Windows Explorer that acts as a column provider, a context menu
 * handler and an icon overlay identifier for files on drives served by a local client service.
 * Per-file data comes from an XML side file named after the file plus ".$$go$$", read by
 * getObjectInfo, which feeds the two columns, the lock overlay and the write access and lock state
 * used for menu items. Service queries go through a lazily created ClientExecuteUtilsClass, and
 * their answers (connection state, drive mounts, access identifiers, menu texts) are cached in
 * static tables shared by all instances. For menus, IShellExtInit.Initialize must run first to
 * record the selection, QueryContextMenu then assigns item offsets, and InvokeCommand matches the
 * chosen verb against them and opens a browser client window for the action.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.EnterpriseServices.Internal;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils; // see ClientExecuteUtils Assembly

using ShellLib;

namespace velrito.winclient.WinClientShellExtensionContextMenu
{
	/// <summary>
	/// The fixed Guid is what RegisterServer writes into the registry, and it also serves as the
	/// format ID of both columns, so changing it means registering the handler again.
	/// </summary>
	[
    ComVisible(true),
    Guid("F6D817D0-42D6-4bf2-A9AE-47512E39AFD0")]
	public class WinClientShellExtensionContextMenuClass : ColumnProvider, IShellExtInit, IContextMenu, IShellIconOverlayIdentifier {
        #region Constructor /Initialize
        
        /// <summary>
        /// Menu texts by key, loaded from the service by initTextKeys and shared by all instances.
        /// </summary>
        static Hashtable textKeys = new Hashtable();
        /// <summary>
        /// Access identifier answers cached for the process, keyed as user + "_" + identifier, e.g.
        /// "user_Locking", holding bool values.
        /// </summary>
        static Hashtable paiIdents = new Hashtable();
        /// <summary>
        /// Set only after the service returned texts with status ok, so a failed load is retried on
        /// the next getText.
        /// </summary>
        static bool textKeysInitialized = false;
        /// <summary>
        /// Per user, holds the time in milliseconds of the last connection query under the user
        /// name and the answer under user + "_conn"; both values are stored as strings.
        /// </summary>
        static Hashtable timeoutTable = new Hashtable();
        /// <summary>
        /// Mount answers keyed as user + "_" + drive root, e.g. "user_D:\", stored as the strings
        /// "True" or "False".
        /// </summary>
        static Hashtable hasMountTable = new Hashtable();
        /// <summary>
        /// Zero means the submenu bitmap has not been created yet.
        /// </summary>
        static IntPtr menuBitmap = IntPtr.Zero;
        /// <summary>
        /// Serialises log calls across threads and instances so lines from concurrent calls don't
        /// interleave in the log file.
        /// </summary>
        public static object logLock = new object();

		const int S_OK        = 0x00000000;
        const int S_FALSE     = 0x00000001;

        
        /// <summary>
        /// Created on demand by getClientExecuteUtils; callers call that method first and then use
        /// this field.
        /// </summary>
        ClientExecuteUtilsClass clientExecuteUtils;
        
        /// <summary>
        /// Offsets of the menu items relative to idCmdFirst, assigned in QueryContextMenu from 1
        /// upward in the order the items are appended and matched against the verb in
        /// InvokeCommand; a field never assigned holds 0, which no item uses.
        /// </summary>
        int menuIdConvertToPDF;
        int menuIdSearch;
        int menuIdSpecialFile;
        int menuIdObjectInfo;
        int menuIdObjectEdit;
        int menuIdObjectLock;
        int menuIdObjectUnLock;
        int menuIdLink;
        /// <summary>
        /// Lock state parsed from the side file for a single selection; 0 enables Lock, any other
        /// value enables Unlock.
        /// </summary>
        int lockState;
        
        /// <summary>
        /// Set by the column Initialize from the drive marker file; GetColumnInfo offers no columns
        /// while it is false.
        /// </summary>
        bool colInfoIsNgDrive;
        
        /// <summary>
        /// Selection data object handed in by IShellExtInit.Initialize.
        /// </summary>
        protected ShellLib.IDataObject m_dataObject;
        /// <summary>
        /// HDROP handle taken from the data object's CF_HDROP medium; DragQueryFile reads the
        /// selected paths from it both in Initialize and in InvokeCommand.
        /// </summary>
        UInt32 m_hDrop;
    
        /// <summary>
        /// Selection facts recorded by IShellExtInit.Initialize and read by QueryContextMenu;
        /// isFolder, isFile and hasWriteAccess are set true only inside the single-item branch.
        /// </summary>
        bool isFolder;
        bool isFile;
        bool hasWriteAccess;
        bool isMultiple;
        /// <summary>
        /// True when the service reports a mount for the selected item's drive root; only updated
        /// when exactly one item is selected.
        /// </summary>
        bool isNgfsDrive;

        /// <summary>
        /// User name cached by getUser on first use for this instance.
        /// </summary>
        string myUser;
        
        /// <summary>
        /// Writes the file system path for a PIDL into the buffer; used here only to log the folder
        /// path.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDList")]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
        
        /// <summary>
        /// COM creates the object through this public parameterless constructor; all setup happens
        /// later in the Initialize methods.
        /// </summary>
        public WinClientShellExtensionContextMenuClass() {
            
        }
        
        /// <summary>
        /// Answers S_OK only when the folder's drive root holds the marker file, and stores that
        /// result so GetColumnInfo knows whether to offer columns.
        /// </summary>
        public override int Initialize(LPCSHCOLUMNINIT psci) {
            log ("Initialize: " + psci.wszFolder);
            if (isNgFsDriveByMarker(psci.wszFolder)) {
                colInfoIsNgDrive = true;
                return S_OK;
            }
            colInfoIsNgDrive = false;
            return S_FALSE;
        }
        
        public override int GetColumnInfo(int dwIndex, out SHCOLUMNINFO psci)
        {
            psci = new SHCOLUMNINFO();
            log ("GetColumnInfo: " + dwIndex + ", " + colInfoIsNgDrive);
            // Only indexes 0 and 1 exist; any other index, or a folder without the marker, returns
            // S_FALSE with an empty column info.
            if ((dwIndex < 0) || (dwIndex > 1) || (! colInfoIsNgDrive)) return S_FALSE;
            try {
                // The class GUID as format ID plus the index as property ID forms the column key
                // that GetItemData checks later.
                psci.scid.fmtid = GetType().GUID;
                psci.scid.pid = (uint) dwIndex;
                psci.vt = (uint)VARENUM.VT_BSTR;
                psci.fmt = LVCFMT.LEFT;
                psci.cChars = 40;
                // SLOW marks the values as costly to fetch; each one needs a side file read from
                // disk.
                psci.csFlags = SHCOLSTATE.TYPE_STR | SHCOLSTATE.ONBYDEFAULT | SHCOLSTATE.SLOW;
                
                // Column 0 is filled from lastModifier and column 1 from description in
                // GetItemData.
                if (dwIndex == 0) {
                    psci.wszTitle = "Benutzer";
                    psci.wszDescription = "Benutzer";
                    
                }
                else if (dwIndex == 1) {
                    psci.wszTitle = "Beschreibung";
                    psci.wszDescription = "Beschreibung";
                }
    
                
            }
            catch (Exception ex) {
                // Errors are shown to the user in a message box and the column is reported as
                // unavailable.
                MessageBox.Show(ex.Message);
                return S_FALSE;
            }
            return S_OK;
        }
        
        /// <summary>
        /// Returns the side file value for one file and column: pid 0 gives the last modifier, pid
        /// 1 the description; a file without a readable side file gets an empty string with
        /// S_FALSE.
        /// </summary>
        public override int GetItemData(LPCSHCOLUMNID pscid, LPCSHCOLUMNDATA pscd, out object pvarData) {
            log("GetItemData: " + pscid.pid +", " + pscd.wszFile);
            
            pvarData = string.Empty;
            // Folders never get column values.
            if (((pscd.dwFileAttributes & (uint)FILE_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY)
                 == (uint)FILE_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY)) {
                return S_FALSE;
            }
            log ("GetItemData: " + pscid.fmtid + "!=" + GetType().GUID + ", " + pscid.pid);
            // Make sure that the format ID and property ID are ones that we support.
            if ((pscid.fmtid != GetType().GUID)
                || (pscid.pid < 0 || pscid.pid > 1)) {
                return S_FALSE;
            }
            try
            {
                string file = pscd.wszFile;
                
                // Null here means the side file is missing or unreadable.
                Hashtable objectInfo = getObjectInfo(file, true);
                if (objectInfo == null) {
                    return S_FALSE;
                }
                if (pscid.pid == 0) {
                    pvarData = objectInfo["lastModifier"];
                }
                else if (pscid.pid == 1) {
                    if (objectInfo.ContainsKey("description")) {
                        pvarData = objectInfo["description"];
                    }
                    else {
                        pvarData = "";
                    }
                }
                log ("GetItemData.ret: " + pvarData);
            }
            catch (UnauthorizedAccessException ex) {
                log ("GetItemData: error: " + ex.Message);
                MessageBox.Show(ex.Message);
                pvarData = ex.ToString();
                return S_FALSE;
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message);
                pvarData = ex.ToString();
                return S_FALSE;
            }
            return S_OK;
        }
        
        /// <summary>
        /// Builds a submenu of service-backed actions for the current selection and inserts it into
        /// Explorer's menu. The return value is the next free offset: 0 when disconnected or for
        /// CMF.NORMAL, otherwise 1 plus the number of appended items, e.g. 3 after appending two
        /// items with offsets 1 and 2.
        /// </summary>
        int IContextMenu.QueryContextMenu(HMenu hMenu, int iMenu, int idCmdFirst, int idCmdLast, CMF uFlags)
        {
            log ("QueryContextMenu");
            
            log ("idCmdFirst: " + idCmdFirst);
            log ("idCmdLast: " + idCmdLast);
            log ("uFlags: " + uFlags);

            int counter = 0;
            // isConnected answers from its per-user cache within 60000 ms of its last query, so
            // repeated openings within that span cost no service call.
            if (!isConnected()) {
                return counter;
            }
            
            if (uFlags != CMF.NORMAL) {
                // One service round trip asks for all six identifiers not yet cached for this
                // user.
                Hashtable idents = getIdents();
                

                // Offsets start at 1, so offset 0 is never handed out.
                counter = 1;
                HMenu hMenuAgceptIt = Helpers.CreatePopupMenu();
                // The idents values are cast to bool straight away; when the service call fails,
                // every ident comes back false.
                if (isFile && (! isMultiple) && (bool) idents["PDFView"])  {
                    // Each item's command id is idCmdFirst plus its offset, and that offset is
                    // what comes back as the verb in InvokeCommand.
                    menuIdConvertToPDF = counter++;
                    Helpers.AppendMenu(hMenuAgceptIt, MFMENU.MF_UNCHECKED, new IntPtr(idCmdFirst + menuIdConvertToPDF), getText("velrito.winclient.shellcontextmenu.ConvertToPdf"));
                }
                
                
            
                if (isFile || isFolder) {
                    // Info and Edit need a single item on a mounted drive and the matching access
                    // identifier.
                    if ((! isMultiple) && isNgfsDrive && ((bool) idents["ObjectInfo"])) {
                        menuIdObjectInfo = counter++;
                        Helpers.AppendMenu(hMenuAgceptIt, MFMENU.MF_UNCHECKED, new IntPtr(idCmdFirst + menuIdObjectInfo), getText("velrito.winclient.shellcontextmenu.ObjectInfo"));
                    }
                }
                if (isFile || isFolder) {
                    if ((! isMultiple) && isNgfsDrive && ((bool) idents["ObjectEdit"])) {
                        menuIdObjectEdit = counter++;
                        // Flags 0 give an enabled item; without write access from the side file it
                        // is shown grayed and disabled.
                        MFMENU flags = hasWriteAccess ? 0 : MFMENU.MF_GRAYED | MFMENU.MF_DISABLED;
                        Helpers.AppendMenu(hMenuAgceptIt, flags, new IntPtr(idCmdFirst + menuIdObjectEdit), getText("velrito.winclient.shellcontextmenu.Edit"));
                    }
                }
                if (isFile && (! isMultiple) && isNgfsDrive && ((bool) idents["Locking"])) {
                    menuIdObjectLock = counter++;
                    // Lock and Unlock are both appended; with write access exactly one is enabled,
                    // Lock for lockState 0 and Unlock otherwise, e.g. lockState 1 enables only
                    // Unlock.
                    MFMENU flags = (hasWriteAccess && (lockState == 0)) ? 0 : MFMENU.MF_GRAYED | MFMENU.MF_DISABLED;
                    Helpers.AppendMenu(hMenuAgceptIt, flags, new IntPtr(idCmdFirst + menuIdObjectLock), getText("velrito.winclient.shellcontextmenu.Lock"));
                }
                if (isFile && (! isMultiple) && isNgfsDrive && ((bool) idents["Locking"])) {
                    menuIdObjectUnLock = counter++;
                    MFMENU flags = (hasWriteAccess && (lockState != 0)) ? 0 : MFMENU.MF_GRAYED | MFMENU.MF_DISABLED;
                    Helpers.AppendMenu(hMenuAgceptIt, flags, new IntPtr(idCmdFirst + menuIdObjectUnLock), getText("velrito.winclient.shellcontextmenu.UnLock"));
                }
                // Search depends only on its identifier, not on what is selected.
                if ((bool) idents["ExtendedSearch"]) {
                    menuIdSearch = counter++;
                    
                    Helpers.AppendMenu(hMenuAgceptIt, MFMENU.MF_UNCHECKED, new IntPtr(idCmdFirst + menuIdSearch), getText("velrito.winclient.shellcontextmenu.Search"));
                }
                // Link needs a single selected item on a mounted drive; the files to link are read
                // from the clipboard only when the command runs.
                if ((! isMultiple) && isNgfsDrive && ((bool) idents["ClipboardPasteAsLink"])) {
                    menuIdLink = counter++;
                    Helpers.AppendMenu(hMenuAgceptIt, MFMENU.MF_UNCHECKED, new IntPtr(idCmdFirst + menuIdLink), getText("velrito.winclient.shellcontextmenu.Link"));
                }
                
                // The submenu is inserted only if at least one item was appended, that is, counter
                // moved past 1.
                if (counter > 1) {
                    HMenu separator = Helpers.CreatePopupMenu();
                    // A separator goes to position 6, the submenu to 7, and a second separator to
                    // 9, counted after the first two insertions have shifted the existing items
                    // down.
                    Helpers.InsertMenu(hMenu, 6, MFMENU.MF_BYPOSITION | MFMENU.MF_SEPARATOR, separator.handle, "----");
                    Helpers.InsertMenu(hMenu, 7, MFMENU.MF_POPUP | MFMENU.MF_BYPOSITION, hMenuAgceptIt.handle, getText("velrito.winclient.shellcontextmenu.AgceptIT"));
                    Helpers.InsertMenu(hMenu, 9, MFMENU.MF_BYPOSITION | MFMENU.MF_SEPARATOR, separator.handle, "----");
                }
                
                if (counter > 1) {
                    // The bitmap handle is made once and kept for the process: the menus use it
                    // without taking it over, so it must outlive each of them.
                    if (menuBitmap == IntPtr.Zero) {
                        // The icon is an embedded resource whose looked-up name follows the
                        // assembly name.
                        Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        string iconPath = assembly.GetName().Name + ".d4w.ico";
                        Stream iconStream = assembly.GetManifestResourceStream(iconPath);
                        Bitmap streamBitmap = (Bitmap) Bitmap.FromStream(iconStream);
                        Bitmap iconBitmap = new Bitmap(streamBitmap);
                        // GetHbitmap creates a separate GDI bitmap, which lets the managed bitmaps
                        // and the stream be disposed right after.
                        menuBitmap = iconBitmap.GetHbitmap();
                        iconBitmap.Dispose();
                        streamBitmap.Dispose();
                        iconStream.Close();
                    }
                    // The same bitmap serves for the checked and the unchecked state of the items
                    // at positions 7 and 8.
                    Helpers.SetMenuItemBitmaps(hMenu, 7, MFMENU.MF_POPUP | MFMENU.MF_BYPOSITION, menuBitmap, menuBitmap);
                    Helpers.SetMenuItemBitmaps(hMenu, 8, MFMENU.MF_POPUP | MFMENU.MF_BYPOSITION, menuBitmap, menuBitmap);
                }

            }
            else {
                // For CMF.NORMAL nothing is added and 0 is returned.
                log ("no init");
            }



            return counter;
        }

        /// <summary>
        /// Leaves the buffer untouched for every item, so no help text or verb name is provided.
        /// </summary>
        void IContextMenu.GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax)
        {
        }




        /// <summary>
        /// Maps each of these six names to a bool for the current user; QueryContextMenu casts each
        /// entry to bool, so every name it reads must be listed here.
        /// </summary>
        private Hashtable getIdents() {
            string[] idents = {"Locking", "PDFView", "ExtendedSearch", "ObjectInfo", "ObjectEdit", "ClipboardPasteAsLink"};
            return hasParameterAccessIdentifiers(idents);
        }
        
        /// <summary>
        /// Runs the action whose offset matches the chosen verb; any exception is swallowed, so a
        /// failed action shows nothing to the user.
        /// </summary>
        void IContextMenu.InvokeCommand(IntPtr pici)
        {
            try {
                StringBuilder sb = new StringBuilder(1024);
                // Passing UInt32.MaxValue as the index asks DragQueryFile for the number of
                // selected files; a count above one million is treated as invalid and becomes 0.
                uint numFiles = Helpers.DragQueryFile(m_hDrop, UInt32.MaxValue, null, 0);
                if (numFiles > 1000000) {
                    numFiles = 0;
                }
                // Each call writes into the same buffer, so after the loop it holds the last file
                // name; every item that passes a file name is only offered for a single selection.
                for (uint i = 0; i < numFiles; i++) {
                    Helpers.DragQueryFile(m_hDrop, i, sb, sb.Capacity + 1);
                }

                // The verb is read as a number and compared with the offsets stored by
                // QueryContextMenu on this same instance.
                INVOKECOMMANDINFO commandInfo = (INVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(INVOKECOMMANDINFO));
                if (commandInfo.verb == menuIdConvertToPDF) {
                    convertToPDF(sb.ToString());
                }
                else if (commandInfo.verb == menuIdSearch) {
                    // Search opens the browser client without a file name, in a 550 by 450 window.
                    getClientExecuteUtils();
                    
                    string user = getUserName();
                    clientExecuteUtils.startWindowsBrowserClientWithIdentifier(
                          "parameter.Search",
                          user, 550, 450, " ");
                }
                else if (commandInfo.verb == menuIdObjectInfo) {
                    openObjectInfo(sb.ToString());
                }
                else if (commandInfo.verb == menuIdObjectEdit) {
                    openObjectEdit(sb.ToString());
                }
                else if (commandInfo.verb == menuIdObjectLock) {
                    lockUnlock(sb.ToString(), true);

                }
                else if (commandInfo.verb == menuIdObjectUnLock) {
                    lockUnlock(sb.ToString(), false);

                }
                else if (commandInfo.verb == menuIdLink) {
                    doLink(sb.ToString());

                }
            }
            catch (Exception ex) {
            }
            
    
        }
        #endregion
        /// <summary>
        /// Records the selection for the next QueryContextMenu: resets the flags, takes the HDROP
        /// from the data object, and for exactly one item reads its attributes, side file and drive
        /// mount state. Any failure is swallowed and S_OK is returned regardless, keeping whatever
        /// flags were set before the failure.
        /// </summary>
        int IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID)
        {
            try {
                log ("IShellExtInit");
                
                log ("pidlFolder: " + pidlFolder);
                log ("lpdobj: " + lpdobj);
                log ("hKeyProgID: " + hKeyProgID);
                
                try {
                    // The folder path is only logged; it plays no part in building the menu.
                    if (pidlFolder != IntPtr.Zero) {
                        StringBuilder path = new StringBuilder(260);
                        SHGetPathFromIDList(pidlFolder, path);
                        string physicalPath = path.ToString();
                        log ("physicalPath: " + physicalPath);
                    }
                }
                catch (System.Exception ex) {
                    log ("physicalPath: error: " + ex.Message);
                }
                
                
                // Without a service connection the flags keep their previous values, and
                // QueryContextMenu adds nothing anyway because it checks the connection too.
                if (isConnected()) {
                    


                    m_dataObject = null;
                    
                    isFile = false;
                    hasWriteAccess = false;
                    isFolder = false;
                    

                    if (lpdobj != IntPtr.Zero) {
                        
                        // Wraps the native pointer in a runtime callable wrapper over the shell's
                        // data object.
                        m_dataObject = (ShellLib.IDataObject) Marshal.GetObjectForIUnknown(lpdobj);


                        // Asks for the selection as CF_HDROP in global memory, content aspect, all
                        // pages (lindex -1).
                        FORMATETC fmt = new FORMATETC();
                        fmt.cfFormat = CLIPFORMAT.CF_HDROP;
                        fmt.ptd = 0u;
                        fmt.dwAspect = DVASPECT.DVASPECT_CONTENT;
                        fmt.lindex = -1;
                        fmt.tymed = TYMED.TYMED_HGLOBAL;
                        STGMEDIUM stm = new STGMEDIUM();
                        m_dataObject.GetData(ref fmt, ref stm);
                        // The HDROP handle is kept for InvokeCommand, which reads the file names
                        // again.
                        m_hDrop = stm.hGlobal;
                    }
                    
                    
                    uint numFiles = Helpers.DragQueryFile(m_hDrop, UInt32.MaxValue, null, 0);
                    if (numFiles > 1000000) {
                        numFiles = 0;
                    }
                    // Two or more items set isMultiple, which leaves Search as the only item that
                    // can be offered; with zero items isFile and isFolder stay false.
                    isMultiple = (numFiles > 1);
                    if (numFiles == 1) {

                        StringBuilder sb = new StringBuilder(1024);
                        Helpers.DragQueryFile(m_hDrop, 0, sb, sb.Capacity + 1); // Get the first selected file name
                        
                        
                        string fileName = sb.ToString();
                        
                        // File.GetAttributes throws for a path that doesn't exist, which ends
                        // Initialize through the outer catch.
                        FileAttributes attr = File.GetAttributes(fileName);
                        if ((attr & FileAttributes.Directory) != 0) {
                            isFolder = true;
                        } else {
                            isFile = true;
                        }


                        // Without a side file the item counts as having no write access, and
                        // lockState keeps its previous value.
                        Hashtable objectInfo = getObjectInfo(fileName, true);
                        if (objectInfo == null) {
                            hasWriteAccess = false;
                        }
                        else {
                            hasWriteAccess = (bool) objectInfo["hasWriteAccess"];
                            // lockState must be a decimal integer string; e.g. "1" gives 1 and
                            // marks the item as locked for the menu.
                            lockState = int.Parse((string)objectInfo["lockState"]);
                        }

                        // Asked for every single selection, but answered from hasMountTable after
                        // the first query per user and drive root.
                        isNgfsDrive = isNgFsDrive(fileName);
                    }

                }
            }
			catch (System.Exception ex) {
			}
            return S_OK;
        }
        

        /// <summary>
        /// Caches getUserName per instance; the first call does the lookup.
        /// </summary>
        string getUser() {
            if (myUser == null) {
                myUser = getUserName();
            }
            return myUser;
        }

        /// <summary>
        /// Reports whether the service has a mount for the drive root of path. The first query per
        /// user and root goes to the service, and its answer is stored for the rest of the process.
        /// </summary>
        bool isNgFsDrive(string path) {
            
            DirectoryInfo di = new DirectoryInfo(path);
            string root = di.Root.Name;
            
            bool erg = false;
            string user = getUser();
            
            // Explorer's threads share the table, so the check and the add happen under its lock.
            lock (hasMountTable) {
                if (hasMountTable.ContainsKey(user + "_" + root)) {
                    erg = bool.Parse((string) hasMountTable[user + "_" + root]);
                }
                else {
                    getClientExecuteUtils();
                    
                    
                    Hashtable ht = new Hashtable();
                    ht.Add("mountTo", root);
                    ht.Add("userName", user);
                    
                    Hashtable erg2 = clientExecuteUtils.callClientExecuteFunction(ht, "object:hasMount");
                    // Only the exact string "true" counts as a mount; any other reply, including
                    // "TRUE", does not.
                    if (erg2["hasMount"].Equals("true")) {
                        erg = true;
                    }
                    // "" + erg stores "True" or "False", which bool.Parse reads back on the cached
                    // path above.
                    hasMountTable.Add(user + "_" + root, "" + erg);
                }
            }
            return erg;
        }
        
        
        /// <summary>
        /// Checks for the marker file in the root of the path's drive, e.g. for "D:\docs" it looks
        /// for "D:\.$CONN_INFO$.$$$"; no service call is made.
        /// </summary>
        bool isNgFsDriveByMarker(string path) {
            
            DirectoryInfo di = new DirectoryInfo(path);
            string root = di.Root.Name;
            if (File.Exists(Path.Combine(root, ".$CONN_INFO$.$$$"))) {
                return true;
            }
            return false;
        }

        #region IShellIconOverlayIdentifier Member
		
        /// <summary>
        /// The overlay is shown for a file whose side file reports a non-zero lockState; returning
        /// S_OK means the overlay applies and S_FALSE means it does not. Folders and devices are
        /// skipped before any file access.
        /// </summary>
        public int IsMemberOf(string path, uint attributes)
        {
            
            
            if ((attributes & (uint) FILE_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY)
                == (uint) FILE_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY) {
                return S_FALSE;
            }

            // Device entries are skipped the same way.
            if ((attributes & (uint) FileAttributes.Device)
                == (uint) FileAttributes.Device) {
                return S_FALSE;
            }

            
            log ("Icon: IsMemberOf: " + path);
            // Files without a readable side file get no overlay.
            Hashtable objectInfo = getObjectInfo(path, false);
            if (objectInfo == null) {
                return S_FALSE;
            }
            // lockState is parsed as an integer, e.g. "0" shows no overlay and "2" shows it.
            int state = int.Parse((string)objectInfo["lockState"]);
            log ("Icon: lockState: " + state);
            if (state == 0) {
                return S_FALSE;
            }
            return S_OK;
        }

        /// <summary>
        /// Points the shell at locked.ico under the client install path; the path is written as
        /// UTF-16 bytes followed by a two-byte terminator.
        /// </summary>
        public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
        {
            log ("Icon: GetOverlayInfo");
            getClientExecuteUtils();
            string path = clientExecuteUtils.getInstallPath() + "\\winclient\\locked.ico";
            int strLength = Encoding.Unicode.GetByteCount(path);
            byte[] pathArray = Encoding.Unicode.GetBytes(path);
            // The path and terminator are only written when their byte count stays below
            // iconFileBufferSize; e.g. a 40-character path takes 80 + 2 bytes and needs a size of
            // at least 83.
            if ((pathArray.Length + 2) < iconFileBufferSize) {
                for (int i = 0; i < pathArray.Length; i++) {
                    Marshal.WriteByte(iconFileBuffer, i, pathArray[i]);
                }
                Marshal.WriteByte(iconFileBuffer, pathArray.Length, 0);
                Marshal.WriteByte(iconFileBuffer, pathArray.Length + 1, 0);
            }
            // Index 0 selects the first icon in the file; flag 1 tells the shell the buffer holds
            // an icon file path.
            iconIndex = 0;
            flags = 0x00000001;
            return S_OK;
        }
        
        /// <summary>
        /// Priority 0 is the highest in the shell's 0 to 100 range.
        /// </summary>
        public int GetPriority(out int priority)
        {
            log ("Icon: GetPriority");

            priority = 0;
            return S_OK;
        }
        
        #endregion
        
        #region Register/Unregister Server
        
        /// <summary>
        /// Creates each missing part of key under rootClass one level at a time, then creates
        /// subKey below it and returns it open for writing; the caller must close it. E.g. for
        /// "Folder\shellex\ColumnHandlers" it checks "Folder", then "Folder\shellex", then the full
        /// path.
        /// </summary>
        private static RegistryKey createKey( RegistryKey rootClass, string key, string subKey) {
            string[] keys=key.Split('\\');
            int keyCount;
            keyCount = keys.Length;
            RegistryKey partKey;
            
            string path = "",
                separator = "", 
                parentPath = "";
            for (int i=0;i<keyCount;++i) {
                path+= separator + keys[i];
                separator = "\\";
                
                // Opening read-only is enough to test whether the part exists.
                partKey = rootClass.OpenSubKey(path, false);
                if (partKey==null) {
                    // parentPath holds the parent path already known to exist; on the first part it
                    // is empty, which opens the root itself.
                    partKey = rootClass.OpenSubKey(parentPath, true);
                    partKey.CreateSubKey(keys[i]);
                }
                // Each part key is closed right away; only the returned subkey stays open.
                partKey.Close(); 
                parentPath = path;
            }
            partKey = rootClass.OpenSubKey(key, true);
            RegistryKey UD=partKey.CreateSubKey(subKey);
            partKey.Close();
            return UD;
        }

        /// <summary>
        /// Runs during COM registration: installs both assemblies into the GAC, then writes the
        /// handler entries. Any exception is logged and stops the remaining steps, so registration
        /// can be left partial.
        /// </summary>
        [ComRegisterFunction()]
        private static void RegisterServer( String str1) {
            try {
                Publish p= new Publish();
                p.GacInstall("WinClientShellExtensionContextMenu.dll");
                p.GacInstall("ClientExecuteUtils.dll");
                string appPath = ClientExecuteUtilsClass.getAppPath();
                Console.WriteLine ("Your application Data will be stored in: " + appPath);
                
                string regName = "desk4web"; 
                // The registry entries hold the GUID wrapped in braces.
                string guid= "{" + typeof(WinClientShellExtensionContextMenuClass).GUID.ToString() + "}";
                /// write the registry for a file context menu
                Console.WriteLine("Registering: Context-Menu");
                
                // The same handler is registered for all files (*), for folders and for folder
                // backgrounds, each under the name in regName with the GUID as default value.
                string s1="*\\shellex\\ContextMenuHandlers";
                
                RegistryKey UD = createKey(Registry.ClassesRoot, s1, regName);
                UD.SetValue("", guid);
                
                UD.Close();

                s1="Folder\\shellex\\ContextMenuHandlers";
                UD = createKey(Registry.ClassesRoot, s1, regName);
                UD.SetValue("", guid);
                UD.Close();

                s1="Directory\\Background\\shellex\\ContextMenuHandlers";
                UD = createKey(Registry.ClassesRoot, s1, regName);
                UD.SetValue("", guid);
                UD.Close();
                
                Console.WriteLine("Registering: Column Provider");
                // Column handlers are registered by a key named after the GUID itself, with no
                // value set.
                UD = createKey(Registry.ClassesRoot, "Folder\\shellex\\ColumnHandlers", guid);
                UD.Close();

                Console.WriteLine("Registering: Icon-Overlay");
                // The overlay identifier goes under HKLM, so registration needs write access
                // there.
                UD = createKey(Registry.LocalMachine,"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers", regName);
                UD.SetValue("", guid);
                UD.Close();



            }
            catch(Exception ex) {
                log(ex.ToString());
            }
        }

        /// <summary>
        /// Removes the same keys and then the GAC entries; DeleteSubKey with false ignores a
        /// missing subkey, but a missing parent key makes OpenSubKey return null, the next call
        /// throw, and the remaining steps are skipped and only logged.
        /// </summary>
        [ComUnregisterFunction()]
        private static void UnregisterServer(String str1) {
            try {
                string regName = "desk4web"; 
                string guid= "{" + typeof(WinClientShellExtensionContextMenuClass).GUID.ToString() + "}";
                RegistryKey UD =  Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("*\\shellex\\ContextMenuHandlers", true);
                UD.DeleteSubKey(regName, false);
                UD.Close();
                
                UD = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Folder\\shellex\\ColumnHandlers", true);
                UD.DeleteSubKey(guid, false);
                UD.Close();
                
                UD =  Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Folder\\shellex\\ContextMenuHandlers", true);
                UD.DeleteSubKey(regName, false);
                UD.Close();
                UD =  Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Directory\\Background\\shellex\\ContextMenuHandlers", true);
                UD.DeleteSubKey(regName, false);
                UD.Close();
                
                UD = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers", true);
                UD.DeleteSubKey(regName, false);
                UD.Close();

                Publish p= new Publish();
                p.GacRemove("ClientExecuteUtils.dll");
                p.GacRemove("WinClientShellExtensionContextMenu.dll");
            }
            catch(Exception ex) { 
                log(ex.ToString());
            }
        }
        #endregion
        
        /// <summary>
        /// Reads "&lt;fullPath&gt;.$$go$$" as ISO-8859-1 XML and returns lockState, description and
        /// lastModifier as trimmed strings and hasWriteAccess as a bool. Returns null when the file
        /// can't be read; a file that isn't valid XML or lacks GlobalObject or LockState throws to
        /// the caller.
        /// </summary>
        private Hashtable getObjectInfo(string fullPath, bool getLastModifier) {
            string goXml = null;
            Hashtable objectInfo = null;
            try {
                StreamReader sr = new StreamReader(fullPath + ".$$go$$", Encoding.GetEncoding("ISO-8859-1"));
                goXml = sr.ReadToEnd();
                sr.Close();
            }
            catch (Exception ex) {
            }
            
            
            if (goXml != null) {
                objectInfo = new Hashtable();
                
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps the parser from loading external resources named in the
                // document.
                doc.XmlResolver = null;
                doc.LoadXml(goXml);
                
                XmlElement root = doc.DocumentElement;
                XmlElement globalObject = (XmlElement)root["GlobalObject"];
                // LockState has no fallback, unlike the fields below.
                objectInfo["lockState"] = globalObject["LockState"].InnerText.Trim();
                try {
                    objectInfo["description"] = globalObject["Description"].InnerText.Trim();
                }
                catch (Exception ex) {
                    objectInfo["description"] = "";
                }
                try {
                    objectInfo["lastModifier"] = globalObject["LastModifier"].InnerText.Trim();
                }
                catch (Exception ex) {
                    objectInfo["lastModifier"] = "";
                }
                try {
                    objectInfo["hasWriteAccess"] = bool.Parse(globalObject["HasWriteAccess"].InnerText.Trim());
                }
                catch (Exception ex) {
                    // A missing or unparsable HasWriteAccess means no write access.
                    objectInfo["hasWriteAccess"] = false;
                }
                
            }
            return objectInfo;
        }

        /// <summary>
        /// Writes msg to the console and, only while a WinClientShellExtensionContextMenuLog.cfg
        /// file exists in the app data path, appends it to WinClientShellExtensionContextMenu.log
        /// there.
        /// </summary>
        public static void log (String msg) {
            lock (logLock) {
                string appPath = ClientExecuteUtilsClass.getAppPath();

                Console.WriteLine (msg);
                if (File.Exists(appPath + "\\WinClientShellExtensionContextMenuLog.cfg")) {
                    FileStream fs = File.OpenWrite(appPath + "\\WinClientShellExtensionContextMenu.log");
                    // OpenWrite doesn't truncate the file, so seeking to the end makes the write
                    // an append.
                    fs.Seek(fs.Length, SeekOrigin.Begin);
                    // ASCII encoding turns non-ASCII characters in messages, such as umlauts in
                    // paths, into '?'.
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    byte[] bytes = encoding.GetBytes(msg + "\n");
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();
                }
            }
            
        }
        
        /// <summary>
        /// The file name is UTF-8 encoded into a p=inputFile||value pair, and that whole query is
        /// encoded again as the single additionalParams value of the status window URL; the window
        /// is 300 by 200.
        /// </summary>
        private void convertToPDF(string fileName) {
            getClientExecuteUtils();
            
            string query = "&p=inputFile||" + clientExecuteUtils.encodeAsUTF8(fileName);
            
            string url = "showSSOStatusWindow.do?message=velrito.roiwebui.sso.pdfconvert.Converting&" +
                "clientExecuteCommand=pdf:openAsPDF&additionalParams=" + clientExecuteUtils.encode(query);
            string userName = getUserName();
            clientExecuteUtils.startWindowsBrowserClient(url, userName, 300, 200, "Status");
            
        }
        /// <summary>
        /// Builds the same kind of status window URL as convertToPDF, adding the lock direction as
        /// a second parameter.
        /// </summary>
        private void lockUnlock(string fileName, bool dolock) {
            getClientExecuteUtils();
            
            string query = "&p=inputFile||" + clientExecuteUtils.encodeAsUTF8(fileName);
            // Appending a bool yields "True" or "False", e.g. "&p=doLock||True" for Lock.
            query = query + "&p=doLock||" + dolock;
            
            string url = "showSSOStatusWindow.do?message=....&" +
                "clientExecuteCommand=object:lockUnlock&additionalParams=" + clientExecuteUtils.encode(query);
            string userName = getUserName();
            clientExecuteUtils.startWindowsBrowserClient(url, userName, 300, 200, "Status");
            
        }
        /// <summary>
        /// Links the clipboard's files to fileName; with no files on the clipboard objectsToLink is
        /// an empty string.
        /// </summary>
        private void doLink(string fileName) {
            getClientExecuteUtils();
            string objectsToLink = getClipboardFiles();
            string query = "&p=inputFile||" + clientExecuteUtils.encodeAsUTF8(fileName);
            query = query + "&p=objectsToLink||" + clientExecuteUtils.encodeAsUTF8(objectsToLink);
            string url = "showSSOStatusWindow.do?message=Linking objects....&" +
                "clientExecuteCommand=object:link&additionalParams=" + clientExecuteUtils.encode(query);
            string userName = getUserName();
            clientExecuteUtils.startWindowsBrowserClient(url, userName, 300, 200, "Status");
            
        }
        /// <summary>
        /// Joins every path of the clipboard's FileDrop format with '?', e.g. two files give
        /// "C:\a.txt?C:\b.txt"; other formats are ignored, and no FileDrop data gives an empty
        /// string.
        /// </summary>
        private string getClipboardFiles() {
            string erg = "";
            string add = "";
            System.Windows.Forms.IDataObject clipData = System.Windows.Forms.Clipboard.GetDataObject();
            string[] formats = clipData.GetFormats();
            if (formats != null) {
                for (int i = 0; i < formats.Length; i++) {
                    object obj = clipData.GetData(formats[i]);
                    // Format names are compared case-insensitively by lowering them first.
                    if (formats[i].ToLower().Equals("filedrop") && obj is Array) {
                        foreach (string s in (string[])obj)	{
                            erg = erg + add + s;
                            add="?";
                        }
                    }
                }
                
                
                
            }
            return erg;
        }
        
        
        
        /// <summary>
        /// Opens the info page for the file under its identifier in a 550 by 450 window;
        /// openObjectEdit below does the same for editing.
        /// </summary>
        private void openObjectInfo(string fileName) {
            getClientExecuteUtils();
            string user = getUserName();
            
            clientExecuteUtils.startWindowsBrowserClientWithIdentifier(
                  "parameter.Info", fileName,
                  user, 550, 450, " ");
        }
        private void openObjectEdit(string fileName) {
            getClientExecuteUtils();
            string user = getUserName();
            
            clientExecuteUtils.startWindowsBrowserClientWithIdentifier(
                  "parameter.Edit", fileName,
                  user, 550, 450, " ");
        }
        
        /// <summary>
        /// Returns the per-instance helper, creating it on the first call.
        /// </summary>
        private ClientExecuteUtilsClass getClientExecuteUtils() {
            if (clientExecuteUtils == null) {
                clientExecuteUtils = new ClientExecuteUtilsClass();
            }
            return clientExecuteUtils;
        }
        
        /// <summary>
        /// Returns the text for key, loading all texts first if needed; until a load succeeds each
        /// known key maps to the placeholder value added in initTextKeys, and any other key to
        /// null.
        /// </summary>
        private string getText(string key) {
            initTextKeys();
            return (string)textKeys[key];
        }
        /// <summary>
        /// Loads all menu texts in one service call: the keys are collected in the table's
        /// enumeration order and the reply's texts array is taken to follow that same order, e.g.
        /// texts[2] replaces keys[2].
        /// </summary>
        private void initTextKeys() {
            if (!textKeysInitialized) {
                // The table is rebuilt on each attempt until a load succeeds, so a retry starts
                // from the same eight keys.
                textKeys = new Hashtable();
                textKeys.Add("velrito.winclient.shellcontextmenu.Search", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.ConvertToPdf", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.ObjectInfo", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.AgceptIT", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.Edit", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.Lock", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.UnLock", "");
                textKeys.Add("velrito.winclient.shellcontextmenu.Link", "");

                int keysAnz = textKeys.Count;
                string[] keys = new string[keysAnz];
                IEnumerator enumerator = textKeys.Keys.GetEnumerator();
                for (int i = 0; i < keysAnz; i++) {
                    enumerator.MoveNext();
                    keys[i] = (string)enumerator.Current;
                }
                
                getClientExecuteUtils();

                Hashtable ht = new Hashtable();
                string userName = getUserName();
                ht.Add("userName", userName);
                ht.Add("textKeys", keys);
                Hashtable erg =  clientExecuteUtils.callClientExecuteFunction(ht, "system:getText");
                
                // On any other status the flag stays false and the next getText asks again.
                if (erg["status"].Equals("ok")) {
                    
                    string[] texts = (string[]) erg["texts"];
                    
                    for (int i = 0; i < keysAnz; i++) {
                        textKeys.Remove(keys[i]);
                        textKeys.Add(keys[i], texts[i]);
                    }
                    textKeysInitialized = true;
                }
            }
        }
        /// <summary>
        /// Single-identifier form of the method below, which sets an entry for each requested name
        /// on a normal return.
        /// </summary>
        private bool hasParameterAccessIdentifiers(string ident) {
            string[] idents = {ident};
            Hashtable erg = hasParameterAccessIdentifiers(idents);
            return (bool) erg[ident];
        }
        /// <summary>
        /// Returns a bool per identifier for the current user, taken from paiIdents where cached
        /// and otherwise from one service call whose comma-separated reply is read in request
        /// order.
        /// </summary>
        private Hashtable hasParameterAccessIdentifiers(string[] idents) {
            
            string user = getUser();
            Hashtable erg = new Hashtable();

            Hashtable ht = new Hashtable();
            string userName = getUserName();
            ht.Add("userName", userName);
            int identsAnz = idents.Length;
            string searchIdents = "";
            string add = "";
            ArrayList foundIdents = new ArrayList();
            for (int i = 0; i < identsAnz; i++) {
                // ident + user vorsetzen
                string identKey = user + "_" + idents[i];
                if (paiIdents.ContainsKey(identKey)) {
                    log("hasIdent,cached: " + idents[i] + "=" + paiIdents[identKey]);
                    erg[idents[i]] = paiIdents[identKey];
                }
                else {
                    // Uncached names are joined by commas, e.g. "Locking,PDFView", and kept in
                    // foundIdents in the same order.
                    searchIdents = searchIdents + add + idents[i];
                    add = ",";
                    foundIdents.Add(idents[i]);
                }
            }
            if (foundIdents.Count > 0) {
                getClientExecuteUtils();
                ht.Add("identifiers", searchIdents);
                Hashtable ret =  clientExecuteUtils.callClientExecuteFunction(ht, "system:hasParameterAccessIdentifiers");
                // On a status other than ok the uncached idents count as not granted for this
                // call and stay uncached, so the next call asks again.
                if (ret["status"].Equals("ok")) {
                    string hasIdents = (string) ret["hasIdentifiers"];
                    // The i-th reply value belongs to the i-th requested name, e.g. "true,false"
                    // grants Locking and denies PDFView; bool.Parse throws on any other text.
                    string[] retIdents = hasIdents.Split(',');
                    identsAnz = foundIdents.Count;
                    for (int i = 0; i < identsAnz; i++) {
                        string currIdent = (string)foundIdents[i];
                        // Add throws if a name appears twice in idents, so callers pass distinct
                        // names.
                        erg.Add(currIdent, bool.Parse(retIdents[i]));
                        log (  "hasIdent: " + currIdent + "=" + retIdents[i]);
                        paiIdents[user + "_" + currIdent] = bool.Parse(retIdents[i]);
                    }
                }
                else {
                    foreach (string currIdent in foundIdents) {
                        erg[currIdent] = false;
                    }
                }
            }
            return erg;
        }
        
        /// <summary>
        /// Returns the connection state for the current user, asking the service at most once per
        /// 60000 ms; any exception is logged and the value reached so far is returned.
        /// </summary>
        private bool isConnected() {
            bool isConnected = false;
            try {
            // Explorer's threads share the table, so the check and the add happen under its lock.
            lock (timeoutTable) {
                log( "");
            log( "isConnected");
            Hashtable ht = new Hashtable();
            string userName = getUserName();
            long entry = 0;
            if (timeoutTable.ContainsKey(userName)) {
                entry = long.Parse((string) timeoutTable[userName]);
                log("contains username: " + entry);
                if (timeoutTable.ContainsKey(userName + "_conn")) {
                    string conn = (string) timeoutTable[userName + "_conn"];
                    isConnected = bool.Parse(conn);
                    log ( "remembered: " + isConnected);
                }
            }
            // Milliseconds since the start of the DateTime range; e.g. an entry of 1,000,000 and a
            // now of 1,030,000 give 30,000 and reuse the remembered answer, while 1,070,000 gives
            // 70,000 and queries again.
            long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            log ( "difference: " + (now - entry));
            // The connection state is cached per user for 60000 ms. With no entry yet, entry stays
            // 0, so the difference is huge and the first call always asks the service.
            if (((now - entry) > 60000)) {
                log("making request");
                if (timeoutTable.ContainsKey(userName)) {
                    timeoutTable.Remove(userName);
                }
                isConnected = false;
                // The timestamp is stored before the call, so a refused or failed query is also
                // not repeated within the next 60000 ms.
                timeoutTable.Add(userName, "" + now);
                
                
                ht.Add("userName", userName);
                getClientExecuteUtils();
                // The timeout is set to 500 for this call only and back to -1 afterwards.
                clientExecuteUtils.timeout = 500;
                Hashtable erg =  clientExecuteUtils.callClientExecuteFunction(ht, "system:isConnected");
                clientExecuteUtils.timeout = -1;
                log("status: \"" + erg["status"] + "\"");
                log("isConnected: \"" + erg["isConnected"] + "\"");
                // Only status "ok" together with isConnected "true" counts as connected.
                if (erg["status"].Equals("ok") && erg["isConnected"].Equals("true")) {
                    isConnected = true;
                }
                else if (erg["status"].Equals("error")) {
                    log("errorText: \"" + erg["errorText"] + "\"");
                }
                log( "isConnected: " + isConnected);
                if (timeoutTable.ContainsKey(userName + "_conn")) {
                    timeoutTable.Remove(userName + "_conn");
                }
                // Stored as "True" or "False" for bool.Parse on the cached path.
                timeoutTable.Add(userName + "_conn", "" + isConnected);
            }
            }
            }
            catch (Exception ex) {
                log("isConnected Exception: " + ex.Message);
            }
            return isConnected;
        }
        
        
        /// <summary>
        /// Asks ClientExecuteUtilsClass for the name on every call; getUser keeps a per-instance
        /// copy instead.
        /// </summary>
        private string getUserName() {
            return ClientExecuteUtilsClass.getUserName();
        }
    }
    
}
