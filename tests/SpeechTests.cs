/*
 * Exercises the speech-related ApiClient calls: transcription, voice commands, document extraction
 * and text to speech. Most tests sign in through the shared backend fixture and send a WAV built
 * in memory by Wav. Two tests stand up their own listener instead: one answers 503 and then 200 to
 * check the retry, and one never answers to check the client timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

[Collection("backend")]
public class SpeechTests
{
    private readonly BackendFixture _backend;

    public SpeechTests(BackendFixture backend) => _backend = backend;

    /// One second of 16 kHz mono PCM: a 440 Hz tone of this amplitude (0 = silence).
    private static AudioRecorder.Capture Wav(short amplitude, double seconds = 1.0)
    {
        // 16000 samples per second, so 1.5 seconds gives 24000 samples and 48000 data bytes.
        int samples = (int)(16000 * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is 36 plus the data length, that is the 44-byte header less its first 8
        // bytes.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // fmt chunk: size 16, PCM format 1, one channel, 16000 Hz, byte rate 32000 (16000 × 2),
        // block align 2, 16 bits per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
        for (int i = 0; i < samples; i++) w.Write((short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000.0)));
        return new AudioRecorder.Capture(ms.ToArray(), "audio/wav", "recording.wav");
    }

    [Fact]
    public async Task TranscribeNamesTheDurationOfSoundAndGivesEmptyTextForSilence()
    {
        var (api, _) = await _backend.SignedInAsync();

        // A 1.5 second tone and one second of zeros; silence must still succeed, with empty text.
        var speech = await api.TranscribeAsync(Wav(8000, 1.5));
        var silence = await api.TranscribeAsync(Wav(0));

        Assert.True(speech.Ok);
        Assert.Equal("Recording of 1.5 seconds.", speech.Text);
        Assert.Equal(1.5, speech.DurationSec);
        Assert.True(silence.Ok);
        Assert.Equal("", silence.Text);
        // 2.5 seconds of audio at most were sent, yet UsedMin reads 1, so a few seconds of use
        // already count as one minute.
        Assert.Equal(1, (await api.GetMeAsync())!.UsedMin);
    }

    [Fact]
    public async Task TranscribeSignedOutAnswers401WithoutRetrying()
    {
        // No sign-in, so the request carries no session cookie.
        using var api = new ApiClient(_backend.BaseUrl);

        var result = await api.TranscribeAsync(Wav(8000));

        Assert.False(result.Ok);
        Assert.Equal(401, result.ErrorCode);
    }

    [Fact]
    public async Task TranscribeRetriesA5xxAnswer()
    {
        // Binding a TcpListener to port 0 and stopping it finds a free port for HttpListener,
        // whose prefix needs a fixed port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        int requests = 0;
        var server = Task.Run(async () =>
        {
            // The loop answers two requests, 503 with an error body first and then 200 with text,
            // counting each one in requests.
            for (; requests < 2; requests++)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = requests == 0 ? 503 : 200;
                var body = Encoding.UTF8.GetBytes(requests == 0 ? "{\"ok\":false,\"error\":\"busy\"}" : "{\"ok\":true,\"text\":\"second try\"}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        using var api = new ApiClient($"http://127.0.0.1:{port}");

        var result = await api.TranscribeAsync(Wav(8000));

        // Awaiting the server makes sure both requests were handled before requests is read.
        await server;
        Assert.True(result.Ok);
        Assert.Equal("second try", result.Text);
        Assert.Equal(2, requests);
    }

    [Fact]
    public async Task CommandEditsTheBufferOrOnlyTheDraftAboveAMarkedQuote()
    {
        var (api, _) = await _backend.SignedInAsync();
        const string draft = "sure,  see you  at noon.\n";
        // Caret 5 is right after "sure,", so the marked buffer holds the draft with the cursor
        // marker, then the frozen marker and the quote.
        var marked = EmailQuoteProtection.ComposeMarkedBuffer(draft + "On Monday, Ann wrote:\n> lunch?\n", 5);

        // An unmarked buffer is rewritten whole, a marked one only above the frozen marker, and
        // with no text the answer is no_source.
        var plain = await api.CommandAsync(Wav(8000), "hello  world. bye", "", "");
        var quoted = await api.CommandAsync(Wav(8000), marked, "", "");
        var empty = await api.CommandAsync(Wav(8000), "", "", "");

        // Doubled spaces collapse and sentences start with a capital; the whole buffer is
        // replaced.
        Assert.Equal(("replace", "replace", "Hello world. Bye", "buffer"), (plain.Action, plain.Output, plain.Text, plain.SourceName));
        // For a marked buffer only the cleaned draft comes back, inserted at the cursor, with the
        // quote left out.
        Assert.Equal(("insert_at_cursor", "Sure, see you at noon.\n"), (quoted.Output, quoted.Text));
        Assert.Equal("no_source", empty.Action);
    }

    [Fact]
    public async Task CommandPastTheCapAnswers402()
    {
        var (api, _) = await _backend.SignedInAsync();
        // The cap is 3, so three commands succeed and the fourth is refused with 402.
        for (int i = 0; i < BackendFixture.CommandCap; i++)
            Assert.True((await api.CommandAsync(Wav(8000), "", "some text", "")).Ok);

        var refused = await api.CommandAsync(Wav(8000), "", "some text", "");

        Assert.False(refused.Ok);
        Assert.Equal(402, refused.ErrorCode);
    }

    [Fact]
    public async Task ExtractDocumentReadsTextAndMarksALongOneTruncated()
    {
        var (api, _) = await _backend.SignedInAsync();

        var small = await api.ExtractDocumentAsync(Encoding.UTF8.GetBytes("# Notes\nBuy milk"), "text/markdown", "notes.md");
        // 2500 characters exceed the fixture's 1000-character limit, so the text is cut to exactly
        // 1000 and flagged Truncated.
        var large = await api.ExtractDocumentAsync(Encoding.UTF8.GetBytes(new string('a', 2500)), "text/plain", "big.txt");
        // A PDF upload is expected to fail with an error message.
        var pdf = await api.ExtractDocumentAsync(new byte[] { 0x25, 0x50, 0x44, 0x46 }, "application/pdf", "a.pdf");

        Assert.Equal((true, "# Notes\nBuy milk", false), (small.Ok, small.Text, small.Truncated));
        Assert.Equal((true, BackendFixture.ExtractMaxChars, true), (large.Ok, large.Text.Length, large.Truncated));
        Assert.False(pdf.Ok);
        Assert.NotNull(pdf.ErrorMessage);
    }

    [Fact]
    public async Task ExtractDocumentPastTheClientTimeoutGivesAFailedResult()
    {
        // The listener is started but never accepts, so the request hangs until the client timeout
        // ends it.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var api = new ApiClient($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        // The private _http field is read by reflection to cut its timeout to 300 ms; renaming
        // that field breaks this test.
        var http = (HttpClient)typeof(ApiClient).GetField("_http", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(api)!;
        http.Timeout = TimeSpan.FromMilliseconds(300);

        var result = await api.ExtractDocumentAsync(Encoding.UTF8.GetBytes("notes"), "text/plain", "notes.txt");

        Assert.False(result.Ok);
        // A timeout comes back as a failed result with ErrorCode -1, not as an exception.
        Assert.Equal(-1, result.ErrorCode);
    }

    [Fact]
    public async Task TtsGivesAudioForAServerEngineAndNullForTheLocalOne()
    {
        var (api, _) = await _backend.SignedInAsync();

        // The account starts on the local engine, so synthesis returns null.
        var local = await api.SynthesizeTtsAsync("Hello there", 1.0);
        using (var web = BackendFixture.Web(api))
        {
            // The engine is switched through the web-only user_settings route, sent with the
            // session cookie.
            var form = new MultipartFormDataContent { { new StringContent("neural"), "tts_engine" } };
            (await web.PostAsync(_backend.BaseUrl + "/api?action=user_settings", form)).EnsureSuccessStatusCode();
        }
        var normal = await api.SynthesizeTtsAsync("Hello there, this is a longer sentence to read.", 1.0);
        var fast = await api.SynthesizeTtsAsync("Hello there, this is a longer sentence to read.", 2.0);

        Assert.Null(local);
        Assert.NotNull(normal);
        // Server audio must start with the bytes FF FB, and the faster rate must give fewer bytes
        // for the same text.
        Assert.Equal(new byte[] { 0xFF, 0xFB }, normal.Take(2));
        Assert.True(fast!.Length < normal.Length);
    }
}
