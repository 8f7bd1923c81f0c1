/*
 * Converts one video file into a .dpg through three external tools in the Support folder, run in
 * the order VideoEncoding, AudioEncoding, DpgMaker. The constructor works out every path up front:
 * the source's .smi subtitle, plus the UTF-8 subtitle copy, .m1v video, .mp2 audio and .dpg files
 * in the Temp folder under the startup path. Each later step runs only when the previous step's
 * output file exists. Every step shows its own exceptions in a message box instead of throwing.
 * The steps share the form's progress bar, setting it to 800, 900, 950 and 1000 as each one
 * finishes, and DpgMaker finally moves the .dpg into the output folder.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Management;

namespace BralaNex.Class
{
    public class EncodingClass
    {
        private string _filename;
        /// <summary>
        /// Path of the .smi next to the source file, with the same base name; this is the only
        /// place a subtitle is looked for.
        /// </summary>
        private string _smiorigin;
        private string _sminame;
        private string _videoname;
        private string _audioname;
        private string _outputname;
        private string _dpgname;
        private Form1 _form;
        /// <summary>
        /// Video bitrate passed to mencoder as vbitrate; it is fixed and does not depend on the
        /// source.
        /// </summary>
        private string _bitrate;
        /// <summary>
        /// Aspect text, either "4/3", "16/9" or a number; VideoEncoding picks the scaled height
        /// from it.
        /// </summary>
        private string _videoscale;
        private string _fps;
        private string _keyint;
        private ProgressBar _pg;
        private System.Windows.Forms.TextBox _outputtextbox;
        private System.Windows.Forms.FolderBrowserDialog _folderdialog;

        /// <summary>
        /// Picks the output frame rate and builds all file paths; the form's progress bar, output
        /// text box and folder dialog are fetched here and used by every later step.
        /// </summary>
        public EncodingClass(string filename,string videoscale,string fps ,Form1 form)
        {
            _filename = filename;
            _sminame = "";
            _videoname = "";
            _audioname = "";
            _outputname = "";
            _form = form;
            _pg = form.getProgressBar();
            _outputtextbox = form.getOutputTextBox();
            _folderdialog = form.getFolderDialog();

            _bitrate = "448";
            // Only a rate written with exactly "000" after the dot counts as whole, e.g. "30.000"
            // gives 25, "24.000" gives 15, "29.970" gives 15 and "30" with no dot gives 15, so the
            // result is always 25 or 15.
            string[] splitFps = fps.Split(new char[] { '.' });
            if (splitFps.Length > 1)
            {
                if (splitFps[1] == "000")
                {
                    int t = int.Parse(splitFps[0]);
                    if (t >= 25)
                    {
                        _fps = "25";
                    }
                    else
                    {
                        _fps = "15";
                    }
                }
                else
                {
                    _fps = "15";
                }
            }
            else
            {
                _fps = "15";
            }
            // The keyframe interval equals the frame rate, so mencoder places one keyframe per
            // second of output (every 25 or 15 frames).
            _keyint = int.Parse(_fps).ToString();
            
            _videoscale = videoscale;

            FileInfo tfile = new FileInfo(_filename);
            // When the source is missing, the video, audio, subtitle and output paths stay empty
            // strings, and _smiorigin and _dpgname stay null.
            if (tfile.Exists)
            {
                // Replace removes the extension text, e.g. "movie.avi" gives "movie"; every
                // temporary name and the output name are built from it.
                string tempname = tfile.Name.Replace(tfile.Extension, "");
                string outpath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Temp");
                // e.g. "C:\v\movie.avi" gives "C:\v\movie.smi" here, and "movie_utf.smi" in Temp
                // below.
                _smiorigin = Path.ChangeExtension(tfile.FullName, ".smi");
                _sminame = Path.Combine(outpath, tempname + "_utf.smi");
                _videoname = Path.Combine(outpath, tempname + ".m1v");
                _audioname = Path.Combine(outpath, tempname + ".mp2");
                _dpgname = Path.Combine(outpath, tempname + ".dpg");
                // The target joins the output folder text with a backslash; DpgMaker reads the
                // first two characters of that same text as the drive letter.
                _outputname = _outputtextbox.Text + "\\" + tempname + ".dpg";
            }

        }

        /// <summary>
        /// Writes the source's .smi into the Temp copy as UTF-8, matching mencoder's -utf8 option;
        /// the bool from Convert is not checked, so with no .smi the encoding goes on without a
        /// copy.
        /// </summary>
        private void smiCopy()
        {
            SmiClass sc = new SmiClass(_smiorigin,_sminame);
            sc.Convert();
        }

        /// <summary>
        /// Runs a tool hidden and blocks until it exits. Standard output is redirected and read to
        /// the end first, so a tool that writes a lot of output cannot fill the pipe and block.
        /// </summary>
        private void exe(string bat, string arg)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(bat);
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.FileName = bat;
            // Tools run with the root of the startup drive as working directory, e.g. "C:\".
            processStartInfo.WorkingDirectory = Path.GetPathRoot(Application.StartupPath);
            processStartInfo.Arguments = arg;
            processStartInfo.RedirectStandardOutput = true;//콘솔창과 리다이렉션
            processStartInfo.UseShellExecute = false;//쉘을 사용할것인지 그것이 문제
            Process p = new Process();
            p.StartInfo = processStartInfo;
            p.Start();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
        }

        /// <summary>
        /// Writes the .m1v with mencoder: MPEG-1 video without sound, subtitles burned in, scaled
        /// to 256 wide and padded to 256x192, while the progress bar follows mencoder's percent
        /// output.
        /// </summary>
        public void VideoEncoding()
        {
            try
            {
                smiCopy();

                string mencoderpath = System.Windows.Forms.Application.StartupPath + "\\Support\\mencoder.exe";
                string arg1 = "";

                arg1 += "\"" + _filename + "\" ";
                arg1 += "-o \"" + _videoname + "\" ";
                arg1 += "-sub \"" + _sminame + "\" ";
                arg1 += "-nosound -ovc lavc ";
                arg1 += "-lavcopts vcodec=mpeg1video:keyint=" + _keyint + ":vbitrate=" + _bitrate + " ";
                arg1 += "-ofps " + _fps + " ";

                // Example: "4/3", or a number up to 1.5, gives 256x192; "16/9", or a number up to
                // 2 such as "1.778", gives 256x144; a wider number such as "2.35" gives 256x112,
                // and text that doesn't parse falls back to 256x112 as well.
                if (_videoscale == "4/3")
                {
                    arg1 += "-vf scale=256:192 ";
                }
                else if (_videoscale == "16/9")
                {
                    arg1 += "-vf scale=256:144 ";
                }
                else
                {
                    try
                    {
                        float scale = float.Parse(_videoscale);

                        if (scale <= 1.5)
                        {
                            arg1 += "-vf scale=256:192 ";
                        }
                        else if (scale <= 2)
                        {
                            arg1 += "-vf scale=256:144 ";
                        }
                        else
                        {
                            arg1 += "-vf scale=256:112 ";
                        }
                    }
                    catch
                    {
                        arg1 += "-vf scale=256:112 ";
                    }
                }

                // Pads every scaled frame out to the full 256x192, so each output has the same
                // frame size whatever height was chosen above.
                arg1 += "-vf-add expand=256:192:-1:-1:1 ";
                // Subtitles are drawn with a fixed font file path and read as UTF-8, the encoding
                // SmiClass writes.
                arg1 += "-font \"C:\\WINDOWS\\Fonts\\BATANG.TTC\" -utf8 -subpos 95 -subfont-text-scale 4 -subfont-blur 2 -subfont-outline 2 ";

                
                ProcessStartInfo processStartInfo = new ProcessStartInfo(mencoderpath);
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processStartInfo.FileName = mencoderpath;
                    processStartInfo.WorkingDirectory = Path.GetPathRoot(Application.StartupPath);
                    processStartInfo.Arguments = arg1;
                    processStartInfo.RedirectStandardOutput = true;//콘솔창과 리다이렉션
                    processStartInfo.UseShellExecute = false;//쉘을 사용할것인지 그것이 문제
                    Process p = new Process();
                    p.StartInfo = processStartInfo;
                    p.Start();

                    // Lines are read while mencoder runs; once its output ends, ReadLine returns
                    // null, which the check below skips until HasExited turns true.
                    while (!p.HasExited)
                    {
                        string txt;
                        String[] splitProgress;
                        int tempvalue;
                        txt = p.StandardOutput.ReadLine();
                        if (txt != null)
                        {
                            if (txt.Length > 3)
                            {
                                if (txt.Substring(0, 3) == "Pos")
                                {
                                    splitProgress = txt.Split(new char[] { '(' });
                                    if (splitProgress.Length > 1)
                                    {
                                        // Takes the two characters after the first '(' as the
                                        // percent, e.g. "(42%)" gives 42 and a bar value of 294;
                                        // the factor 7 keeps this phase at most 693, below the 800
                                        // set when it ends.
                                        tempvalue = int.Parse(splitProgress[1].Substring(0, 2).Trim());
                                        // The bar is set on the form's thread: under Mono,
                                        // setting it from this worker thread races the form's
                                        // own painting of it.
                                        if (tempvalue < 100 && tempvalue > 0)
                                        {
                                            _pg.Invoke(new MethodInvoker(delegate { _pg.Value = (tempvalue * 7); }));
                                        }
                                        // Update and DoEvents repaint the bar and handle pending
                                        // messages even for lines that set no value.
                                        _pg.Update();
                                        Application.DoEvents();
                                    }
                                }
                            }
                        }
                    }
                    p.WaitForExit();
                    p.Dispose();

                // 800 marks the video step as done, whatever the last percent was; an exception
                // above skips it and lands in the catch.
                _pg.Invoke(new MethodInvoker(delegate { _pg.Value = 800; }));
                _pg.Update();
                Application.DoEvents();
            }
            catch (Exception e)
            {
                // Errors are shown, not rethrown; AudioEncoding guards itself by checking that the
                // .m1v exists.
                System.Windows.Forms.MessageBox.Show(e.ToString());
            }

        }

        /// <summary>
        /// Extracts the source's sound with ffmpeg as MP2 at 128 kbit/s, 32000 Hz stereo into the
        /// Temp .mp2, but only once the .m1v exists; exe blocks until ffmpeg exits.
        /// </summary>
        public void AudioEncoding()
        {
            try
            {
                FileInfo videofile = new FileInfo(_videoname);

                if (videofile.Exists)
                {
                    string ffmpegexe = System.Windows.Forms.Application.StartupPath + "\\Support\\ffmpeg.exe";
                    string arg1 = "";

                    arg1 += "-i \"" + _filename + "\" ";
                    arg1 += "-acodec mp2 -ab 128k -ar 32000 -ac 2 ";
                    arg1 += "\"" + _audioname + "\"";

                    exe(ffmpegexe, arg1);

                    _pg.Invoke(new MethodInvoker(delegate { _pg.Value = 900; }));
                    _pg.Update();
                    Application.DoEvents();
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString());
            }

        }

        /// <summary>
        /// Muxes the .m1v and .mp2 with dpgmux and deletes the temporary video, audio and subtitle
        /// files. It then moves the .dpg from Temp into the output folder if the drive has room,
        /// and otherwise asks for another folder.
        /// </summary>
        public void DpgMaker()
        {
            try
            {
                FileInfo audiofile = new FileInfo(_audioname);

                if (audiofile.Exists)
                {
                    string dpgexe = System.Windows.Forms.Application.StartupPath + "\\Support\\dpgmux.exe";
                    string arg1 = "";

                    arg1 += "\"" + _videoname + "\" ";
                    arg1 += "\"" + _audioname + "\"";

                    exe(dpgexe, arg1);

                    _pg.Invoke(new MethodInvoker(delegate { _pg.Value = 950; }));
                    _pg.Update();
                    Application.DoEvents();

                    // These three deletions happen whether or not the .dpg checked below was
                    // produced.
                    FileInfo delaudiofile = new FileInfo(_audioname);
                    FileInfo delvideofile = new FileInfo(_videoname);
                    FileInfo delsmifile = new FileInfo(_sminame);
                    // The .dpg is looked for in Temp under the same base name as the muxed inputs.
                    FileInfo dpgfile = new FileInfo(_dpgname);

                    if (delaudiofile.Exists)
                    {
                        delaudiofile.Delete();
                    }

                    if (delvideofile.Exists)
                    {
                        delvideofile.Delete();
                    }
                    
                    if (delsmifile.Exists)
                    {
                        delsmifile.Delete();
                    }

                    if (dpgfile.Exists)
                    {
                        // e.g. "D:\Videos" gives "D:", the device ID form used by WMI's
                        // Win32_LogicalDisk; FreeSpace is read from the instance fetched by Get.
                        string driveletter = _outputtextbox.Text.Substring(0, 2);
                        ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + driveletter + "\"");
                        disk.Get();
                        
                        // Moves only when the file is strictly smaller than the free space. If the
                        // user cancels the folder dialog, the .dpg file stays in Temp.
                        // A .dpg of the same name already in the folder, from an earlier run, is
                        // replaced.
                        if (dpgfile.Length < Convert.ToInt64(disk["FreeSpace"]))
                        {
                            // File.Delete does nothing when the file is absent, and MoveTo would
                            // throw if the target already existed, so the delete comes first.
                            File.Delete(_outputname);
                            dpgfile.MoveTo(_outputname);
                        }
                        else
                        {
                            // This runs on the encode thread, so the window and dialogs are used
                            // on the form's thread.
                            _form.Invoke(new MethodInvoker(delegate
                            {
                                _form.WindowState = FormWindowState.Normal;
                                System.Windows.Forms.MessageBox.Show("Not enough disk size. Select Output Folder", "Confirm");
                                if (_folderdialog.ShowDialog() == DialogResult.OK)
                                {
                                    _outputtextbox.Text = _folderdialog.SelectedPath;
                                    // The chosen folder is also written back to the text box; free
                                    // space there is not checked again before the move.
                                    File.Delete(_outputtextbox.Text + "\\" + dpgfile.Name);
                                    dpgfile.MoveTo(_outputtextbox.Text + "\\" + dpgfile.Name);
                                }
                            }));
                        }
                        disk.Dispose();
                    }

                    // 1000 marks the whole conversion done; it is set even when no .dpg was found
                    // or the folder dialog was cancelled.
                    _pg.Invoke(new MethodInvoker(delegate { _pg.Value = 1000; }));
                    _pg.Update();
                    Application.DoEvents();

                }

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString());
            }
        }

    }

}
