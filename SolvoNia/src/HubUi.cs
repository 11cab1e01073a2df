/*
 * Provides the hub's entry point and the small pieces around it. There are two drawn toolbar icons
 * and a fixed-size refresh button. There is a headless check of the live feed. Install-related
 * helper modes cover uninstall and self-update. Main reads the first argument and either runs one
 * of these helper modes and returns its exit code, or opens the single-instance window with
 * optional timed test hooks. Uninstall and update each relaunch a copy of the running executable
 * with special arguments. This is needed because the running executable cannot replace or delete
 * its own file. The copy waits for the original process to exit before touching the installed
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolvoNia {
internal static class HubIcons {
    /// <summary>
    /// Draws a folder-like outline with a downward arrow into an 18-unit box centred in bounds,
    /// scaled by DpiX/96. At 144 DPI the box is 27 px, and in a 30-px-wide bounds it starts 1.5 px
    /// from the left edge. Save and Restore keep the smoothing and offset changes from leaking into
    /// the caller's Graphics.
    /// </summary>
    public static void DrawFileDownload(Graphics graphics, Rectangle bounds, Color color) {
        GraphicsState state = graphics.Save();
        try {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // All coordinates below are laid out for 96 DPI and multiplied by this factor, so
            // stroke width and shape grow together.
            float scale = graphics.DpiX / 96f;
            float side = 18f * scale;
            float left = bounds.Left + (bounds.Width - side) / 2f;
            float top = bounds.Top + (bounds.Height - side) / 2f;
            using (Pen pen = new Pen(color, 1.5f * scale)) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                graphics.DrawLines(pen, new PointF[] {
                    new PointF(left + 1f * scale, top + 15f * scale),
                    new PointF(left + 1f * scale, top + 4f * scale),
                    new PointF(left + 5f * scale, top + 4f * scale),
                    new PointF(left + 7f * scale, top + 6f * scale)
                });
                graphics.DrawLines(pen, new PointF[] {
                    new PointF(left + 16f * scale, top + 6f * scale),
                    new PointF(left + 16f * scale, top + 15f * scale),
                    new PointF(left + 1f * scale, top + 15f * scale)
                });
                graphics.DrawLine(pen, left + 11f * scale, top + 1f * scale, left + 11f * scale, top + 11f * scale);
                graphics.DrawLines(pen, new PointF[] {
                    new PointF(left + 8f * scale, top + 8f * scale),
                    new PointF(left + 11f * scale, top + 11f * scale),
                    new PointF(left + 14f * scale, top + 8f * scale)
                });
            }
        } finally {
            graphics.Restore(state);
        }
    }
    /// <summary>
    /// Draws one of two 16-unit icons centred in bounds, with the same DPI scaling and state
    /// restore as DrawFileDownload. With refresh set it draws a circular arrow. Otherwise it draws
    /// an open square with an arrow leaving its top-right corner.
    /// </summary>
    public static void Draw(Graphics graphics, Rectangle bounds, bool refresh, Color color) {
        GraphicsState state = graphics.Save();
        try {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float scale = graphics.DpiX / 96f;
            float side = 16f * scale;
            float left = bounds.Left + (bounds.Width - side) / 2f;
            float top = bounds.Top + (bounds.Height - side) / 2f;
            using (Pen pen = new Pen(color, 1.6f * scale)) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                if (refresh) {
                    // GDI+ measures angles clockwise from the positive x axis, so a 285-degree
                    // sweep from 40 degrees stops at 325 degrees. That leaves a 75-degree gap at
                    // the upper right, where the corner-shaped arrowhead below is drawn.
                    graphics.DrawArc(pen, left + 2f * scale, top + 2f * scale, side - 4f * scale, side - 4f * scale, 40f, 285f);
                    graphics.DrawLines(pen, new PointF[] {
                        new PointF(left + side - 1f * scale, top + 1f * scale),
                        new PointF(left + side - 1f * scale, top + 6f * scale),
                        new PointF(left + side - 6f * scale, top + 6f * scale)
                    });
                } else {
                    // Square outline left open at the top right; the diagonal and corner lines
                    // below run out through that opening.
                    graphics.DrawLines(pen, new PointF[] {
                        new PointF(left + 6f * scale, top + 2f * scale),
                        new PointF(left + 1f * scale, top + 2f * scale),
                        new PointF(left + 1f * scale, top + side - 1f * scale),
                        new PointF(left + side - 2f * scale, top + side - 1f * scale),
                        new PointF(left + side - 2f * scale, top + 8f * scale)
                    });
                    graphics.DrawLine(pen, left + 6f * scale, top + 8f * scale, left + side, top);
                    graphics.DrawLines(pen, new PointF[] {
                        new PointF(left + 10f * scale, top),
                        new PointF(left + side, top),
                        new PointF(left + side, top + 6f * scale)
                    });
                }
            }
        } finally {
            graphics.Restore(state);
        }
    }
}

/// <summary>
/// Icon-only button: the text is empty, so AccessibleName is what screen readers announce.
/// </summary>
internal sealed class RefreshButton : Button {
    public RefreshButton() {
        Text = "";
        AccessibleName = "Katalog und Installationsstatus neu prüfen";
        Size = new Size(30, 30);
        // Setting minimum and maximum to the same size stops layout from stretching the button
        // away from 30x30.
        MinimumSize = MaximumSize = Size;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e) {
        // The base paints the flat background first, then the icon is drawn over it, in a dimmer
        // grey while the button is disabled.
        base.OnPaint(e);
        HubIcons.Draw(e.Graphics, ClientRectangle, true, Enabled ? Color.FromArgb(210, 212, 205) : Color.FromArgb(100, 100, 96));
    }
}
internal static class LiveCheck {
    /// <summary>
    /// Loads the feed for the bundled bootstrap settings and downloads the recommended hub release.
    /// It writes a JSON report to output and returns 0 on success or 1 on any exception. Failures
    /// are reported with passed=false and the full exception text instead of being thrown.
    /// </summary>
    public static int Run(string output) {
        try {
            Settings s = Data.Read<Settings>(Data.Resource("bootstrap.json"));
            var f = new Feed(s, new UserState());
            // GetAwaiter().GetResult() blocks until the load finishes and rethrows the task's own
            // exception rather than an AggregateException, so the catch below records the real
            // error.
            var c = f.Load(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // A catalog that came from a cache or was not fetched remotely fails the check, even
            // if it is otherwise valid.
            if (!c.Remote || c.Cached) throw new System.IO.IOException("Kein frisch geladener HTTPS-Katalog.");
            // Single throws if the feed has no "solvonia" entry or more than one.
            var hub = System.Linq.Enumerable.Single(c.Catalog.apps, delegate (AppEntry x) { return x.id == "solvonia"; });
            var rel = Policy.Recommended(hub, null);
            if (rel == null) throw new System.IO.IOException("Hub-Update fehlt im Feed.");
            var file = f.Download(rel, new Progress<DownloadStatus>(), System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // downloadVerified records the outcome of Feed.Matches for the downloaded file. The
            // per-app list is only reported and does not affect passed.
            Data.Save(output, new { passed = true, remote = c.Remote, hubVersion = rel.version, downloadVerified = Feed.Matches(file, rel.artifact), apps = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(c.Catalog.apps, delegate (AppEntry x) { return new { x.id, version = x.recommendedVersion, x.enabled }; })) });
            return 0;
        } catch (Exception x) { Data.Save(output, new { passed = false, error = x.ToString() }); return 1; }
    }
}
public static class Program {
    public const string Version = "0.1.17";
    /// <summary>
    /// Per-user install location under LocalApplicationData\Programs. Uninstall and both helper
    /// modes compare paths against it case-insensitively.
    /// </summary>
    static string InstalledPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SolvoNia", "SolvoNia.exe"); } }
    /// <summary>
    /// Asks for confirmation, then starts a copy of this executable as a hidden helper that removes
    /// the installed files after this process exits. Cancel returns 0 without changing anything.
    /// The helper copy gets a fresh GUID name under Data.Home so repeated runs do not collide.
    /// </summary>
    static int Uninstall() {
        // Uninstall only proceeds when running from the installed path; any other location throws.
        if (!string.Equals(Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location), InstalledPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Die portable Version kann direkt entfernt werden.");
        if (MessageBox.Show("TelbeLio Hub deinstallieren?\nEinstellungen und geladene Installer bleiben erhalten.", "TelbeLio Hub", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
        Directory.CreateDirectory(Data.Home);
        var helper = Path.Combine(Data.Home, "uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, helper);
        // The current process id is passed so the helper can wait for this process to end before
        // deleting the file it is running from.
        var start = new ProcessStartInfo(helper, "--remove-installed " + Data.Quote(InstalledPath) + " " + System.Diagnostics.Process.GetCurrentProcess().Id);
        start.UseShellExecute = false; start.CreateNoWindow = true; System.Diagnostics.Process.Start(start);
        return 0;
    }
    /// <summary>
    /// Helper side of Uninstall. It only accepts the installed path as target. If the given pid is
    /// still running, its main module must be the installed executable and it must exit within 30
    /// seconds. Then it removes the executable, its ".previous" backup, the Start menu shortcut and
    /// the per-user uninstall registry key. The folder itself is deleted only when nothing else is
    /// left in it.
    /// </summary>
    static int RemoveInstalled(string path, int pid) {
        if (!string.Equals(Path.GetFullPath(path), InstalledPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unzulässiges Deinstallationsziel.");
        System.Diagnostics.Process p = null;
        // GetProcessById throws ArgumentException when no process has that id, which means the hub
        // has already exited, so removal continues.
        try { p = System.Diagnostics.Process.GetProcessById(pid); } catch (ArgumentException) { }
        // Checking the main module guards against the pid having been reused by an unrelated
        // process.
        if (p != null) using (p) { if (!string.Equals(p.MainModule.FileName, InstalledPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Falscher Ausgangsprozess."); if (!p.WaitForExit(30000)) throw new IOException("Bitte den Hub zuerst schließen."); }
        // File.Delete does not throw for a missing file, so a hub that never kept a backup still
        // uninstalls.
        File.Delete(InstalledPath); File.Delete(InstalledPath + ".previous");
        string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TelbeLio Hub.lnk");
        File.Delete(shortcut);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) if (key != null) key.DeleteSubKeyTree("SolvoNia", false);
        string directory = Path.GetDirectoryName(InstalledPath);
        if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory);
        return 0;
    }
    [STAThread] public static int Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        try {
            if (args.Length == 2 && args[0] == "--verify-feed") return LiveCheck.Run(args[1]);
            if (args.Length > 0 && args[0] == "--self-test") return SelfTest.Run();
            if (args.Length == 3 && args[0] == "--apply-update") return ApplyUpdate(args[1], args[2]);
            if (args.Length == 1 && args[0] == "--uninstall") return Uninstall();
            if (args.Length == 3 && args[0] == "--remove-installed") return RemoveInstalled(args[1], int.Parse(args[2]));
            bool created;
            // A named mutex in the session-local namespace makes the window single-instance per
            // user session; the owner holds it until Application.Run returns.
            using (System.Threading.Mutex guard = new System.Threading.Mutex(true, @"Local\SolvoNia-App", out created)) {
                if (!created) {
                    MessageBox.Show("TelbeLio Hub ist bereits geöffnet.", "TelbeLio Hub");
                    return 0;
                }
                Settings settings = Data.Read<Settings>(Data.Resource("bootstrap.json"));
                UserState state;
                try {
                    state = Data.Load(Path.Combine(Data.Home, "settings.json"), new UserState());
                    // Older or hand-edited settings files may lack pins; replacing null keeps
                    // later lookups from failing.
                    if (state.pins == null) state.pins = new Dictionary<string, string>();
                } catch (Exception ex) {
                    Data.Log(ex.ToString());
                    state = new UserState();
                    MessageBox.Show("Die lokale Konfiguration konnte nicht gelesen werden. Die gespeicherte Datei bleibt zur Diagnose erhalten.", "TelbeLio Hub");
                }
                // The UI test runs on default Settings instead of the bundled bootstrap file.
                if (args.Length == 2 && args[0] == "--ui-test") settings = new Settings();
                HubForm form = new HubForm(settings, state);
                if (args.Length == 2 && args[0] == "--ui-test") {
                    // After one second the UI test checks the form, writes a failure report beside
                    // the given path if that check throws, and closes the form so Application.Run
                    // returns.
                    Timer uiTimer = new Timer { Interval = 1000 };
                    uiTimer.Tick += delegate {
                        uiTimer.Stop();
                        try { form.VerifyUi(Path.GetFullPath(args[1])); }
                        catch (Exception ex) { Data.Save(Path.GetFullPath(args[1]) + ".json", new { passed = false, error = ex.ToString() }); }
                        form.Close();
                    };
                    uiTimer.Start();
                }
                if (args.Length == 2 && args[0] == "--smoke-test") {
                    // After 1.8 seconds the smoke test saves a screenshot of the whole form to the
                    // given path and closes it.
                    Timer timer = new Timer { Interval = 1800 };
                    timer.Tick += delegate {
                        timer.Stop();
                        using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                            bmp.Save(Path.GetFullPath(args[1]));
                        }
                        form.Close();
                    };
                    timer.Start();
                }
                Application.Run(form);
            }
            return 0;
        } catch (Exception e) {
            Data.Log(e.ToString());
            // In self-test mode the error goes to stderr instead of a dialog, so an unattended run
            // does not block.
            if (args.Length > 0 && args[0] == "--self-test") { Console.Error.WriteLine(e); return 1; }
            MessageBox.Show(e.Message, "TelbeLio Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// Verifies the downloaded installer and hands it to a helper copy of this executable through a
    /// job file in a fresh updates folder. It then waits up to 8 seconds for the helper to signal a
    /// randomly named event. The helper only signals after its own checks pass. If any check fails,
    /// this method throws and the hub keeps running.
    /// </summary>
    public static void StartUpdate(string file, Release release) {
        if (!Feed.Matches(file, release.artifact)) throw new InvalidDataException("Hub-Installer-Prüfung fehlgeschlagen.");
        string directory = Path.Combine(Data.Home, "updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string helper = Path.Combine(directory, "SolvoNia.Update.exe");
        File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, helper);
        string job = Path.Combine(directory, "job.json");
        Data.Save(job, new UpdateJob { pid = Process.GetCurrentProcess().Id, source = file, target = System.Reflection.Assembly.GetExecutingAssembly().Location, sha256 = release.artifact.sha256, version = release.version });
        string eventName = @"Local\SolvoNia-Update-" + Guid.NewGuid().ToString("N");
        using (var ready = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, eventName)) {
            var start = new ProcessStartInfo(helper, "--apply-update " + Data.Quote(job) + " " + Data.Quote(eventName)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            using (var helperProcess = Process.Start(start))
                if (!ready.WaitOne(8000)) throw new IOException("Update-Helfer hat die Übernahme nicht bestätigt. Hub bleibt geöffnet.");
        }
    }
    /// <summary>
    /// Helper side of StartUpdate. It validates the job and the installer's hash and file version,
    /// checks that the pid belongs to the target executable, signals the waiting hub, and waits up
    /// to 60 seconds for it to exit. It then swaps the installer in through File.Replace, which
    /// keeps the old file as ".previous", and starts the new hub.
    /// </summary>
    static int ApplyUpdate(string jobPath, string eventName) {
        // A missing or unreadable job yields null and is rejected by the check below.
        var job = Data.Load<UpdateJob>(jobPath, null);
        if (job == null || !Versions.Valid(job.version) || !File.Exists(job.source) || !string.Equals(Data.FileHash(job.source), job.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Updatepaket ungültig.");
        string target = Path.GetFullPath(job.target);
        // The target must end with "SolvoNia.exe", so a job file cannot point the copy at another
        // file.
        if (!target.EndsWith("SolvoNia.exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiges Hub-Ziel.");
        string fileVersion = FileVersionInfo.GetVersionInfo(job.source).FileVersion;
        // The installer's file version, normalised, must equal the release version in the job. For
        // example, a file stamped for another release is refused before the hub is asked to close.
        if (Versions.NormalizeInstalled(fileVersion) != job.version) throw new InvalidDataException("Hub-Dateiversion stimmt nicht mit dem Release überein.");
        // GetProcessById throws if no process has that id, so the helper only runs while the hub
        // that started it is still alive.
        using (var process = System.Diagnostics.Process.GetProcessById(job.pid)) {
            if (!string.Equals(Path.GetFullPath(process.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Hub-Prozess stimmt nicht überein.");
            // The event is set only after every check above has passed, so a rejected job makes
            // StartUpdate time out and leaves the hub open.
            using (var ready = System.Threading.EventWaitHandle.OpenExisting(eventName)) ready.Set();
            if (!process.WaitForExit(60000)) throw new IOException("Hub wurde nicht beendet.");
        }
        string temp = target + ".update", backup = target + ".previous";
        bool replaced = false;
        try {
            // The hash is checked again because the installer sat on disk while the hub was
            // shutting down.
            if (!string.Equals(Data.FileHash(job.source), job.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Updatepaket wurde verändert.");
            // Copying to a ".update" file first lets File.Replace swap it in while moving the
            // current executable to ".previous".
            File.Copy(job.source, temp, true); File.Replace(temp, target, backup); replaced = true;
            // The version is read back from the replaced file, so a wrong file at the target
            // triggers the restore path below.
            if (Versions.NormalizeInstalled(FileVersionInfo.GetVersionInfo(target).FileVersion) != job.version) throw new InvalidDataException("Installierte Hub-Version falsch.");
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target) });
            Data.Log("Hub aktualisiert auf " + job.version);
            return 0;
        } catch {
            // When a backup exists, a restart is tried, so the user is not left without a hub. The
            // backup is copied back only after the replacement, so a ".previous" left by an earlier
            // update never overwrites a hub that was not replaced. The exception is still rethrown.
            if (File.Exists(backup)) { if (replaced) File.Copy(backup, target, true); try { Process.Start(target); } catch { } }
            throw;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
}
