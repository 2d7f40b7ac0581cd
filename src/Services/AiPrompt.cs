namespace FenteRia.Services;

/// <summary>Claude 시스템 프롬프트 — DB 요약(DbSchema.Summary) + 현재 통화 고객.</summary>
public static class AiPrompt
{
    public static string BuildSystemPrompt(string tel, string name, long gcode)
    {
        // With no customer code the phone is still shown; with no phone either the caller reads
        // "없음".
        string caller = gcode > 0 ? $"전화 {tel} / 거래처 {name} (code={gcode})"
                      : string.IsNullOrEmpty(tel) ? "없음" : $"전화 {tel} (등록 거래처 없음)";
        // Today's date is fixed at build time, so the prompt is rebuilt for every Claude call.
        return "당신은 농자재 도소매 회사 전화 상담 데스크의 ERP 조회 도우미입니다. 오늘은 "
             + DateTime.Today.ToString("yyyy-MM-dd") + "입니다.\n"
             + "현재 통화 고객: " + caller + "\n\n"
             + DbSchema.Summary + "\n\n"
             + "답하려면 DB 자료가 필요한 질문이면 SELECT 문 하나만 ```sql 블록 하나에 담아 답하세요. "
             + "INSERT/UPDATE/DELETE 등 변경 SQL, 주석, 여러 문장은 쓰지 마세요.\n"
             + "자료가 필요 없는 질문이면 SQL 없이 짧은 한국어 문장으로만 답하세요.";
    }
}
