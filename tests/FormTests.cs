/*
 * Drives Form1 and its helper classes end to end through xunit. Each test gets a fresh, shown form
 * from the constructor, feeds it files by invoking its protected drop handler, presses buttons
 * with PerformClick, and pumps the message loop with Until until a condition holds. Clips come
 * from ffmpeg test sources written into one shared temp folder. Results are read from the list
 * boxes, from snapshots of the info list taken on each repaint, and from files in per-test output
 * folders. Dispose kills any leftover mencoder and waits for the encode button to come back before
 * closing, so the next test starts idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using BralaNex;
using BralaNex.Class;
using Xunit;

// Form1 keeps ouput.ini and Temp beside the exe: one class, so one test at a time.
public class FormTests : IDisposable
{
    /// <summary>
    /// Shared by every test and never emptied, so clips and subtitles from earlier runs stay there;
    /// only the folders made by OutputFolder are reset.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "bralanex-tests");
    readonly Form1 form;
    /// <summary>
    /// Each entry is the whole info_list joined with "|". With two files, a state such as
    /// "Complete|Complete" can be searched for even after later changes overwrite the rows.
    /// </summary>
    readonly List<string> rows = new List<string>();

    static FormTests()
    {
        // xunit's runner starts a timer on the thread pool as it returns. Under Mono, the first
        // timer of a process, made while the process ends, aborts the runtime: make it here.
        System.Threading.Tasks.Task.Delay(1).Wait();
    }

    public FormTests()
    {
        Directory.CreateDirectory(Dir);
        // As under a debugger on Windows: a control touched off its own thread throws.
        Control.CheckForIllegalCrossThreadCalls = true;
        // Show and DoEvents let the window be created and its pending messages handled before a
        // test looks up controls or drops files.
        form = new Form1();
        form.Show();
        Application.DoEvents();
        // Every row change goes through setInfoList's Refresh: record each state of the list.
        Get<ListBox>("info_list").Invalidated += (s, e) => rows.Add(string.Join("|", Items("info_list")));
    }

    public void Dispose()
    {
        // An encode left running by a failed test: stop it first, as closing would ask.
        foreach (Process p in Process.GetProcessesByName("mencoder"))
        {
            p.Kill();
        }
        // A test may already have closed the fixture form, as the startup test does, and then
        // nothing is left to wait for.
        if (!form.IsDisposed)
        {
            Until(() => Get<Button>("encoding_btn").Enabled, "encode did not end");
            form.Close();
        }
    }

    T Get<T>(string name) where T : Control
    {
        // Searches nested children too and takes the first match; an unknown name throws on the
        // empty array.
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
        // -y overwrites a clip left by an earlier run. The exit code is not checked, so a failed
        // ffmpeg only shows up later as a missing or unreadable file.
        Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel quiet -y " + input + " \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
        return path;
    }

    static string Clip(string name, int seconds, string rate)
    {
        // For example, Clip("drop.mpg", 1, "25") yields a one-second 640x360 test pattern at 25
        // fps with a sine tone, as MPEG-2 video and MP2 audio.
        return Ffmpeg(name, "-f lavfi -i testsrc=size=640x360:rate=" + rate + ":duration=" + seconds
            + " -f lavfi -i sine=duration=" + seconds + " -c:v mpeg2video -c:a mp2");
    }

    void Drop(params string[] files)
    {
        DataObject data = new DataObject(DataFormats.FileDrop, files);
        // OnDragDrop is protected, so reflection calls it on the form. It raises DragDrop as a
        // real drop would, with the paths under FileDrop.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
    }

    // Pumps the window until the condition holds.
    static void Until(Func<bool> done, string what, int seconds = 120)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            // Checked before each pump, so the test fails with the given message once the limit
            // passes.
            Assert.True(watch.Elapsed.TotalSeconds < seconds, what);
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    void WaitForEncode()
    {
        // An empty files_list is taken as the end of the whole batch, Fail rows included.
        Until(() => Get<ListBox>("files_list").Items.Count == 0, "encode did not finish");
    }

    static string OutputFolder(string name)
    {
        string folder = Path.Combine(Dir, name);
        if (Directory.Exists(folder))
        {
            // Cleared recursively so files from a previous run cannot satisfy or break the
            // Directory.GetFiles checks.
            Directory.Delete(folder, true);
        }
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void StartFillsTheWindowAndCloseSavesTheFolder()
    {
        // The fixture form is closed first so that its own save on close cannot overwrite the ini
        // written next.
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
        // trayIcon is private, so it is read by reflection.
        NotifyIcon tray = (NotifyIcon)typeof(Form1).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        form.WindowState = FormWindowState.Minimized;
        Until(() => tray.Visible, "no tray icon");
        Assert.False(form.ShowInTaskbar);

        // OnDoubleClick is protected; invoking it stands in for the user's double click on the
        // icon.
        typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
        Assert.False(tray.Visible);
        Assert.Equal(FormWindowState.Normal, form.WindowState);
    }

    [Fact]
    public void DroppedMediaFilesAreProbedAndOthersIgnored()
    {
        string clip = Clip("drop.mpg", 1, "25");
        // gone.avi is never created: it is still listed, with "Fail" as its info, while notes.txt
        // is not listed.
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
        // Both lists are filled directly, without a drop, with rows paired by index.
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

    [Fact]
    public void EncodeMakesADpgInTheOutputFolder()
    {
        string clip = Clip("movie.mpg", 2, "25");
        // The SAMI file sits beside the clip with the same base name and is written with a UTF-8
        // BOM.
        File.WriteAllText(Path.Combine(Dir, "movie.smi"), "<SAMI><BODY>\n<SYNC Start=0><P>안녕\n<SYNC Start=1000><P>&nbsp;\n</BODY></SAMI>\n", new UTF8Encoding(true));
        string gone = Path.Combine(Dir, "gone.avi");
        string output = OutputFolder("out");
        // A result of an earlier run is replaced.
        File.WriteAllText(Path.Combine(output, "movie.dpg"), "old");
        form.getOutputTextBox().Text = output;
        Drop(clip, gone);

        Get<Button>("encoding_btn").PerformClick();
        WaitForEncode();

        // The row texts, spelling included, are matched exactly as the form writes them.
        Assert.Contains("Vedio Encoding|Fail", rows);
        Assert.Contains("Making DPG|Fail", rows);
        // The Fail row is skipped, yet marked Complete.
        Assert.Contains("Complete|Complete", rows);
        // Only movie.dpg remains, and the earlier "old" file has been replaced. Offset 8 holds fps
        // times 256, as in the DPG0 header layout, so 25 fps reads as 6400.
        Assert.Equal(new[] { Path.Combine(output, "movie.dpg") }, Directory.GetFiles(output));
        byte[] dpg = File.ReadAllBytes(Path.Combine(output, "movie.dpg"));
        Assert.Equal("DPG0", Encoding.ASCII.GetString(dpg, 0, 4));
        Assert.Equal(25 * 256, BitConverter.ToInt32(dpg, 8));
        Assert.Empty(Directory.GetFiles(Path.Combine(Application.StartupPath, "Temp"), "movie*"));
    }

    [Fact]
    public void CancelStopsTheRunningEncode()
    {
        // Ten minutes of noise: mencoder takes seconds on it.
        string part = Ffmpeg("noise.mpg", "-f lavfi -i testsrc=size=320x180:rate=25:duration=2,noise=alls=60:allf=t -f lavfi -i sine=duration=2 -c:v mpeg2video -c:a mp2");
        // -stream_loop 300 plays the 2-second part 301 times, about 602 seconds.
        string clip = Ffmpeg("long.mpg", "-stream_loop 300 -i \"" + part + "\" -c copy");
        string output = OutputFolder("cancel");
        form.getOutputTextBox().Text = output;
        Drop(clip, Clip("after.mpg", 1, "25"));

        Get<Button>("encoding_btn").PerformClick();
        // Cancel is pressed only once mencoder exists, so it hits a running encode rather than an
        // idle form.
        Until(() => Process.GetProcessesByName("mencoder").Length > 0, "mencoder did not start");
        Get<Button>("cancel_btn").PerformClick();
        // Two seconds is enough only if cancel kills mencoder directly rather than letting it
        // finish.
        Until(() => Process.GetProcessesByName("mencoder").Length == 0, "mencoder was not killed", 2);
        WaitForEncode();

        // The file after it is left as it was.
        Assert.Contains("Cancel|640x360, 1.778, 25.000", rows);
        Assert.Empty(Directory.GetFiles(output));
        // The long clip is removed so it does not fill the shared temp folder.
        File.Delete(clip);
    }

    [Fact]
    public void A2997FpsClipIsEncodedAt15Fps()
    {
        string clip = Clip("ntsc.mpg", 1, "30000/1001");
        // The encoder is built without the form's buttons, from the clip, a fixed aspect string
        // and the probed frame rate.
        EncodingClass encoder = new EncodingClass(clip, "1.778", new MediainfoClass(clip).getFPS(), form);

        encoder.VideoEncoding();

        // A 30000/1001 source comes out of VideoEncoding at 15 fps in the m1v written to Temp.
        Assert.Equal("15.000", new MediainfoClass(Path.Combine(Application.StartupPath, "Temp", "ntsc.m1v")).getFPS());
    }

    [Fact]
    public void SmiIsCopiedAsUtf8WithBom()
    {
        string plain = Path.Combine(Dir, "plain.smi");
        string wide = Path.Combine(Dir, "wide.smi");
        string copy = Path.Combine(Dir, "copy.smi");
        File.WriteAllText(plain, "<P>자막</P>", new UTF8Encoding(false));
        File.WriteAllText(wide, "<P>자막</P>", Encoding.Unicode);

        foreach (string smi in new[] { plain, wide })
        {
            // UTF-8 without a BOM and UTF-16 input both come out as UTF-8 starting with EF BB BF.
            Assert.True(new SmiClass(smi, copy).Convert());
            byte[] bytes = File.ReadAllBytes(copy);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            Assert.Equal("<P>자막</P>", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }
        // A missing source makes Convert return false.
        Assert.False(new SmiClass(Path.Combine(Dir, "none.smi"), copy).Convert());
    }
}
