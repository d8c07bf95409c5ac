/*
 * Tests drive the setup program's non-public static methods by reflection, with a local HTTP
 * server standing in for its download source. StubServer is the class fixture: it picks a free
 * loopback port, starts Python's server on it, waits until that port accepts connections, and then
 * sets IXVETO_DOWNLOADS. Disposing the fixture kills that process. Tests run Main and check its
 * exit codes, while Answer closes the modal message boxes that Main opens so the call can return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Serves stubs/ on 127.0.0.1 with Python's own http.server, and points the setup at it before
// any test touches the class (Base is read once).
public sealed class StubServer : IDisposable
{
    private readonly Process server;

    public StubServer()
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped so Python can
        // bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        server = Process.Start(new ProcessStartInfo("python3",
            "-m http.server --bind 127.0.0.1 --directory \"" + stubs + "\" " + port) { UseShellExecute = false });
        // Retries the connection every 100 ms and rethrows on the 101st failure, giving the server
        // about ten seconds to start.
        for (int i = 0; ; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) break; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("IXVETO_DOWNLOADS", "http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        server.Kill();
        server.Dispose();
    }
}

public class SetupTests : IClassFixture<StubServer>
{
    /// <summary>
    /// Passing true makes a missing assembly or type fail at type load instead of returning null.
    /// </summary>
    private static readonly Type Setup = Type.GetType("IxvetoScreenSetup, IxvetoScreenSetup", true);

    private static object Call(string method, params object[] args)
    {
        // Unwrapping the inner exception lets Assert.Throws see the method's own exception type.
        try { return Setup.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static int RunMain(params string[] args)
    {
        // The string array is wrapped in an object array so it reaches Main as its single
        // parameter instead of being spread as params.
        return (int)Call("Main", new object[] { args });
    }

    // Answers each message box that opens, in turn, from the dialog's own message loop.
    private static System.Windows.Forms.Timer Answer(params DialogResult[] answers)
    {
        var answered = new List<Form>();
        // A Windows Forms timer ticks through the message loop, which keeps running while a modal
        // dialog is shown.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate
        {
            // The forms are copied first because answering one closes it, which changes OpenForms
            // during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // With Answer(OK, OK), the first two new forms get OK in turn, and any later form
                // is left open.
                if (answered.Contains(form) || answered.Count == answers.Length) continue;
                form.DialogResult = answers[answered.Count];
                answered.Add(form);
            }
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void GrantChildChecksTheSidThenTheHive()
    {
        Assert.Equal(10, RunMain("--grant-policy-key", "S-1-5-21-1-2-3"));
        Assert.Equal(11, RunMain("--grant-policy-key", "S-1-5-21-1-2-3-4"));
    }

    [Fact]
    public void InstallRefusesAScriptNotSignedByTheBuiltInKey()
    {
        string script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "IxvetoGrading", "ixveto-screen.ps1");
        // Deleting any earlier copy means the final assertion reflects only this run.
        if (File.Exists(script)) File.Delete(script);
        using (Answer(DialogResult.OK, DialogResult.OK))
            Assert.Equal(2, RunMain());
        Assert.False(File.Exists(script));
    }

    [Fact]
    public void InstallDeclinedAnswersOne()
    {
        using (Answer(DialogResult.Cancel))
            Assert.Equal(1, RunMain());
    }

    [Fact]
    public void RunInstallerReturnsTheScriptsExitCode()
    {
        // sh stands in for the install script, so 3 must come back unchanged.
        var psi = new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false };
        Assert.Equal(3, (int)Call("RunInstaller", psi));
    }

    [Fact]
    public void RunInstallerThrowsWhenTheScriptCannotStart()
    {
        var psi = new ProcessStartInfo("powershell.exe", "-File x.ps1") { UseShellExecute = false };
        Assert.Throws<System.ComponentModel.Win32Exception>(() => Call("RunInstaller", psi));
    }
}
