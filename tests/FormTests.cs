using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BralaNex;
using Xunit;

// Form1 keeps ouput.ini and Temp beside the exe: one class, so one test at a time.
public class FormTests : IDisposable
{
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "bralanex-tests");
    readonly Form1 form;

    public FormTests()
    {
        Directory.CreateDirectory(Dir);
        form = new Form1();
        form.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        if (!form.IsDisposed)
        {
            form.Close();
        }
    }

    T Get<T>(string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    List<string> Items(string list)
    {
        List<string> items = new List<string>();
        foreach (object item in Get<ListBox>(list).Items)
        {
            items.Add(item.ToString());
        }
        return items;
    }

    static string Ffmpeg(string name, string input)
    {
        string path = Path.Combine(Dir, name);
        Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel quiet -y " + input + " \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
        return path;
    }

    static string Clip(string name, int seconds, string rate)
    {
        return Ffmpeg(name, "-f lavfi -i testsrc=size=640x360:rate=" + rate + ":duration=" + seconds
            + " -f lavfi -i sine=duration=" + seconds + " -c:v mpeg2video -c:a mp2");
    }

    void Drop(params string[] files)
    {
        DataObject data = new DataObject(DataFormats.FileDrop, files);
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
    }

    // Pumps the window until the condition holds.
    static void Until(Func<bool> done, string what)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 120, what);
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    [Fact]
    public void StartFillsTheWindowAndCloseSavesTheFolder()
    {
        form.Close();
        string ini = Path.Combine(Application.StartupPath, "ouput.ini");
        File.WriteAllText(ini, "/tmp/dpg");

        Form1 started = new Form1();
        started.Show();
        Application.DoEvents();
        Assert.Contains("Vellara DPG Encoder", started.Controls.Find("about_txt", true)[0].Text);
        Assert.Equal("/tmp/dpg", started.getOutputTextBox().Text);
        Assert.True(Directory.Exists(Path.Combine(Application.StartupPath, "Temp")));

        started.getOutputTextBox().Text = "/tmp/dpg2";
        started.Close();
        Assert.Equal("/tmp/dpg2", File.ReadAllText(ini));
        Assert.False(Directory.Exists(Path.Combine(Application.StartupPath, "Temp")));
    }

    [Fact]
    public void MinimizeGoesToTheTrayAndDoubleClickRestores()
    {
        NotifyIcon tray = (NotifyIcon)typeof(Form1).GetField("treiIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        form.WindowState = FormWindowState.Minimized;
        Until(() => tray.Visible, "no tray icon");
        Assert.False(form.ShowInTaskbar);

        typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
        Assert.False(tray.Visible);
        Assert.Equal(FormWindowState.Normal, form.WindowState);
    }

    [Fact]
    public void DroppedMediaFilesAreProbedAndOthersIgnored()
    {
        string clip = Clip("drop.mpg", 1, "25");
        string gone = Path.Combine(Dir, "gone.avi");
        string text = Path.Combine(Dir, "notes.txt");
        File.WriteAllText(text, "text");

        Drop(clip, gone, text);

        Assert.Equal(new[] { clip, gone }, Items("files_list"));
        Assert.Equal(new[] { "640x360, 1.778, 25.000", "Fail" }, Items("info_list"));
    }

    [Fact]
    public void EraseRemovesTheSelectedRowsFromBothLists()
    {
        ListBox files = Get<ListBox>("files_list");
        ListBox info = Get<ListBox>("info_list");
        for (int i = 0; i < 4; i++)
        {
            files.Items.Add("file" + i);
            info.Items.Add("info" + i);
        }
        files.SetSelected(1, true);
        files.SetSelected(3, true);

        Get<Button>("clear_btn").PerformClick();

        Assert.Equal(new[] { "file0", "file2" }, Items("files_list"));
        Assert.Equal(new[] { "info0", "info2" }, Items("info_list"));
    }
}
