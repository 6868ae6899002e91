/*
 * Runs a Windows Forms launcher that shows server status, checks and patches the game client in a
 * chosen folder, then starts it. The Shown handler polls status, asks for a folder if Ragnarok.exe
 * is missing, then runs RefreshPatch. RefreshPatch fetches a manifest and its signature, gets news
 * and the file list from Updates.Verify, downloads only files whose SHA-256 differs, and hands
 * them to Updates.Install. The busy, ready and statusBusy flags are shared by the event handlers
 * and gate the buttons, game launch and form closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace SolroRix
{
    /// <summary>
    /// The form builds its whole UI in code; all work runs on the UI thread through async handlers,
    /// so the flags need no locking.
    /// </summary>
    public class Launcher : Form
    {
        readonly Label status = new Label();
        readonly Label message = new Label();
        readonly Label folder = new Label();
        readonly RichTextBox news = new RichTextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button update = new Button();
        readonly Button play = new Button();
        readonly Button choose = new Button();
        readonly Button setup = new Button();
        /// <summary>
        /// Starts as the launcher's own directory and changes only through SelectRoot; every game,
        /// lock and patch path is combined with it.
        /// </summary>
        string root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// busy covers a running RefreshPatch, ready is true only after a patch pass succeeds, and
        /// statusBusy keeps status refreshes from overlapping.
        /// </summary>
        bool busy, ready, statusBusy;
        readonly Timer timer = new Timer();
        /// <summary>
        /// Held open only while RefreshPatch runs, and disposed in its finally block or on close.
        /// </summary>
        FileStream folderLock;
        /// <summary>
        /// URLs are built by appending relative paths directly, so an override must end with a
        /// slash.
        /// </summary>
        static readonly string SiteUrl = Environment.GetEnvironmentVariable("SOLRORIX_SITE") ?? "https://game-server.example/";

        public Launcher()
        {
            Text = "SolroRix | Обновления"; Size = new Size(840, 650);
            MinimumSize = new Size(700, 540); StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F); BackColor = Color.FromArgb(246, 247, 249);
            AutoScaleMode = AutoScaleMode.Dpi;
            Stream f = Assembly.GetExecutingAssembly().GetManifestResourceStream("ragnarok.ico");
            try { Icon = new Icon(f); } finally { if (f != null) f.Dispose(); }
            // The seven rows hold, in order, header, status, news, message, progress, buttons and
            // folder picker; only the news row stretches.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                Padding = new Padding(24) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            var title = new Label { Text = "SolroRix", Font = new Font("Segoe UI", 27, FontStyle.Bold),
                Dock = DockStyle.Fill, ForeColor = Color.FromArgb(30, 35, 40) };
            var header = new Panel { Dock = DockStyle.Fill };
            var logo = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Right, Width = 56 };
            header.Controls.Add(title); header.Controls.Add(logo);
            status.Text = "Статус сервера: проверка…"; status.Dock = DockStyle.Fill;
            news.ReadOnly = true; news.BorderStyle = BorderStyle.None; news.BackColor = Color.White;
            news.Dock = DockStyle.Fill; news.Font = new Font("Segoe UI", 11F); news.DetectUrls = false;
            news.Text = "Загрузка последних новостей…";
            message.Dock = DockStyle.Fill; message.AutoEllipsis = true; message.Text = "Проверка клиента";
            progress.Dock = DockStyle.Fill;
            // RightToLeft puts the first added button, play, at the right edge.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            play.Text = "Играть"; update.Text = "Проверить обновления"; setup.Text = "Настройки";
            foreach (Button b in new[] { play, update, setup })
            {
                b.Height = 38; b.Width = b == update ? 205 : 120; b.FlatStyle = FlatStyle.Flat;
                b.Margin = new Padding(8, 4, 0, 4); buttons.Controls.Add(b);
            }
            play.BackColor = Color.FromArgb(30, 115, 80); play.ForeColor = Color.White; play.Enabled = false;
            var location = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            location.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            folder.Text = root; folder.AutoEllipsis = true; folder.Dock = DockStyle.Fill;
            folder.TextAlign = ContentAlignment.MiddleLeft;
            choose.Text = "…"; choose.Dock = DockStyle.Fill;
            new ToolTip().SetToolTip(choose, "Выбрать папку игры");
            location.Controls.Add(folder); location.Controls.Add(choose);
            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(status, 0, 1);
            layout.Controls.Add(news, 0, 2);
            layout.Controls.Add(message, 0, 3); layout.Controls.Add(progress, 0, 4);
            layout.Controls.Add(buttons, 0, 5); layout.Controls.Add(location, 0, 6);
            Controls.Add(layout);
            // Choosing a folder re-runs the patch only if the dialog was confirmed.
            choose.Click += async (s, e) => { if (SelectRoot()) await RefreshPatch(); };
            update.Click += async (s, e) => await RefreshPatch();
            play.Click += (s, e) => LaunchGame("Ragnarok.exe");
            setup.Click += (s, e) => LaunchGame("opensetup.exe");
            // Status is fetched first; if Ragnarok.exe is missing and the folder dialog is
            // cancelled, no patch runs and play stays disabled.
            Shown += async (s, e) => { await RefreshStatus(); if (!File.Exists(Path.Combine(root, "Ragnarok.exe")) && !SelectRoot()) { message.Text = "Выберите папку установленного клиента."; return; } await RefreshPatch(); };
            // Polls server status every 60000 ms; RefreshStatus drops ticks that arrive while a
            // fetch is still pending.
            timer.Interval = 60000; timer.Tick += async (s, e) => await RefreshStatus(); timer.Start();
            // Closing is refused while a patch runs, so files are never left half installed by the
            // launcher itself.
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; message.Text = "Дождитесь завершения обновления."; } else { timer.Stop(); if (folderLock != null) folderLock.Dispose(); } };
        }

        /// <summary>
        /// Returns true only when the dialog is confirmed, and then clears ready so the new folder
        /// must pass RefreshPatch before Play is enabled again.
        /// </summary>
        bool SelectRoot()
        {
            using (var d = new FolderBrowserDialog
            {
                Description = "Папка SolroRix с Ragnarok.exe и DATA.INI",
                SelectedPath = root
            })
            {
                if (d.ShowDialog() != DialogResult.OK) return false;
                root = d.SelectedPath; folder.Text = root; ready = false; play.Enabled = false; return true;
            }
        }

        /// <summary>
        /// Starts a program from the game folder with the folder as working directory; any failure,
        /// including a missing file, goes to ShowError.
        /// </summary>
        void LaunchGame(string file)
        {
            try
            {
                // Setup may run whenever no patch is running, but Ragnarok.exe additionally
                // requires a completed patch pass.
                if (busy || (file == "Ragnarok.exe" && !ready)) return;
                string path = Path.Combine(root, file);
                Updates.NoLink(path);
                if (!File.Exists(path)) throw new IOException("Файл " + file + " отсутствует.");
                Process.Start(new ProcessStartInfo(path)
                {
                    WorkingDirectory = root,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Shows the error both in the message line, in red, and in a modal box.
        /// </summary>
        void ShowError(Exception ex)
        {
            message.Text = ex.Message; message.ForeColor = Color.Firebrick;
            MessageBox.Show(this, ex.Message, "SolroRix", MessageBoxButtons.OK,
                MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Any failure, whether network, XML, a missing attribute or a bad count, ends in the catch
        /// and shows the unknown-status text instead of an error.
        /// </summary>
        async Task RefreshStatus()
        {
            // Timer ticks and the Shown handler can both call this; a second call while one is
            // awaiting returns at once.
            if (statusBusy) return; statusBusy = true;
            try
            {
                byte[] data = await Updates.Fetch(
                    SiteUrl + "index.php?module=server&action=status-xml", 65536);
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                // With DtdProcessing.Prohibit, a response containing a DTD makes Load throw and so
                // falls into the unknown-status branch.
                using (var reader = XmlReader.Create(new MemoryStream(data), new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
                }))
                {
                    xml.Load(reader);
                }
                XmlNodeList nodes = xml.SelectNodes("/ServerStatus/Group/Server");
                // Zero or several Server nodes are both rejected, so the status line never
                // reflects the wrong server.
                if (nodes.Count != 1) throw new IOException("Неоднозначный статус");
                XmlNode node = nodes[0];
                int count;
                // A missing attribute yields a null node and throws on .Value; a negative or
                // non-numeric count is also rejected.
                if (!int.TryParse(node.Attributes["playersOnline"].Value, out count) || count < 0)
                    throw new IOException("Неверный онлайн");
                // The server counts as online only when all three attributes are exactly "1".
                bool online = node.Attributes["loginServer"].Value == "1"
                    && node.Attributes["charServer"].Value == "1"
                    && node.Attributes["mapServer"].Value == "1";
                status.Text = online
                    ? "Сервер онлайн   •   Игроков: " + count + "   •   " + DateTime.Now.ToString("HH:mm")
                    : "Сервер недоступен";
                status.ForeColor = online ? Color.DarkGreen : Color.Firebrick;
            }
            catch { status.Text = "Статус неизвестен · нет связи с сайтом";
                status.ForeColor = Color.DimGray; }
            finally { statusBusy = false; }
        }

        /// <summary>
        /// Checks the client folder, takes a lock file, fetches and verifies the manifest, shows
        /// its news, downloads changed files, installs them, then confirms every base archive
        /// listed in DATA.INI exists.
        /// </summary>
        async Task RefreshPatch()
        {
            if (busy) return;
            busy = true;
            ready = false;
            // All buttons stay disabled until the finally block, so no launch or folder change can
            // interleave with the patch.
            play.Enabled = update.Enabled = choose.Enabled = setup.Enabled = false;
            message.ForeColor = Color.Black; progress.Value = 0;
            try
            {
                if (!File.Exists(Path.Combine(root, "Ragnarok.exe")) || !File.Exists(Path.Combine(root, "DATA.INI")))
                    throw new IOException("Нужен установленный клиент SolroRix. Выберите его папку.");
                Updates.NoLink(Path.Combine(root, ".solrorix-lock"));
                // FileShare.None makes a second launcher patching the same folder fail with an
                // IOException, reported by ShowError.
                folderLock = new FileStream(Path.Combine(root, ".solrorix-lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                if (Updates.GameRunning(root)) throw new IOException("Закройте Ragnarok перед обновлением.");
                Updates.Recover(root);
                message.Text = "Проверка подписи обновлений…";
                byte[] manifest = await Updates.Fetch(SiteUrl + "patcher/manifest.json", 1048576);
                byte[] signature = await Updates.Fetch(SiteUrl + "patcher/manifest.sig", 1024);
                Manifest data = Updates.Verify(manifest, signature);
                news.Clear();
                foreach (News item in data.news ?? new News[0])
                {
                    news.SelectionFont = new Font("Segoe UI", 13, FontStyle.Bold);
                    news.AppendText(item.date + "  ·  " + item.title + "\n");
                    news.SelectionFont = new Font("Segoe UI", 11, FontStyle.Regular);
                    news.AppendText(item.text + "\n\n");
                }
                news.SelectionStart = 0; news.SelectionLength = 0; news.ScrollToCaret();
                // Collects only changed files, keyed by manifest name; a name listed twice makes
                // Add throw and aborts the patch before Install.
                Dictionary<string, byte[]> packages = new Dictionary<string, byte[]>();
                int done = 0;
                foreach (PatchFile file in data.files)
                {
                    string fullPath = Path.Combine(root, file.name);
                    Updates.NoLink(fullPath);
                    message.Text = "Проверка: " + file.name;
                    // A file is fetched when it is missing or its hash differs from the manifest's
                    // sha256 string.
                    if (!File.Exists(fullPath) || Updates.FileHash(fullPath) != file.sha256)
                    {
                        message.Text = "Загрузка: " + file.name;
                        byte[] package = await Updates.Fetch(SiteUrl + "patcher/files/" + file.sha256 + ".grf", file.size);
                        // Both the exact byte length and the hash must match file.size and
                        // file.sha256.
                        if (package.LongLength != file.size || Updates.Hash(package) != file.sha256)
                            throw new IOException("Повреждён файл " + file.name);
                        packages.Add(file.name, package);
                    }
                    // Downloads fill 0–90%; with 3 files the bar goes 30, 60, 90. An empty file
                    // list skips the loop, so the division never runs with zero.
                    progress.Value = ++done * 90 / data.files.Length;
                }
                Updates.Install(root, data, packages);
                // Only lines like "1=data.grf" count; section headers and other keys are skipped.
                foreach (string line in File.ReadAllLines(Path.Combine(root, "DATA.INI")))
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(line.Trim(), @"^\d+\s*="))
                        continue;
                    // Takes everything after the first '=' and trims it, so "0= rdata.grf" gives
                    // "rdata.grf".
                    string baseName = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (!File.Exists(Path.Combine(root, baseName)))
                        throw new IOException("Отсутствует базовый архив " + baseName
                            + ". Нужен полный клиент SolroRix.");
                }
                // ready is set only here, after install and the base archive check both pass.
                progress.Value = 100; ready = true;
                message.Text = "Клиент обновлён · версия " + data.version; message.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex) { ShowError(ex); }
            finally
            {
                // The lock is released whether the patch succeeded or failed, so the next run can
                // take it again.
                if (folderLock != null) { folderLock.Dispose(); folderLock = null; }
                busy = false;
                // Play is re-enabled only for a successful pass; the other buttons always come
                // back.
                play.Enabled = ready;
                update.Enabled = choose.Enabled = setup.Enabled = true;
            }
        }
    }
}
