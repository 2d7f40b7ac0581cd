using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenteRia.Models;
using FenteRia.Services;

namespace FenteRia.Views;

/// <summary>
/// 메인 창 — CID 수신, 통화 고객 표시, 채팅(TalkService), 메모, 상담 세션, 검색, 브리핑과 업데이트.
/// 화면 배치만 하고 조회·판단은 Services 가 한다.
/// </summary>
public partial class MainWindow : Window
{
    private readonly CidListenerService _cid = new();
    private readonly TalkService _talk = new();
    private readonly UpdateService _update = new();
    private string _phone = "", _name = "";
    private long _gcode;

    public MainWindow()
    {
        InitializeComponent();
        CidStatus.DataContext = _cid;
        // CID events are handled on the UI thread through the Dispatcher.
        _cid.CallReceived += call => Dispatcher.InvokeAsync(() => OnCallAsync(call));
        _cid.Start();
        // The listener is disposed when the window closes.
        Closed += (_, _) => _cid.Dispose();
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    private async Task OnLoadedAsync()
    {
        // Briefing and session list load before the update check, so a slow or declined update
        // does not delay them.
        Append(await BriefingService.BuildAsync());
        Sessions.ItemsSource = await TalkDbService.GetSessionsAsync();

        var check = await _update.CheckAsync();
        // A null result or no update ends here.
        if (check is not { HasUpdate: true }) return;
        if (MessageBox.Show($"새 버전 {check.LatestVersion} 을 받을까요?", "업데이트", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Progress created on the UI thread reports on it, so setting Text is allowed; v is a
        // fraction, e.g. 0.42 shows as 42%.
        var progress = new Progress<double>(v => UpdateStatus.Text = $"업데이트 받는 중 {v:P0}");
        try { UpdateStatus.Text = "업데이트 확인됨: " + await _update.DownloadAsync(check.PackageId, check.Sha256, progress); }
        catch (Exception ex) { UpdateStatus.Text = "업데이트 실패: " + ex.Message; }
    }

    private async Task OnCallAsync(CidCallInfo call)
    {
        // The stored customer name wins; the CID name is used only when the lookup returns an
        // empty name.
        var (name, code) = await TalkDbService.GetCustomerAsync(call.Phone);
        if (name.Length == 0) name = call.Name;
        // The call is logged with its receive time, not the current time.
        await TalkDbService.InsertCallAsync(call.ReceivedAt.ToString("yyyyMMdd"), call.ReceivedAt.ToString("HHmmss"), call.Phone, name, code);
        await ShowCallerAsync(call.Phone, name, code);
    }

    /// <summary>
    /// Sets the current caller that chat questions and memos use from now on.
    /// </summary>
    private async Task ShowCallerAsync(string phone, string name, long code)
    {
        (_phone, _name, _gcode) = (phone, name, code);
        CallerText.Text = code > 0 ? $"{phone}  {name}  ({code})" : $"{phone}  {name}";
        Orders.ItemsSource = (await TalkDbService.GetLastOrdsAsync(phone)).Select(o => o.Display).ToList();
        // Three sources are merged and sorted as text on Cday + Ctime, newest first.
        var history = (await TalkDbService.GetLogsAsync(phone))
            .Concat(await TalkDbService.GetSerHistoryAsync(phone))
            .Concat(await TalkDbService.GetTelHistoryAsync(phone))
            .OrderByDescending(l => l.Cday + l.Ctime);
        History.ItemsSource = history.Select(l => $"{l.DateLabel} {l.TimeLabel} {l.KindIcon} {l.Body}{(l.HasDetail ? " — " + l.Detail : "")}").ToList();
    }

    private async void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter with non-blank text sends.
        if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(Input.Text)) return;
        string question = Input.Text;
        // Cleared before the await so the user can keep typing.
        Input.Clear();
        Append("> " + question);
        Append(await _talk.AskAsync(question, _phone, _name, _gcode));
    }

    private async void Memo_Click(object sender, RoutedEventArgs e)
    {
        // A memo is saved even when no caller is set.
        if (string.IsNullOrWhiteSpace(Input.Text)) return;
        var now = DateTime.Now;
        await TalkDbService.InsertMemoAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), _phone, _name, _gcode, Input.Text);
        Append("[메모] " + Input.Text);
        Input.Clear();
    }

    private async void Sessions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Sessions.SelectedItem is not ChatSession s) return;
        var logs = await TalkDbService.GetSessionLogsAsync(s.CDay, s.CHour);
        Output.Text = string.Join("\n", logs.Select(l => $"{l.TimeLabel} {l.KindIcon} {l.Name} {l.Body}"));
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        string keyword = SearchBox.Text;
        CustomerCards.ItemsSource = await TalkTools.GetCustomerCardsAsync(keyword);
        ProductCards.ItemsSource = (await TalkTools.GetProductCardsAsync(keyword)).Select(p => $"{p.Sname} {p.Kug} {p.PriceLabel}").ToList();
        OrderCards.ItemsSource = (await TalkTools.GetOrderCardsAsync(keyword)).Select(o => $"{o.Jdate} {o.Jname} {o.Status} {o.Site}").ToList();
    }

    private async void CustomerCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a card makes that customer the current caller, as a call would, but no call is
        // logged.
        if (CustomerCards.SelectedItem is CustomerCard c) await ShowCallerAsync(c.Tel, c.Name, c.Code);
    }

    private void Append(string text)
    {
        Output.AppendText(text + "\n\n");
        Output.ScrollToEnd();
    }
}
