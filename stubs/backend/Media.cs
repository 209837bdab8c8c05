// Stand-in for the hosted ElsaNix backend: what it can compute from uploads without speech
// recognition, a language model or a speech synthesiser (see Backend.cs).
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ElsaNix.Backend;

public static class Media
{
    /// What can be read of an upload: its duration, and for PCM WAV whether it holds sound
    /// above silence (null when that can't be told).
    public sealed record AudioInfo(double DurationSec, bool? HasSound);

    /// RMS of 16-bit samples below this counts as silence (about -40 dBFS).
    private const double SilenceRms = 330;

    public static AudioInfo? ReadAudio(byte[] data) => ReadWav(data) ?? ReadMp4(data);

    private static AudioInfo? ReadWav(byte[] d)
    {
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            return null;
        int channels = 0, rate = 0, bits = 0, byteRate = 0;
        for (int pos = 12; pos + 8 <= d.Length;)
        {
            var id = Encoding.ASCII.GetString(d, pos, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(pos + 4)), (uint)(d.Length - pos - 8));
            var body = d.AsSpan(pos + 8, size);
            if (id == "fmt " && size >= 16)
            {
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                byteRate = BinaryPrimitives.ReadInt32LittleEndian(body[8..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
            }
            else if (id == "data" && byteRate > 0)
            {
                bool? sound = null;
                if (bits == 16)
                {
                    double sum = 0;
                    int n = size / 2;
                    for (int i = 0; i < n; i++)
                    {
                        double s = BinaryPrimitives.ReadInt16LittleEndian(body[(i * 2)..]);
                        sum += s * s;
                    }
                    sound = n > 0 && Math.Sqrt(sum / n) > SilenceRms;
                }
                return new AudioInfo((double)size / byteRate, sound);
            }
            pos += 8 + size + (size & 1);
        }
        return null;
    }

    /// MP4 / M4A: the duration from the movie header (moov/mvhd).
    private static AudioInfo? ReadMp4(byte[] d)
    {
        var moov = FindBox(d, 0, d.Length, "moov");
        if (moov is not { } m) return null;
        if (FindBox(d, m.Start, m.End, "mvhd") is not { } h || h.End - h.Start < 32) return null;
        var b = d.AsSpan(h.Start);
        bool v1 = b[0] == 1;
        uint timescale = BinaryPrimitives.ReadUInt32BigEndian(b[(v1 ? 20 : 12)..]);
        ulong duration = v1 ? BinaryPrimitives.ReadUInt64BigEndian(b[24..]) : BinaryPrimitives.ReadUInt32BigEndian(b[16..]);
        return timescale == 0 ? null : new AudioInfo((double)duration / timescale, null);
    }

    /// The payload range of the first box of this type between start and end.
    private static (int Start, int End)? FindBox(byte[] d, int start, int end, string type)
    {
        for (int pos = start; pos + 8 <= end;)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(pos));
            int header = 8;
            if (size == 1 && pos + 16 <= end) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(pos + 8)); header = 16; }
            else if (size == 0) size = end - pos;
            if (size < header || pos + size > end) return null;
            if (Encoding.ASCII.GetString(d, pos + 4, 4) == type) return (pos + header, (int)(pos + size));
            pos += (int)size;
        }
        return null;
    }

    /// The stand-in's "edit": spaces collapsed and each sentence capitalised, the text's
    /// leading and trailing whitespace kept.
    public static string Tidy(string source)
    {
        var core = source.Trim();
        if (core.Length == 0) return source;
        var lead = source[..(source.Length - source.TrimStart().Length)];
        var trail = source[(lead.Length + core.Length)..];
        core = Regex.Replace(core, @"[ \t]{2,}", " ");
        core = Regex.Replace(core, @"(^|[.!?]\s+|\n\s*)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return lead + core + trail;
    }

    /// Text of a .docx: the w:t runs of each paragraph, one paragraph a line.
    public static string DocxText(byte[] data)
    {
        using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("not a Word document");
        using var stream = entry.Open();
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var doc = XDocument.Load(stream);
        return string.Join("\n", doc.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
    }

    /// A playable MP3 of silent frames (MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, mono) lasting
    /// about this long.
    public static byte[] SilentMp3(double seconds)
    {
        const int frameBytes = 417;                  // 144 * 128000 / 44100, no padding
        const double frameSec = 1152 / 44100.0;
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / frameSec));
        var mp3 = new byte[frames * frameBytes];
        for (int f = 0; f < frames; f++)
        {
            mp3[f * frameBytes] = 0xFF;
            mp3[f * frameBytes + 1] = 0xFB;
            mp3[f * frameBytes + 2] = 0x90;
            mp3[f * frameBytes + 3] = 0xC4;
        }
        return mp3;
    }

    public static string Seconds(double sec) => sec.ToString("0.0", CultureInfo.InvariantCulture);
}
