using System.Drawing;
using System.Windows.Forms;

namespace ObleRio.BackupPlanlayici
{
    // ------------------------------------------------------------------
    //  Əsas pəncərə: başlıq zolağı (ad, alt başlıq, "Haqqında"), törəmə
    //  formanın doldurduğu Body paneli və aşağıda status sətri.
    // ------------------------------------------------------------------
    public class KyForm : Form
    {
        private readonly Label _status = new Label();

        protected readonly Panel Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };

        public string Status
        {
            get { return _status.Text; }
            set { _status.Text = value; }
        }

        public KyForm(string title, string subtitle, string about)
        {
            Text = title;
            // Large enough for the 300 px tabs, the button row and a readable output box.
            Size = new Size(960, 720);
            MinimumSize = new Size(720, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(244, 246, 248);

            Panel head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
            Label t = new Label
            {
                Text = title,
                AutoSize = true,
                Location = new Point(14, 8),
                ForeColor = Ky.Dark,
                Font = new Font(Font.FontFamily, 14f, FontStyle.Bold)
            };
            Label sub = new Label { Text = subtitle, AutoSize = true, Location = new Point(16, 38), ForeColor = Ky.Gray };
            Button aboutBtn = Ky.Btn("Haqqında", false, delegate
            {
                MessageBox.Show(this, about, "Haqqında", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            head.Controls.Add(t);
            head.Controls.Add(sub);
            head.Controls.Add(aboutBtn);
            head.Layout += delegate { aboutBtn.Location = new Point(head.Width - aboutBtn.Width - 14, 16); };

            _status.Dock = DockStyle.Bottom;
            _status.Height = 26;
            _status.Padding = new Padding(10, 5, 10, 0);
            _status.ForeColor = Ky.Gray;
            _status.BackColor = Color.White;

            // Body is added first so that it docks last and fills what the header and the
            // status line leave.
            Controls.Add(Body);
            Controls.Add(_status);
            Controls.Add(head);
        }

        // The "Nümunə" button calls this; a derived window fills itself with sample output.
        protected virtual void PrepareShot()
        {
        }
    }
}
