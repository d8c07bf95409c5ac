/*
 * Installs a per-user, full-screen grading app and, when run with the grant switch and a SID,
 * works as its own elevated helper. Main asks for consent and then calls EnsurePolicyKey, which
 * may relaunch a temporary copy of this executable through UAC to give the user write access to a
 * policy subkey under their own hive. Main then downloads a PowerShell script and its detached
 * signature and checks the pair against the embedded RSA key. Only a verified script is saved and
 * run with -Install, under a progress window. Distinct exit codes report the outcome to callers.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

internal static class IxvetoScreenSetup
{
    private static readonly string Base = Environment.GetEnvironmentVariable("IXVETO_DOWNLOADS") ?? "https://downloads.example";
    private const string PublicKeyXml = "<RSAKeyValue><Modulus>xWHEId1WHwCgrkKoSQu33Q/qLJJ2nIzgEUcaJZfBA/FQvqg2QAGo3CwzEeUihuqdfKWmeEXgJHyWR5DhUKpqxt3gkTALiZdtdZ1yJaV7Ip8RcgPtOxUWRrie9ldEyu9mFJEUBb6XWkIRtj0RKVx0d68uxbYxxjhGLE92c0aDCdwx4BGNbLTYOvkMmT3YHwyF+zU0oF8yCegSHYSRCjdJHYMYEhxyobAule1SGIzpLDZSzkSJryIVinfmY6rDfrQWE0ipomYdK3XV7x5t0kKOjh4Sjn4yUfARd1Oq36oMvoL1dCHOOuOo+3m5r4bwHpZtW1K9jJV7fIbm2IAe2crXz7AmtNklubKHpU7JUKDl8+yVCfqiV1+qCuXilcelYFA0bEJLopIRfZqsE1EZPC+keyT+iD3AFJ2zRoy8098NV98rNTqTY4uj3sRZSDx0sNqsoKGWn/TX6UpYkKYEe9WSVU0qoFCNYXQZF/Qzmpq6JwH7xRFNpR1kmEiEVmg7UePZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private const string Name = "IxvetoGrading";
    private const string Title = "Ixveto Grading";
    private const string Id = "grading";

    private const string PolicySubKey = @"Software\Policies\Helium";
    private const string GrantSwitch = "--grant-policy-key";

    /// <summary>
    /// Opening with CreateSubKey and a read/write check is the probe: if the key exists but the ACL
    /// denies writing, the access exceptions below turn that into false.
    /// </summary>
    private static bool PolicyKeyWritable()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                return k != null;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Runs only in the elevated helper; exit codes are 0 for done, 10 for a rejected SID and 11
    /// when that user's hive is not loaded under HKEY_USERS.
    /// </summary>
    private static int GrantPolicyKey(string sid)
    {
        // The pattern allows only S-1-5-21 or S-1-12-1 followed by exactly four numeric parts, for
        // example S-1-5-21-111-222-333-1001, so the helper refuses well-known or malformed SIDs.
        if (sid == null || !Regex.IsMatch(sid, @"^S-1-(5-21|12-1)(-\d+){4}$")) return 10;
        var user = new SecurityIdentifier(sid);
        using (RegistryKey hive = Registry.Users.OpenSubKey(sid, true))
        {
            if (hive == null) return 11;
            using (RegistryKey k = hive.CreateSubKey(PolicySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // ContainerInherit extends full control to subkeys created later under the policy
                // key, not only the key itself.
                var rule = new RegistryAccessRule(user, RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                var acl = k.GetAccessControl();
                acl.AddAccessRule(rule);
                k.SetAccessControl(acl);
            }
        }
        return 0;
    }

    private const string GrantProduct = "Ixveto Grading";
    private const string GrantExeName = "BradeVex.exe";
    private const string GrantCaption = "BradeVex";

    /// <summary>
    /// Each pass re-tests after the elevation attempt, so a grant that worked ends the loop even
    /// when the helper reported an error; Cancel leaves setup going on without the key.
    /// </summary>
    private static void EnsurePolicyKey()
    {
        while (!PolicyKeyWritable())
        {
            // The returned text is empty when the helper exited with 0, so the dialog shows only
            // the fixed text if the key is somehow still not writable.
            string failure = AskForGrant();
            if (PolicyKeyWritable()) return;
            var retry = MessageBox.Show(GrantProduct + " needs an administrator's permission once so its browser " +
                "keeps its settings (Ixveto pinned in the toolbar, only Ixveto's sites).\n\n" + failure + "\n\n" +
                "Retry: ask Windows again (choose Yes).\n" +
                "Cancel: go on without these settings (run this setup again later to add them).",
                GrantCaption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (retry != DialogResult.Retry) return;
        }
    }

    private static string AskForGrant()
    {
        // The SID is read here, before elevation, because the elevated helper may run as an
        // administrator account and must be told which user's hive to change.
        string sid = WindowsIdentity.GetCurrent().User.Value, tmpdir, self;
        try
        {
            tmpdir = Path.Combine(Path.GetTempPath(), "IxvetoGrant-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpdir);
            self = Path.Combine(tmpdir, GrantExeName);
            // The helper runs from a copy in a unique temp folder, and that folder is removed in
            // finally; if copying fails, the running executable is launched instead.
            File.WriteAllBytes(self, File.ReadAllBytes(Application.ExecutablePath));
        }
        catch (Exception) { self = Application.ExecutablePath; tmpdir = null; }
        // The runas verb needs UseShellExecute, and it is what makes Windows show the UAC prompt.
        var psi = new ProcessStartInfo(self, GrantSwitch + " " + sid) { UseShellExecute = true, Verb = "runas" };
        try
        {
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode == 0 ? "" : "Windows allowed it, but the change did not finish (code " + p.ExitCode + ").";
            }
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Native error 1223 is treated as the user declining or closing the prompt; any other
            // start failure passes on the system message.
            return e.NativeErrorCode == 1223
                ? "Windows' permission prompt was answered No or closed."
                : "Windows could not ask for permission: " + e.Message;
        }
        finally
        {
            // Only a temp copy is deleted; the fallback path leaves tmpdir null and skips the
            // delete.
            if (self != Application.ExecutablePath)
            {
                try { Directory.Delete(tmpdir, true); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Shows a modal, uncloseable marquee window while the process runs and returns its exit code;
    /// a failure to start the process is rethrown once the window has closed.
    /// </summary>
    private static int RunInstaller(ProcessStartInfo psi)
    {
        // Stays -1 unless the timer sees the process exit.
        int exitCode = -1;
        Exception failure = null;
        Process process = null;
        using (Form window = new Form())
        using (Timer timer = new Timer())
        {
            window.Text = "BradeVex";
            window.Width = 460;
            window.Height = 150;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.MaximizeBox = false;
            window.MinimizeBox = false;
            window.ControlBox = false;
            window.ShowInTaskbar = true;

            Label message = new Label();
            message.Text = "Downloading and installing Ixveto Grading...\nThis can take a few minutes.";
            message.Dock = DockStyle.Top;
            message.Height = 62;
            message.Padding = new Padding(22, 16, 22, 0);

            ProgressBar bar = new ProgressBar();
            bar.Dock = DockStyle.Top;
            bar.Height = 20;
            bar.Style = ProgressBarStyle.Marquee;
            bar.MarqueeAnimationSpeed = 25;

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(22, 0, 22, 18);
            body.Controls.Add(bar);
            body.Controls.Add(message);
            window.Controls.Add(body);

            timer.Interval = 150;
            // Polling every 150 ms on the UI thread reads the exit code and closes the dialog,
            // which ends ShowDialog below.
            timer.Tick += delegate
            {
                if (process != null && process.HasExited)
                {
                    exitCode = process.ExitCode;
                    timer.Stop();
                    window.Close();
                }
            };

            // Starting the process in Shown makes sure the window is already visible, and an
            // exception here is stored, not thrown, because it would otherwise escape the dialog's
            // message loop.
            window.Shown += delegate
            {
                try
                {
                    process = Process.Start(psi);
                    timer.Start();
                }
                catch (Exception e)
                {
                    failure = e;
                    window.Close();
                }
            };

            window.ShowDialog();
        }
        if (process != null) process.Dispose();
        // Rethrowing lets Main's general handler report a start failure with exit code 4.
        if (failure != null) throw failure;
        return exitCode;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Helper mode is chosen only by exactly two arguments with the switch first, and any
        // exception there maps to exit code 12 with no UI.
        if (args.Length == 2 && args[0] == GrantSwitch)
        {
            try { return GrantPolicyKey(args[1]); }
            catch { return 12; }
        }
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (MessageBox.Show(
                    "Install Ixveto Grading on this computer?\n\nIxveto Grading opens full screen on this TV, and opens by " +
                    "itself when Windows starts. It installs for your Windows user only and keeps itself up to date. " +
                    "Windows may ask once for an administrator's permission so Ixveto Grading can keep its browser settings." +
                    "\n\nTo close it: Ctrl+W.",
                    "BradeVex", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            {
                return 1;
            }

            EnsurePolicyKey();

            // TLS 1.2 is set before the WebClient is created, so both downloads use it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
            Directory.CreateDirectory(installDir);

            byte[] script, signature;
            using (WebClient web = new WebClient())
            {
                web.Headers.Add("Cache-Control", "no-cache");
                script = web.DownloadData(Base + "/ext/ixveto-grading.ps1");
                // The signature file holds Base64 text; Trim drops a trailing newline or spaces
                // that would break decoding.
                signature = Convert.FromBase64String(
                    System.Text.Encoding.ASCII.GetString(
                        web.DownloadData(Base + "/ext/ixveto-grading.ps1.sig")).Trim());
            }

            using (RSACryptoServiceProvider trust = new RSACryptoServiceProvider())
            {
                trust.FromXmlString(PublicKeyXml);
                // VerifyData hashes the downloaded bytes with SHA-256 and checks the RSA
                // signature; on mismatch nothing is written to disk and Main returns 2.
                if (!trust.VerifyData(script, SHA256.Create(), signature))
                {
                    MessageBox.Show("The BradeVex file did not pass its security check, so nothing was installed.",
                        "BradeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 2;
                }
            }

            string scriptPath = Path.Combine(installDir, "ixveto-screen.ps1");
            // The verified bytes are written and then run from this path; the script is never
            // fetched a second time.
            File.WriteAllBytes(scriptPath, script);

            ProcessStartInfo psi = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + scriptPath + "\" -Install");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            int exit = RunInstaller(psi);
            // A nonzero script exit, or -1 when no exit code was recorded, returns 3 after
            // pointing the user to the log in the install folder.
            if (exit != 0)
            {
                MessageBox.Show("Ixveto Grading could not finish installing. Details are in:\n" +
                    Path.Combine(installDir, "ixveto-screen.log"),
                    "BradeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
            return 0;
        }
        catch (Exception error)
        {
            // Download, network, file and rethrown start errors all arrive here and return 4.
            MessageBox.Show("Ixveto Grading could not be installed: " + error.Message,
                "BradeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 4;
        }
    }
}
