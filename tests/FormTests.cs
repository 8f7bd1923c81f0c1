using System;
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
}
