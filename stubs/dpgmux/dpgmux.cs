// Stand-in for dpgmux, which no package serves: dpgmux "<video>.m1v" "<audio>.mp2" writes
// "<video>.dpg" beside its inputs, a DPG0 file of a 36-byte header, the MP2 audio, then the
// MPEG-1 video.
using System;
using System.IO;

class DpgMux
{
    // MPEG-1 frame-rate codes, with libavcodec's unofficial 9 to 13.
    static readonly double[] FrameRates = { 0, 24000 / 1001.0, 24, 25, 30000 / 1001.0, 30, 50, 60000 / 1001.0, 60, 15, 5, 10, 12, 15 };

    // MPEG audio sample rates by version bits (2.5, reserved, 2, 1) and rate index.
    static readonly int[,] SampleRates = { { 11025, 12000, 8000 }, { 0, 0, 0 }, { 22050, 24000, 16000 }, { 44100, 48000, 32000 } };

    static int Main(string[] args)
    {
        byte[] video = File.ReadAllBytes(args[0]);
        byte[] audio = File.ReadAllBytes(args[1]);

        int frames = 0;
        double fps = 0;
        for (int i = 0; i + 7 < video.Length; i++)
        {
            if (video[i] == 0 && video[i + 1] == 0 && video[i + 2] == 1)
            {
                if (video[i + 3] == 0)
                {
                    frames++;
                }
                else if (video[i + 3] == 0xB3 && fps == 0)
                {
                    fps = FrameRates[video[i + 7] & 0x0F];
                }
            }
        }

        int rate = 0;
        for (int i = 0; i + 2 < audio.Length; i++)
        {
            if (audio[i] == 0xFF && (audio[i + 1] & 0xE0) == 0xE0)
            {
                rate = SampleRates[(audio[i + 1] >> 3) & 3, (audio[i + 2] >> 2) & 3];
                break;
            }
        }

        using (BinaryWriter writer = new BinaryWriter(File.Create(Path.ChangeExtension(args[0], ".dpg"))))
        {
            writer.Write(new byte[] { (byte)'D', (byte)'P', (byte)'G', (byte)'0' });
            writer.Write(frames);
            writer.Write((int)Math.Round(fps * 256));
            writer.Write(rate);
            writer.Write(0);
            writer.Write(36);
            writer.Write(audio.Length);
            writer.Write(36 + audio.Length);
            writer.Write(video.Length);
            writer.Write(audio);
            writer.Write(video);
        }
        return 0;
    }
}
