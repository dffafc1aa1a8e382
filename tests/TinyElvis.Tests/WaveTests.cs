/*
 * Tests the WAV joining by binding delegates through reflection to MainWindow's private static
 * methods. Most tests write small fragments into a temporary directory with the Wav and Fmt
 * helpers, then read back header bytes, joined data and duration, or expect InvalidDataException.
 * One test joins fragments shipped with the build and compares them with their own headers.
 * Dispose deletes the directory.
 */
using System.Reflection;
using System.Text;
using TinyElvis.R1;
using Xunit;

namespace TinyElvis.Tests;

public class WaveTests : IDisposable
{
    // The joining methods are private to MainWindow; PlaySequence calls BuildCombinedWave, then
    // GetWaveDuration on its stream.
    private static readonly Func<IEnumerable<string>, MemoryStream> BuildCombinedWave = Method<Func<IEnumerable<string>, MemoryStream>>("BuildCombinedWave");
    private static readonly Func<MemoryStream, TimeSpan> GetWaveDuration = Method<Func<MemoryStream, TimeSpan>>("GetWaveDuration");

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("tinyelvis").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// CreateDelegate requires the delegate type to match the method's signature exactly.
    /// </summary>
    private static T Method<T>(string name) where T : Delegate =>
        typeof(MainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.CreateDelegate<T>();

    // A 16-byte fmt payload for 8-bit mono, so the byte rate equals the sample rate.
    private static byte[] Fmt(int rate, short tag = 1) =>
        [.. BitConverter.GetBytes(tag), 1, 0, .. BitConverter.GetBytes(rate), .. BitConverter.GetBytes(rate), 1, 0, 8, 0];

    // Writes a RIFF/WAVE file holding the given chunks, each padded to an even size.
    private string Wav(string name, params (string Id, byte[] Body)[] chunks)
    {
        // Starting the body with "WAVE" makes the RIFF size field count those four bytes.
        List<byte> body = [.. "WAVE"u8];
        foreach (var (id, payload) in chunks)
            body.AddRange([.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(payload.Length), .. payload, .. new byte[payload.Length & 1]]);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, [.. "RIFF"u8, .. BitConverter.GetBytes(body.Count), .. body]);
        return path;
    }

    [Fact]
    public void ClassicSaying1JoinsItsShippedFragmentsInOrder()
    {
        // A name may repeat; each occurrence is read and appended again.
        string[] paths = new[] { "TE2XVOC1_08", "TE2XVOC1_11", "TE2XVOC1_03", "TE2XVOC2_06", "TE2XVOC1_06", "TE2XVOC2_06", "TE2XVOC2_07", "TE2XVOC1_09" }
            .Select(f => Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", f + ".wav")).ToArray();
        // The shipped fragments have a 44-byte header: fmt chunk at 12..36, byte rate at 28,
        // data size at 40.
        byte[][] fragments = paths.Select(File.ReadAllBytes).ToArray();

        using MemoryStream wave = BuildCombinedWave(paths);
        byte[] joined = wave.ToArray();

        Assert.Equal(fragments[0][12..36], joined[12..36]);
        Assert.Equal(fragments.SelectMany(f => f[44..(44 + BitConverter.ToInt32(f, 40))]), joined[44..(44 + BitConverter.ToInt32(joined, 40))]);
        // The total equals the sum of each fragment's duration only because every fragment shares
        // one byte rate.
        Assert.Equal(fragments.Sum(f => BitConverter.ToInt32(f, 40) / (double)BitConverter.ToInt32(f, 28)), GetWaveDuration(wave).TotalSeconds, 6);
    }

    [Fact]
    public void OddChunksArePaddedAndUnknownChunksSkipped()
    {
        // The five-byte LIST chunk and the three data bytes are both odd, so both files' padding
        // and chunk skipping are exercised.
        string first = Wav("first.wav", ("fmt ", Fmt(8000)), ("LIST", [9, 9, 9, 9, 9]), ("data", [1, 2, 3]));
        string second = Wav("second.wav", ("fmt ", Fmt(8000)), ("data", [4, 5, 6, 7]));

        using MemoryStream wave = BuildCombinedWave([first, second]);
        byte[] joined = wave.ToArray();

        // Bytes 20..36 follow the 12-byte RIFF header and the 8-byte fmt chunk header.
        Assert.Equal(Fmt(8000), joined[20..36]);
        Assert.Equal(7, BitConverter.ToInt32(joined, 40));
        // 3 + 4 = 7 data bytes, then one pad zero because 7 is odd.
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 0], joined[44..]);
        Assert.Equal(7 / 8000.0, GetWaveDuration(wave).TotalSeconds, 9);
    }

    [Fact]
    public void MismatchedFormatsAndEmptyListsAreRefused()
    {
        string first = Wav("first.wav", ("fmt ", Fmt(8000)), ("data", [1]));
        // Only the sample and byte rates differ, which is enough to fail the byte-for-byte
        // comparison.
        string second = Wav("second.wav", ("fmt ", Fmt(11025)), ("data", [2]));

        Assert.Equal("WAV format mismatch: second.wav", Assert.Throws<InvalidDataException>(() => BuildCombinedWave([first, second])).Message);
        Assert.Throws<InvalidDataException>(() => BuildCombinedWave([]));
    }

    [Theory]
    [InlineData("not RIFF/WAVE")]
    [InlineData("non-PCM fmt")]
    [InlineData("no data chunk")]
    [InlineData("chunk past the end")]
    public void BrokenFragmentsAreRefused(string fault)
    {
        // Tag 3 is not PCM; the other faults start from a valid file and cut or replace its bytes
        // below.
        string file = Wav("broken.wav", ("fmt ", Fmt(8000, tag: fault == "non-PCM fmt" ? (short)3 : (short)1)), ("data", [1, 2, 3, 4]));
        byte[] bytes = File.ReadAllBytes(file);
        // Keeping 36 bytes leaves the RIFF header and fmt chunk but no data chunk; dropping the
        // last byte makes the 4-byte data chunk overrun the file.
        File.WriteAllBytes(file, fault switch
        {
            "not RIFF/WAVE" => "plain text, not a wave file"u8.ToArray(),
            "no data chunk" => bytes[..36],
            "chunk past the end" => bytes[..^1],
            _ => bytes
        });

        Assert.Throws<InvalidDataException>(() => BuildCombinedWave([file]));
    }
}
