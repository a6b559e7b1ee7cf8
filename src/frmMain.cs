/*
 * Starts the app on one window whose button picks a file and opens frmEditID3 on it as a modal
 * child. The editor is handed this form, and the tests show it reading classicWindows and locRM
 * from it.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace LanriDor
{
    public class frmMain : Form
    {
        private Button bOpen;
        private OpenFileDialog ofd1;

        public bool classicWindows;
        public ResourceManager locRM = new ResourceManager("LanriDor.Strings", typeof(frmMain).Assembly);

        private void InitializeComponent()
        {
            bOpen = new Button();
            ofd1 = new OpenFileDialog();
            this.SuspendLayout();
            // 
            // bOpen
            // 
            bOpen.Location = new Point(12, 12);
            bOpen.Name = "bOpen";
            bOpen.Size = new Size(160, 23);
            bOpen.TabIndex = 0;
            bOpen.UseVisualStyleBackColor = true;
            bOpen.Click += new EventHandler(bOpen_Click);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(480, 320);
            this.Controls.Add(bOpen);
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "LanriDor";
            this.ResumeLayout(false);
        }

        public frmMain()
        {
            // The controls must exist before bOpen's text can be set from the string table.
            InitializeComponent();
            // Unset or unreadable gives false, the skinned look.
            bool.TryParse(ConfigurationManager.AppSettings["classicWindows"], out classicWindows);
            bOpen.Text = locRM.GetString("openfile");
        }

        private void bOpen_Click(object sender, EventArgs e)
        {
            if (ofd1.ShowDialog() == DialogResult.OK)
            {
                // Blocks until the editor closes, and passes this form as the editor's owner. A
                // cancelled dialog opens nothing.
                new frmEditID3(this, ofd1.FileName).ShowDialog(this);
            }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new frmMain());
        }
    }
}
