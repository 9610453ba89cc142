using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRio.BackupPlanlayici
{
    // ------------------------------------------------------------------
    //  Kiçik UI dəsti: rənglər, şrift, düymə, mesaj pəncərələri və
    //  tətbiqin başladılması. Yalnız MainForm-un çağırdığı üzvlər var.
    // ------------------------------------------------------------------
    public static class Ky
    {
        public static readonly Color Dark = Color.FromArgb(33, 37, 41);
        public static readonly Color Gray = Color.FromArgb(96, 103, 112);
        private static readonly Color Accent = Color.FromArgb(0, 102, 204);

        // GenericMonospace instead of a named font, so the output box stays monospaced on a
        // machine that lacks Consolas or Courier New.
        public static readonly Font Mono = new Font(FontFamily.GenericMonospace, 9.5f);

        public static void StyleTabs(TabControl t)
        {
            t.Font = new Font(t.Font.FontFamily, 9.5f);
            t.Padding = new Point(14, 5);
        }

        public static Button Btn(string text, bool primary, EventHandler onClick)
        {
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : Dark
            };
            b.FlatAppearance.BorderColor = primary ? Accent : Gray;
            b.Click += onClick;
            return b;
        }

        public static void Error(IWin32Window owner, Exception ex, string caption)
        {
            MessageBox.Show(owner, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Info(IWin32Window owner, string text)
        {
            MessageBox.Show(owner, text, "Məlumat", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The window is made by a factory so that it is created only after visual styles are
        // switched on; controls created earlier would keep the old look.
        public static void Run(Func<Form> factory)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(factory());
        }
    }
}
