/*
 * Drives the backup planner window end to end under xUnit. Each test opens a fresh MainForm, types
 * into fields, clicks buttons, then reads the read-only output box and the Status line. Find walks
 * the control tree, and Field, Click and the dialog helpers all rely on its first-match order. A
 * modal dialog blocks the click that opened it, so OnModal starts a timer beforehand; the timer
 * ticks inside the dialog's message loop and closes it. Every test disposes its own window through
 * using.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ObleRio.BackupPlanlayici.Tests
{
    // Each test opens MainForm as Program does and uses it through its controls, as a person
    // would: fields found by their row label, buttons by their text.
    public class MainFormTests
    {
        private static MainForm Open()
        {
            MainForm f = new MainForm();
            // Showing the form creates its handles and DoEvents drains pending messages, so layout
            // has run before any field is read or any button is clicked.
            f.Show();
            Application.DoEvents();
            return f;
        }

        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            // The search is depth-first in Controls order: a child is matched before its
            // descendants and before its later siblings, and the first hit wins.
            foreach (Control c in root.Controls)
            {
                T hit = c as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            // Callers dereference the result without checking, so a control that cannot be found
            // surfaces as a NullReferenceException in the test.
            return null;
        }

        private static TabControl Tabs(Form f)
        {
            // Takes the first TabControl found; tab indexes in the tests refer to that one.
            return Find<TabControl>(f, delegate { return true; });
        }

        // Both tabs have "Baza adı:" and "Yedək qovluğu:", so the label is looked up in one tab.
        private static Control Field(Form f, int tab, string label)
        {
            // Assumes each tab page's first control is the TableLayoutPanel of label/field rows;
            // the cast throws otherwise.
            TableLayoutPanel g = (TableLayoutPanel)Tabs(f).TabPages[tab].Controls[0];
            Label l = Find<Label>(g, delegate (Label x) { return x.Text == label; });
            // The field sits in column 1 of its label's row; an unknown label gives null here and
            // the row lookup fails.
            return g.GetControlFromPosition(1, g.GetRow(l));
        }

        private static string Click(Form f, string button)
        {
            // PerformClick runs the handler synchronously, so the output is already updated when
            // it is read on the next line.
            Find<Button>(f, delegate (Button b) { return b.Text == button; }).PerformClick();
            // The output box is taken to be the first read-only TextBox in the search order.
            return Find<TextBox>(f, delegate (TextBox t) { return t.ReadOnly; }).Text;
        }

        // Started before the click that opens a modal window; its Tick hands that window to act.
        private static Timer OnModal(Action<Form> act)
        {
            // The timer keeps ticking and doing nothing until a modal form is open.
            Timer t = new Timer { Interval = 100 };
            t.Tick += delegate
            {
                // OpenForms is copied first because act may close the form, which would change the
                // collection during enumeration.
                foreach (Form o in new ArrayList(Application.OpenForms))
                {
                    if (!o.Modal) continue;
                    // Stopping before act keeps a later tick from acting on the same dialog again
                    // while act is still running.
                    t.Stop();
                    act(o);
                    return;
                }
            };
            t.Start();
            return t;
        }

        // Mono keeps a message box's text in a private field of its form.
        private static string CloseMessage(Form box)
        {
            // On a runtime without this field, GetField returns null and the GetValue call throws.
            string text = (string)box.GetType()
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            Find<Button>(box, delegate (Button b) { return b.Text == "OK"; }).PerformClick();
            // The result reads "caption: text", for example "Məlumat: Əvvəlcə skript yaradın.".
            return box.Text + ": " + text;
        }

        [Fact]
        public void StartShowsTitleTabsAndDefaults()
        {
            using (MainForm f = Open())
            {
                Assert.Equal("Yedəkləmə Planlayıcısı", f.Text);
                Assert.Equal("MS SQL Server", Tabs(f).TabPages[0].Text);
                Assert.Equal("PostgreSQL", Tabs(f).TabPages[1].Text);
                // Defaults are checked before any input, looked up by their row labels in the SQL
                // and PostgreSQL tabs.
                Assert.Equal(@"SRV-1C\SQLEXPRESS", Field(f, 0, "SQL server (instansiya):").Text);
                Assert.Equal("5432", Field(f, 1, "Port:").Text);
                Assert.StartsWith("Parametrləri doldurun", f.Status);
            }
        }

        [Fact]
        public void SqlScriptBacksUpVerifiesRotatesAndSchedules()
        {
            using (MainForm f = Open())
            {
                Field(f, 0, "SQL server (instansiya):").Text = @"DB-7\INST";
                Field(f, 0, "Baza adı:").Text = "anbar";
                Field(f, 0, "Yedək qovluğu:").Text = @"E:\Yedek\anbar";
                Field(f, 0, "Vaxt (SS:DD):").Text = "23:30";
                Field(f, 0, "Saxlama (gün):").Text = "14";
                // In the asserted output, the folder gains exactly one trailing backslash in
                // @path, 23:30 goes to /ST, and 14 becomes /D -14. The name builds the anbar_*.bak
                // pattern, the .sql and .bat file names and the task name.
                string s = Click(f, "Skript yarat");
                Assert.Contains(@"DECLARE @path NVARCHAR(400) = N'E:\Yedek\anbar\';", s);
                Assert.Contains("= @path + N'anbar_' + CONVERT(NVARCHAR(8), GETDATE(), 112) + N'_' + " +
                                "REPLACE(CONVERT(NVARCHAR(8), GETDATE(), 108), ':', '') + N'.bak';", s);
                Assert.Contains("BACKUP DATABASE [anbar] TO DISK = @file", s);
                Assert.Contains("RESTORE VERIFYONLY FROM DISK = @file WITH CHECKSUM;", s);
                Assert.Contains("DECLARE @body NVARCHAR(MAX) = N'Yedək uğurla yaradıldı: ' + @file;", s);
                Assert.Contains("EXEC msdb.dbo.sp_send_dbmail @recipients = N'admin@mail.example',", s);
                Assert.Contains("[anbar] yedəkləmə tamamlandı', @body = @body;", s);
                // The auth checkbox is left unchanged, so sqlcmd uses -E; the SQL auth test below
                // covers -U and -P.
                Assert.Contains(@"sqlcmd -S DB-7\INST -E -b -i ""E:\Yedek\anbar\backup_anbar.sql""", s);
                Assert.Contains(@"forfiles /P ""E:\Yedek\anbar"" /M anbar_*.bak /D -14 /C ""cmd /c del @path""", s);
                // The scheduling command comes out commented with --, and the /TR path is wrapped
                // in escaped quotes.
                Assert.Contains(@"-- schtasks /Create /SC DAILY /ST 23:30 /TN ""ObleRio\Yedek_SQL_anbar"" " +
                                @"/TR ""\""E:\Yedek\anbar\backup_anbar.bat\"""" /RL HIGHEST /F", s);
                Assert.Equal("MS SQL yedək skripti hazırdır. Serverdə yoxlayıb tətbiq edin.", f.Status);
            }
        }

        [Fact]
        public void PgScriptDumpsRotatesAndSchedules()
        {
            using (MainForm f = Open())
            {
                // The tab must be switched first, because the script is built for the selected
                // tab.
                Tabs(f).SelectedIndex = 1;
                Field(f, 1, "Host:").Text = "pg.local";
                Field(f, 1, "Port:").Text = "6432";
                Field(f, 1, "Baza adı:").Text = "satis";
                Field(f, 1, "İstifadəçi:").Text = "yedek";
                Field(f, 1, "Yedək qovluğu:").Text = @"E:\pg";
                Field(f, 1, "Vaxt (SS:DD):").Text = "04:15";
                Field(f, 1, "Saxlama (gün):").Text = "10";
                Field(f, 1, "pg_dump qovluğu (bin):").Text = @"C:\PG\bin";
                string s = Click(f, "Skript yarat");
                // The expected lines are joined with Environment.NewLine so they match the line
                // breaks in the generated batch text.
                Assert.Contains("set PGBIN=C:\\PG\\bin" + Environment.NewLine + "set OUT=E:\\pg" + Environment.NewLine, s);
                Assert.Contains(@"set FILE=%OUT%\satis_%D%_%T:~0,6%.dump", s);
                Assert.Contains(@"""%PGBIN%\pg_dump.exe"" -h pg.local -p 6432 -U yedek -F c -Z 6 -f ""%FILE%"" satis", s);
                Assert.Contains(@"forfiles /P ""%OUT%"" /M satis_*.dump /D -10 /C ""cmd /c del @path""", s);
                // Here the schtasks line is commented with :: because it sits in a batch script.
                Assert.Contains(@":: schtasks /Create /SC DAILY /ST 04:15 /TN ""ObleRio\Yedek_PG_satis"" " +
                                @"/TR ""\""E:\pg\backup_satis.bat\"""" /RL HIGHEST /F", s);
                Assert.Equal("PostgreSQL yedək skripti hazırdır. Serverdə yoxlayıb tətbiq edin.", f.Status);
            }
        }

        [Fact]
        public void TaskPreviewShowsOnlyTheSelectedTabsCommands()
        {
            using (MainForm f = Open())
            {
                // With no edits the preview uses the defaults (ticaret at 02:00 here, buh at 03:00
                // below), and only task commands appear, so BACKUP must be absent.
                string s = Click(f, "Tapşırıq qur (önizləmə)");
                Assert.Contains(@"schtasks /Create /SC DAILY /ST 02:00 /TN ""ObleRio\Yedek_SQL_ticaret""", s);
                Assert.Contains(@":: Silmək üçün:  schtasks /Delete /TN ""ObleRio\Yedek_SQL_ticaret"" /F", s);
                Assert.DoesNotContain("BACKUP", s);

                Tabs(f).SelectedIndex = 1;
                s = Click(f, "Tapşırıq qur (önizləmə)");
                Assert.Contains(@"schtasks /Create /SC DAILY /ST 03:00 /TN ""ObleRio\Yedek_PG_buh""", s);
                Assert.Contains(@"schtasks /Delete /TN ""ObleRio\Yedek_PG_buh"" /F", s);
                Assert.DoesNotContain("pg_dump", s);
                Assert.Equal("PostgreSQL tapşırıq əmri hazırdır (önizləmə — icra olunmur).", f.Status);
            }
        }

        [Fact]
        public void SampleSwitchesToSqlTabAndFillsItsScript()
        {
            using (MainForm f = Open())
            {
                // The sample is started from the PostgreSQL tab so the test can check that it
                // switches back to tab 0.
                Tabs(f).SelectedIndex = 1;
                string s = Click(f, "Nümunə");
                Assert.Equal(0, Tabs(f).SelectedIndex);
                Assert.Contains("BACKUP DATABASE [ticaret] TO DISK = @file", s);
                Assert.Equal("Nümunə: SRV-1C\\SQLEXPRESS → ticaret bazası, gündəlik 02:00, 7 gün rotasiya.", f.Status);
            }
        }

        [Fact]
        public void SaveRefusesEmptyOutputThenWritesUtf8WithoutBom()
        {
            // A GUID file name in the temp folder keeps runs apart; the refused save must not
            // create it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
            using (MainForm f = Open())
            {
                string said = null;
                // Started inside using, the timer is disposed once the click returns.
                using (OnModal(delegate (Form box) { said = CloseMessage(box); }))
                    Click(f, "Faylı saxla...");
                Assert.Equal("Məlumat: Əvvəlcə skript yaradın.", said);
                Assert.False(File.Exists(path));

                string s = Click(f, "Skript yarat");
                using (OnModal(delegate (Form d)
                {
                    // The save dialog's file name box is found by its default text backup_sql.txt
                    // and replaced with the full path.
                    Find<ComboBox>(d, delegate (ComboBox c) { return c.Text == "backup_sql.txt"; }).Text = path;
                    Find<Button>(d, delegate (Button b) { return b.Text == "Save"; }).PerformClick();
                }))
                    Click(f, "Faylı saxla...");
                byte[] bytes = File.ReadAllBytes(path);
                File.Delete(path);
                // Encoding.UTF8.GetBytes emits no preamble, so this byte comparison checks both
                // the text and that no byte order mark was written.
                Assert.Equal(Encoding.UTF8.GetBytes(s), bytes);
                Assert.Equal("Saxlanıldı: " + path, f.Status);
            }
        }

        [Fact]
        public void AboutButtonShowsAboutText()
        {
            using (MainForm f = Open())
            {
                string said = null;
                using (OnModal(delegate (Form box) { said = CloseMessage(box); }))
                    Click(f, "Haqqında");
                // This is the About button from the header strip, showing the about text MainForm
                // passes in.
                Assert.StartsWith("Haqqında: MS SQL və PostgreSQL bazaları üçün avtomatik yedəkləmə", said);
            }
        }

        [Fact]
        public void SqlAuthPutsLoginAndPasswordEvenWhenEmpty()
        {
            using (MainForm f = Open())
            {
                // The only CheckBox is taken to be the integrated-auth switch; unchecking it turns
                // -E into -U and -P.
                Find<CheckBox>(f, delegate { return true; }).Checked = false;
                Field(f, 0, "Giriş (SQL auth):").Text = "yedekci";
                Field(f, 0, "Parol (SQL auth):").Text = "p@ss";
                Assert.Contains(@"sqlcmd -S SRV-1C\SQLEXPRESS -U ""yedekci"" -P ""p@ss"" -b", Click(f, "Skript yarat"));
                Field(f, 0, "Parol (SQL auth):").Text = "";
                // An empty password still yields -P with an empty quoted value.
                Assert.Contains(@"-U ""yedekci"" -P """" -b", Click(f, "Skript yarat"));
            }
        }

        [Fact]
        public void EmptyMailLeavesOutTheNotification()
        {
            using (MainForm f = Open())
            {
                // A whitespace-only address counts as empty.
                Field(f, 0, "Bildiriş e-poçtu:").Text = "  ";
                Assert.DoesNotContain("sp_send_dbmail", Click(f, "Skript yarat"));
            }
        }

        [Fact]
        public void KeptDaysFallBackToSevenForInvalidValues()
        {
            using (MainForm f = Open())
            {
                // Empty, non-numeric, zero and negative retention values each fall back to /D -7.
                foreach (string keep in new[] { "", "abc", "0", "-3" })
                {
                    Field(f, 0, "Saxlama (gün):").Text = keep;
                    Assert.Contains("/M ticaret_*.bak /D -7 /C", Click(f, "Skript yarat"));
                }
            }
        }

        [Fact]
        public void QuotesAndTrailingBackslashesComeOutEscapedAndSingle()
        {
            using (MainForm f = Open())
            {
                Field(f, 0, "Baza adı:").Text = "x'y]z";
                Field(f, 0, "Yedək qovluğu:").Text = @"E:\a'b\\";
                string s = Click(f, "Skript yarat");
                // A single quote is doubled inside N'...' literals, and the doubled trailing
                // backslash collapses to one in @path.
                Assert.Contains(@"DECLARE @path NVARCHAR(400) = N'E:\a''b\';", s);
                Assert.Contains("= @path + N'x''y]z_' +", s);
                // Inside brackets only ] is doubled; the quote stays single.
                Assert.Contains("BACKUP DATABASE [x'y]]z] TO DISK = @file", s);
                // forfiles gets the folder with no trailing backslash.
                Assert.Contains(@"forfiles /P ""E:\a'b"" /M", s);

                Tabs(f).SelectedIndex = 1;
                Field(f, 1, "Yedək qovluğu:").Text = @"E:\pg\";
                Field(f, 1, "pg_dump qovluğu (bin):").Text = @"C:\PG\bin\";
                s = Click(f, "Skript yarat");
                // On the PostgreSQL tab a trailing backslash is dropped from both folders.
                Assert.Contains("set PGBIN=C:\\PG\\bin" + Environment.NewLine + "set OUT=E:\\pg" + Environment.NewLine, s);
                // The task path still gets exactly one separator before backup_buh.bat.
                Assert.Contains(@"/TR ""\""E:\pg\backup_buh.bat\""""", s);
            }
        }
    }
}
