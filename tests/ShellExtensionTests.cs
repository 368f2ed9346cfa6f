/*
 * Drives the shell extension class in-process and checks its popup menu entries and greyed states,
 * the page each entry asks the service to open, Explorer column values, the lock overlay, and COM
 * registry keys. Each menu query first writes a distinct user name through the fixture. Invoked
 * entries are checked against the "browser client:" line the shared service prints.
 */
using System;
using System.IO;
using System.Web;
using Microsoft.Win32;
using ShellHost;
using ShellLib;
using velrito.winclient.WinClientShellExtensionContextMenu;
using Xunit;

[Collection("service")]
public class ShellExtensionTests
{
    ServiceFixture fixture;
    /// <summary>
    /// xunit constructs the test class once per test, so each test gets a fresh extension instance.
    /// </summary>
    WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();

    public ShellExtensionTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
    }

    /// <summary>
    /// The popup's entries after Explorer's right-click on paths as the user; none when the menu
    /// got no popup.
    /// </summary>
    MenuEntry[] entries(string user, string[] paths)
    {
        fixture.user(user);
        // The popup entry's id is passed to GetMenuItems as the submenu handle. The first popup
        // found is the only one read.
        foreach (MenuEntry item in Helpers.GetMenuItems(Program.query(extension, paths).handle)) {
            if ((item.flags & MFMENU.MF_POPUP) != 0) {
                return Helpers.GetMenuItems(item.id);
            }
        }
        // With no popup, the empty array makes popup return null.
        return new MenuEntry[0];
    }

    /// <summary>
    /// The popup's entry texts, "-" after a greyed one; null when the menu got no popup.
    /// </summary>
    string popup(string user, params string[] paths)
    {
        // Appending to a null string concatenates, so texts stays null only when there are no
        // entries. A greyed Entsperren adds "Entsperren-|" and an enabled Suchen adds "Suchen|".
        string texts = null;
        foreach (MenuEntry entry in entries(user, paths)) {
            texts += entry.text + ((entry.flags & MFMENU.MF_GRAYED) != 0 ? "-|" : "|");
        }
        return texts;
    }

    /// <summary>
    /// Runs the popup's entry with the text and gives the page the service was asked to open.
    /// </summary>
    string invoke(string user, string path, string text)
    {
        // The index is taken before the menu is queried, so waitFor only matches output caused by
        // this invocation.
        int start = fixture.lines.Count;
        foreach (MenuEntry entry in entries(user, new string[] { path })) {
            // If no entry has the text, nothing runs and waitFor gives null after about ten
            // seconds.
            if (entry.text == text) Program.invoke(extension, entry.id);
        }
        return fixture.waitFor(start, "browser client:");
    }

    [Fact]
    public void MenuOffersEntriesByAccessAndLockState()
    {
        string unlocked = fixture.document("unlocked.txt", "0", "true");
        // LockState 0 with write access greys only Entsperren.
        Assert.Equal("Als PDF öffnen|Objektinformationen|Bearbeiten|Sperren|Entsperren-|Suchen|Als Verknüpfung einfügen|", popup("menu-unlocked", unlocked));
        // The top-level menu is queried again and should have 13 items, with separators at 6 and 9
        // around the "Dokumentenablage" item.
        MenuEntry[] items = Helpers.GetMenuItems(Program.query(extension, new string[] { unlocked }).handle);
        Assert.Equal(13, items.Length);
        Assert.Equal(MFMENU.MF_SEPARATOR, items[6].flags);
        Assert.Equal("Dokumentenablage", items[7].text);
        Assert.NotEqual(IntPtr.Zero, items[7].bitmapUnchecked);
        // The unchecked bitmap from the first query equals the checked bitmap from a later query,
        // so both states show the same bitmap, which is reused across queries.
        Assert.Equal(items[7].bitmapUnchecked, Helpers.GetMenuItems(Program.query(extension, new string[] { unlocked }).handle)[7].bitmapChecked);
        Assert.Equal(MFMENU.MF_SEPARATOR, items[9].flags);

        string locked = fixture.document("locked.txt", "1", "true");
        // LockState 1 swaps the lock entries: Sperren is greyed and Entsperren enabled.
        Assert.Equal("Als PDF öffnen|Objektinformationen|Bearbeiten|Sperren-|Entsperren|Suchen|Als Verknüpfung einfügen|", popup("menu-locked", locked));
        string readOnly = fixture.document("readonly.txt", "0", "false");
        // HasWriteAccess false greys Bearbeiten and both lock entries.
        Assert.Equal("Als PDF öffnen|Objektinformationen|Bearbeiten-|Sperren-|Entsperren-|Suchen|Als Verknüpfung einfügen|", popup("menu-readonly", readOnly));
    }

    [Fact]
    public void MenuForFolderOffersObjectInfoAndEdit()
    {
        // A folder gets no PDF or lock entries, and Bearbeiten stays greyed.
        Assert.Equal("Objektinformationen|Bearbeiten-|Suchen|Als Verknüpfung einfügen|", popup("menu-folder", Path.Combine(fixture.folder, "docs", "sub")));
    }

    [Fact]
    public void SideFileWithoutWriteAccessGreysEdit()
    {
        // A side file without HasWriteAccess gives the same menu as write access false.
        Assert.Equal("Als PDF öffnen|Objektinformationen|Bearbeiten-|Sperren-|Entsperren-|Suchen|Als Verknüpfung einfügen|", popup("menu-nowrite", fixture.document("nowrite.txt", "0", null)));
    }

    [Fact]
    public void LinkPastesClipboardFilesAsLinks()
    {
        string file = fixture.document("link.txt", "0", "true");
        string[] copied = { fixture.document("copied1.txt", "0", "true"), fixture.document("copied2.txt", "0", "true") };
        // The two copied paths go onto the clipboard as a FileDrop, kept after the process exits.
        System.Windows.Forms.Clipboard.SetDataObject(new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, copied), true);
        // Expected: the file path URL-encoded twice, and the copied paths joined with "?" and then
        // encoded twice. "%26p%3d" is an encoded "&p=" and "%7c%7c" an encoded "||". The trailing
        // space marks where the parameter ends in the printed line.
        Assert.Contains("clientExecuteCommand=object:link&additionalParams=%26p%3dinputFile%7c%7c" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(file))
            + "%26p%3dobjectsToLink%7c%7c" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(copied[0] + "?" + copied[1])) + " ", invoke("invoke-link", file, "Als Verknüpfung einfügen"));
    }

    [Fact]
    public void MenuLeavesOutWhatSelectionAndConnectionDoNotAllow()
    {
        string file = fixture.document("two.txt", "0", "true");
        // With two selected files, only Suchen remains.
        Assert.Equal("Suchen|", popup("menu-two", file, fixture.document("other.txt", "0", "true")));
        Assert.Null(popup("offline", file));
        // While the user file still holds "offline", the top menu has 10 items rather than the 13
        // seen with a popup.
        Assert.Equal(10, Helpers.GetMenuItems(Program.query(extension, new string[] { file }).handle).Length);
    }

    [Fact]
    public void EachEntryOpensItsPage()
    {
        string file = fixture.document("invoke.txt", "0", "true");
        string twiceEncoded = HttpUtility.UrlEncode(HttpUtility.UrlEncode(file));
        Assert.Contains("clientExecuteCommand=pdf:openAsPDF&additionalParams=%26p%3dinputFile%7c%7c" + twiceEncoded + " ", invoke("invoke-pdf", file, "Als PDF öffnen"));
        Assert.Contains("executeAction.do?parameterIdentifier=parameter.Info&p=objectIds||", invoke("invoke-info", file, "Objektinformationen"));
        Assert.Contains("executeAction.do?parameterIdentifier=parameter.Edit&p=objectIds||", invoke("invoke-edit", file, "Bearbeiten"));
        Assert.Contains("executeAction.do?parameterIdentifier=parameter.Search ", invoke("invoke-search", file, "Suchen"));
        // Sperren sends doLock True; Entsperren on a file with LockState 2 sends doLock False.
        Assert.Contains("object:lockUnlock&additionalParams=%26p%3dinputFile%7c%7c" + twiceEncoded + "%26p%3ddoLock%7c%7cTrue ", invoke("invoke-lock", file, "Sperren"));
        string locked = fixture.document("invoke-locked.txt", "2", "true");
        Assert.Contains("object:lockUnlock&additionalParams=%26p%3dinputFile%7c%7c" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(locked)) + "%26p%3ddoLock%7c%7cFalse ", invoke("invoke-unlock", locked, "Entsperren"));
    }

    [Fact]
    public void ColumnsShowSideFileValuesOnDocumentDrivesOnly()
    {
        string file = fixture.document("columns.txt", "0", "true");
        string docs = Path.GetDirectoryName(file);
        // Initialize returns 0 for the docs folder while the marker exists.
        Assert.Equal(0, extension.Initialize(new LPCSHCOLUMNINIT { wszFolder = docs }));
        SHCOLUMNINFO user, description, none;
        Assert.Equal(0, extension.GetColumnInfo(0, out user));
        Assert.Equal(0, extension.GetColumnInfo(1, out description));
        // Index 2 returns 1, so only two columns are offered.
        Assert.Equal(1, extension.GetColumnInfo(2, out none));
        Assert.Equal("Benutzer", user.wszTitle);
        Assert.Equal("Beschreibung", description.wszTitle);

        object value;
        // pid 0 reads LastModifier from the side file; pid 1 reads Description.
        Assert.Equal(0, extension.GetItemData(new LPCSHCOLUMNID { fmtid = user.scid.fmtid, pid = 0 }, new LPCSHCOLUMNDATA { wszFile = file }, out value));
        Assert.Equal("mueller", value);
        extension.GetItemData(new LPCSHCOLUMNID { fmtid = description.scid.fmtid, pid = 1 }, new LPCSHCOLUMNDATA { wszFile = file }, out value);
        Assert.Equal("Vertrag columns.txt", value);
        // Attribute 0x10 is the directory flag. A directory gets return 1 and an empty value.
        Assert.Equal(1, extension.GetItemData(new LPCSHCOLUMNID { fmtid = user.scid.fmtid, pid = 0 }, new LPCSHCOLUMNDATA { wszFile = Path.Combine(docs, "sub"), dwFileAttributes = 0x10 }, out value));
        Assert.Equal("", value);

        File.Delete(ServiceFixture.marker);
        try {
            // A fresh instance is used so the earlier Initialize result cannot carry over. Without
            // the marker it returns 1.
            Assert.Equal(1, new WinClientShellExtensionContextMenuClass().Initialize(new LPCSHCOLUMNINIT { wszFolder = docs }));
        }
        finally {
            // The marker is restored even on failure, so later tests and the fixture's Dispose see
            // it as before.
            File.WriteAllText(ServiceFixture.marker, "");
        }
    }

    [Fact]
    public void OverlayMarksLockedFilesOnly()
    {
        // Only a locked side file gives 0. The unlocked document and a file with no side file give
        // 1.
        Assert.Equal(0, extension.IsMemberOf(fixture.document("overlay-locked.txt", "1", "true"), 0));
        Assert.Equal(1, extension.IsMemberOf(fixture.document("overlay-unlocked.txt", "0", "true"), 0));
        string plain = Path.Combine(fixture.folder, "docs", "overlay-plain.txt");
        File.WriteAllText(plain, "");
        Assert.Equal(1, extension.IsMemberOf(plain, 0));

        // 520 bytes hold the 260 UTF-16 characters passed as the buffer size.
        IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(520);
        int index, priority;
        uint flags;
        extension.GetOverlayInfo(buffer, 260, out index, out flags);
        string installPath = (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\velrito\\galraVex").GetValue("InstallPath");
        // The icon path is the registry InstallPath plus "\winclient\locked.ico".
        Assert.Equal(installPath + "\\winclient\\locked.ico", System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer));
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        extension.GetPriority(out priority);
        Assert.Equal(0, priority);
    }

    [Fact]
    public void RegisterWritesAndUnregisterRemovesShellKeys()
    {
        // Context menu keys for all files, folders and directory backgrounds, plus the column
        // handler keyed by the class GUID in braces.
        string[] keys = {
            "*\\shellex\\ContextMenuHandlers\\desk4web",
            "Folder\\shellex\\ContextMenuHandlers\\desk4web",
            "Directory\\Background\\shellex\\ContextMenuHandlers\\desk4web",
            "Folder\\shellex\\ColumnHandlers\\{" + typeof(WinClientShellExtensionContextMenuClass).GUID + "}"
        };
        string overlay = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\desk4web";
        Program.register(true);
        foreach (string key in keys) {
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(key));
        }
        // The overlay key's default value must be the braced class GUID.
        Assert.Equal("{" + typeof(WinClientShellExtensionContextMenuClass).GUID + "}", Registry.LocalMachine.OpenSubKey(overlay).GetValue(""));
        // Unregistering must remove every key checked above.
        Program.register(false);
        foreach (string key in keys) {
            Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }
        Assert.Null(Registry.LocalMachine.OpenSubKey(overlay));
    }
}
