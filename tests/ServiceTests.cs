/*
 * Unit checks of services that need no backend: the debug audio ring, the WAV fallback resampler,
 * DictationController's signed-out guard and the generated string resources. The ring test lists
 * AppConfig.DebugAudioDir, which lies under the temporary data folder.
 */
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

public class ServiceTests
{
    [Fact]
    public void DebugAudioRingKeepsTheNewestFiveFiles()
    {
        for (int i = 0; i < 7; i++)
        {
            DebugAudioRing.Save("clip" + i, new byte[] { (byte)i }, "wav");
            // The pause spaces the seven saves apart in time, so which five are newest is clear.
            Thread.Sleep(20);
        }

        var kept = Directory.GetFiles(AppConfig.DebugAudioDir).Select(Path.GetFileName).OrderBy(n => n).ToList();
        // Each clip name is read from the third dash-separated part of the file name, up to the
        // dot; of seven saves, clips 0 and 1 must be gone.
        Assert.Equal(new[] { "clip2", "clip3", "clip4", "clip5", "clip6" },
                     kept.Select(n => n!.Split('-')[2].Split('.')[0]).OrderBy(n => n));
    }

    [Fact]
    public void WavFallbackResamplesOneSecondTo16kHz()
    {
        // One second of 44.1 kHz 16-bit mono PCM holding a 440 Hz tone, two bytes per sample.
        var pcm = new byte[44100 * 2];
        for (int i = 0; i < 44100; i++)
            BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44100.0))).CopyTo(pcm, i * 2);

        var wav = AudioRecorder.ToWav16k(pcm);

        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // Offsets 24 and 34 of the standard 44-byte WAV header hold the sample rate and the bits
        // per sample.
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        // At 16 kHz and 2 bytes per sample, one second is 32000 data bytes; the range allows for
        // rounding in the resampler.
        double seconds = (wav.Length - 44) / 32000.0;
        Assert.InRange(seconds, 0.95, 1.05);
    }

    [Fact]
    public void BeginWhileSignedOutPromptsSignInAndOpensNoRecorder()
    {
        using var recorder = new AudioRecorder();
        // Port 9 on loopback is not expected to answer; the signed-out state must stop Begin
        // before any request is made.
        using var api = new ApiClient("http://127.0.0.1:9");
        var controller = new DictationController(api, recorder, new TextInjector(), AccountState.SignedOut(), new AppSettings());
        int prompts = 0, changes = 0;
        controller.NotSignedIn += () => prompts++;
        controller.RecordingChanged += (_, _) => changes++;

        // Begin must return false, raise NotSignedIn exactly once and leave the recorder closed,
        // with no RecordingChanged event.
        Assert.False(controller.Begin(GestureKind.Dictate));
        Assert.Equal(1, prompts);
        Assert.Equal(0, changes);
        Assert.False(recorder.IsRecording);
    }

    [Fact]
    public void StringsComeFromTheResourceAndFormatStringsTakeTheirArguments()
    {
        Assert.Equal("ElsaNix", Strings.Notify_AppName);
        foreach (var property in typeof(Strings).GetProperties().Where(p => p.Name.EndsWith("Format")))
        {
            var value = (string)property.GetValue(null)!;
            if (value == property.Name) continue; // a key nothing reads has no value
            // Formatting with two arguments must place at least one of them, so each Format string
            // uses {0} or {1} and no index above 1, which would throw.
            Assert.Contains("@@", string.Format(value, "@@", "@@"));
        }
    }
}
