/*
 * Runs ClientExecuteUtilsClass against the service that ServiceFixture provides and checks both
 * the Hashtable each call returns and the lines the service printed for it. The service collection
 * keeps these tests from running in parallel. That matters because one test stops and restarts the
 * service and others change the user, log and document files. Tests that inspect the service's
 * output first note fixture.lines.Count and pass it to waitFor or since, so only lines printed
 * after that point are searched.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using velrito.winclient.ClientExecuteUtils;
using Xunit;

[Collection("service")]
public class ClientExecuteUtilsTests
{
    ServiceFixture fixture;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh utils, and the timeout
    /// set in one test does not carry over.
    /// </summary>
    ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();

    public ClientExecuteUtilsTests(ServiceFixture fixture)
    {
        this.fixture = fixture;
    }

    Hashtable textRequest()
    {
        Hashtable parameter = new Hashtable();
        parameter.Add("userName", "anna");
        parameter.Add("textKeys", new string[] { "velrito.winclient.shellcontextmenu.Lock", "no.such.key" });
        return parameter;
    }

    [Fact]
    public void CallSendsParametersAndReadsListReply()
    {
        int start = fixture.lines.Count;
        Hashtable result = utils.callClientExecuteFunction(textRequest(), "system:getText");
        Assert.Equal("ok", result["status"]);
        // The known key comes back translated while the unknown one comes back unchanged, which is
        // the service's fallback to the key itself. The list reply arrives as a string array under
        // texts.
        Assert.Equal(new string[] { "Sperren", "no.such.key" }, (string[])result["texts"]);
        Assert.Contains("userName=anna", fixture.waitFor(start, "system:getText"));
    }

    [Fact]
    public void CallReadInBlocksGivesTheSameResult()
    {
        Hashtable result = utils.callClientExecuteWithStatusWindow(textRequest(), "system:getText");
        Assert.Equal("ok", result["status"]);
        Assert.Equal(new string[] { "Sperren", "no.such.key" }, (string[])result["texts"]);
        // Two calls take both of the host's connections unless each gives its own back.
        utils.callClientExecuteWithStatusWindow(textRequest(), "system:getText");
        // With a shorter timeout, a third call that found both connections still held is expected
        // to fail rather than wait, and its status would then not be ok.
        utils.timeout = 2000;
        Assert.Equal("ok", utils.callClientExecuteFunction(textRequest(), "system:getText")["status"]);
    }

    [Fact]
    public void FailuresComeBackAsErrorResults()
    {
        // An unknown action is an error that the service itself replies with, so errorText names
        // the action and no connectionError is set.
        Hashtable result = utils.callClientExecuteFunction(new Hashtable(), "no:such");
        Assert.Equal("error", result["status"]);
        Assert.Contains("no:such", (string)result["errorText"]);
        Assert.False(result.ContainsKey("connectionError"));
        // With the service stopped, the call fails before any reply, and this is reported as
        // connectionError "true". The finally block restarts the service so the tests that follow
        // find it running.
        fixture.stop();
        try {
            result = utils.callClientExecuteFunction(new Hashtable(), "system:isConnected");
            Assert.Equal("error", result["status"]);
            Assert.Equal("true", result["connectionError"]);
        }
        finally {
            fixture.start();
        }
    }

    [Fact]
    public void BrowserClientGetsThePageAndPortalIsAskedOnce()
    {
        int start = fixture.lines.Count;
        // The page mixes non-ASCII letters, spaces, &, + and %, and the title holds &, # and =.
        // The service decodes callUrl twice as Latin-1 and prints the title as received, and the
        // assertion requires both to match what was passed in.
        string page = "search.do?q=Müller & Söhne+1%";
        Hashtable result = utils.startWindowsBrowserClient(page, "anna", 640, 480, "Titel & Co #1 =");
        utils.startWindowsBrowserClient("second.do", "anna", 640, 480, "Titel");
        Assert.Equal("ok", result["status"]);
        Assert.Equal("http://127.0.0.1:8080/portal/", result["ssoPortalUrl"]);
        Assert.Equal("browser client: http://127.0.0.1:8080/portal/" + page + " (640x480, \"Titel & Co #1 =\", anna)", fixture.waitFor(start, "browser client:"));
        Assert.NotNull(fixture.waitFor(start, "browser client: http://127.0.0.1:8080/portal/second.do"));
        // Two starts print only one getSSOPortalUrl request, so the second start reuses the portal
        // URL from the first.
        Assert.Single(fixture.since(start).FindAll(l => l.StartsWith("getSSOPortalUrl")));
    }

    [Fact]
    public void PageForFileCarriesItsIdsAndFailedLookupOpensNothing()
    {
        string file = fixture.document("ids.txt", "0", "true");
        int start = fixture.lines.Count;
        Assert.Equal("ok", utils.startWindowsBrowserClientWithIdentifier("parameter.Info", file, "anna", 550, 450, " ")["status"]);
        // The ids are the numbers the service hands out for paths. The trailing space matches the
        // one before the size in the printed line, so nothing may follow folderId.
        Assert.Matches(new Regex("executeAction.do\\?parameterIdentifier=parameter.Info&p=objectIds\\|\\|\\d+&p=folderId\\|\\|\\d+ "), fixture.waitFor(start, "browser client:"));

        start = fixture.lines.Count;
        Hashtable result = utils.startWindowsBrowserClientWithIdentifier("parameter.Info", file + ".gone", "anna", 550, 450, " ");
        Assert.Equal("error", result["status"]);
        Assert.NotNull(result["errorText"]);
        Assert.NotNull(fixture.waitFor(start, "object:getIdsFromFullPath"));
        // A failed id lookup is returned as an error, and no page is opened afterwards.
        Assert.DoesNotContain(fixture.since(start), l => l.StartsWith("browser client:"));
    }

    [Fact]
    public void UserNameComesFromUserFileElseLogin()
    {
        // The spaces and line break around the name in .winclient.user are trimmed, and once the
        // file is deleted the login name is used.
        fixture.user(" bob \r\n");
        Assert.Equal("bob", ClientExecuteUtilsClass.getUserName());
        File.Delete(Path.Combine(ClientExecuteUtilsClass.getAppPath(), ".winclient.user"));
        Assert.Equal(System.Windows.Forms.SystemInformation.UserName, ClientExecuteUtilsClass.getUserName());
    }

    [Fact]
    public void LogWritesOnlyWhileMarkerExistsInCreatedAppFolder()
    {
        // The first log call creates the deleted folder again but writes nothing, because the
        // marker file is missing. Only the two lines logged while the marker exists end up in the
        // log, each ending in a newline.
        string appPath = Path.Combine(fixture.folder, "config", "velrito core");
        Directory.Delete(appPath, true);
        ClientExecuteUtilsClass.log("before");
        Assert.True(Directory.Exists(appPath));
        File.WriteAllText(Path.Combine(appPath, "ClientExecuteUtilsLog.cfg"), "");
        ClientExecuteUtilsClass.log("first");
        ClientExecuteUtilsClass.log("second");
        File.Delete(Path.Combine(appPath, "ClientExecuteUtilsLog.cfg"));
        ClientExecuteUtilsClass.log("after");
        Assert.Equal("first\nsecond\n", File.ReadAllText(Path.Combine(appPath, "ClientExecuteUtils.log")));
    }

    [Fact]
    public void InstallPathComesFromRegistry()
    {
        // InstallPath is the value that register in ShellHost writes under HKLM.
        Assert.Equal(Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\velrito\\galraVex").GetValue("InstallPath"), utils.getInstallPath());
    }
}
