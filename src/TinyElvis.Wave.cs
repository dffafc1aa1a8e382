/*
 * Joins PCM WAV fragments into one in-memory RIFF/WAVE stream and measures how long it plays.
 * BuildCombinedWave passes each file to ReadPcmWave, which walks the RIFF chunk list and returns
 * the raw fmt and data payloads. The first fmt payload becomes the reference that every later one
 * must equal byte for byte. The data payloads are appended in file order under a freshly written
 * header. GetWaveDuration reparses such a stream and divides the data size by the byte rate,
 * leaving the caller's stream position unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace TinyElvis.R1;

public partial class MainWindow
{
    // Concatenates the data chunks of matching PCM WAV files into one continuous WAV stream.
    // This removes the small stitch gaps caused by chaining independent SoundPlayer playbacks.
    private static MemoryStream BuildCombinedWave(IEnumerable<string> files)
    {
        // Stays null until the first file is read, which also makes it the check for an empty
        // input.
        byte[]? fmt = null;
        using MemoryStream data = new();

        foreach (string file in files)
        {
            var chunks = ReadPcmWave(file);
            // Comparing the whole payload means any extra bytes after the 16 standard fmt bytes
            // must also match.
            if (fmt is null)
                fmt = chunks.Fmt;
            else if (!fmt.AsSpan().SequenceEqual(chunks.Fmt))
                throw new InvalidDataException("WAV format mismatch: " + Path.GetFileName(file));

            data.Write(chunks.Data, 0, chunks.Data.Length);
        }

        if (fmt is null)
            throw new InvalidDataException("No WAV fragments were supplied.");

        // The caller owns and disposes this stream, so the writer is told to leave it open.
        MemoryStream output = new();
        using BinaryWriter writer = new(output, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is 4 for "WAVE", plus the fmt chunk's 8-byte header and payload, plus the
        // data chunk's header and payload; with a 16-byte fmt and 7 data bytes that is 4 + 24 + 15
        // = 43, and the checked cast throws OverflowException past int.MaxValue.
        writer.Write(4 + (8 + fmt.Length) + (8 + checked((int)data.Length)));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        writer.Write(fmt.Length);
        writer.Write(fmt);
        // RIFF chunks start on even offsets, so an odd payload is followed by one zero byte that
        // its size field does not count.
        if ((fmt.Length & 1) != 0)
            writer.Write((byte)0);

        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(checked((int)data.Length));
        // The writes left the position at the end, so the stream is rewound for CopyTo to copy all
        // of it.
        data.Position = 0;
        data.CopyTo(output);
        if ((data.Length & 1) != 0)
            writer.Write((byte)0);

        // Rewound so that playback and GetWaveDuration read from the header.
        output.Position = 0;
        return output;
   }

   private static (byte[] Fmt, byte[] Data) ReadPcmWave(string file)
   {
        using FileStream fs = File.OpenRead(file);
        using BinaryReader reader = new(fs, System.Text.Encoding.ASCII, leaveOpen: true);

        if (new string(reader.ReadChars(4)) != "RIFF")
            throw new InvalidDataException("Not a RIFF WAV: " + Path.GetFileName(file));

        // The stored RIFF size is ignored; the loop below is bounded by the real file length
        // instead.
        reader.ReadUInt32();

        if (new string(reader.ReadChars(4)) != "WAVE")
            throw new InvalidDataException("Not a WAVE file: " + Path.GetFileName(file));

        byte[]? foundFmt = null;
        byte[]? foundData = null;
        // Stops once fewer than 8 bytes remain for a chunk header, so short trailing bytes are
        // ignored.
        while (fs.Position + 8 <= fs.Length)
        {
            string id = new string(reader.ReadChars(4));
            // Rejects a chunk that runs past the end of the file.
            int size = checked((int)reader.ReadUInt32());
            if (size < 0 || fs.Position + size > fs.Length)
                throw new InvalidDataException("Invalid WAV chunk in " + Path.GetFileName(file));

            byte[] payload = reader.ReadBytes(size);
            // Skips the pad byte after an odd chunk, but tolerates it being absent at the very
            // end.
            if ((size & 1) != 0 && fs.Position < fs.Length)
                reader.ReadByte();

            // Unknown chunks are read and dropped; if an id repeats, the last one wins.
            if (id == "fmt ")
                foundFmt = payload;
            else if (id == "data")
                foundData = payload;
        }

        if (foundFmt is null || foundData is null)
            throw new InvalidDataException("Missing WAV format/data chunk: " + Path.GetFileName(file));

        // Format tag 1 is integer PCM; 16 bytes is the smallest fmt payload that holds all the PCM
        // fields.
        if (foundFmt.Length < 16 || BitConverter.ToUInt16(foundFmt, 0) != 1)
            throw new InvalidDataException("Only PCM WAV fragments are supported: " + Path.GetFileName(file));

        return (foundFmt, foundData);
    }

    private static TimeSpan GetWaveDuration(MemoryStream wave)
    {
        long savedPosition = wave.Position;
        try
        {
            wave.Position = 0;
            using BinaryReader reader = new(wave, System.Text.Encoding.ASCII, leaveOpen: true);
            if (new string(reader.ReadChars(4)) != "RIFF")
                throw new InvalidDataException("Invalid combined WAV.");

            reader.ReadUInt32();

            if (new string(reader.ReadChars(4)) != "WAVE")
                throw new InvalidDataException("Invalid combined WAV.");

            uint byteRate = 0;
            long dataSize = 0;
            while (wave.Position + 8 <= wave.Length)
            {
                string id = new string(reader.ReadChars(4));
                int size = checked((int)reader.ReadUInt32());
                long next = wave.Position;
                // Format tag, channel count and sample rate come before the byte rate, so 12 bytes
                // are needed to reach it.
                if (id == "fmt " && size >= 12)
                {
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    byteRate = reader.ReadUInt32();
                }
                else if (id == "data")
                {
                    dataSize = size;
                }
                // Jumps to the next chunk from where the payload began, plus any pad byte, however
                // much was read.
                wave.Position = next + size + (size & 1);
            }

            if (byteRate == 0)
                throw new InvalidDataException("Combined WAV has no valid byte rate.");

            // For example, 7 data bytes at 8000 bytes per second give 0.000875 seconds.
            return TimeSpan.FromSeconds(dataSize / (double)byteRate);
        }
        finally
        {
            wave.Position = savedPosition;
        }
    }
}
