/*
 * Starts a single-instance tray companion and builds its control window. Main takes a named mutex,
 * opens a Vault under Local AppData, creates Devices and a Link whose Run method goes on a
 * background thread, then runs PanelWindow until it closes. PanelWindow polls the Link every 450
 * ms in UpdateView to show status, pairing codes, pending match approvals and linked browsers. It
 * passes button and menu actions to Link and Devices through Safe. With the single argument
 * --self-check, the program runs in an isolated folder with no devices, Run thread or tray icon,
 * closes itself after three ticks and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace StudioDeck
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // Only an argument list of exactly "--self-check" turns on test mode; any other
            // arguments start the normal companion.
            bool check = args.Length == 1 && args[0] == "--self-check";
            try
            {
                // Called before any window is created, so the DPI setting applies to every form
                // this process shows.
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.DefaultConnectionLimit = 12;
                bool starter;
                // The mutex is requested as initially owned, and starter comes back false when
                // another process in this session already holds the name. Self-check uses a random
                // name so it can run beside a live instance.
                using (Mutex starterLock = new Mutex(true,
                    check ? "Local\\StudioDeck.Test." + Guid.NewGuid().ToString("N") : "Local\\StudioDeck.Companion.Production.v1", out starter))
                {
                    if (!starter)
                    {
                        MessageBox.Show("Studio Deck is already running. Double-click its icon in the system tray.", "Studio Deck");
                        return 0;
                    }
                    // Self-check works in a fresh folder under the current directory, so the Local
                    // AppData profile is not used.
                    string root = check
                        ? Path.Combine(Environment.CurrentDirectory, "isolated-" + Support.NewId())
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StudioDeck", "Companion");
                    using (Vault vault = new Vault(root))
                    {
                        // In self-check devices stays null; Scan returns at once on null
                        // devices, so the device lists stay empty.
                        Devices devices = check ? null : new Devices(vault);
                        Link link = new Link(vault, devices, null);
                        // Run is only started outside self-check; as a background thread it does
                        // not keep the process alive after the window closes.
                        if (!check) new Thread(link.Run) { IsBackground = true }.Start();
                        // hidden and check both receive the self-check flag, so the test window
                        // starts hidden and gets no visible tray icon.
                        using (PanelWindow window = new PanelWindow(link, devices, check, check)) Application.Run(window);
                    }
                    if (check)
                    {
                        // Directory.Delete with recursive set to false only succeeds on an empty
                        // folder, so any file left besides station.dat throws and Main returns 1.
                        File.Delete(Path.Combine(root, "station.dat"));
                        Directory.Delete(root, false);
                    }
                }
                return 0;
            }
            catch
            {
                // Any exception from startup through cleanup lands here and gives exit code 1;
                // self-check reports failure only through that code.
                if (!check) MessageBox.Show("Studio Deck could not open its protected profile. Use the original Windows account and check write access to Local AppData.", "Studio Deck");
                return 1;
            }
        }
    }

    /// <summary>
    /// Main window and tray icon; Link is read again on every timer tick, and the only local state
    /// is the shown match value, the refresh guard, the tick count and the exit flag.
    /// </summary>
    internal class PanelWindow : Form
    {
        private static Color Black = Color.FromArgb(16, 18, 20);
        private static Color PanelColor = Color.FromArgb(31, 34, 38);
        private static Color White = Color.FromArgb(242, 244, 245);
        private static Color Gray = Color.FromArgb(174, 183, 190);
        private static Color Green = Color.FromArgb(195, 242, 106);

        private readonly Label status, programs, code, hint, info;
        private readonly Button add, deny, pause, remove, copy;
        private readonly ComboBox linked, mic, lamp;
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Link link;
        private readonly Devices devices;
        private bool exiting;
        /// <summary>
        /// Set while Scan refills the device lists, so the SelectedIndexChanged events raised by
        /// that refill do not reach Devices.Choose.
        /// </summary>
        private bool refreshing;
        private int ticks;
        /// <summary>
        /// Match value currently shown; empty means no approval is pending. Approve and Decline
        /// send this value back through Link.Decide.
        /// </summary>
        private string matching = "";
        private readonly Font codeFont = new Font("Consolas", 17, FontStyle.Bold);
        private readonly Font idleFont = new Font("Segoe UI", 15, FontStyle.Bold);
        private readonly Font matchFont = new Font("Consolas", 21, FontStyle.Bold);

        private Label Note(Control parent, string s, int x, int y, int w, int h, float size, Color c, bool bold = false)
        {
            Label label = new Label { Left = x, Top = y, Width = w, Height = h, Text = s, ForeColor = c,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            parent.Controls.Add(label);
            return label;
        }

        private Button Btn(Control parent, string caption, int x, int y, int w, bool accent, Action fn)
        {
            Button button = new Button { Text = caption, Left = x, Top = y, Width = w, Height = 39,
                BackColor = accent ? Green : Color.FromArgb(49, 53, 60), ForeColor = accent ? Black : White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderSize = 0;
            // Every button action runs through Safe, so an exception becomes a warning box and a
            // successful action refreshes the view at once.
            button.Click += delegate { Safe(fn); };
            parent.Controls.Add(button);
            return button;
        }

        private ComboBox Choice(int x, int y, int w)
        {
            ComboBox box = new ComboBox { Left = x, Top = y, Width = w, Font = new Font("Segoe UI", 10),
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = White };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// An exception from fn or from the UpdateView after it is turned into one generic warning.
        /// </summary>
        private void Safe(Action fn) { try { fn(); UpdateView(); } catch { MessageBox.Show(this, "The change could not be confirmed. Check the connection and try again.", "Studio Deck", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }

        public PanelWindow(Link link, Devices devices, bool hidden, bool check)
        {
            this.link = link; this.devices = devices;
            Text = "Studio Deck Companion"; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            BackColor = Black; ForeColor = White; Font = new Font("Segoe UI", 10); ClientSize = new Size(510, 606); AutoScroll = true;
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            PictureBox mark = new PictureBox { Left = 23, Top = 23, Width = 32, Height = 32, Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.StretchImage };
            Controls.Add(mark);
            Note(this, "Studio Deck", 66, 15, 222, 43, 19, White, true);
            status = Note(this, "Connecting", 310, 20, 177, 34, 11, Green, true); status.TextAlign = ContentAlignment.MiddleRight;
            Panel pair = new Panel { Left = 22, Top = 75, Width = 466, Height = 178, BackColor = PanelColor }; Controls.Add(pair);
            code = Note(pair, "", 16, 10, 436, 45, 16, Green, true);
            hint = Note(pair, "", 17, 52, 432, 52, 10, White, false);
            add = Btn(pair, "Create code", 19, 118, 176, true, delegate { PairButton(); });
            deny = Btn(pair, "Decline", 208, 118, 125, false, delegate { link.Decide(matching, false); matching = ""; });
            // Copy sits at the same position as Decline; UpdateView makes at most one of the two
            // visible.
            copy = Btn(pair, "Copy code", 208, 118, 125, false, delegate { if (link.Code != "") Clipboard.SetText(link.Code); });
            Note(this, "Studio devices", 21, 266, 240, 28, 12, White, true);
            Btn(this, "Rescan", 376, 265, 111, false, Scan);
            programs = Note(this, "Checking installed programs", 21, 296, 456, 25, 9, Gray, false);
            Note(this, "Microphone", 22, 332, 117, 25, 10, Gray, false);
            mic = Choice(145, 331, 343); Note(this, "Key Light", 22, 371, 117, 25, 10, Gray, false);
            lamp = Choice(145, 370, 343);
            // Index 0 is the placeholder entry, so only a real device choice reaches
            // Devices.Choose, with true for the microphone and false for the key light.
            mic.SelectedIndexChanged += delegate { if (!refreshing && mic.SelectedIndex > 0) Safe(delegate { devices.Choose(true, ((Unit)mic.SelectedItem).Id); }); };
            lamp.SelectedIndexChanged += delegate { if (!refreshing && lamp.SelectedIndex > 0) Safe(delegate { devices.Choose(false, ((Unit)lamp.SelectedItem).Id); }); };
            info = Note(this, "Linked browsers", 21, 414, 360, 27, 12, White, true);
            linked = Choice(22, 451, 337);
            // The default button is No, so Unlink runs only after an explicit Yes.
            remove = Btn(this, "Unlink", 375, 445, 113, false, delegate { Peer p = linked.SelectedItem as Peer; if (p != null && MessageBox.Show(this, "Unlink browser " + Support.Reference(p.Id) + "? It will need a new code.", "Remove access", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) link.Unlink(p.Id); });
            linked.SelectedIndexChanged += delegate { remove.Enabled = linked.SelectedIndex >= 0; };
            Btn(this, "Open Studio Deck", 22, 506, 181, true, delegate { OpenDeck(); });
            pause = Btn(this, "Pause access", 215, 506, 148, false, Toggle);
            Btn(this, "Quit", 375, 506, 113, false, End);
            Note(this, "Close this window to keep running in the system tray.", 21, 555, 462, 34, 9, Gray, false);
            tray = new NotifyIcon { Icon = Icon, Text = "Studio Deck", Visible = !check };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Show companion", null, delegate { Reveal(); });
            menu.Items.Add("Open Studio Deck", null, delegate { Safe(OpenDeck); });
            ToolStripItem pauseItem = menu.Items.Add("Pause access", null, delegate { Safe(Toggle); });
            // The caption is set each time the menu opens, because the pause state can change
            // between openings.
            menu.Opening += delegate { pauseItem.Text = link.Paused ? "Resume" : "Pause access"; };
            menu.Items.Add("Quit Studio Deck", null, delegate { End(); });
            tray.ContextMenuStrip = menu; tray.DoubleClick += delegate { Reveal(); };
            // A user close only hides the window. A close from End, or for any reason other than
            // the user, stops the timer, removes the tray icon and stops the Link.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } else { timer.Stop(); tray.Visible = false; tray.Dispose(); link.Stop(); } };
            timer = new System.Windows.Forms.Timer { Interval = 450 };
            // In self-check the third tick, about 1.35 s after start at 450 ms each, closes the
            // window through End.
            timer.Tick += delegate { ticks++; if (check && ticks >= 3) End(); else UpdateView(); };
            // UpdateView runs once before the timer starts, so the window is filled before the
            // first tick.
            Shown += delegate { if (hidden) Hide(); if (!check) Safe(Scan); }; UpdateView(); timer.Start();
        }

        private void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
        // Mono's shell execute never reaches the desktop's URL opener (mono/mono#19836), so there it is called directly.
        private void OpenDeck() { ProcessStartInfo deck = new ProcessStartInfo("https://studio-deck-companion.example/") { UseShellExecute = true }; try { Process.Start(deck); } catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { Process.Start("xdg-open", deck.FileName); } }
        private void End() { exiting = true; Close(); }
        /// <summary>
        /// Clearing matching makes the next UpdateView treat a still-pending approval as new and
        /// reveal the window again.
        /// </summary>
        private void Toggle() { link.Pause(!link.Paused); matching = ""; UpdateView(); }
        /// <summary>
        /// With a match pending the main button approves it; otherwise it asks Link for a new code.
        /// </summary>
        private void PairButton() { if (matching != "") { link.Decide(matching, true); matching = ""; } else link.Generate(); }

        private void Scan()
        {
            if (devices == null) return;
            string[] detected = devices.Installed();
            programs.Text = detected.Length == 0 ? "No supported programs detected yet" : string.Join("   /   ", detected);
            refreshing = true;
            try
            {
                foreach (ComboBox box in new[] { mic, lamp })
                {
                    bool microphone = box == mic;
                    Unit[] units = microphone ? devices.Mics() : devices.Lights();
                    Unit selected = devices.Selected(units, microphone);
                    box.Items.Clear(); box.Items.Add(units.Length == 0 ? "Not detected" : "Choose a device"); box.Items.AddRange(units);
                    // The placeholder at index 0 shifts every device by one, so the unit at array
                    // index 2 becomes item 3. If Selected returns null or a unit not in units,
                    // IndexOf gives -1 and the placeholder is selected.
                    box.SelectedIndex = selected == null ? 0 : Array.IndexOf(units, selected) + 1;
                }
            }
            finally { refreshing = false; }
        }

        private void UpdateView()
        {
            bool connected = link.Connected, paused = link.Paused;
            status.Text = paused ? "Paused" : connected ? "Connected" : "Connecting";
            status.ForeColor = connected ? Green : Color.FromArgb(255, 204, 120);
            pause.Text = paused ? "Resume" : "Pause access";
            string approval = link.Approval, current = link.Code;
            // The window is revealed once for each new approval value, not on every tick.
            if (approval != matching) { matching = approval; if (matching != "") Reveal(); }
            bool waiting = matching != "";
            // A pending match takes priority over a code, and a code over the idle texts. A code
            // needs at least 20 characters: ABCDEFGHIJKLMNOPQRST shows as ABCD EFGH IJKL MNOP
            // QRST.
            code.Text = waiting ? "Match   " + matching :
                current != "" ? string.Join(" ", Enumerable.Range(0, 5).Select(i => current.Substring(i * 4, 4))) :
                paused ? "Remote access paused" : connected ? "Ready to pair" : "Connecting to Studio Deck";
            code.Font = waiting ? matchFont : current != "" ? codeFont : idleFont;
            // Seconds is shown as m:ss, so 95 becomes 1:35.
            hint.Text = waiting ? "Approve only if your browser shows this match. Anyone you approve can control this PC's studio devices." :
                current != "" ? "Enter on the website. Expires in " + TimeSpan.FromSeconds(link.Seconds).ToString("m\\:ss") + ". Wait for a matching number here." :
                paused ? "Resume to allow linked browsers to reconnect." : connected ? "Open Studio Deck on a phone or computer. Create a one-time code here and enter it on the website." : "Keep this PC online. Check the internet and Windows clock if the connection does not return.";
            // Create, New code and Approve stay disabled until Link reports a connection.
            add.Text = waiting ? "Approve browser" : current != "" ? "New code" : "Create code"; add.Enabled = connected;
            deny.Visible = waiting; copy.Visible = !waiting && current != "";
            Peer[] peers = link.Linked(); Peer selectedPeer = linked.SelectedItem as Peer;
            // The list is rebuilt only when its contents differ, because clearing it drops the
            // selection. The previous selection is then found again by its position in the new
            // array, or set to -1 when it is gone.
            if (linked.Items.Count != peers.Length || !linked.Items.Cast<Peer>().SequenceEqual(peers))
            { linked.Items.Clear(); linked.Items.AddRange(peers); linked.SelectedIndex = selectedPeer == null ? -1 : Array.IndexOf(peers, selectedPeer); }
            info.Text = peers.Length == 1 ? "1 linked browser" : peers.Length + " linked browsers"; linked.Enabled = peers.Length > 0; remove.Enabled = linked.SelectedIndex >= 0;
            tray.Text = "Studio Deck  |  " + status.Text;
        }
    }

    /// <summary>
    /// Device entry listed in the combo boxes. ToString needs an Id of at least five characters:
    /// Name Desk Mic with Id a1b2c3d4 shows as "Desk Mic   A1B2C".
    /// </summary>
    internal class Unit { public string Id, Name, Address; public bool Muted; public override string ToString() { return Name + "   " + Id.Substring(0, 5).ToUpperInvariant(); } }
}
