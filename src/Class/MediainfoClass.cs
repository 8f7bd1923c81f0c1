/*
 * Reads a media file's properties by running mediainfo.exe with -f on it and parsing its "name :
 * value" text output. The constructor runs the tool at once and blocks until it exits; the getters
 * then return the parsed strings unchanged. Each field starts as "0", which means unknown and also
 * marks the fields the parser may still fill. If the tool cannot start, or prints ten lines or
 * fewer, every value stays "0".
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace BralaNex.Class
{
    public class MediainfoClass
    {
        private string _name;
        private string _frame;
        private string _filesize;
        private string _width;
        private string _height;
        private string _scale;
        private string _fps;
        private string _playtime;

        public MediainfoClass(string filename)
        {
            _name = filename;
            _frame = "0";
            _filesize = "0";
            _width = "0";
            _height = "0";
            _scale = "0";
            _fps = "0";
            _playtime = "0";
            getInfo();
        }

        /// <summary>
        /// Returns the tool's whole standard output, or "No Info" when starting or reading it
        /// throws; getInfo treats that exact text as failure.
        /// </summary>
        private string mediainfo()
        {
            string retstr = string.Empty;

            string mediainfopath = System.Windows.Forms.Application.StartupPath + "\\Support\\mediainfo.exe";
            string arg1 = "-f ";
            arg1 += "\"" + _name + "\"";

            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(mediainfopath);
                processStartInfo.CreateNoWindow = true;
                processStartInfo.FileName = mediainfopath;
                processStartInfo.WorkingDirectory = Path.GetPathRoot(Application.StartupPath);
                processStartInfo.Arguments = arg1;
                processStartInfo.RedirectStandardOutput = true;//콘솔창과 리다이렉션
                processStartInfo.UseShellExecute = false;//쉘을 사용할것인지 그것이 문제
                Process p = new Process();
                p.StartInfo = processStartInfo;
                p.Start();
                // Reading to the end before WaitForExit keeps the tool from blocking on a full
                // output pipe.
                retstr = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Dispose();

                return retstr;
            }
            catch
            {
                retstr = "No Info";
                return retstr;
            }
        
        }

        private void getInfo()
        {
            string mediacmd = mediainfo();
            if (mediacmd != "No Info")
            {
                // Doubled carriage returns are dropped so that splitting on '\n' gives one entry
                // per line; a single '\r' left at a line end is removed later by Trim.
                mediacmd = mediacmd.Replace("\r\r", "");
                String[] splitStr = mediacmd.Split(new char[] { '\n' });
                int sLength = splitStr.Length;
               
                // Output of ten lines or fewer is treated as no information, and every field keeps
                // "0".
                if (sLength > 10)
                {
                    for (int i = 0; i < sLength; i++)
                    {
                        // Splits on the first ':' only, so a value such as a time "01:23:45" or
                        // a ratio "16:9" is kept whole.
                        String[] splitTemp = splitStr[i].Split(new char[] { ':' }, 2);
                        
                        if (splitTemp.Length > 1)
                        {
                            // TrimEnd drops the padding before the colon, so a line like "Width
                            // : 720 pixels" matches the "Width" case.
                            switch (splitTemp[0].TrimEnd())
                            {
                                // The first occurrence wins for these fields, because later
                                // sections (for example audio) repeat them, and the display aspect
                                // ratio comes first as a decimal ("1.778"), then as "16:9". Width,
                                // height, aspect ratio and frame count take the last occurrence
                                // instead.
                                case "File size":
                                    if (_filesize == "0")
                                    {
                                        _filesize = splitTemp[1].Trim();
                                    }
                                    break;
                                case "PlayTime":
                                    if (_playtime == "0")
                                    {
                                        _playtime = splitTemp[1].Trim();
                                    }
                                    break;
                                case "Width":
                                    // e.g. " 720 pixels" becomes "720"; the height is cleaned the
                                    // same way.
                                    _width = splitTemp[1].Replace(" pixels", "").Trim();
                                    break;
                                case "Height":
                                    _height = splitTemp[1].Replace(" pixels", "").Trim();
                                    break;
                                case "Aspect ratio":
                                    _scale = splitTemp[1].Trim();
                                    break;
                                case "Display aspect ratio":
                                    // Fills _scale only while it is still "0", and an "Aspect
                                    // ratio" line overwrites it whichever comes first.
                                    if (_scale == "0")
                                    {
                                        _scale = splitTemp[1].Trim();
                                    }
                                    break;
                                case "Frame rate":
                                    if (_fps == "0")
                                    {
                                        _fps = splitTemp[1].Trim();
                                    }
                                    break;
                                case "FrameCount":
                                    // The last "FrameCount" line wins, so a later section's count
                                    // replaces an earlier one.
                                    _frame = splitTemp[1].Trim();
                                    break;
                            }
                        }
 
                    }
                }
            }

        }

        public string getWidth()
        {
            return _width;
        }

        public string getHeight()
        {
            return _height;
        }

        public string getScale()
        {
            return _scale;
        }

        public string getFileSize()
        {
            return _filesize;
        }

        public string getFileName()
        {
            return _name;
        }

        public string getFrame()
        {
            return _frame;
        }

        public string getFPS()
        {
            return _fps;
        }
    }
}
