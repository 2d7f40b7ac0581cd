/*
 * Splits a free-text query into classified tokens using a synonym lexicon loaded from JSON. Load
 * fills the shared static index and the length-sorted key list, and Classify reads both, so until
 * a load succeeds Classify returns an empty list. Classify walks the input left to right and tries
 * three things in order: a number directly followed by a lexicon word, then a plain lexicon word
 * by longest match, and otherwise an unknown run up to the next space or lexicon word.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using FenteRia.Models;
using Alvolio;

namespace FenteRia.Services;

/// <summary>
/// 자유질의 토큰 분류기 (사전 외재화 버전).
/// 판매어휘 사전은 token_lexicon.json에서 읽는다.
/// </summary>
public static class TokenClassifier
{
    // synonym → (카테고리, 정규화값)
    private static readonly Dictionary<string, MatchEntry> _index = new();
    /// <summary>
    /// Rebuilt only at the end of a successful Load, so every match loop in Classify tries longer
    /// synonyms before any shorter prefix of them.
    /// </summary>
    private static List<string> _sortedKeys = new(); // 긴 것부터 최장매칭

    private sealed record MatchEntry(string CategoryKey, string CategoryLabel, string Canonical);

    public static void Load(string path)
    {
        // A missing file, or JSON that deserializes to null, leaves the previously loaded lexicon
        // in place.
        if (!File.Exists(path)) return;
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            var lex = JsonSerializer.Deserialize<Lexicon>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (lex == null) return;

            _index.Clear();
            // A null Categories, Terms or Synonyms list is treated as empty, so partial lexicon
            // files still load.
            foreach (var cat in lex.Categories ?? [])
            {
                foreach (var term in cat.Terms ?? [])
                {
                    foreach (var syn in term.Synonyms ?? [])
                    {
                        // 동의어 중복 시 뒤에 나온 것이 덮어쓰지 않게, 먼저 넣은 쪽 유지
                        if (_index.ContainsKey(syn)) continue;
                        _index[syn] = new MatchEntry(cat.Key, cat.Label, term.Canonical);
                    }
                }
            }
            // With keys "a" and "ab", the input "ab" is tried against "ab" first and becomes one
            // token rather than "a" plus leftovers.
            _sortedKeys = _index.Keys.OrderByDescending(k => k.Length).ToList();
        }
        catch (Exception ex)
        {
            MoaLog.Write("[Lexicon] 로드 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// 자유질의 입력을 토큰으로 분해
    /// (한 글자씩 전진하며 가장 긴 어휘부터 시도).
    /// </summary>
    public static List<ClassifiedToken> Classify(string input)
    {
        var tokens = new List<ClassifiedToken>();
        // Empty input, or no lexicon loaded, yields an empty list rather than null.
        if (string.IsNullOrEmpty(input) || _sortedKeys.Count == 0) return tokens;

        int p = 0;
        int n = input.Length;

        while (p < n)
        {
            // 연속 공백 건너뛰기
            while (p < n && input[p] == ' ') p++;
            if (p >= n) break;

            bool matched = false;

            // 1. 숫자 토큰 ("30만" 같은 것). 어휘 리스트보다 먼저 시도.
            if (TryParseNumber(input, p, out int numEnd, out long value) && numEnd < n)
            {
                // Requires a digit run, optionally ending in 만 or 억, directly followed by a
                // lexicon key. If "원" were a key, "30만원" would become one token with Text "30만원"
                // and Value 300000. When no key follows, p is unchanged and the digits fall
                // through to the later steps.
                foreach (var key in _sortedKeys)
                {
                    if (numEnd + key.Length <= n && input.AsSpan(numEnd).StartsWith(key, StringComparison.Ordinal))
                    {
                        var entry = _index[key];
                        tokens.Add(new ClassifiedToken
                        {
                            Text = input[p..(numEnd + key.Length)],
                            Category = entry.CategoryKey,
                            CategoryLabel = entry.CategoryLabel,
                            Canonical = entry.Canonical,
                            Value = value
                        });
                        // Consumes the number and the key together; the break keeps the first key
                        // that fits, which is the longest.
                        p = numEnd + key.Length;
                        matched = true;
                        break;
                    }
                }
            }

            // 2. 일반 어휘 (긴 것부터)
            if (!matched)
            {
                foreach (var key in _sortedKeys)
                {
                    if (p + key.Length <= n && input.AsSpan(p).StartsWith(key, StringComparison.Ordinal))
                    {
                        var entry = _index[key];
                        tokens.Add(new ClassifiedToken
                        {
                            Text = key,
                            Category = entry.CategoryKey,
                            CategoryLabel = entry.CategoryLabel,
                            Canonical = entry.Canonical
                        });
                        p += key.Length;
                        matched = true;
                        break;
                    }
                }
            }

            // 3. 어휘에 없으면 unknown 토큰으로 남긴다.
            if (!matched)
            {
                int start = p;
                // The first character is always consumed, so the outer loop advances even when no
                // key matches here.
                p++;
                // The unknown run stops at a space or wherever any lexicon key begins. If 배송 were
                // a key, "abc배송" would split into an unknown "abc" and, on the next pass, a 배송
                // token.
                while (p < n && input[p] != ' ')
                {
                    bool nextIsVocab = false;
                    foreach (var key in _sortedKeys)
                    {
                        if (p + key.Length <= n && input.AsSpan(p).StartsWith(key, StringComparison.Ordinal))
                        { nextIsVocab = true; break; }
                    }
                    if (nextIsVocab) break;
                    p++;
                }
                // Trailing punctuation is stripped, and runs with no letter or digit, such as
                // "??", produce no token.
                var text = input[start..p].Trim().TrimEnd('.', ',', '?', '!', '。', '、', ';', ':');
                if (!string.IsNullOrEmpty(text) && text.Any(char.IsLetterOrDigit))
                {
                    tokens.Add(new ClassifiedToken
                    {
                        Text = text,
                        Category = "unknown",
                        CategoryLabel = "미분류",
                        Canonical = "",
                        Value = null
                    });
                }
            }
        }
        return tokens;
    }

    /// <summary>
    /// "30만" / "2억" 같은 숫자 토큰 파싱 시도.
    /// </summary>
    private static bool TryParseNumber(string text, int pos, out int endPos, out long value)
    {
        endPos = pos;
        value = 0;
        // Returns false only when pos is not at a digit; otherwise it returns true, with or
        // without a unit.
        if (pos >= text.Length || !char.IsDigit(text[pos])) return false;

        // 순수 아라비아 숫자 + 단위 잡기
        long acc = 0;
        while (endPos < text.Length && char.IsDigit(text[endPos]))
        {
            acc = acc * 10 + (text[endPos] - '0');
            endPos++;
        }

        // 단위 처리
        if (endPos < text.Length && text[endPos] == '만')
        {
            // Only one unit character is taken. "2억" gives 200000000, while "3만5천" stops after 만
            // with 30000 and leaves "5천" to the caller.
            acc *= 10000;
            endPos++;
        }
        else if (endPos < text.Length && text[endPos] == '억')
        {
            acc *= 100000000;
            endPos++;
        }

        value = acc;
        return true;
    }
}
