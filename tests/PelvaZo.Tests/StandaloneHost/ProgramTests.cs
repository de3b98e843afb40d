/*
 * Runs each pelvazo-remote command in-process through Program.Main, with the console captured and
 * PELVAZO_DATA_DIR pointed at a per-test folder. Calls within one test share that folder, so
 * devices, tokens and certificates made earlier are seen by later calls. The last test starts the
 * built server as a child process and waits for its health endpoint. It adds and revokes a device
 * through in-process commands on the same folder, then stops the server with SIGINT. The
 * collection runs serially because the environment and Console are process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.StandaloneHost;
using PelvaZo.Tests.RemoteServer;

namespace PelvaZo.Tests.StandaloneHost;

/// <summary>Program reads the environment and writes the console, so these run alone.</summary>
[CollectionDefinition(nameof(ProgramTests), DisableParallelization = true)]
public sealed class ProgramTestsCollection;

/// <summary>Each pelvazo-remote command, run through Program.Main on a fresh data folder.</summary>
[Collection(nameof(ProgramTests))]
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// A new path for each test instance. Only commands that need the folder create it, which is
    /// why Dispose checks whether it exists.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "pelvazo-remote-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    /// <summary>
    /// The variable is set before Main reads it. The finally restores the console writers and
    /// clears the variable even if Main throws, so later tests start clean.
    /// </summary>
    private async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Environment.SetEnvironmentVariable("PELVAZO_DATA_DIR", _data);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            var code = await Program.Main(args);
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            Environment.SetEnvironmentVariable("PELVAZO_DATA_DIR", null);
        }
    }

    /// <summary>
    /// Turns output lines of the form key=value into a dictionary. Splitting on the first '=' keeps
    /// values containing '=' whole, lines without one are skipped, and a repeated key makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> KeyValues(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);

    [Fact]
    public async Task Version_prints_the_assembly_version()
    {
        var (code, output, _) = await RunAsync("--version");
        Assert.Equal(0, code);
        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), output.Trim());
    }

    [Fact]
    public async Task Help_lists_the_commands_and_misplaced_commands_are_refused()
    {
        var (code, output, _) = await RunAsync("--help");
        Assert.Equal(0, code);
        Assert.Contains("--add-device <name>", output);
        Assert.Contains("PELVAZO_DATA_DIR", output);
        // Exit code 2 comes back both for --help placed after another option and for an unknown
        // option.
        Assert.Equal(2, (await RunAsync("--port", "6000", "--help")).Code);
        Assert.Equal(2, (await RunAsync("--colour")).Code);
    }

    [Fact]
    public async Task Diagnostics_print_the_effective_configuration_and_create_nothing()
    {
        var (code, output, _) = await RunAsync("--diagnostics", "--bind", "Lan", "--port", "6001");
        var values = KeyValues(output);
        Assert.Equal(0, code);
        // A Lan bind with no TLS option reports SelfSigned, and the database path lies inside the
        // data folder.
        Assert.Equal(("Lan", "6001", "SelfSigned"), (values["bind"], values["port"], values["tls"]));
        Assert.Equal(Path.Combine(_data, "pelvazo.db"), values["database"]);
        Assert.Equal("<redacted>", values["secrets"]);
        // Diagnostics only report, so the data folder is not created.
        Assert.False(Directory.Exists(_data));
    }

    [Fact]
    public async Task Print_token_creates_the_legacy_token_once_and_prints_it_again()
    {
        var first = await RunAsync("--print-token");
        var second = await RunAsync("--print-token");
        Assert.Equal(0, first.Code);
        Assert.Equal(43, first.Out.Trim().Length);
        Assert.Equal(first.Out, second.Out);
        // The token is persisted to a file in the data folder, which is why the second run prints
        // the same value.
        Assert.Equal(first.Out.Trim(), File.ReadAllText(Path.Combine(_data, "remote-server.token")));
    }

    [Fact]
    public async Task Generate_token_mints_a_legacy_device()
    {
        var (code, output, _) = await RunAsync("--generate-token");
        Assert.Equal(0, code);
        Assert.Equal(43, output.Trim().Length);
        Assert.Contains("legacy", (await RunAsync("--list-devices")).Out);
    }

    [Fact]
    public async Task Add_device_prints_the_token_and_pairing_blob_once()
    {
        var (code, output, error) = await RunAsync("--add-device", "phone");
        var values = KeyValues(output);
        var blob = PairingBlob.Decode(values["pairing-blob"]);
        Assert.Equal(0, code);
        Assert.Equal(("1", "phone"), (values["id"], values["name"]));
        // With the default bind, the blob points at the loopback address over plain HTTP and
        // carries no certificate pin, and its token equals the printed one.
        Assert.Equal(("http://127.0.0.1:5734", values["token"], null), (blob.Endpoint, blob.Token, blob.CertFingerprint));
        Assert.Contains("shown only once", error);

        // A Lan bind pins the self-signed certificate; a public endpoint replaces host and pin.
        var lan = KeyValues((await RunAsync("--add-device", "tablet", "--bind", "Lan", "--port", "6002")).Out);
        Assert.Equal(lan["cert-fingerprint"], PairingBlob.Decode(lan["pairing-blob"]).CertFingerprint);
        // The pinned fingerprint belongs to the same certificate that --print-fingerprint reports.
        Assert.Equal(lan["cert-fingerprint"], (await RunAsync("--print-fingerprint")).Out.Trim());
        Assert.StartsWith("https://", PairingBlob.Decode(lan["pairing-blob"]).Endpoint);
        var pub = KeyValues((await RunAsync("--add-device", "web", "--bind", "Lan", "--public-endpoint", "https://music.example.org/")).Out);
        // The trailing slash of the public endpoint is dropped, and no pin is carried.
        Assert.Equal(("https://music.example.org", null), (PairingBlob.Decode(pub["pairing-blob"]).Endpoint, PairingBlob.Decode(pub["pairing-blob"]).CertFingerprint));

        var refused = await RunAsync("--add-device", "bad", "--public-endpoint", "http://music.example.org");
        Assert.Equal(2, refused.Code);
        // A refused add stores no device at all, not even a revoked one.
        Assert.DoesNotContain("bad", (await RunAsync("--list-devices", "--include-revoked")).Out);
    }

    [Fact]
    public async Task List_devices_hides_revoked_devices_unless_asked()
    {
        await RunAsync("--add-device", "kept");
        await RunAsync("--add-device", "gone");
        // Ids start at 1, so 2 is the second device added.
        await RunAsync("--revoke-device", "2");

        var active = (await RunAsync("--list-devices")).Out;
        var all = (await RunAsync("--list-devices", "--include-revoked")).Out;
        Assert.Contains("kept", active);
        Assert.DoesNotContain("gone", active);
        // With revoked devices included, the line shows the id, the name and a revoked@ marker.
        Assert.Matches(@"2\s+gone\s+.*revoked@", all);
    }

    [Fact]
    public async Task Revoke_device_exits_3_for_an_unknown_id_and_2_for_a_word()
    {
        await RunAsync("--add-device", "phone");
        Assert.Equal((0, "Revoked device id=1."), ((await RunAsync("--revoke-device", "1")) is var r ? (r.Code, r.Out.Trim()) : default));
        Assert.Equal(0, (await RunAsync("--revoke-device", "1")).Code);
        Assert.Equal(3, (await RunAsync("--revoke-device", "9")).Code);
        Assert.Equal(2, (await RunAsync("--revoke-device", "phone")).Code);
    }

    [Fact]
    public async Task Print_fingerprint_mints_the_certificate_once()
    {
        var first = await RunAsync("--print-fingerprint");
        Assert.Equal(0, first.Code);
        Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}$", first.Out.Trim());
        Assert.Equal(first.Out, (await RunAsync("--print-fingerprint")).Out);
        // The certificate is stored in the data folder, so the second call prints the same
        // fingerprint.
        Assert.True(File.Exists(Path.Combine(_data, "remote-server.pfx")));
    }

    [Fact]
    public async Task Regenerate_cert_replaces_the_fingerprint()
    {
        var before = (await RunAsync("--print-fingerprint")).Out.Trim();
        var (code, output, _) = await RunAsync("--regenerate-cert");
        // The new fingerprint is the second line of the command's output.
        var after = output.Split('\n', StringSplitOptions.TrimEntries)[1];
        Assert.Equal(0, code);
        Assert.NotEqual(before, after);
        Assert.Equal(after, (await RunAsync("--print-fingerprint")).Out.Trim());
    }

    [Fact]
    public async Task Ffmpeg_status_exits_3_when_not_installed_and_4_when_corrupt()
    {
        // The ffmpeg receipt is looked for under XDG_DATA_HOME, as the path built below shows.
        // Setting it to the data folder keeps the test to files it writes, and the finally clears
        // it again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        try
        {
            var missing = await RunAsync("--ffmpeg-status");
            Assert.Equal(3, missing.Code);
            Assert.Contains("not installed", missing.Out);

            var rid = Remote.Server.Transcoding.FfmpegReleaseManifest.CurrentRuntimeIdentifier();
            var receipt = Path.Combine(_data, "PelvaZo", "tools", "ffmpeg", "6.0", rid, "current.json");
            Directory.CreateDirectory(Path.GetDirectoryName(receipt)!);
            // An empty JSON object as the receipt counts as corrupt: exit 4, with a hint on
            // standard error to run --update-ffmpeg.
            File.WriteAllText(receipt, "{}");
            var corrupt = await RunAsync("--ffmpeg-status");
            Assert.Equal(4, corrupt.Code);
            Assert.Contains("--update-ffmpeg", corrupt.Err);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    /// <summary>
    /// kill from the C library sends a POSIX signal to a process. It is used below to deliver
    /// signal 2, SIGINT, which is what Ctrl+C sends.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    [Fact]
    public async Task Server_migrates_listens_authenticates_devices_and_stops_on_ctrl_c()
    {
        var port = RemoteServerHostTests.FreePort();
        // The built server runs as its own process from the test output folder, so it really
        // listens on the port and handles the interrupt.
        var start = new ProcessStartInfo("dotnet", ["pelvazo-remote.dll", "--port", port.ToString()])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["PELVAZO_DATA_DIR"] = _data;
        var log = new StringBuilder();
        using var server = Process.Start(start)!;
        // Output events arrive on other threads, so the log is locked. It is printed when an
        // assertion fails.
        server.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        server.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpResponseMessage? health = null;
            // Polls every 250 ms for up to 120 attempts, about 30 seconds, and stops early on a
            // 200 or if the server exits. Connection errors while the server starts are ignored.
            for (var attempt = 0; attempt < 120 && health?.StatusCode != HttpStatusCode.OK && !server.HasExited; attempt++)
            {
                await Task.Delay(250);
                try { health = await http.GetAsync("/api/v1/health"); } catch (HttpRequestException) { }
            }

            lock (log) Assert.True(health?.StatusCode == HttpStatusCode.OK, log.ToString());
            Assert.True(File.Exists(Path.Combine(_data, "pelvazo.db")));

            // The in-process command writes to the same data folder the running server reads, and
            // the server accepts the new token without a restart.
            var token = KeyValues((await RunAsync("--add-device", "phone")).Out)["token"];
            async Task<HttpResponseMessage> Get(string path, string? bearer)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
                return await http.SendAsync(request);
            }

            foreach (var path in new[] { "/api/v1/info", "/api/v1/me", "/api/v1/diag", "/api/v1/session" })
            {
                Assert.Equal(HttpStatusCode.Unauthorized, (await Get(path, null)).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await Get(path, token)).StatusCode);
            }

            var info = await (await Get("/api/v1/info", token)).Content.ReadFromJsonAsync<ServerInfoDto>();
            Assert.Equal(("/hub/v1", "None"), (info!.HubPath, info.TlsMode));
            Assert.Equal("127.0.0.1", (await (await Get("/api/v1/me", token)).Content.ReadFromJsonAsync<MeDto>())!.ClientAddress);

            await RunAsync("--revoke-device", "1");
            // The revocation takes effect on the running server: the same token is now refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/api/v1/me", token)).StatusCode);

            // kill returns 0 when the signal is delivered. The server then has 30 seconds to exit
            // and must exit with code 0.
            Assert.Equal(0, kill(server.Id, 2));
            var exited = server.WaitForExit(30_000);
            lock (log) Assert.True(exited, log.ToString());
            Assert.Equal(0, server.ExitCode);
        }
        finally
        {
            // If an assertion failed first, the server and its child processes are killed so
            // nothing keeps the port or folder in use.
            if (!server.HasExited) server.Kill(true);
        }
    }
}
