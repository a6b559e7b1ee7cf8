/*
 * Drives the ID3 editor end to end through real forms. Each test copies silence.mp3 into a fresh
 * temp folder, writes tags with TagLib, opens frmEditID3 on that copy, then reads the file back to
 * check the result. Modal windows block the test thread inside a click or constructor, but the
 * message loop still runs timers. So whenShown pollers must be queued before the call that shows
 * the window they answer. The watchdog aborts any modal window left unanswered, and Dispose closes
 * every form and deletes the folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LanriDor;
using Xunit;

// Each job of the ID3 editor, run through a real frmMain and frmEditID3 (under Mono and Xvfb).
public class EditID3Tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and copy of the
    /// song.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string song;
    readonly frmMain main = new frmMain();
    readonly Timer watchdog = new Timer { Interval = 5000 };

    public EditID3Tests()
    {
        Directory.CreateDirectory(dir);
        song = Path.Combine(dir, "song.mp3");
        // File.Copy would throw if the target existed; the folder was just created, so it never
        // does.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "silence.mp3"), song);
        main.Show();
        // A modal window that no step answers is ended after five seconds, so a broken job fails
        // instead of hanging the run.
        watchdog.Tick += (s, e) =>
        {
            // The array is a snapshot, because ending a modal form changes OpenForms while it is
            // being walked.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) f.DialogResult = DialogResult.Abort;
        };
        watchdog.Start();
    }

    public void Dispose()
    {
        watchdog.Stop();
        // Forms are closed before the folder is deleted.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
        Directory.Delete(dir, true);
    }

    static T find<T>(Control c, string name) where T : Control
    {
        // Searches all nested controls. A missing name throws on [0], which fails the test.
        return (T)c.Controls.Find(name, true)[0];
    }

    static ToolStripItem menuItem(frmEditID3 editor, string name)
    {
        // The picture menu items are reached through bImage's context menu, by item name.
        return find<Button>(editor, "bImage").ContextMenuStrip.Items[name];
    }

    void setTags(Action<TagLib.Tag> set)
    {
        using (TagLib.File f = TagLib.File.Create(song))
        {
            set(f.Tag);
            f.Save();
        }
    }

    TagLib.Tag readTags()
    {
        // The returned tag outlives the using block; tests only read its values.
        using (TagLib.File f = TagLib.File.Create(song)) return f.Tag;
    }

    static TagLib.Picture picture(int size)
    {
        MemoryStream ms = new MemoryStream();
        // A blank PNG whose size tells pictures apart. After picture(4) and picture(8), a
        // 4-pixel-wide image proves the first was shown.
        new Bitmap(size, size).Save(ms, ImageFormat.Png);
        return new TagLib.Picture(new TagLib.ByteVector(ms.ToArray()));
    }

    frmEditID3 open()
    {
        frmEditID3 editor = new frmEditID3(main, song);
        // Shown modeless, so the test thread keeps going and can click the editor's buttons
        // directly.
        editor.Show();
        return editor;
    }

    static void fill(frmEditID3 editor, params string[] texts)
    {
        string[] boxes = { "tbTitle", "tbArtist", "tbAlbum", "tbTrackNo", "tbYear" };
        // Texts fill the boxes in order: Title, Artist, Album, Track, Year. More than five texts
        // throw.
        for (int i = 0; i < texts.Length; i++) find<TextBox>(editor, boxes[i]).Text = texts[i];
    }

    // Answers a modal window as a user would: act sees each open form until it takes one.
    static void whenShown(Func<Form, bool> act)
    {
        // Ticks every 100 ms on the message loop, so it runs while a ShowDialog started by the
        // test is blocking.
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                if (f.Visible && act(f)) { timer.Stop(); return; }
        };
        timer.Start();
    }

    // Mono's file chooser: types the file name and opens it, or cancels when file is null.
    static Func<Form, bool> chooser(string file)
    {
        return f =>
        {
            if (f.GetType().Name != "DialogForm") return false;
            // The editable combo box is where the file name is typed.
            if (file != null) f.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            // First throws if no button has the wanted text.
            f.Controls.OfType<Button>().First(b => b.Text == (file == null ? "Cancel" : "Open")).PerformClick();
            return true;
        };
    }

    // Closes a message box as OK would and hands on its caption.
    static Func<Form, bool> messageBox(Action<string> caption)
    {
        return f =>
        {
            if (f.GetType().Name != "MessageBoxForm") return false;
            caption(f.Text);
            // Closing the box ends its ShowDialog and returns control to the code that raised it.
            f.Close();
            return true;
        };
    }

    // Presses the left button on the panel at (10, 10) and moves it to (30, 25).
    static void drag(frmEditID3 editor)
    {
        Panel pan = find<Panel>(editor, "panMain");
        BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // OnMouseDown and OnMouseMove are protected on Control, so they are called through
        // reflection. The move from (10, 10) to (30, 25) is an offset of (20, 15).
        typeof(Control).GetMethod("OnMouseDown", flags).Invoke(pan, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
        typeof(Control).GetMethod("OnMouseMove", flags).Invoke(pan, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 30, 25, 0) });
    }

    [Fact]
    public void StartOpensEditorForChosenFileOwnedByMain()
    {
        Form owner = null;
        string name = null;
        // Two pollers are queued: the first answers the file chooser, the second catches the
        // editor. PerformClick returns only after both have closed.
        whenShown(chooser(song));
        whenShown(f =>
        {
            if (!(f is frmEditID3)) return false;
            owner = f.Owner;
            name = find<TextBox>(f, "tbFilename").Text;
            f.Close();
            return true;
        });
        find<Button>(main, "bOpen").PerformClick();
        Assert.Same(main, owner);
        // The name box drops the extension, so "song.mp3" shows as "song".
        Assert.EndsWith("song", name);
    }

    [Fact]
    public void ShowsTagsFirstPictureAndStringTable()
    {
        setTags(t =>
        {
            t.Title = "Morning";
            t.Performers = new[] { "Ann", "Bo" };
            t.Album = "Fields";
            t.Track = 7;
            t.Year = 1999;
            t.Pictures = new[] { picture(4), picture(8) };
        });
        string cwd = Environment.CurrentDirectory;
        // The relative name "song.mp3" resolves against the temp folder. The directory is restored
        // right after construction, so the tags must be read in the constructor.
        Environment.CurrentDirectory = dir;
        frmEditID3 editor = new frmEditID3(main, "song.mp3");
        Environment.CurrentDirectory = cwd;

        string[] boxes = { "tbFilename", "tbTitle", "tbArtist", "tbAlbum", "tbTrackNo", "tbYear" };
        // The two performers show joined as "Ann; Bo".
        Assert.Equal(new[] { "song", "Morning", "Ann; Bo", "Fields", "7", "1999" }, boxes.Select(n => find<TextBox>(editor, n).Text));
        Button image = find<Button>(editor, "bImage");
        Assert.Equal(4, image.BackgroundImage.Width);
        // The button text is empty when a picture is shown.
        Assert.Equal("", image.Text);
        string[] labels = { "lFilename", "lTitle", "lArtist", "lAlbum", "lTrack", "lYear", "bSave", "bCancel" };
        Assert.Equal(new[] { "Filename", "Title", "Artist", "Album", "Track no.", "Year", "Save", "Cancel" }, labels.Select(n => find<Control>(editor, n).Text));
        Assert.Equal("Edit ID3 Tags", editor.Text);
    }

    [Fact]
    public void NoImageTextWithoutPictureOrWithUndecodableOne()
    {
        frmEditID3 none = new frmEditID3(main, song);
        // The editor named none is built before this three-byte picture is written, so it sees no
        // picture at all.
        setTags(t => t.Pictures = new[] { new TagLib.Picture(new TagLib.ByteVector(1, 2, 3)) });
        frmEditID3 undecodable = new frmEditID3(main, song);
        Assert.Equal("No image", find<Button>(none, "bImage").Text);
        Assert.Equal("No image", find<Button>(undecodable, "bImage").Text);
    }

    [Fact]
    public void SaveWritesEditsAndCloses()
    {
        frmEditID3 editor = open();
        fill(editor, "Evening", "Cal", "Dusk", "3", "2004");
        find<Button>(editor, "bSave").PerformClick();
        TagLib.Tag t = readTags();
        // TagLib holds Track and Year as uint, hence 3u and 2004u.
        Assert.Equal(new object[] { "Evening", "Cal", "Dusk", 3u, 2004u }, new object[] { t.Title, t.JoinedPerformers, t.Album, t.Track, t.Year });
        Assert.True(editor.IsDisposed);
    }

    [Fact]
    public void SaveWithNonNumericYearReportsAndKeepsEditsOpen()
    {
        setTags(t => t.Pictures = new[] { picture(4) });
        byte[] before = File.ReadAllBytes(song);
        frmEditID3 editor = open();
        // The deletion is pending when the save fails. Unchanged bytes prove the failed save wrote
        // nothing, and the second save then writes both the edits and the deletion.
        menuItem(editor, "deleteToolStripMenuItem").PerformClick();
        fill(editor, "Evening", "Cal", "Dusk", "3", "soon");
        string caption = null;
        whenShown(messageBox(c => caption = c));
        find<Button>(editor, "bSave").PerformClick();
        Assert.Equal(main.locRM.GetString("saveerror"), caption);
        Assert.Equal(before, File.ReadAllBytes(song));
        Assert.False(editor.IsDisposed);
        fill(editor, "Evening", "Cal", "Dusk", "3", "2004");
        find<Button>(editor, "bSave").PerformClick();
        TagLib.Tag saved = readTags();
        Assert.Equal("Evening", saved.Title);
        Assert.Empty(saved.Pictures);
    }

    [Fact]
    public void ChosenPictureIsSavedAsOnlyPictureGif120()
    {
        setTags(t => t.Pictures = new[] { picture(4), picture(8) });
        string bmp = Path.Combine(dir, "new.bmp");
        new Bitmap(30, 20).Save(bmp, ImageFormat.Bmp);
        frmEditID3 editor = open();
        whenShown(chooser(bmp));
        find<Button>(editor, "bImage").PerformClick();
        find<Button>(editor, "bSave").PerformClick();
        // Single proves the chosen picture replaced both old ones. The 30×20 BMP comes back as a
        // GIF, checked by its first three bytes, scaled to 120×120.
        byte[] data = readTags().Pictures.Single().Data.Data;
        Assert.Equal("GIF", Encoding.ASCII.GetString(data, 0, 3));
        Assert.Equal(new Size(120, 120), Image.FromStream(new MemoryStream(data)).Size);
    }

    [Fact]
    public void CancelledChooserLeavesPictures()
    {
        setTags(t => t.Pictures = new[] { picture(4) });
        TagLib.ByteVector before = readTags().Pictures[0].Data;
        frmEditID3 editor = open();
        whenShown(chooser(null));
        // The change item opens the same chooser; cancelling it leaves the stored picture bytes as
        // they were after save.
        menuItem(editor, "changeToolStripMenuItem").PerformClick();
        find<Button>(editor, "bSave").PerformClick();
        Assert.Equal(before, readTags().Pictures.Single().Data);
    }

    [Fact]
    public void DeletedPictureRemovesEveryPicture()
    {
        setTags(t => t.Pictures = new[] { picture(4), picture(8) });
        frmEditID3 editor = open();
        menuItem(editor, "deleteToolStripMenuItem").PerformClick();
        Assert.Equal("No image", find<Button>(editor, "bImage").Text);
        find<Button>(editor, "bSave").PerformClick();
        // Both pictures are gone, not just the shown one.
        Assert.Empty(readTags().Pictures);
    }

    [Fact]
    public void CancelClosesAndWritesNothing()
    {
        byte[] before = File.ReadAllBytes(song);
        frmEditID3 editor = new frmEditID3(main, song);
        whenShown(f =>
        {
            // Waits until ShowDialog below has made the editor visible, then edits and cancels, so
            // ShowDialog returns Cancel.
            if (f != editor) return false;
            fill(editor, "Evening", "Cal", "Dusk", "3", "2004");
            find<Button>(editor, "bCancel").PerformClick();
            return true;
        });
        Assert.Equal(DialogResult.Cancel, editor.ShowDialog(main));
        Assert.Equal(before, File.ReadAllBytes(song));
    }

    [Fact]
    public void UnreadableFileShowsMessageAndSaveWritesNothing()
    {
        File.WriteAllText(song, "not audio");
        string caption = null;
        // Queued before the constructor, because the constructor raises the message while loading
        // the file.
        whenShown(messageBox(c => caption = c));
        frmEditID3 editor = new frmEditID3(main, song);
        Assert.Equal(main.locRM.GetString("invalidid3"), caption);
        editor.Show();
        fill(editor, "Evening", "Cal", "Dusk", "3", "2004");
        find<Button>(editor, "bSave").PerformClick();
        // Save after a failed load leaves the file's text untouched.
        Assert.Equal("not audio", File.ReadAllText(song));
    }

    [Fact]
    public void ClassicWindowsHasFixedBorderNoRegionAndNoDrag()
    {
        // Set on main before the editor is created.
        main.classicWindows = true;
        frmEditID3 editor = open();
        editor.Refresh();
        Point start = editor.Location;
        drag(editor);
        Assert.Equal(FormBorderStyle.FixedDialog, editor.FormBorderStyle);
        Assert.Null(editor.Region);
        // In classic mode the panel drag does not move the window.
        Assert.Equal(start, editor.Location);
    }

    [Fact]
    public void SkinnedWindowIsRoundedAndDraggedByPanel()
    {
        frmEditID3 editor = open();
        editor.Refresh();
        Point start = editor.Location;
        drag(editor);
        Assert.Equal(FormBorderStyle.None, editor.FormBorderStyle);
        using (Graphics g = editor.CreateGraphics())
        {
            // The corner pixel lies outside the region and the centre inside, showing the rounded
            // shape.
            Assert.False(editor.Region.IsVisible(0, 0, g));
            Assert.True(editor.Region.IsVisible(editor.Width / 2, editor.Height / 2, g));
        }
        // The window moved by exactly the drag offset of (20, 15).
        Assert.Equal(new Point(start.X + 20, start.Y + 15), editor.Location);
    }
}
