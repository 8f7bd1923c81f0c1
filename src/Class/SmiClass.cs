/*
 * Re-encodes an SMI subtitle file to UTF-8: Convert reads the whole source as text and writes it
 * to the output path, replacing any existing file. The source is decoded with the system's default
 * ANSI code page unless it starts with a byte order mark, which then decides the encoding.
 */
using System;
using System.Text;
using System.IO;

namespace BralaNex.Class
{
    public class SmiClass
    {
        private string _smifile;
        private string _outfile;

        public SmiClass(string smifile,string outfile)
        {
            _smifile = smifile;
            _outfile = outfile;
        }

        public bool Convert()
        {
            try
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(_smifile, Encoding.Default, true))
                {
                    string smiString = reader.ReadToEnd();
                    // Encoding.UTF8 writes a byte order mark at the start of the output.
                    StreamWriter sw = new StreamWriter(_outfile, false, Encoding.UTF8);
                    sw.Write(smiString);
                    sw.Close();
                    reader.Close();
                }
                return true;
            }
            catch 
            {
                // Any exception, such as a missing source file, gives false without a message.
                return false;
            }
        }
    }
}
