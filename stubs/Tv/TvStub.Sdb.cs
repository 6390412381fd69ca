using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Apps2Samsung.Stubs.Tv;

// Stands in for the TV's sdbd (Tizen's SDB daemon, ADB's wire protocol) on port 26101: the
// handshake with one AUTH request, shell: with the TV's app commands, capability: and sync: pushes
// into the staging folder.
public sealed partial class TvStub
{
    public const int SdbPort = 26101;

    /// <summary>Where a pushed package goes on a TV; it lands in <see cref="Staging"/> here.</summary>
    public const string StagingPath = "/home/owner/share/tmp/sdk_tools/tmp/";

    private const uint Cnxn = 0x4e584e43, Auth = 0x48545541, Open = 0x4e45504f, Okay = 0x59414b4f, Wrte = 0x45545257, Clse = 0x45534c43;

    /// <summary>The largest data a message to the host carries, as an older sdbd advertises.</summary>
    private const int SdbMaxData = 4096;

    /// <summary>The public keys the TV accepted, as a TV remembers the computers it allowed.</summary>
    private readonly List<RSAParameters> _sdbKeys = new();

    /// <summary>When each app was installed; the preinstalled ones came with the TV.</summary>
    private readonly Dictionary<string, DateTime> _installedAt = new();

    /// <summary>
    /// Last check before a package is accepted (signatures, author, refused ids). Leave
    /// <paramref name="failure"/> null to accept; otherwise it is the TV's words after the app id,
    /// ending in failed[...], e.g. "install failed[118, -12]".
    /// </summary>
    partial void CheckPackage(string packagePath, string packageId, ref string? failure);

    /// <summary>After `0 was_execute` has started an app (TV-Store and the debug agent start from here).</summary>
    partial void OnLaunched(string appId);

    /// <summary>
    /// Serves one SDB connection until the host closes it, then closes the stream. A peer other
    /// than the Developer IP is closed at once, as a TV does.
    /// </summary>
    public async Task ServeSdbAsync(Stream stream, string peerIp, CancellationToken ct)
    {
        await using var _ = stream;
        if (peerIp != DeveloperIp)
        {
            Note($"sdbd: closed a connection from {peerIp} (Developer IP is {DeveloperIp})");
            return;
        }
        try
        {
            await new SdbSession(this, stream).RunAsync(ct);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or OperationCanceledException)
        {
            // The host went away.
        }
    }

    /// <summary>sdbd on 26101.</summary>
    private Task StartSdbAsync()
    {
        ListenSdb(SdbPort, peerAs: null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Serves SDB on a port of the TV until the stand-in stops. <paramref name="peerAs"/>, when
    /// given, is the address every connection counts as coming from (TV-Store's relay: 127.0.0.1).
    /// </summary>
    private void ListenSdb(int port, string? peerAs)
    {
        var listener = new TcpListener(IPAddress.Parse(Ip), port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        var stop = new CancellationTokenSource();
        _running.Add(new SdbListener(listener, stop, AcceptSdbAsync(listener, peerAs, stop.Token)));
    }

    private async Task AcceptSdbAsync(TcpListener listener, string? peerAs, CancellationToken ct)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            var peer = peerAs ?? ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            _ = Task.Run(async () =>
            {
                using (client) await ServeSdbAsync(client.GetStream(), peer, ct);
            }, CancellationToken.None);
        }
    }

    /// <summary>What a shell command prints, in the pieces the TV sends.</summary>
    private List<string> Shell(string command)
    {
        Note("sdbd: shell " + command);
        return command.Split(' ', StringSplitOptions.RemoveEmptyEntries) switch
        {
            ["0", "vd_applist"] => [AppList()],
            ["0", "vd_appinstall", var packageId, .. var path] when path.Length > 0 => Install(packageId, string.Join(' ', path)),
            ["0", "vd_appuninstall", .. var appId] when appId.Length > 0 => Uninstall(string.Join(' ', appId)),
            ["0", "was_execute", .. var appId] when appId.Length > 0 => Launch(string.Join(' ', appId)),
            ["0", "getduid"] => [Duid + "\n"],
            _ => [$"sh: {command}: command not found\n"],
        };
    }

    private string AppList()
    {
        const string line = "------------------------------------------------------------\n";
        var text = new StringBuilder(line);
        lock (_gate)
        {
            foreach (var app in Apps)
            {
                var installed = _installedAt.TryGetValue(app.Id, out var at) ? at : new DateTime(2023, 3, 1, 9, 0, 0);
                text.Append($"app_tizen_id     = {app.Id}\n")
                    .Append($"app_title        = {app.Name}\n")
                    .Append($"app_version      = {app.Version}\n")
                    .Append($"app_install_date = {installed:yyyy-MM-dd HH:mm:ss}\n")
                    .Append($"app_removable    = {(app.Removable ? 1 : 0)}\n")
                    .Append(line);
            }
        }
        return text.ToString();
    }

    private List<string> Install(string packageId, string path)
    {
        var output = new List<string> { $"app_id[{packageId}] install start\n" };
        var file = StagingFile(path);
        string? failure = null;
        var app = file is not null && File.Exists(file) ? ReadPackage(file) : null;
        if (file is null || !File.Exists(file)) failure = "install failed[118, -2]";
        else if (app is null) failure = "install failed[118, -6]";
        else if (app.PackageId != packageId) failure = "install failed[118, -5]";
        else CheckPackage(file, packageId, ref failure);
        if (failure is not null || app is null)
        {
            Note($"sdbd: {packageId}: {failure}");
            output.Add($"app_id[{packageId}] {failure}\n");
            return output;
        }
        output.AddRange(new[] { 25, 50, 75, 100 }.Select(pct => $"app_id[{packageId}] installing[{pct}]\n"));
        app = Installed(file!, app);
        lock (_gate)
        {
            // An update replaces the app of the same package.
            var old = Apps.FindIndex(a => a.PackageId == app.PackageId || a.Id == app.Id);
            if (old >= 0) Apps[old] = app;
            else Apps.Add(app);
            _installedAt[app.Id] = DateTime.Now;
        }
        Note($"sdbd: installed {app.Id} {app.Version}");
        output.Add($"app_id[{packageId}] install completed\n");
        return output;
    }

    private List<string> Uninstall(string appId)
    {
        TvApp? app;
        lock (_gate) app = Apps.FirstOrDefault(a => a.Id == appId);
        if (app is null) return [$"app_id[{appId}] uninstall failed[-2]: no such app is installed\n"];
        // Store and preinstalled apps are removed only from the TV's own Apps settings.
        if (app.Store || !app.Removable) return [$"app_id[{appId}] uninstall start\n", $"app_id[{appId}] uninstall failed[132]\n"];
        lock (_gate)
        {
            Apps.Remove(app);
            Running.Remove(appId);
        }
        Note("sdbd: uninstalled " + appId);
        return [$"app_id[{appId}] uninstall start\n", $"app_id[{appId}] uninstalling[50]\n", $"app_id[{appId}] uninstall completed\n"];
    }

    private List<string> Launch(string appId)
    {
        lock (_gate)
        {
            if (!Apps.Any(a => a.Id == appId)) return [$"app_id[{appId}] launch failed[-2]: no such app is installed\n"];
            Running.Add(appId);
        }
        Note("sdbd: launched " + appId);
        OnLaunched(appId);
        return [$"app_id[{appId}] launch completed\n"];
    }

    private string Capability() =>
        "secure_protocol:disabled\nintershell_support:disabled\nfilesync_support:pushpull\nrootonoff_support:disabled\n" +
        "cpu_arch:armv7\nprofile_name:tv\nvendor_name:Samsung\ncan_launch:tv-samsung\n" +
        $"sdk_toolpath:{StagingPath.TrimEnd('/')}\ndevice_name:{Name}\nplatform_version:{Tizen}\nsdbd_version:2.2.31\n";

    /// <summary>The staging file for a TV path in the staging folder; null for any other path.</summary>
    private string? StagingFile(string tvPath)
    {
        var name = tvPath.StartsWith(StagingPath) ? tvPath[StagingPath.Length..] : string.Empty;
        return name.Length == 0 || name.Contains('/') || name is "." or ".." ? null : Path.Combine(Staging, name);
    }

    /// <summary>The app a .wgt (config.xml) or .tpk (tizen-manifest.xml) holds; null when it is not readable.</summary>
    private static TvApp? ReadPackage(string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            if (zip.GetEntry("config.xml") is { } config)
            {
                XElement root;
                using (var stream = config.Open()) root = XDocument.Load(stream).Root!;
                var app = root.Elements().First(e => e.Name.LocalName == "application");
                var id = (string)app.Attribute("id")!;
                var name = root.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value.Trim();
                return new TvApp(id, string.IsNullOrEmpty(name) ? id : name, (string?)root.Attribute("version") ?? string.Empty,
                    (string)app.Attribute("package")!, Removable: true, Store: false);
            }
            if (zip.GetEntry("tizen-manifest.xml") is { } manifest)
            {
                XElement root;
                using (var stream = manifest.Open()) root = XDocument.Load(stream).Root!;
                var app = root.Elements().First(e => e.Attribute("appid") is not null);
                var id = (string)app.Attribute("appid")!;
                var label = app.Elements().FirstOrDefault(e => e.Name.LocalName == "label")?.Value.Trim();
                return new TvApp(id, string.IsNullOrEmpty(label) ? id : label, (string?)root.Attribute("version") ?? string.Empty,
                    (string)root.Attribute("package")!, Removable: true, Store: false);
            }
        }
        catch (Exception e) when (e is InvalidDataException or IOException or XmlException or InvalidOperationException or ArgumentNullException)
        {
            // Not a package the TV can read.
        }
        return null;
    }

    /// <summary>Verifies a signed AUTH token against the keys the TV accepted.</summary>
    private bool KnowsSignature(byte[] token, byte[] signature)
    {
        lock (_gate)
        {
            return _sdbKeys.Any(parameters =>
            {
                using var rsa = RSA.Create(parameters);
                return rsa.VerifyHash(token, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            });
        }
    }

    /// <summary>
    /// Accepts a public key in ADB's form: base64 of little-endian words (length in words,
    /// n0inv, modulus, R^2, exponent), a space and a name. False when it is not one.
    /// </summary>
    private bool AcceptKey(byte[] data)
    {
        try
        {
            var bytes = Convert.FromBase64String(Encoding.UTF8.GetString(data).TrimEnd('\0').Split(' ')[0]);
            var words = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            var modulus = new BigInteger(bytes.AsSpan(8, 4 * words), isUnsigned: true);
            var exponent = new BigInteger(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(8 + 8 * words)));
            lock (_gate)
            {
                _sdbKeys.Add(new RSAParameters
                {
                    Modulus = modulus.ToByteArray(isUnsigned: true, isBigEndian: true),
                    Exponent = exponent.ToByteArray(isUnsigned: true, isBigEndian: true),
                });
            }
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return false;
        }
    }

    private sealed class SdbListener(TcpListener listener, CancellationTokenSource stop, Task loop) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            listener.Stop();
            await loop;
            stop.Dispose();
        }
    }

    private readonly record struct Message(uint Command, uint Arg0, uint Arg1, byte[] Data);

    /// <summary>One host connection: the handshake, then its streams one after another.</summary>
    private sealed class SdbSession(TvStub tv, Stream stream)
    {
        private uint _nextId = 1;
        private int _hostMaxData = SdbMaxData;

        public async Task RunAsync(CancellationToken ct)
        {
            var hello = await ReadAsync(ct);
            if (hello.Command != Cnxn) return;
            _hostMaxData = (int)Math.Clamp(hello.Arg1, 256, 1024 * 1024);

            // One AUTH request: a key the TV accepted before signs the token; otherwise the host
            // offers its public key, which the TV accepts (as its owner would on screen).
            var token = RandomNumberGenerator.GetBytes(20);
            await WriteAsync(Auth, 1, 0, token, ct);
            var answer = await ReadAsync(ct);
            if (!(answer is { Command: Auth, Arg0: 2 } && tv.KnowsSignature(token, answer.Data)))
            {
                if (answer is { Command: Auth, Arg0: 2 })
                {
                    await WriteAsync(Auth, 1, 0, RandomNumberGenerator.GetBytes(20), ct);
                    answer = await ReadAsync(ct);
                }
                if (answer is not { Command: Auth, Arg0: 3 } || !tv.AcceptKey(answer.Data)) return;
                tv.Note("sdbd: accepted a new host key");
            }
            await WriteAsync(Cnxn, 0x02000000, SdbMaxData, Encoding.UTF8.GetBytes($"device::ro.product.model={tv.Model};ro.product.device=tv;\0"), ct);

            while (true)
            {
                var message = await ReadAsync(ct);
                // Anything else (the host's CLSE after ours, a stray OKAY) needs no answer.
                if (message.Command == Open) await ServeStreamAsync(message, ct);
            }
        }

        private async Task ServeStreamAsync(Message open, CancellationToken ct)
        {
            var (local, remote) = (_nextId++, open.Arg0);
            var service = Encoding.UTF8.GetString(open.Data).TrimEnd('\0');
            if (!service.StartsWith("shell:") && service is not ("capability:" or "sync:"))
            {
                await WriteAsync(Clse, 0, remote, [], ct);
                return;
            }
            await WriteAsync(Okay, local, remote, [], ct);
            if (service == "sync:")
            {
                await new SyncTransfer(tv, this, local, remote).RunAsync(ct);
                return;
            }
            var output = service == "capability:" ? [tv.Capability()] : tv.Shell(service["shell:".Length..]);
            foreach (var piece in output)
                if (!await SendAsync(local, remote, Encoding.UTF8.GetBytes(piece), ct)) return;
            await WriteAsync(Clse, local, remote, [], ct);
        }

        /// <summary>Sends stream data in WRTE messages the host accepts, each after the OKAY for the one before; false when the host closed the stream.</summary>
        public async Task<bool> SendAsync(uint local, uint remote, byte[] data, CancellationToken ct)
        {
            for (var offset = 0; offset < data.Length; offset += _hostMaxData)
            {
                await WriteAsync(Wrte, local, remote, data[offset..Math.Min(data.Length, offset + _hostMaxData)], ct);
                Message reply;
                do reply = await ReadAsync(ct);
                while (reply.Arg1 != local || reply.Command is not (Okay or Clse));
                if (reply.Command == Clse) return false;
            }
            return true;
        }

        /// <summary>The next stream data from the host (acknowledged), or null when it closed the stream.</summary>
        public async Task<byte[]?> ReceiveAsync(uint local, uint remote, CancellationToken ct)
        {
            while (true)
            {
                var message = await ReadAsync(ct);
                if (message.Arg1 != local) continue;
                if (message.Command == Clse) return null;
                if (message.Command != Wrte) continue;
                await WriteAsync(Okay, local, remote, [], ct);
                return message.Data;
            }
        }

        public async Task WriteAsync(uint command, uint arg0, uint arg1, byte[] data, CancellationToken ct)
        {
            var bytes = new byte[24 + data.Length];
            var header = bytes.AsSpan();
            BinaryPrimitives.WriteUInt32LittleEndian(header, command);
            BinaryPrimitives.WriteUInt32LittleEndian(header[4..], arg0);
            BinaryPrimitives.WriteUInt32LittleEndian(header[8..], arg1);
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..], (uint)data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(header[16..], (uint)data.Sum(b => b));
            BinaryPrimitives.WriteUInt32LittleEndian(header[20..], command ^ 0xFFFFFFFF);
            data.CopyTo(bytes, 24);
            await stream.WriteAsync(bytes, ct);
        }

        /// <summary>One message, however the bytes arrive; a bad magic or checksum ends the connection.</summary>
        private async Task<Message> ReadAsync(CancellationToken ct)
        {
            var header = new byte[24];
            await stream.ReadExactlyAsync(header, ct);
            var command = BinaryPrimitives.ReadUInt32LittleEndian(header);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            if (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20)) != (command ^ 0xFFFFFFFF) || length > 1024 * 1024)
                throw new InvalidDataException("not an SDB message");
            var data = new byte[length];
            await stream.ReadExactlyAsync(data, ct);
            if ((uint)data.Sum(b => b) != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16)))
                throw new InvalidDataException("SDB checksum mismatch");
            return new Message(command, BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), data);
        }
    }

    /// <summary>
    /// One sync: stream: requests of a 4-byte id and a little-endian length, in a byte stream that
    /// the host's WRTE messages split anywhere.
    /// </summary>
    private sealed class SyncTransfer(TvStub tv, SdbSession session, uint local, uint remote)
    {
        private readonly List<byte> _buffer = new();

        public async Task RunAsync(CancellationToken ct)
        {
            while (true)
            {
                var (id, length) = await RequestAsync(ct);
                if (id != "SEND")
                {
                    // QUIT, or something this sdbd does not serve: either way the stream ends.
                    await session.WriteAsync(Clse, local, remote, [], ct);
                    return;
                }
                var target = Encoding.UTF8.GetString(await TakeAsync(length, ct)).Split(',')[0];
                var file = tv.StagingFile(target);
                using (var content = new MemoryStream())
                {
                    while (true)
                    {
                        var (part, size) = await RequestAsync(ct);
                        if (part == "DONE") break;
                        if (part != "DATA") throw new InvalidDataException("unexpected sync request " + part);
                        content.Write(await TakeAsync(size, ct));
                    }
                    if (file is not null) await File.WriteAllBytesAsync(file, content.ToArray(), ct);
                }
                tv.Note(file is null ? "sdbd: refused a push to " + target : "sdbd: received " + target);
                var reply = file is null ? Encoding.UTF8.GetBytes("couldn't create file: Permission denied") : [];
                var header = new byte[8];
                Encoding.ASCII.GetBytes(file is null ? "FAIL" : "OKAY", header);
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)reply.Length);
                if (!await session.SendAsync(local, remote, [.. header, .. reply], ct)) return;
            }
        }

        private async Task<(string Id, int Length)> RequestAsync(CancellationToken ct)
        {
            var header = await TakeAsync(8, ct);
            return (Encoding.ASCII.GetString(header, 0, 4), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)));
        }

        private async Task<byte[]> TakeAsync(int count, CancellationToken ct)
        {
            while (_buffer.Count < count)
                _buffer.AddRange(await session.ReceiveAsync(local, remote, ct) ?? throw new EndOfStreamException("the host closed the transfer"));
            var taken = _buffer.GetRange(0, count).ToArray();
            _buffer.RemoveRange(0, count);
            return taken;
        }
    }
}
