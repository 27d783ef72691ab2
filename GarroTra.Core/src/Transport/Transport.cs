/*
 * Provides two interchangeable command sessions to a remote host behind INdmShell, one over SSH
 * and one over plain Telnet, plus RciAuth, which builds challenge-response values for an HTTP
 * login. A caller connects explicitly, or lets the first Run or RunUntilMarker connect lazily,
 * then sends one command at a time over the same session. Each command first discards output still
 * pending, writes one line, and collects output until the link goes quiet or a "marker:<integer>"
 * line appears. Results pass through TerminalText.Strip and lose the echoed command line. RciAuth
 * is independent of the sessions: Extract finds the challenge and realm, and BuildResponses hashes
 * them with the credentials.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;

namespace GarroTra.Core.Transport;

/// <summary>
/// In both implementations shown, Run(command) uses a 650 ms quiet window and a 15 s cap, and any
/// command connects first if no session exists yet.
/// </summary>
public interface INdmShell : IDisposable
{
    bool Connected { get; }
    string Run(string command);
    string Run(string command, int quietMs, int maxMs);
    string RunUntilMarker(string command, string marker, int maxMs);
    void Connect();
}

public sealed class NdmSsh : INdmShell
{
    /// <summary>
    /// Owned by this instance and disposed in Dispose; _shell is created once and reused, so every
    /// command runs in the same interactive shell.
    /// </summary>
    private readonly SshClient _client;
    private ShellStream? _shell;
    public string Host { get; }
    public int Port { get; }
    public bool Connected => _client.IsConnected;

    public NdmSsh(string host, string user, string password, int port = 22, int timeoutSeconds = 12)
    {
        Host = host; Port = port;
        var connection = new ConnectionInfo(host, port, user, new PasswordAuthenticationMethod(user, password))
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds)
        };
        // The newly built client is passed through SshHostKeys.Checked, and whatever that returns
        // is the client stored and used.
        _client = SshHostKeys.Checked(new SshClient(connection));
    }

    /// <summary>
    /// Can be called again: it connects only when disconnected and creates the shell only once. It
    /// then discards about 700 ms of output so that banners and the first prompt are kept out of
    /// the first command's result.
    /// </summary>
    public void Connect()
    {
        if (!_client.IsConnected) _client.Connect();
        _shell ??= _client.CreateShellStream("vt100", 200, 50, 800, 600, 8192);
        DrainFor(700);
    }

    public string Run(string command) => Run(command, 650, 15000);

    /// <summary>
    /// Any leftover output is read and dropped before writing, so it is not credited to this
    /// command. Each chunk that arrives resets the quiet timer. The loop ends when nothing has
    /// arrived for more than max(100, quietMs) ms, or after max(1000, maxMs) ms in total. For
    /// example, with the defaults, a command that prints for 3 s and then falls silent returns
    /// about 650 ms after its last chunk. Output that never pauses is cut off at 15 s. Polling
    /// every 40 ms sets how finely the quiet window is measured.
    /// </summary>
    public string Run(string command, int quietMs, int maxMs)
    {
        if (_shell is null) Connect();
        var shell = _shell!;
        while (shell.DataAvailable) shell.Read();
        shell.WriteLine(command);
        var output = new StringBuilder();
        var started = DateTime.UtcNow;
        var lastData = DateTime.UtcNow;
        while ((DateTime.UtcNow - started).TotalMilliseconds < Math.Max(1000, maxMs))
        {
            if (shell.DataAvailable)
            {
                output.Append(shell.Read());
                lastData = DateTime.UtcNow;
                continue;
            }
            if ((DateTime.UtcNow - lastData).TotalMilliseconds > Math.Max(100, quietMs)) break;
            Thread.Sleep(40);
        }
        return CleanEcho(output.ToString(), command);
    }

    /// <summary>
    /// Has no quiet window: it waits until the accumulated output holds a marker line with a
    /// number, or until max(1000, maxMs) ms have passed. On timeout it returns whatever arrived.
    /// The whole buffer is rescanned after every chunk.
    /// </summary>
    public string RunUntilMarker(string command, string marker, int maxMs)
    {
        if (_shell is null) Connect();
        var shell = _shell!;
        while (shell.DataAvailable) shell.Read();
        shell.WriteLine(command);
        var output = new StringBuilder();
        var started = DateTime.UtcNow;
        while ((DateTime.UtcNow - started).TotalMilliseconds < Math.Max(1000, maxMs))
        {
            if (shell.DataAvailable)
            {
                output.Append(shell.Read());
                if (ContainsNumericMarker(output.ToString(), marker)) break;
                continue;
            }
            Thread.Sleep(40);
        }
        return CleanEcho(output.ToString(), command);
    }

    /// <summary>
    /// Normalises CRLF, strips terminal codes, and tests each trimmed line. With marker "RC", a
    /// line "RC: 0" or "RC:12 done" matches. "RC: ok" and "x RC:1" do not match, because the first
    /// word after the colon must parse as an int, and the line must start with the marker.
    /// </summary>
    private static bool ContainsNumericMarker(string raw, string marker)
    {
        var expected = marker + ":";
        foreach (var line in TerminalText.Strip(raw).Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(expected, StringComparison.Ordinal)) continue;
            var value = trimmed[expected.Length..].Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (int.TryParse(value, out _)) return true;
        }
        return false;
    }
    /// <summary>
    /// Keeps reading and discarding for the full duration even after data stops. It does nothing if
    /// no shell exists.
    /// </summary>
    private void DrainFor(int milliseconds)
    {
        if (_shell is null) return;
        var started = DateTime.UtcNow;
        while ((DateTime.UtcNow - started).TotalMilliseconds < milliseconds)
        {
            if (_shell.DataAvailable) _shell.Read();
            else Thread.Sleep(30);
        }
    }

    /// <summary>
    /// The first line is dropped only if it ends with the trimmed command, which covers a prompt
    /// followed by the echo, such as "host&gt; show version". Every other line is kept.
    /// </summary>
    private static string CleanEcho(string raw, string command)
    {
        var lines = TerminalText.Strip(raw).Split('\n').ToList();
        if (lines.Count > 0 && lines[0].Trim().EndsWith(command.Trim(), StringComparison.Ordinal)) lines.RemoveAt(0);
        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Each shutdown step swallows its exceptions, so disposing a broken session does not throw.
    /// The client is disposed last.
    /// </summary>
    public void Dispose()
    {
        try { _shell?.Dispose(); } catch { }
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        _client.Dispose();
    }
}

public sealed class NdmTelnet : INdmShell
{
    /// <summary>
    /// Credentials are kept so that Connect can log in again. It closes any previous connection and
    /// starts a new one.
    /// </summary>
    private readonly string _host, _user, _password;
    private readonly int _port, _timeoutMs;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// The decoder is a field, so it keeps state between reads, and a multibyte UTF-8 character
    /// split across two reads is completed when its remaining bytes arrive.
    /// </summary>
    private readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Telnet command bytes: the IAC escape byte and the four option-negotiation verbs that Filter
    /// recognises.
    /// </summary>
    private const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251;

    public bool Connected => _tcp?.Connected == true;

    public NdmTelnet(string host, string user, string password, int port = 23, int timeoutSeconds = 12)
    {
        _host = host; _user = user; _password = password; _port = port; _timeoutMs = timeoutSeconds * 1000;
    }

    /// <summary>
    /// Fails with IOException if TCP does not connect within the timeout. It waits up to 12 s for a
    /// login-style prompt or a "(config" prompt. If none appears, it sends a blank line and waits 6
    /// s more. When a user is set and no "(config" prompt has been seen, it sends the user name. If
    /// login is asked again without a password prompt, it resends the name once. It then sends the
    /// password if asked. A final blank line and a 1.4 s drain leave the stream clear for the first
    /// command.
    /// </summary>
    public void Connect()
    {
        _tcp?.Close();
        _tcp = new TcpClient();
        if (!_tcp.ConnectAsync(_host, _port).Wait(_timeoutMs)) throw new IOException($"Telnet: не удалось подключиться к {_host}:{_port}.");
        _stream = _tcp.GetStream();
        _stream.ReadTimeout = 1500;
        var login = ReadUntil(new[] { "login:", "ogin:", "username:", "name:", "(config" }, 12000);
        if (!ContainsAny(login, "login:", "ogin:", "username:", "name:", "(config"))
        {
            SendLine(string.Empty);
            login += ReadUntil(new[] { "login:", "ogin:", "username:", "name:", "(config" }, 6000);
        }
        if (_user.Length > 0 && !login.Contains("(config", StringComparison.OrdinalIgnoreCase))
        {
            SendLine(_user);
            var prompt = ReadUntil(new[] { "password:", "assword:", "(config", ">", "#", "login:" }, 10000);
            if (ContainsAny(prompt, "login:", "ogin:") && !ContainsAny(prompt, "password:", "assword:", "(config"))
            {
                SendLine(_user);
                prompt = ReadUntil(new[] { "password:", "assword:", "(config", ">", "#" }, 10000);
            }
            if (ContainsAny(prompt, "password:", "assword:"))
            {
                SendLine(_password);
                ReadUntil(new[] { "(config", ">", "#", "login:" }, 12000);
            }
        }
        SendLine(string.Empty);
        DrainFor(1400);
    }

    public string Run(string command) => Run(command, 650, 15000);

    /// <summary>
    /// Works the same way as the SSH Run, but quietMs and maxMs are used as given, with no 100 ms
    /// or 1000 ms floor.
    /// </summary>
    public string Run(string command, int quietMs, int maxMs)
    {
        if (_stream is null) Connect();
        DrainAvailable();
        SendLine(command);
        return CleanEcho(ReadIdle(quietMs, maxMs), command);
    }

    /// <summary>
    /// Reads raw bytes through Filter, so negotiation is answered mid-command. It stops on the
    /// first line of the form "marker:&lt;integer&gt;", with the same line rule as the SSH session,
    /// or when max(1000, maxMs) ms have elapsed.
    /// </summary>
    public string RunUntilMarker(string command, string marker, int maxMs)
    {
        if (_stream is null) Connect();
        DrainAvailable();
        SendLine(command);
        var output = new StringBuilder();
        var started = DateTime.UtcNow;
        var buffer = new byte[4096];
        while ((DateTime.UtcNow - started).TotalMilliseconds < Math.Max(1000, maxMs))
        {
            if (_tcp!.Available > 0 && _stream!.DataAvailable)
            {
                var read = _stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) continue;
                output.Append(Filter(buffer, read));
                if (ContainsNumericMarker(output.ToString(), marker)) break;
                continue;
            }
            Thread.Sleep(40);
        }
        return CleanEcho(output.ToString(), command);
    }

    /// <summary>
    /// int.TryParse also accepts signed values, so "RC: -1" counts as a marker.
    /// </summary>
    private static bool ContainsNumericMarker(string raw, string marker)
    {
        var expected = marker + ":";
        foreach (var line in TerminalText.Strip(raw).Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith(expected, StringComparison.Ordinal)) continue;
            var value = trimmed[expected.Length..].Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (int.TryParse(value, out _)) return true;
        }
        return false;
    }
    /// <summary>
    /// Appends CR LF, the Telnet line ending, and sends the text as UTF-8.
    /// </summary>
    private void SendLine(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value + "\r\n");
        _stream!.Write(bytes, 0, bytes.Length);
        _stream.Flush();
    }

    /// <summary>
    /// Each non-empty read resets the quiet timer. It returns when nothing has arrived for more
    /// than quietMs, or when maxMs is reached.
    /// </summary>
    private string ReadIdle(int quietMs, int maxMs)
    {
        var output = new StringBuilder();
        var started = DateTime.UtcNow;
        var lastData = DateTime.UtcNow;
        var buffer = new byte[4096];
        while ((DateTime.UtcNow - started).TotalMilliseconds < maxMs)
        {
            if (_tcp!.Available > 0 && _stream!.DataAvailable)
            {
                var count = _stream.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    output.Append(Filter(buffer, count));
                    lastData = DateTime.UtcNow;
                }
                continue;
            }
            if ((DateTime.UtcNow - lastData).TotalMilliseconds > quietMs) break;
            Thread.Sleep(40);
        }
        return output.ToString();
    }

    /// <summary>
    /// Only the output is lowercased before the substring test, so markers must be given in
    /// lowercase; all markers passed in here are. It returns the text in its original case, or the
    /// partial text on timeout.
    /// </summary>
    private string ReadUntil(IEnumerable<string> markers, int maxMs)
    {
        var output = new StringBuilder();
        var started = DateTime.UtcNow;
        var buffer = new byte[2048];
        while ((DateTime.UtcNow - started).TotalMilliseconds < maxMs)
        {
            if (_tcp!.Available > 0 && _stream!.DataAvailable)
            {
                var count = _stream.Read(buffer, 0, buffer.Length);
                if (count > 0) output.Append(Filter(buffer, count));
                var lower = output.ToString().ToLowerInvariant();
                if (markers.Any(lower.Contains)) break;
                continue;
            }
            Thread.Sleep(40);
        }
        return output.ToString();
    }

    /// <summary>
    /// Discards only bytes already buffered, without waiting, and swallows read errors. DrainFor,
    /// by contrast, keeps reading for a fixed time.
    /// </summary>
    private void DrainAvailable()
    {
        var buffer = new byte[2048];
        try
        {
            while (_tcp!.Available > 0 && _stream!.DataAvailable)
            {
                var count = _stream.Read(buffer, 0, buffer.Length);
                if (count <= 0) break;
            }
        }
        catch { }
    }

    private void DrainFor(int milliseconds)
    {
        var started = DateTime.UtcNow;
        while ((DateTime.UtcNow - started).TotalMilliseconds < milliseconds)
        {
            if (_tcp!.Available > 0 && _stream!.DataAvailable)
            {
                var buffer = new byte[1024];
                _stream.Read(buffer, 0, buffer.Length);
                continue;
            }
            Thread.Sleep(30);
        }
    }

    /// <summary>
    /// An IAC followed by two bytes in this buffer is treated as a three-byte command and removed
    /// from the text. DO x is answered with WONT x, WILL x with DONT x, and other verbs get no
    /// reply. For example, FF FD 01 sends FF FC 01. Other bytes are kept only if they are 32 or
    /// above (which includes UTF-8 continuation bytes) or are ESC, LF, CR or TAB. ESC stays so that
    /// TerminalText.Strip can remove escape sequences later.
    /// </summary>
    private string Filter(byte[] data, int length)
    {
        var output = new List<byte>(length);
        for (var i = 0; i < length; i++)
        {
            if (data[i] == Iac && i + 2 < length)
            {
                var command = data[i + 1];
                var option = data[i + 2];
                var response = command == Do ? Wont : command == Will ? Dont : (byte)0;
                if (response != 0)
                {
                    try { _stream!.Write(new[] { Iac, response, option }, 0, 3); } catch { }
                }
                i += 2;
            }
            else if (data[i] >= 32 || data[i] == 27 || data[i] == '\n' || data[i] == '\r' || data[i] == '\t') output.Add(data[i]);
        }
        var bytes = output.ToArray();
        var chars = new char[_utf8.GetCharCount(bytes, 0, bytes.Length)];
        return new string(chars, 0, _utf8.GetChars(bytes, 0, bytes.Length, chars, 0));
    }

    private static string CleanEcho(string raw, string command)
    {
        var lines = TerminalText.Strip(raw).Split('\n').ToList();
        if (lines.Count > 0 && lines[0].Trim().EndsWith(command.Trim(), StringComparison.Ordinal)) lines.RemoveAt(0);
        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Matches case-insensitively, so "Password:" satisfies "password:".
    /// </summary>
    private static bool ContainsAny(string value, params string[] markers)
    {
        return markers.Any(marker => value.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    public void Dispose()
    {
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
    }
}

public static class RciAuth
{
    /// <summary>
    /// Each header is looked up in the response headers, then the content headers, and only its
    /// first value is used. The challenge comes from the X-NDM header, or failing that the X-NDW2
    /// header. Only when both are empty is WWW-Authenticate parsed, and the realm is read from it
    /// only if it is also missing. For example, in challenge="ab12", realm="My Dev", the challenge
    /// stops at a quote, comma or space, while the realm may contain spaces. If either value is
    /// still empty, a JSON object body fills it. A body that is not valid JSON is ignored.
    /// </summary>
    public static (string Challenge, string Realm) Extract(HttpResponseMessage response, string body)
    {
        string Header(HttpResponseMessage message, string name)
        {
            if (message.Headers.TryGetValues(name, out var values)) return values.FirstOrDefault() ?? string.Empty;
            if (message.Content.Headers.TryGetValues(name, out values)) return values.FirstOrDefault() ?? string.Empty;
            return string.Empty;
        }
        var challenge = Header(response, "X-NDM-Challenge");
        if (string.IsNullOrWhiteSpace(challenge)) challenge = Header(response, "X-NDW2-Challenge");
        var realm = Header(response, "X-NDM-Realm");
        if (string.IsNullOrWhiteSpace(realm)) realm = Header(response, "X-NDW2-Realm");
        if (string.IsNullOrWhiteSpace(challenge))
        {
            var auth = response.Headers.WwwAuthenticate.FirstOrDefault()?.ToString() ?? string.Empty;
            challenge = Match(auth, "challenge\\s*=\\s*[\"']?([^\"',\\s]+)");
            if (string.IsNullOrWhiteSpace(realm)) realm = Match(auth, "realm\\s*=\\s*[\"']?([^\"',]+)");
        }
        if (!string.IsNullOrWhiteSpace(body) && (string.IsNullOrWhiteSpace(challenge) || string.IsNullOrWhiteSpace(realm)))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (string.IsNullOrWhiteSpace(challenge) && root.TryGetProperty("challenge", out var c)) challenge = c.ToString();
                    if (string.IsNullOrWhiteSpace(realm) && root.TryGetProperty("realm", out var r)) realm = r.ToString();
                }
            }
            catch { }
        }
        // The realm falls back to "Quatano" when no source supplies one; an empty challenge is
        // returned as is.
        return (challenge.Trim(), string.IsNullOrWhiteSpace(realm) ? "Quatano" : realm.Trim());
    }

    /// <summary>
    /// Returns ten named candidates in a fixed order, each a lowercase hex digest of the challenge
    /// joined with a hashed credential, the challenge coming either before or after the credential
    /// hash. For example, "sha256_challenge_md5_user_realm_pass" is SHA-256 over the challenge
    /// followed by the MD5 hex of "user:realm:password".
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> BuildResponses(string username, string realm, string password, string challenge)
    {
        var md5UserRealmPass = Md5Hex($"{username}:{realm}:{password}");
        var sha256UserRealmPass = Sha256Hex($"{username}:{realm}:{password}");
        var md5UserPass = Md5Hex(username + ":" + password);
        var sha256UserPass = Sha256Hex(username + ":" + password);
        var md5Pass = Md5Hex(password);
        var sha256Pass = Sha256Hex(password);
        return new List<(string, string)>
        {
            ("sha256_challenge_md5_user_realm_pass", Sha256Hex(challenge + md5UserRealmPass)),
            ("sha256_challenge_sha256_user_realm_pass", Sha256Hex(challenge + sha256UserRealmPass)),
            ("sha256_challenge_md5_user_pass", Sha256Hex(challenge + md5UserPass)),
            ("sha256_challenge_sha256_user_pass", Sha256Hex(challenge + sha256UserPass)),
            ("sha256_challenge_sha256_pass", Sha256Hex(challenge + sha256Pass)),
            ("sha256_challenge_md5_pass", Sha256Hex(challenge + md5Pass)),
            ("sha256_md5_user_realm_pass_challenge", Sha256Hex(md5UserRealmPass + challenge)),
            ("sha256_sha256_user_realm_pass_challenge", Sha256Hex(sha256UserRealmPass + challenge)),
            ("md5_challenge_md5_user_realm_pass", Md5Hex(challenge + md5UserRealmPass)),
            ("md5_md5_user_realm_pass_challenge", Md5Hex(md5UserRealmPass + challenge))
        };
    }

    /// <summary>
    /// Case-insensitive, treats null as empty, and returns the first capture group, or empty when
    /// there is no match.
    /// </summary>
    private static string Match(string value, string pattern)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value ?? string.Empty, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }
    /// <summary>
    /// Convert.ToHexString yields uppercase, so the result is lowercased to give the lowercase hex
    /// that BuildResponses hashes and returns.
    /// </summary>
    private static string Md5Hex(string value) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
