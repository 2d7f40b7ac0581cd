/*
 * Holds a fixed Korean text summary of the MySQL tables, key columns, status codes and the
 * receivable formula, kept as a single string for insertion into an AI system prompt.
 */
namespace FenteRia.Services;

/// <summary>Claude 시스템 프롬프트에 삽입되는 컴팩트 DB 테이블 요약.</summary>
internal static class DbSchema
{
    /// <summary>
    /// This is a raw string literal, so its common indentation is removed. Nothing here checks it
    /// against the real database, so schema changes must be copied in by hand.
    /// </summary>
    internal static readonly string Summary = """
        ## DB 테이블 요약 (MySQL 5.x, 농자재 도소매 ERP)

        ### 거래처
        gere(code PK, name 거래처명, tel 전화, htel 휴대폰, fax, juso 주소, hms 미수금잔액, sg 단가구분)

        ### 상품/재고
        sang(scode PK, sname 상품명, kug 규격, unit 단위, tg 매출가, ig 원가, bar 바코드)
        sangc(scode, cno 창고번호, cjg 재고량, cbo 박스수, cjj 예약량)  — 재고는 sangc.cjg 사용
        scc(cno PK, cname 창고명)  — cno=1:벌교창고, cno=11:영광창고

        ### 주문
        ord(xkey PK, jdate 주문일, code 거래처코드, jname 주문자, jtel 주문자전화,
            bname 수령인, btel 수령인전화,
            gu 상태(0=입금전/1=배송준비중/2=배송완료/3=포장중/5=회수중/6=취소완료/7=교환완료/8=오배송완료/9=반품완료),
            osg 주문금액, obg1 배송비)
        osan(xkey, okey, scode, osu 수량, otg 단가, cno 창고번호)

        ### 매출·미수금
        mtig(mkey PK, mgu=21 고정, mday 거래일, no1 전표번호, code 거래처코드,
             gs 공급가, vat 부가세, ig 입금액, dcg 할인, hms 미수금잔액, xkey 주문연계)
        tsan(mgu, mday, no1, no2 행번호, scode, sname, kug, su 수량, tg 단가)

        미수금 계산: gs + vat - ig - dcg = hms
        현재 미수 잔액: SELECT hms FROM mtig WHERE mgu=21 AND code=거래처코드 ORDER BY mday DESC, no1 DESC LIMIT 1

        ### 상담로그
        fenteria_log(id PK, cday, ctime, phone, name, gcode,
                    kind(0=통화/1=메모/2=AI질문/3=AI답변), body)
        """;
}
