/*
 * Loads an audio file's tags through TagLib and shows the title, album, performers, year, track
 * and first embedded picture, then writes the edits back when Save is clicked. The constructor
 * builds the controls, applies localized strings from frm.locRM, opens the file and then fills the
 * fields through showTags. A picture change is staged in savedImg and updateImage, and only
 * saveID3Tag writes it to the file. When frm.classicWindows is false and the open succeeds, the
 * form is borderless, is clipped to a rounded region on each paint, and is dragged by its panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace LanriDor
{
    public class frmEditID3 : Form
    {
        private IContainer components;
        private Panel panMain;
        private OpenFileDialog ofd1;
        private TextBox tbTrackNo;
        private TextBox tbAlbum;
        private TextBox tbArtist;
        private TextBox tbTitle;
        private TextBox tbFilename;
        private TextBox tbYear;
        private Button bImage;
        private Button bCancel;
        private Button bSave;
        private ContextMenuStrip cms1;
        private ToolStripMenuItem deleteToolStripMenuItem;
        private ToolStripMenuItem changeToolStripMenuItem;
        private Label lYear;
        private Label lTrack;
        private Label lAlbum;
        private Label lArtist;
        private Label lTitle;
        private Label lFilename;

        frmMain frm;
        /// <summary>
        /// Screen position of the last drag step. While it is still (0,0) no drag has started, so
        /// MouseMove does nothing.
        /// </summary>
        Point locStart;
        TagLib.File tagFile;
        /// <summary>
        /// Set by any picture change or delete. It tells saveID3Tag to replace the file's pictures,
        /// and it is cleared only after a successful save.
        /// </summary>
        bool updateImage;
        /// <summary>
        /// When this is null and updateImage is set, saving removes every picture from the tag.
        /// </summary>
        Bitmap savedImg;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmEditID3));
            panMain = new Panel();
            lYear = new Label();
            lTrack = new Label();
            lAlbum = new Label();
            lArtist = new Label();
            lTitle = new Label();
            lFilename = new Label();
            bCancel = new Button();
            bSave = new Button();
            bImage = new Button();
            cms1 = new ContextMenuStrip(components);
            deleteToolStripMenuItem = new ToolStripMenuItem();
            changeToolStripMenuItem = new ToolStripMenuItem();
            tbYear = new TextBox();
            tbTrackNo = new TextBox();
            tbAlbum = new TextBox();
            tbArtist = new TextBox();
            tbTitle = new TextBox();
            tbFilename = new TextBox();
            ofd1 = new OpenFileDialog();
            panMain.SuspendLayout();
            cms1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panMain
            // 
            panMain.BackgroundImage = (Image)resources.GetObject("panMain.BackgroundImage");
            panMain.BackgroundImageLayout = ImageLayout.Stretch;
            panMain.Controls.Add(lYear);
            panMain.Controls.Add(lTrack);
            panMain.Controls.Add(lAlbum);
            panMain.Controls.Add(lArtist);
            panMain.Controls.Add(lTitle);
            panMain.Controls.Add(lFilename);
            panMain.Controls.Add(bCancel);
            panMain.Controls.Add(bSave);
            panMain.Controls.Add(bImage);
            panMain.Controls.Add(tbYear);
            panMain.Controls.Add(tbTrackNo);
            panMain.Controls.Add(tbAlbum);
            panMain.Controls.Add(tbArtist);
            panMain.Controls.Add(tbTitle);
            panMain.Controls.Add(tbFilename);
            panMain.Dock = DockStyle.Fill;
            panMain.Location = new Point(0, 0);
            panMain.Name = "panMain";
            panMain.Size = new Size(392, 266);
            panMain.TabIndex = 0;
            panMain.MouseDown += new MouseEventHandler(panMain_MouseDown);
            panMain.MouseMove += new MouseEventHandler(panMain_MouseMove);
            // 
            // lYear
            // 
            lYear.AutoSize = true;
            lYear.BackColor = Color.FromArgb(254, 252, 204);
            lYear.Location = new Point(18, 183);
            lYear.Name = "lYear";
            lYear.Size = new Size(29, 13);
            lYear.TabIndex = 14;
            lYear.Text = "Year";
            // 
            // lTrack
            // 
            lTrack.AutoSize = true;
            lTrack.BackColor = Color.FromArgb(254, 252, 204);
            lTrack.Location = new Point(18, 157);
            lTrack.Name = "lTrack";
            lTrack.Size = new Size(53, 13);
            lTrack.TabIndex = 13;
            lTrack.Text = "Track no.";
            // 
            // lAlbum
            // 
            lAlbum.AutoSize = true;
            lAlbum.BackColor = Color.FromArgb(254, 252, 204);
            lAlbum.Location = new Point(18, 131);
            lAlbum.Name = "lAlbum";
            lAlbum.Size = new Size(36, 13);
            lAlbum.TabIndex = 12;
            lAlbum.Text = "Album";
            // 
            // lArtist
            // 
            lArtist.AutoSize = true;
            lArtist.BackColor = Color.FromArgb(254, 252, 204);
            lArtist.Location = new Point(18, 105);
            lArtist.Name = "lArtist";
            lArtist.Size = new Size(30, 13);
            lArtist.TabIndex = 11;
            lArtist.Text = "Artist";
            // 
            // lTitle
            // 
            lTitle.AutoSize = true;
            lTitle.BackColor = Color.FromArgb(254, 252, 204);
            lTitle.Location = new Point(18, 79);
            lTitle.Name = "lTitle";
            lTitle.Size = new Size(27, 13);
            lTitle.TabIndex = 10;
            lTitle.Text = "Title";
            // 
            // lFilename
            // 
            lFilename.AutoSize = true;
            lFilename.BackColor = Color.FromArgb(254, 252, 204);
            lFilename.Location = new Point(18, 53);
            lFilename.Name = "lFilename";
            lFilename.Size = new Size(49, 13);
            lFilename.TabIndex = 9;
            lFilename.Text = "Filename";
            // 
            // bCancel
            // 
            bCancel.DialogResult = DialogResult.Cancel;
            bCancel.Location = new Point(218, 225);
            bCancel.Name = "bCancel";
            bCancel.Size = new Size(75, 23);
            bCancel.TabIndex = 8;
            bCancel.Text = "Cancel";
            bCancel.UseVisualStyleBackColor = true;
            // 
            // bSave
            // 
            bSave.Location = new Point(299, 225);
            bSave.Name = "bSave";
            bSave.Size = new Size(75, 23);
            bSave.TabIndex = 7;
            bSave.Text = "Save";
            bSave.UseVisualStyleBackColor = true;
            bSave.Click += new EventHandler(bSave_Click);
            // 
            // bImage
            // 
            bImage.BackgroundImageLayout = ImageLayout.Stretch;
            bImage.ContextMenuStrip = cms1;
            bImage.Location = new Point(279, 73);
            bImage.Name = "bImage";
            bImage.Size = new Size(95, 100);
            bImage.TabIndex = 6;
            bImage.UseVisualStyleBackColor = true;
            bImage.Click += new EventHandler(bImage_Click);
            // 
            // cms1
            // 
            cms1.Items.AddRange(new ToolStripItem[] {
                deleteToolStripMenuItem,
                changeToolStripMenuItem});
            cms1.Name = "cms1";
            cms1.Size = new Size(143, 48);
            // 
            // deleteToolStripMenuItem
            // 
            deleteToolStripMenuItem.Image = (Image)resources.GetObject("deleteToolStripMenuItem.Image");
            deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            deleteToolStripMenuItem.Size = new Size(142, 22);
            deleteToolStripMenuItem.Text = "Delete image";
            deleteToolStripMenuItem.Click += new EventHandler(deleteToolStripMenuItem_Click);
            // 
            // changeToolStripMenuItem
            // 
            changeToolStripMenuItem.Image = (Image)resources.GetObject("changeToolStripMenuItem.Image");
            changeToolStripMenuItem.Name = "changeToolStripMenuItem";
            changeToolStripMenuItem.Size = new Size(142, 22);
            changeToolStripMenuItem.Text = "Change image";
            changeToolStripMenuItem.Click += new EventHandler(changeToolStripMenuItem_Click);
            // 
            // tbYear
            // 
            tbYear.Location = new Point(73, 180);
            tbYear.Name = "tbYear";
            tbYear.Size = new Size(191, 20);
            tbYear.TabIndex = 5;
            // 
            // tbTrackNo
            // 
            tbTrackNo.Location = new Point(73, 154);
            tbTrackNo.Name = "tbTrackNo";
            tbTrackNo.Size = new Size(191, 20);
            tbTrackNo.TabIndex = 4;
            // 
            // tbAlbum
            // 
            tbAlbum.Location = new Point(73, 128);
            tbAlbum.Name = "tbAlbum";
            tbAlbum.Size = new Size(191, 20);
            tbAlbum.TabIndex = 3;
            // 
            // tbArtist
            // 
            tbArtist.Location = new Point(73, 102);
            tbArtist.Name = "tbArtist";
            tbArtist.Size = new Size(191, 20);
            tbArtist.TabIndex = 2;
            // 
            // tbTitle
            // 
            tbTitle.Location = new Point(73, 76);
            tbTitle.Name = "tbTitle";
            tbTitle.Size = new Size(191, 20);
            tbTitle.TabIndex = 1;
            // 
            // tbFilename
            // 
            tbFilename.Location = new Point(73, 50);
            tbFilename.Name = "tbFilename";
            tbFilename.ReadOnly = true;
            tbFilename.Size = new Size(191, 20);
            tbFilename.TabIndex = 0;
            // 
            // frmEditID3
            // 
            this.AcceptButton = bSave;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.CancelButton = bCancel;
            this.ClientSize = new Size(392, 266);
            this.Controls.Add(panMain);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "frmEditID3";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Edit ID3 Tags";
            this.Paint += new PaintEventHandler(frmEditID3_Paint);
            panMain.ResumeLayout(false);
            panMain.PerformLayout();
            cms1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public frmEditID3(frmMain f, string s)
        {
            InitializeComponent();
            frm = f;
            initResources();

            try
            {
                // If the file can't be read, the catch only shows a message. tagFile then stays
                // null, the fields stay empty, and Save returns true without writing anything.
                tagFile = TagLib.File.Create(s);
                if (frm.classicWindows)
                {
                    this.FormBorderStyle = FormBorderStyle.FixedDialog;
                }
                else
                {
                    this.FormBorderStyle = FormBorderStyle.None;
                }
                showTags();

            }
            catch
            {
                MessageBox.Show(frm.locRM.GetString("id3error"), frm.locRM.GetString("invalidid3"), MessageBoxButtons.OK);
            }

        }

        void initResources()
        {
            this.Text = frm.locRM.GetString("id3caption");
            bCancel.Text = frm.locRM.GetString("cancel");
            bSave.Text = frm.locRM.GetString("save");
            lFilename.Text = frm.locRM.GetString("filename");
            lTitle.Text = frm.locRM.GetString("title");
            lArtist.Text = frm.locRM.GetString("artist");
            lAlbum.Text = frm.locRM.GetString("album");
            lTrack.Text = frm.locRM.GetString("track");
            lYear.Text = frm.locRM.GetString("year");
        }


        private void frmEditID3_Paint(object sender, PaintEventArgs e)
        {
            if (frm.classicWindows)
            {
                this.Region = null;
            }
            else
            {
                Region oldRegion = this.Region;
                // The corner radius is the form height divided by 11 with integer division, so a
                // borderless height of 266 gives 24. The region is rebuilt on each paint, and the
                // old one is disposed only after its replacement is set.
                using (GraphicsPath path = cButtonLib.myPath.RoundedRectangle(this.ClientRectangle, this.Height / 11, 1))
                {
                    this.Region = new Region(path);
                }
                if (oldRegion != null)
                {
                    oldRegion.Dispose();
                }
            }
        }

        private void panMain_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !frm.classicWindows)
            {
                // Screen coordinates are used because the panel moves with the form, so client
                // coordinates would not show the movement.
                locStart = panMain.PointToScreen(e.Location);
            }
        }

        private void panMain_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !frm.classicWindows && locStart != new Point(0, 0))
            {
                Point newLocation = panMain.PointToScreen(e.Location);
                // The form moves by the pointer's screen delta. A step from (500,300) to (510,295)
                // moves it 10 right and 5 up.
                this.Left += (newLocation.X - locStart.X);
                this.Top += (newLocation.Y - locStart.Y);

                locStart = newLocation;
            }
        }

        private void showTags()
        {

            tbTitle.Text = tagFile.Tag.Title;
            tbAlbum.Text = tagFile.Tag.Album;
            tbArtist.Text = tagFile.Tag.JoinedPerformers;
            // TagLib reports an unset year or track as 0, so such a field shows "0".
            tbYear.Text = tagFile.Tag.Year.ToString();
            tbTrackNo.Text = tagFile.Tag.Track.ToString();
            string fullName = tagFile.Name;
            // Keeps the text after the last backslash and drops the last four characters. For
            // "C:\Music\song.mp3" the index is 8 and the length is 17, so the start is 9, the
            // length is 17-8-5=4, and the result is "song".
            tbFilename.Text = fullName.Substring(fullName.LastIndexOf('\\') + 1, fullName.Length - fullName.LastIndexOf('\\')-5);

            bImage.BackgroundImage = null;
            if (tagFile.Tag.Pictures.Length > 0)
            {
                // Only the first picture is shown. BAToImage returns null for undecodable data,
                // which leaves the no-image text in place.
                bImage.BackgroundImage = BAToImage(tagFile.Tag.Pictures[0].Data.Data);
            }
            imageText();

        }

        void imageText()
        {
            if (bImage.BackgroundImage == null)
            {
                bImage.Text = (frm.locRM.GetString("noimage"));
            }
            else
            {
                bImage.Text = "";
            }
        }

        private void bSave_Click(object sender, EventArgs e)
        {
            if (saveID3Tag())
            {
                this.Close();
            }
        }
  

        /// <summary>
        /// Returns true when the tag was written or there was no file to write to. It returns false
        /// after a failure so the caller keeps the form open.
        /// </summary>
        private bool saveID3Tag()
        {
            string[] incomingArtist = new string[1];
            // All of the artist text becomes a single performer, so a value shown joined as "A; B"
            // is saved as one entry.
            incomingArtist[0] = tbArtist.Text;
            if (tagFile != null)
            {
                try
                {
                    tagFile.Tag.Title = tbTitle.Text;
                    tagFile.Tag.Album = tbAlbum.Text;
                    tagFile.Tag.Performers = incomingArtist;
                    // Convert.ToUInt16 throws on blank, non-numeric or out-of-range text. The
                    // catch then skips Save, so nothing is written to disk.
                    tagFile.Tag.Year = Convert.ToUInt16(tbYear.Text);
                    tagFile.Tag.Track = Convert.ToUInt16(tbTrackNo.Text);
                    if (updateImage)
                    {
                        if (savedImg == null)
                        {
                            tagFile.Tag.Pictures = null;
                        }
                        else
                        {
                            TagLib.Picture[] imgArray = new TagLib.Picture[1];
                            // The staged bitmap is stored as GIF bytes produced by imageToBA.
                            imgArray[0] = new TagLib.Picture(imageToBA(savedImg));
                            tagFile.Tag.Pictures = imgArray;
                        }
                    }
                    tagFile.Save();

                }
                catch (Exception ex)
                {
                    // The dialog stays open with the edits and any pending image change.
                    MessageBox.Show(ex.Message, frm.locRM.GetString("saveerror"), MessageBoxButtons.OK);
                    return false;
                }
            }
            // Clearing this only after success means a failed save leaves the image change pending
            // for the next attempt.
            updateImage = false;
            return true;
        }


        private byte[] imageToBA(Image imageIn)
        {
            MemoryStream ms = new MemoryStream();
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
            return ms.ToArray();
            
        }

        private Image BAToImage(byte[] byteArrayIn)
        {
            Image returnImage = null;
            try
            {
                // GDI+ needs the source stream to stay open for the image's lifetime, so the
                // stream is left open here.
                MemoryStream ms = new MemoryStream(byteArrayIn);
                returnImage = Image.FromStream(ms);
            }
            catch { }
            return returnImage;
        }

        

        private void bCancel_Click(object sender, EventArgs e)
        {

        }

        private void bImage_Click(object sender, EventArgs e)
        {
            changeImage();
        }

        void changeImage()
        {
            ofd1.DefaultExt = "jpg";
            ofd1.Filter = String.Format("{0} (*.bmp, *.jpg, *.gif)|*.bmp;*.jpg;*.gif", frm.locRM.GetString("imagefiles"));
            DialogResult dr = ofd1.ShowDialog();
            if (dr == DialogResult.OK)
            {
                Image newImage = Image.FromFile(ofd1.FileName);
                // Every chosen image is stretched to 120x120, whatever its aspect ratio.
                Bitmap scaledImage = new Bitmap(newImage, 120, 120);
                newImage.Dispose();
                bImage.BackgroundImage = scaledImage;
                // The clone keeps the bitmap that will be saved separate from the one the button
                // displays.
                savedImg = scaledImage.Clone() as Bitmap;
                updateImage = true;
            }
            // This also runs when the dialog is cancelled, which refreshes the no-image text
            // either way.
            imageText();
        }

        private void changeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            changeImage();
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only the staged state changes here. The tag keeps its pictures until Save succeeds.
            bImage.BackgroundImage = null;
            savedImg = null;
            updateImage = true;
            imageText();
        }
    }
}
