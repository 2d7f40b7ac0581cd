using System.Windows;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Alvolio;
using FenteRia.Services;
using FenteRia.Views;
using FenteRia.Models;

namespace FenteRia;

public partial class App : Application
{
    // WinExe 라서 콘솔 출력은 AttachConsole(-1) 후 SetOut 필요
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
    private static extern bool AttachConsole(int dwProcessId);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Configuration and the database are loaded before the headless switches are checked, so
        // every mode sees the same catalogues and lexicon as the UI.
        AppConfig.Load();
        MoaDB.Init(false);
        // The task is not awaited, so schema creation may still be running when the first qlog
        // write happens.
        TalkDbService.EnsureQlogSchemaAsync();   // QAG_qlog 컬럼 보장 (fire-and-forget)
        TalkDbService.CleanupOldQlogFiles(90);   // 오래된 Qlog 파일 정리

        string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        QuestionMatcher.Load(Path.Combine(dataDir, "QuestionCatalog.json"));
        TalkTools.LoadFaqs(Path.Combine(dataDir, "FaqAnswers.json"));
        // 토큰 분류 어휘사전 (token_lexicon.json) + 브리핑 설정 (briefing.json)
        TokenClassifier.Load(Path.Combine(dataDir, "token_lexicon.json"));
        BriefingService.LoadConfig(Path.Combine(dataDir, "briefing.json"));

        // --eval / --eval-ai: UI 없이 골드셋 채점 모드
        // --eval=로컬 전용(재현가능) / --eval-ai=로컬+AI 폴백(API 비용 발생)
        if (e.Args.Contains("--eval") || e.Args.Contains("--eval-ai"))
        {
            bool aiFallback = e.Args.Contains("--eval-ai");
            // AttachConsole returns false when there is no parent console, for example when
            // launched from Explorer; output then goes only to MoaLog and, for eval, to the
            // progress file.
            if (AttachConsole(ATTACH_PARENT_PROCESS))
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // OnStartup must return without awaiting, so the run is handed to ExitOnFailure and ends
            // the process itself through Shutdown. No MainWindow is created on this path.
            ExitOnFailure(RunEvalAndExitAsync(aiFallback));
            return;
        }

        // --qlog-audit: QAG_qlog 마스킹 감사 추출
        // goldset.tsv 에서 입력을 읽어 마스킹 검증 TSV 를 만든다.
        if (e.Args.Contains("--qlog-audit"))
        {
            if (AttachConsole(ATTACH_PARENT_PROCESS))
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            ExitOnFailure(RunQlogAuditAndExitAsync());
            return;
        }

        // --resolver-perf: EntityResolver 1회 검색 지연시간 측정 (Hits[0] 포맷 확인용)
        if (e.Args.Contains("--resolver-perf"))
        {
            if (AttachConsole(ATTACH_PARENT_PROCESS))
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            ExitOnFailure(RunResolverPerfAndExitAsync());
            return;
        }

        var win = new MainWindow();
        win.Show();
    }

    // A headless run that throws would otherwise leave the windowless process running: the error
    // is shown and logged, and the process exits with 1.
    private async void ExitOnFailure(Task run)
    {
        try { await run; }
        catch (Exception ex)
        {
            Console.WriteLine("[Headless] 실패: " + ex.Message);
            MoaLog.Write("[Headless] 실패: " + ex);
            Shutdown(1);
        }
    }

    // --resolver-perf: 워밍업 1회 후 4개 키워드를 각각 1회 검색
    private async Task RunResolverPerfAndExitAsync()
    {
        // 워밍업 — 최초 로드 비용은 측정에서 제외
        await EntityResolver.ResolveAsync(new List<ClassifiedToken>
        {
            new ClassifiedToken { Text = "워밍업더미", Category = "unknown" },
        });

        string[] keywords = ["파이프", "비닐", "호스", "고추망"];
        foreach (string kw in keywords)
        {
            var tokens = new List<ClassifiedToken>
            {
                new ClassifiedToken { Text = kw, Category = "unknown" },
            };

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var results = await EntityResolver.ResolveAsync(tokens);
            sw.Stop();

            // This requires both a result and a hit; an empty search prints (없음) instead of
            // throwing on index 0.
            string top = results.Count > 0 && results[0].Hits.Count > 0
                ? $"{results[0].Hits[0].Kind}:{results[0].Hits[0].Name}(score={results[0].Hits[0].Score},grade={results[0].Hits[0].Grade})"
                : "(없음)";
            string line = $"[ResolverPerf] {kw} — {sw.ElapsedMilliseconds}ms — Hits[0]={top}";
            Console.WriteLine(line);
            MoaLog.Write(line);
        }

        Shutdown(0);
    }

    // --qlog-audit: goldset.tsv 의 각 입력을 Classify→Resolve→Build 시켜 마스킹 결과 TSV 를 만든다.
    // 판정 REVIEW 행 = 마스킹했는데 잔여단어가 남은 행(새어나간 실명 후보).
    private async Task RunQlogAuditAndExitAsync()
    {
        string? docsDir = FindDocsDir();
        if (docsDir is null)
        {
            MoaLog.Write("[QlogAudit] docs/goldset.tsv 를 찾을 수 없습니다. FenteRia 프로젝트 루트에서 실행해주세요.");
            Shutdown(1);
            return;
        }

        List<EvalCase> cases = GoldsetLoader.Load(Path.Combine(docsDir, "goldset.tsv"));
        if (cases.Count == 0)
        {
            MoaLog.Write("[QlogAudit] goldset.tsv 에 로드된 케이스가 없습니다.");
            Shutdown(1);
            return;
        }

        string outPath = Path.Combine(docsDir, "qlog_mask_audit_20260902.tsv");
        var sb = new System.Text.StringBuilder();
        sb.Append("id\tquestion\tpattern\tunresolved\t판정\r\n");

        int leakCandidates = 0;
        foreach (EvalCase c in cases)
        {
            var tokens = TokenClassifier.Classify(c.Question);
            var resolved = await EntityResolver.ResolveAsync(tokens);
            var built = QuestionPattern.Build(c.Question, tokens, resolved);

            // Both null and empty Unresolved count as OK; only a non-empty remainder makes a
            // REVIEW row.
            bool hasUnresolved = !string.IsNullOrEmpty(built.Unresolved);
            string verdict = hasUnresolved ? "REVIEW" : "OK";
            if (hasUnresolved) leakCandidates++;

            sb.Append(TsvCell(c.Id.ToString())).Append('\t');
            sb.Append(TsvCell(c.Question)).Append('\t');
            sb.Append(TsvCell(built.Pattern)).Append('\t');
            sb.Append(TsvCell(built.Unresolved)).Append('\t');
            sb.Append(TsvCell(verdict)).Append("\r\n");
        }

        // The file is written once, after every case has run, so a failure partway through leaves
        // no partial TSV. UTF-8 is written without a BOM.
        File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));

        string summary = $"[QlogAudit] {cases.Count}건 처리, 잔여단어 있는 행(REVIEW) {leakCandidates}건 → {outPath}";
        Console.WriteLine(summary);
        MoaLog.Write(summary);
        Shutdown(0);
    }

    /// <summary>
    /// Tabs and line breaks become spaces so that each case stays on exactly one TSV row with five
    /// columns. Null becomes an empty cell.
    /// </summary>
    private static string TsvCell(string? s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    // aiFallback=false(--eval): 로컬 전용·API 호출 0, 재현가능 / =true(--eval-ai): 로컬+AI 폴백(API 비용 발생)
    // 진행률: 케이스마다 콘솔 + eval_progress.log 파일에도 기록(헤드리스 실행 시 출력 버퍼링 우회용)
    private async Task RunEvalAndExitAsync(bool aiFallback)
    {
        string? docsDir = FindDocsDir();
        if (docsDir is null)
        {
            MoaLog.Write("[Eval] docs/goldset.tsv 를 찾을 수 없습니다. FenteRia 프로젝트 루트에서 실행해주세요.");
            Shutdown(1);
            return;
        }

        var cases = GoldsetLoader.Load(Path.Combine(docsDir, "goldset.tsv"));
        if (cases.Count == 0)
        {
            MoaLog.Write("[Eval] goldset.tsv 에 로드된 케이스가 없습니다.");
            Shutdown(1);
            return;
        }

        string progressPath = Path.Combine(docsDir, "eval_progress.log");
        int enabledCount = cases.Count(c => c.Enabled);
        string modeLabel = aiFallback
            ? "로컬+AI 폴백(--eval-ai, API 비용 발생)"
            : "로컬 전용(--eval, API 호출 0·재현가능)";
        // WriteAllText truncates the log left by the previous run. The total counts only enabled
        // cases, so it can be smaller than cases.Count.
        File.WriteAllText(progressPath, $"[Eval] 시작 {DateTime.Now:yyyy-MM-dd HH:mm:ss} — 총 {enabledCount}건 — 모드: {modeLabel}{Environment.NewLine}");

        var runner = new EvalRunner(aiFallback);
        // The callback appends to the file once per case, so progress survives even if console
        // output is buffered or missing.
        var results = await runner.RunAsync(cases,
            onCaseDone: (n, total, r) => LogCaseProgress(progressPath, n, total, r));

        // A single timestamp is taken so that the report's file name and its contents agree.
        DateTime now = DateTime.Now;
        string summary = EvalReport.BuildConsoleSummary(results);
        Console.WriteLine(summary);
        MoaLog.Write(summary);
        // The summary also goes to the progress file, so that file alone shows the whole run.
        AppendProgressLine(progressPath, summary);

        // Seconds in the file name keep successive runs from overwriting each other, except for
        // two runs within the same second.
        string reportPath = Path.Combine(docsDir, $"eval_report_{now:yyyyMMdd_HHmmss}.md");
        File.WriteAllText(reportPath, EvalReport.BuildMarkdown(results, now));
        Console.WriteLine($"[Eval] 리포트 저장: {reportPath}");
        MoaLog.Write($"[Eval] 리포트 저장: {reportPath}");
        Shutdown(0);
    }

    // 케이스별 진행 기록 — "[n/total] id 질문 → 소스 → 판정" + AI 가 SQL 을 생성했으면 SQL 앞 120자.
    private static void LogCaseProgress(string progressPath, int n, int total, EvalResult r)
    {
        string line = $"[{n}/{total}] {r.Id} {r.Question} → {r.Source} → {r.Verdict}";
        if (r.Source == "ai" && !string.IsNullOrEmpty(r.GeneratedSql))
        {
            string sql = r.GeneratedSql.Replace('\r', ' ').Replace('\n', ' ');
            // This keeps the first 120 characters and adds "...". For example, a 300-character SQL
            // string becomes 123 characters.
            line += " | SQL: " + (sql.Length > 120 ? sql[..120] + "..." : sql);
        }
        Console.WriteLine(line);
        AppendProgressLine(progressPath, line);
    }

    // eval_progress.log 에 한 줄 추가
    private static void AppendProgressLine(string path, string line)
        => File.AppendAllText(path, line + Environment.NewLine);

    // 프로젝트 루트 찾기 — 실행 위치가 FenteRia/ 든 FenteRia/bin/..../ 든 docs/goldset.tsv 를 탐색
    private static string? FindDocsDir()
    {
        // The current directory is checked first, so a run from the project root wins over the
        // build output folder.
        foreach (string? root in new[] { Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory })
        {
            if (root is null) continue;
            string candidate = Path.Combine(root, "docs");
            if (File.Exists(Path.Combine(candidate, "goldset.tsv"))) return candidate;
        }

        DirectoryInfo? dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // The search walks up at most five levels from BaseDirectory (i = 0 is BaseDirectory
        // itself), which covers bin/Debug/<tfm>-style nesting; it stops early at the filesystem
        // root.
        for (int i = 0; i < 5 && dir != null; i++, dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "docs", "goldset.tsv");
            if (File.Exists(candidate)) return Path.Combine(dir.FullName, "docs");
        }
        return null;
    }
}
