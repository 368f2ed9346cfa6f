/*
 * Runs the client execute service under mono for the whole test run. The service is given its own
 * temporary folder, config home and Mono registry holding InstallPath, and the root marker file is
 * created for it. A reader thread collects the service's standard output into lines. Tests note
 * lines.Count before acting, then use waitFor or since from that index to see only the output
 * their action caused. Dispose kills the process, removes the marker only if the fixture created
 * it, and deletes the folder. Parallelization is disabled, so the one fixture shared by the
 * "service" collection sees one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test run's own app folder (XDG_CONFIG_HOME) and Mono registry (MONO_REGISTRY_PATH) with the
/// InstallPath recorded, the document drive marker at the root, and the service stand-in running.
/// </summary>
public class ServiceFixture : IDisposable
{
    public const string marker = "/.$CONN_INFO$.$$$";
    /// <summary>
    /// The process id keeps concurrent runs apart; pid 4321 gives winclient-tests-4321 in the temp
    /// directory.
    /// </summary>
    public string folder = Path.Combine(Path.GetTempPath(), "winclient-tests-" + Process.GetCurrentProcess().Id);
    public List<string> lines = new List<string>();
    Process service;
    /// <summary>
    /// This field initializer runs before the constructor writes the marker, so it records whether
    /// the marker existed beforehand.
    /// </summary>
    bool hadMarker = File.Exists(marker);

    public ServiceFixture()
    {
        Directory.CreateDirectory(Path.Combine(folder, "docs", "sub"));
        // Both variables are set before Registry is first touched and before the service starts,
        // so this process and the inherited child environment use the folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
        RegistryKey pathKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\velrito\\galraVex");
        pathKey.SetValue("InstallPath", folder);
        pathKey.Close();
        File.WriteAllText(marker, "");
        start();
    }

    public void start()
    {
        // The index is taken before the process starts, so after a stop and start, waitFor ignores
        // the earlier run's "listening on" line.
        int start = lines.Count;
        ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientExecuteService.exe"));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        service = Process.Start(info);
        StreamReader output = service.StandardOutput;
        // Lines are added under the same lock that waitFor and since take. The loop ends when
        // ReadLine returns null, once the process's output closes.
        new Thread(() => { string line; while ((line = output.ReadLine()) != null) lock (lines) lines.Add(line); }).Start();
        // Construction fails unless the service reports it is listening within about ten seconds.
        Assert.NotNull(waitFor(start, "listening on"));
    }

    public void stop()
    {
        service.Kill();
        // Waiting for exit keeps a following start() from overlapping the killed process.
        service.WaitForExit();
    }

    /// <summary>
    /// The first line from index on that starts with prefix, waited for up to ten seconds; null
    /// when none comes.
    /// </summary>
    public string waitFor(int index, string prefix)
    {
        // The loop polls 100 times with 100 ms sleeps, giving roughly ten seconds.
        for (int tries = 0; tries < 100; tries++) {
            lock (lines) {
                for (int i = index; i < lines.Count; i++) {
                    if (lines[i].StartsWith(prefix)) return lines[i];
                }
            }
            Thread.Sleep(100);
        }
        return null;
    }

    public List<string> since(int index)
    {
        // Returns a copy made under the lock. An index past Count throws.
        lock (lines) return lines.GetRange(index, lines.Count - index);
    }

    public void user(string name)
    {
        // Writes the name into .winclient.user in the folder that getAppPath returns.
        File.WriteAllText(Path.Combine(ClientExecuteUtilsClass.getAppPath(), ".winclient.user"), name);
    }

    /// <summary>
    /// A file in docs/ with its side file; writeAccess null leaves HasWriteAccess out.
    /// </summary>
    public string document(string name, string lockState, string writeAccess)
    {
        string path = Path.Combine(folder, "docs", name);
        File.WriteAllText(path, "content");
        // The side file is the document path plus ".$$go$$". Its XML carries LockState,
        // Description as "Vertrag " plus the name, and LastModifier.
        File.WriteAllText(path + ".$$go$$", "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><Object><GlobalObject>"
            + "<LockState>" + lockState + "</LockState><Description>Vertrag " + name + "</Description><LastModifier>mueller</LastModifier>"
            + (writeAccess == null ? "" : "<HasWriteAccess>" + writeAccess + "</HasWriteAccess>") + "</GlobalObject></Object>");
        return path;
    }

    public void Dispose()
    {
        stop();
        // A marker that was there before the run is left in place.
        if (!hadMarker) File.Delete(marker);
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
