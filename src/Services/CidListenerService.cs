/*
 * Reads an INI setting to decide whether to listen and which host to use, then runs a background
 * loop that connects over TCP to port 1001 and reads EUC-KR text. The text is cut into lines, each
 * `//TEL/` packet is parsed into a `CidCallInfo`, and `CallReceived` is raised. `Start` launches
 * the loop and `Stop` sends `//END`, cancels it and waits briefly. The observable state properties
 * are updated through `Post` on the UI dispatcher. `_activeStream` is shared between the loop
 * thread and the caller of `Stop`.
 */
using System.Net.Sockets;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using FenteRia.Models;
using Alvolio;

namespace FenteRia.Services;

/// <summary>
/// 발신번호표시 실시간 수신 (CO-KEYSENS CoCid 호환 프로토콜).
/// TCP: 설정 호스트:1001 → 앱이 데이터를 밀어줌 (Push 방식)
/// 패킷 포맷: //TEL/회선|,번호|,No1|,C1|,이름|,
/// 종료 시:  //END
/// 재연결: 5초 → 10초 → 30초 반복
/// </summary>
public sealed partial class CidListenerService : ObservableObject, IDisposable
{
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private LinkState _cidState;
    [ObservableProperty] private string _cidMessage = "";

    public string CidHost { get; private set; } = "localhost";
    private const int CidPort = 1001;

    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private NetworkStream? _activeStream;

    public event Action<CidCallInfo>? CallReceived;

    private static (bool enabled, string host) ReadConfig()
    {
        // TEL/TALK = enabled,host  예: 1,203.0.113.10
        string[] p = MoaIni.Get("TEL", "TALK", "0,localhost").Split(',');
        // Enabled only when the first field is exactly "1" after trimming; "0", "yes" or an empty
        // value all give false.
        bool   enabled = p.Length > 0 && p[0].Trim() == "1";
        string host    = p.Length > 1 ? p[1].Trim() : "localhost";
        // A value such as "1," leaves an empty host, which falls back to localhost.
        if (string.IsNullOrWhiteSpace(host)) host = "localhost";
        return (enabled, host);
    }

    public void Start()
    {
        // The config is read again on every call, so `Restart` picks up edited INI values.
        var (enabled, host) = ReadConfig();
        MoaLog.Write($"[CID] 설정 TALK={(enabled ? 1 : 0)},{host}");
        IsEnabled   = enabled;
        CidHost     = host;

        if (!IsEnabled) return;
        // A loop that is still running is left alone, even though `CidHost` has just been
        // overwritten; a changed host only takes effect through `Restart`.
        if (_loopTask is { IsCompleted: false }) return;

        CidState  = LinkState.Connecting;
        CidMessage = "연결 시도 중…";
        _cts      = new CancellationTokenSource();
        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // `//END` is written before cancelling, while the loop still holds an open stream.
        SendEnd();
        _cts?.Cancel();
        // Waits at most 3 seconds and swallows any exception; the token source is disposed
        // afterwards even if the loop has not finished.
        try { _loopTask?.Wait(3000); } catch { }
        _cts?.Dispose();
        _cts      = null;
        _loopTask = null;
        // `IsEnabled` is cleared regardless of the INI value until `Start` reads it again.
        IsEnabled  = false;
        CidState   = LinkState.Disconnected;
        CidMessage = "";
    }

    public void Restart() { Stop(); Start(); }

    private void SendEnd()
    {
        try
        {
            if (_activeStream == null) return;
            byte[] data = Moa.EucKr.GetBytes("//END\r\n");
            _activeStream.Write(data, 0, data.Length);
        }
        catch { }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Retry delays grow from 5 to 10 to 30 seconds, then stay at 30. For example, failures
        // with wi=0,1,2,3 wait 5, 10, 30 and 30 seconds.
        int[] waits = [5000, 10000, 30000];
        int   wi    = 0;

        while (!ct.IsCancellationRequested)
        {
            TcpClient? tc = null;
            try
            {
                tc = new TcpClient();
                MoaLog.Write($"[CID] 연결 시도 {CidHost}:{CidPort}");
                await tc.ConnectAsync(CidHost, CidPort, ct);
                // A successful connect resets the backoff, so a drop after a good session retries
                // after 5 seconds.
                wi = 0;
                _activeStream = tc.GetStream();

                MoaLog.Write($"[CID] 연결 성공");
                Post(() => { CidState = LinkState.Connected; CidMessage = "연결됨"; });

                // This returns normally when the peer closes or a read fails, and control then
                // falls through to the retry wait below.
                await ReceiveLoopAsync(_activeStream, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // This is the same index the delay step uses, because `wi` is not changed in
                // between, so the logged seconds match the actual wait.
                int wait = waits[Math.Min(wi, waits.Length - 1)];
                MoaLog.Write($"[CID] 연결 실패: {ex.Message} — {wait / 1000}초 후 재시도");
            }
            finally
            {
                // Cleared before closing the socket so that `SendEnd` finds no stream once the
                // connection is gone.
                _activeStream = null;
                try { tc?.Close(); } catch { }
            }

            if (ct.IsCancellationRequested) break;

            Post(() =>
            {
                CidState   = LinkState.Connecting;
                CidMessage = "연결 안 됨 — 재시도 중";
            });

            int delay = waits[Math.Min(wi, waits.Length - 1)];
            wi++;
            // Cancellation during the wait ends the loop instead of retrying.
            try { await Task.Delay(delay, ct); } catch { break; }
        }
    }

    private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        byte[] buf     = new byte[4096];
        // The decoder keeps the first byte of a two-byte EUC-KR character split across reads.
        var    decoder = Moa.EucKr.GetDecoder();
        // The char buffer matches the byte buffer, since each EUC-KR character takes at least one
        // byte.
        char[] chars   = new char[buf.Length];
        // Holds text after the last newline until the rest of the line arrives.
        string pending = "";

        while (!ct.IsCancellationRequested)
        {
            int read;
            try
            {
                read = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                MoaLog.Write($"[CID] 연결 끊김: {ex.Message}");
                break;
            }

            // A zero-byte read means the remote side closed the connection.
            if (read == 0)
            {
                MoaLog.Write($"[CID] 연결 끊김: 원격 종료");
                break;
            }

            pending += new string(chars, 0, decoder.GetChars(buf, 0, read, chars, 0));
            int nl;
            // Given "//TEL/1|,010|,1|,2|,A|,\r\n//TE", the first line is processed and "//TE"
            // stays pending for the next read.
            while ((nl = pending.IndexOf('\n')) >= 0)
            {
                // Stripping '\r' lets both LF and CRLF line endings work.
                string line = pending[..nl].TrimEnd('\r');
                pending = pending[(nl + 1)..];
                MoaLog.Write($"[CID] 수신: {line}");
                ProcessLine(line);
            }
        }
    }

    private void ProcessLine(string line)
    {
        // //TEL/ 패킷을 모두 찾아 처리 (한 줄에 여러 개 올 수 있음)
        int start = line.IndexOf("//TEL/", StringComparison.Ordinal);
        if (start < 0)
        {
            MoaLog.Write($"[CID] 무시: {line}");
            return;
        }

        // TEL 앞에 다른 내용이 있으면 로그
        if (start > 0)
            MoaLog.Write($"[CID] 무시: {line[..start]}");

        while (start >= 0)
        {
            // The search starts past the current marker, so each packet runs up to the next
            // `//TEL/` or to the end of the line.
            int next = line.IndexOf("//TEL/", start + "//TEL/".Length, StringComparison.Ordinal);
            string pkt = next < 0 ? line[start..] : line[start..next];

            // 포맷: //TEL/회선|,번호|,No1|,C1|,이름|,
            string[] parts = pkt.Split(new[] { "|," }, StringSplitOptions.None);

            // A malformed packet is logged and skipped; later packets on the same line are still
            // handled.
            if (parts.Length < 5)
            {
                MoaLog.Write($"[CID] 파싱 실패: {pkt}");
                start = next;
                continue;
            }

            string header    = parts[0];                               // //TEL/회선
            string phone     = parts[1].Trim();
            // Non-numeric fields become 0 instead of failing the packet.
            int    no1       = int.TryParse(parts[2].Trim(), out int n1) ? n1 : 0;
            int    c1        = int.TryParse(parts[3].Trim(), out int c)  ? c  : 0;
            // This strips a leftover '|' or ',' when the name is the last field and its separator
            // is cut short.
            string name      = parts[4].Trim().TrimEnd('|').TrimEnd(',');

            // A bare "//TEL/" header gives an empty channel.
            string chnl = header.Length > "//TEL/".Length
                ? header["//TEL/".Length..].Trim() : "";

            MoaLog.Write($"[CID] 파싱: 회선={chnl} 번호={phone} No1={no1} C1={c1} 이름={name}");

            // Handlers run synchronously on the receive thread, so reading pauses until they
            // return, and UI work must be marshalled by the handler.
            CallReceived?.Invoke(new CidCallInfo
            {
                Phone      = phone,
                Line       = chnl,
                Name       = name,
                C1         = c1,
                ReceivedAt = DateTime.Now,
            });

            start = next;
        }
    }

    /// <summary>
    /// Marshals property changes onto the WPF dispatcher asynchronously when called off the UI
    /// thread. It runs inline on the UI thread or when there is no `Application`.
    /// </summary>
    private static void Post(Action a)
    {
        var d = Application.Current?.Dispatcher;
        if (d != null && !d.CheckAccess()) d.BeginInvoke(a);
        else a();
    }

    public void Dispose() => Stop();
}
