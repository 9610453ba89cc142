/*
 * Builds scheduled-backup text for MS SQL Server or PostgreSQL from form fields and shows it in a
 * read-only box without running anything. The selected tab decides which builder runs: index 0
 * uses BuildSqlScript and any other index uses BuildPgScript. The taskOnly flag chooses between
 * the full script and just the schtasks command. Both builders derive the .bat path, task name and
 * daily schtasks line from the same inputs, so the scheduled task points at the batch file the
 * script describes. Save writes whatever the output box holds, so a script must be generated
 * first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ObleRio.BackupPlanlayici
{
    // ------------------------------------------------------------------
    //  SQL və PostgreSQL üçün planlı yedəkləmə qurur: yedək skripti,
    //  rotasiya (N gündən köhnə faylları sil) və Task Scheduler əmri.
    //  Təkbaşına yedəkləmə sistemi DEYİL — skript hazırlayır və faylı
    //  yazır; baza/sistem əməliyyatı istifadəçinin işə salmasıyla olur.
    // ------------------------------------------------------------------
    public class MainForm : KyForm
    {
        private const string AboutText =
            "MS SQL və PostgreSQL bazaları üçün avtomatik yedəkləmə cədvəli qurur: " +
            "yedək skripti, köhnə nüsxələrin rotasiyası (N gün saxla) və Windows Task " +
            "Scheduler tapşırığı.\n\n" +
            "Serverdə planlı yedəkləmə yoxdursa, yeni baza əlavə olunduqda və ya " +
            "yedəkləri nizama salmaq lazım olanda istifadə edin. Tətbiq yalnız " +
            "skript/əmr yaradır — bazaya və ya sistemə özü toxunmur.";

        // ---- MS SQL fields ----
        private readonly TextBox _sServer = new TextBox();
        private readonly TextBox _sBase = new TextBox();
        private readonly TextBox _sDir = new TextBox();
        private readonly TextBox _sTime = new TextBox();
        private readonly TextBox _sKeep = new TextBox();
        private readonly TextBox _sMail = new TextBox();
        /// <summary>
        /// Checked means sqlcmd gets -E; unchecked switches BuildSqlScript to the login and
        /// password boxes below.
        /// </summary>
        private readonly CheckBox _sTrusted = new CheckBox { Text = "Windows auth (-E)", Checked = true, AutoSize = true, ForeColor = Ky.Dark };
        private readonly TextBox _sLogin = new TextBox();
        /// <summary>
        /// Read without Trim, unlike the login, so leading or trailing spaces in a password reach
        /// the sqlcmd -P argument unchanged.
        /// </summary>
        private readonly TextBox _sPwd = new TextBox();

        // ---- PostgreSQL fields ----
        private readonly TextBox _pHost = new TextBox();
        private readonly TextBox _pPort = new TextBox();
        private readonly TextBox _pBase = new TextBox();
        private readonly TextBox _pUser = new TextBox();
        private readonly TextBox _pDir = new TextBox();
        private readonly TextBox _pTime = new TextBox();
        private readonly TextBox _pKeep = new TextBox();
        /// <summary>
        /// Its trailing backslash is trimmed before it becomes PGBIN in the batch, so
        /// "%PGBIN%\pg_dump.exe" never gets a doubled separator.
        /// </summary>
        private readonly TextBox _pBin = new TextBox();

        /// <summary>
        /// Tab index 0 is the SQL page and index 1 the PostgreSQL page; Generate, Save and
        /// PrepareShot all branch on SelectedIndex == 0.
        /// </summary>
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// Holds the last generated text; Save reads it back, and an empty box blocks saving.
        /// </summary>
        private readonly TextBox _out = new TextBox();

        public MainForm()
            : base("Yedəkləmə Planlayıcısı",
                   "MS SQL / PostgreSQL yedək cədvəli, rotasiya və Task Scheduler tapşırığı",
                   AboutText)
        {
            // These defaults are what PrepareShot renders when it generates the sample without
            // user input.
            _sServer.Text = @"SRV-1C\SQLEXPRESS";
            _sBase.Text = "ticaret";
            _sDir.Text = @"D:\Backup\ticaret";
            _sTime.Text = "02:00";
            _sKeep.Text = "7";
            _sMail.Text = "admin@mail.example";
            _sLogin.Text = "sa";
            _sPwd.Text = "";

            _pHost.Text = "SRV-1C";
            _pPort.Text = "5432";
            _pBase.Text = "buh";
            _pUser.Text = "postgres";
            _pDir.Text = @"D:\Backup\pg";
            _pTime.Text = "03:00";
            _pKeep.Text = "7";
            _pBin.Text = @"C:\Program Files\PostgreSQL\16\bin";

            // The SQL page must be added first because every branch elsewhere treats index 0 as MS
            // SQL.
            _tabs.TabPages.Add(BuildSql());
            _tabs.TabPages.Add(BuildPg());
            _tabs.Dock = DockStyle.Top;
            _tabs.Height = 300;
            Ky.StyleTabs(_tabs);

            FlowLayoutPanel acts = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 6)
            };
            acts.Controls.Add(Ky.Btn("Skript yarat", true,
                delegate { Generate(false); }));
            acts.Controls.Add(Ky.Btn("Tapşırıq qur (önizləmə)", false,
                delegate { Generate(true); }));
            acts.Controls.Add(Ky.Btn("Nümunə", false, delegate { PrepareShot(); }));
            acts.Controls.Add(Ky.Btn("Faylı saxla...", false, delegate { Save(); }));

            _out.Multiline = true;
            _out.ReadOnly = true;
            _out.ScrollBars = ScrollBars.Both;
            _out.WordWrap = false;
            _out.Dock = DockStyle.Fill;
            _out.Font = Ky.Mono;
            _out.BackColor = Color.White;
            _out.BorderStyle = BorderStyle.FixedSingle;

            Panel outWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
            outWrap.Controls.Add(_out);

            // WinForms lays out docked controls in reverse order of addition, so the tabs added
            // last sit at the very top, the button bar below them, and the Fill panel added first
            // takes the remaining space.
            Body.Controls.Add(outWrap);
            Body.Controls.Add(acts);
            Body.Controls.Add(_tabs);

            Status = "Parametrləri doldurun və \"Skript yarat\" düyməsini basın. " +
                     "Tətbiq bazaya toxunmur, yalnız skript hazırlayır.";
        }

        // ---------------- layout helpers ----------------
        private TableLayoutPanel Grid()
        {
            TableLayoutPanel t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(14),
                BackColor = Color.White,
                AutoScroll = true
            };
            // The label column is fixed at 180 px and the input column takes all remaining width.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        private void Row(TableLayoutPanel t, string label, Control c)
        {
            Label l = new Label
            {
                Text = label,
                AutoSize = true,
                ForeColor = Ky.Gray,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4)
            };
            c.Margin = new Padding(0, 5, 8, 4);
            // Only text boxes get a fixed width; the auth checkbox keeps its AutoSize width.
            if (c is TextBox) c.Width = 360;
            // Each call grows RowCount by one and places the label and control in the new row, so
            // rows appear in call order.
            int r = t.RowCount;
            t.RowCount = r + 1;
            t.Controls.Add(l, 0, r);
            t.Controls.Add(c, 1, r);
        }

        private TabPage BuildSql()
        {
            TabPage p = new TabPage("MS SQL Server") { BackColor = Color.White, Padding = new Padding(1) };
            TableLayoutPanel g = Grid();
            Row(g, "SQL server (instansiya):", _sServer);
            Row(g, "Baza adı:", _sBase);
            Row(g, "Yedək qovluğu:", _sDir);
            Row(g, "Vaxt (SS:DD):", _sTime);
            Row(g, "Saxlama (gün):", _sKeep);
            Row(g, "Autentifikasiya:", _sTrusted);
            Row(g, "Giriş (SQL auth):", _sLogin);
            Row(g, "Parol (SQL auth):", _sPwd);
            Row(g, "Bildiriş e-poçtu:", _sMail);
            p.Controls.Add(g);
            return p;
        }

        private TabPage BuildPg()
        {
            TabPage p = new TabPage("PostgreSQL") { BackColor = Color.White, Padding = new Padding(1) };
            TableLayoutPanel g = Grid();
            Row(g, "Host:", _pHost);
            Row(g, "Port:", _pPort);
            Row(g, "Baza adı:", _pBase);
            Row(g, "İstifadəçi:", _pUser);
            Row(g, "Yedək qovluğu:", _pDir);
            Row(g, "Vaxt (SS:DD):", _pTime);
            Row(g, "Saxlama (gün):", _pKeep);
            Row(g, "pg_dump qovluğu (bin):", _pBin);
            p.Controls.Add(g);
            return p;
        }

        // ---------------- generation ----------------
        private void Generate(bool taskOnly)
        {
            try
            {
                // Any exception from the builders is caught below and reported instead of leaving
                // stale or partial text.
                _out.Text = _tabs.SelectedIndex == 0 ? BuildSqlScript(taskOnly) : BuildPgScript(taskOnly);
                // Puts the caret at the start so the box shows the top of the new text rather than
                // the end.
                _out.Select(0, 0);
                Status = (_tabs.SelectedIndex == 0 ? "MS SQL" : "PostgreSQL") +
                    (taskOnly ? " tapşırıq əmri hazırdır (önizləmə — icra olunmur)."
                              : " yedək skripti hazırdır. Serverdə yoxlayıb tətbiq edin.");
            }
            catch (Exception ex)
            {
                Ky.Error(this, ex, "Skript yaradılmadı");
            }
        }

        private int Keep(string s)
        {
            int n;
            // Non-numeric, zero or negative input falls back to 7: "abc", "0" and "-3" all give 7,
            // while "14" gives 14.
            return (int.TryParse(s, out n) && n > 0) ? n : 7;
        }

        // SQL mətn literalı (N'...') daxilində dırnaqları ikiləşdirir
        private static string Sq(string s)
        {
            // For example O'Neil becomes O''Neil, so the value cannot close the N'...' literal
            // early.
            return s.Replace("'", "''");
        }

        // [..] identifikatoru daxilində ']' simvolunu ikiləşdirir
        private static string Br(string s)
        {
            // For example a]b becomes a]]b inside [..].
            return s.Replace("]", "]]");
        }

        private string BuildSqlScript(bool taskOnly)
        {
            string server = _sServer.Text.Trim();
            string baza = _sBase.Text.Trim();
            // A trailing backslash is removed so appending "\backup_..." yields
            // D:\Backup\ticaret\backup_ticaret.bat, not a doubled separator.
            string dir = _sDir.Text.Trim().TrimEnd('\\');
            string time = _sTime.Text.Trim();
            string mail = _sMail.Text.Trim();
            int keep = Keep(_sKeep.Text);
            // The password is wrapped in double quotes for cmd, but a double quote inside it is
            // not escaped.
            string auth = _sTrusted.Checked
                ? "-E"
                : "-U \"" + _sLogin.Text.Trim() + "\" -P \"" + _sPwd.Text + "\"";
            string bat = dir + "\\backup_" + baza + ".bat";
            string tn = "ObleRio\\Yedek_SQL_" + baza;
            // The path inside /TR is wrapped in escaped quotes so a folder with spaces stays one
            // argument. /RL HIGHEST runs the task with highest privileges, and /F replaces an
            // existing task of the same name.
            string task = "schtasks /Create /SC DAILY /ST " + time + " /TN \"" + tn +
                          "\" /TR \"\\\"" + bat + "\\\"\" /RL HIGHEST /F";

            // Preview mode returns only the create and delete commands; nothing is executed.
            if (taskOnly)
            {
                return ":: Windows Task Scheduler tapşırığı (ÖNİZLƏMƏ — bu tətbiq əmri İCRA ETMİR)\r\n" +
                       ":: Əmri serverdə Administrator cmd-də özünüz yoxlayıb işə salın:\r\n\r\n" +
                       task + "\r\n\r\n" +
                       ":: Silmək üçün:  schtasks /Delete /TN \"" + tn + "\" /F\r\n";
            }

            StringBuilder b = new StringBuilder();
            b.AppendLine("/* ===== ObleRio Yedəkləmə Planlayıcısı — MS SQL =====");
            b.AppendLine("   Baza: " + baza + "   Server: " + server);
            b.AppendLine("   Fayl: " + dir + "\\backup_" + baza + ".sql   (sqlcmd ilə icra olunur)");
            b.AppendLine("   Rotasiya: " + keep + " gündən köhnə .bak faylları silinir */");
            b.AppendLine();
            // @path keeps the trailing backslash so @file can be concatenated directly.
            b.AppendLine("DECLARE @path NVARCHAR(400) = N'" + Sq(dir) + "\\';");
            // CONVERT style 112 gives yyyymmdd and style 108 gives hh:mi:ss with the colons
            // stripped. At 02:00:05 the file is ticaret_<8-digit date>_020005.bak, which matches
            // the forfiles mask baza_*.bak used for rotation.
            b.AppendLine("DECLARE @file NVARCHAR(400) = @path + N'" + Sq(baza) +
                         "_' + CONVERT(NVARCHAR(8), GETDATE(), 112) + N'_' + " +
                         "REPLACE(CONVERT(NVARCHAR(8), GETDATE(), 108), ':', '') + N'.bak';");
            // Br protects the bracketed identifier, while Sq covers the string literals; the two
            // escape different delimiters.
            b.AppendLine("BACKUP DATABASE [" + Br(baza) + "] TO DISK = @file");
            // INIT overwrites any existing backup set in the file, and CHECKSUM writes the page
            // checksums that the VERIFYONLY step below re-checks.
            b.AppendLine("  WITH INIT, COMPRESSION, CHECKSUM, STATS = 10,");
            b.AppendLine("  NAME = N'" + Sq(baza) + " tam yedək (ObleRio)';");
            b.AppendLine("RESTORE VERIFYONLY FROM DISK = @file WITH CHECKSUM;  -- yedəyin bütövlüyünü yoxla");
            // With an empty e-mail box the whole Database Mail block is omitted.
            if (mail.Length > 0)
            {
                b.AppendLine();
                b.AppendLine("-- Bildiriş (Database Mail qurulmalıdır):");
                // EXEC takes no expression as an argument, so the body is built in a variable first.
                b.AppendLine("DECLARE @body NVARCHAR(MAX) = N'Yedək uğurla yaradıldı: ' + @file;");
                b.AppendLine("EXEC msdb.dbo.sp_send_dbmail @recipients = N'" + Sq(mail) + "',");
                b.AppendLine("  @subject = N'[" + Sq(baza) + "] yedəkləmə tamamlandı', @body = @body;");
            }
            b.AppendLine();
            b.AppendLine("/* ---------- backup_" + baza + ".bat (Task Scheduler bura işarə edir) ----------");
            b.AppendLine("@echo off");
            // -b makes sqlcmd exit with a nonzero code on SQL errors, so the errorlevel check
            // stops before rotation deletes older copies after a failed backup.
            b.AppendLine("sqlcmd -S " + server + " " + auth + " -b -i \"" + dir + "\\backup_" + baza + ".sql\"");
            b.AppendLine("if errorlevel 1 ( echo YEDEK XETASI & exit /b 1 )");
            b.AppendLine(":: " + keep + " gündən köhnə yedəkləri sil (rotasiya)");
            // /D -N selects files last modified N or more days ago, and the mask limits deletion
            // to this database's timestamped backups.
            b.AppendLine("forfiles /P \"" + dir + "\" /M " + baza + "_*.bak /D -" + keep + " /C \"cmd /c del @path\"");
            b.AppendLine("---------------------------------------------------------------- */");
            b.AppendLine();
            b.AppendLine("-- Cədvələ qoşmaq üçün (Administrator cmd):");
            b.AppendLine("-- " + task);
            return b.ToString();
        }

        private string BuildPgScript(bool taskOnly)
        {
            string host = _pHost.Text.Trim();
            string baza = _pBase.Text.Trim();
            string user = _pUser.Text.Trim();
            string dir = _pDir.Text.Trim().TrimEnd('\\');
            string port = _pPort.Text.Trim();
            string time = _pTime.Text.Trim();
            // The .bat path and task name reuse dir and baza exactly as in the SQL builder, so the
            // task always points at backup_<base>.bat in the backup folder.
            string bin = _pBin.Text.Trim().TrimEnd('\\');
            int keep = Keep(_pKeep.Text);
            string bat = dir + "\\backup_" + baza + ".bat";
            string tn = "ObleRio\\Yedek_PG_" + baza;
            string task = "schtasks /Create /SC DAILY /ST " + time + " /TN \"" + tn +
                          "\" /TR \"\\\"" + bat + "\\\"\" /RL HIGHEST /F";

            if (taskOnly)
            {
                return ":: Windows Task Scheduler tapşırığı (ÖNİZLƏMƏ — bu tətbiq əmri İCRA ETMİR)\r\n\r\n" +
                       task + "\r\n\r\n" +
                       ":: Silmək üçün:  schtasks /Delete /TN \"" + tn + "\" /F\r\n";
            }

            StringBuilder b = new StringBuilder();
            b.AppendLine(":: ===== ObleRio Yedəkləmə Planlayıcısı — PostgreSQL =====");
            b.AppendLine(":: Baza: " + baza + "   Host: " + host + ":" + port + "   İstifadəçi: " + user);
            b.AppendLine(":: Fayl: " + bat + "   Rotasiya: " + keep + " gün");
            b.AppendLine(":: QEYD: parolu pgpass.conf faylında saxlayın, skriptdə açıq yazmayın.");
            b.AppendLine();
            b.AppendLine("@echo off");
            b.AppendLine("setlocal");
            b.AppendLine("set PGBIN=" + bin);
            b.AppendLine("set OUT=" + dir);
            // Splits %date% on / . - and space and rebuilds it as the 4th, 2nd and 3rd tokens. For
            // "Tue 11 22 yyyy"-style output that gives year, month and day, but the token order
            // depends on the machine's date format.
            b.AppendLine("for /f \"tokens=1-4 delims=/.- \" %%a in (\"%date%\") do set D=%%d%%b%%c");
            // Strips colons from %time%; the next line turns the leading space of single-digit
            // hours into 0. For example " 2:00:05.12" becomes "020005.12", and T:~0,6 keeps
            // "020005".
            b.AppendLine("set T=%time::=%");
            b.AppendLine("set T=%T: =0%");
            b.AppendLine("set FILE=%OUT%\\" + baza + "_%D%_%T:~0,6%.dump");
            // -F c writes the custom archive format at compression level 6, and no password is
            // passed, so authentication comes from outside the script, as the header notes.
            b.AppendLine("\"%PGBIN%\\pg_dump.exe\" -h " + host + " -p " + port + " -U " + user +
                         " -F c -Z 6 -f \"%FILE%\" " + baza);
            b.AppendLine("if errorlevel 1 ( echo YEDEK XETASI & exit /b 1 )");
            b.AppendLine(":: " + keep + " gündən köhnə yedəkləri sil (rotasiya)");
            // Uses the same baza_*.dump prefix as FILE, so only this database's dumps rotate.
            b.AppendLine("forfiles /P \"%OUT%\" /M " + baza + "_*.dump /D -" + keep + " /C \"cmd /c del @path\"");
            b.AppendLine("echo Yedek tamamlandi: %FILE%");
            b.AppendLine("endlocal");
            b.AppendLine();
            b.AppendLine(":: Cədvələ qoşmaq üçün (Administrator cmd):");
            b.AppendLine(":: " + task);
            return b.ToString();
        }

        private void Save()
        {
            // Nothing is saved until Generate has filled the box.
            if (_out.TextLength == 0)
            {
                Ky.Info(this, "Əvvəlcə skript yaradın.");
                return;
            }
            bool sql = _tabs.SelectedIndex == 0;
            using (SaveFileDialog d = new SaveFileDialog
            {
                Filter = sql ? "SQL / Batch (*.sql;*.bat)|*.sql;*.bat|Bütün fayllar (*.*)|*.*"
                             : "Batch (*.bat)|*.bat|Bütün fayllar (*.*)|*.*",
                FileName = (sql ? "backup_sql" : "backup_pg") + ".txt" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Written as UTF-8 without a byte-order mark, so the first line of a batch or SQL
                // file starts with its own text and no extra bytes.
                File.WriteAllText(d.FileName, _out.Text, new UTF8Encoding(false));
                Status = "Saxlanıldı: " + d.FileName;
            }
        }

        protected override void PrepareShot()
        {
            // Forces the SQL tab so the sample always uses the MS SQL builder, whatever tab was
            // open.
            _tabs.SelectedIndex = 0;
            Generate(false);
            Status = "Nümunə: SRV-1C\\SQLEXPRESS → ticaret bazası, gündəlik 02:00, 7 gün rotasiya.";
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment for its UI thread and common dialogs
        /// such as SaveFileDialog.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Ky.Run(() => new MainForm());
        }
    }
}
