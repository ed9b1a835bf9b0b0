using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;

namespace FmLlm
{
    // Estimates how many lines a text wraps to in a panel of a given width, measured in
    // font-size units per character.
    internal static class TextEstimate
    {
        /// <summary>
        /// Scales every Latin width, so a lowercase letter is 0.44 × 1.2 = 0.528 units.
        /// </summary>
        internal const float K = 1.2f;

        internal static float LatinWidth(char c)
        {
            float w = c == ' ' ? 0.25f
                : "ijlftr.,:;'!|`I".IndexOf(c) >= 0 ? 0.25f
                : c == 'm' || c == 'w' ? 0.66f
                : c == 'M' || c == 'W' ? 0.75f
                : c >= 'A' && c <= 'Z' ? 0.52f
                : (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? 0.44f
                : c == '%' || c == '@' || c == '&' || c == '#' || c == '€' || c == '£' ? 0.62f
                : c < 128 ? 0.33f : 0.48f;   // other ASCII, then non-ASCII
            return w * K;
        }

        public static int Lines(string text, float width, float size, bool wideLatin)
        {
            // Line capacity in font-size units, with a floor of 4; for example, width 300 at size
            // 15 gives 20.
            float per = Math.Max(4f, width / size);
            int lines = 0;
            // Null text counts as one empty paragraph, and each paragraph adds at least one line.
            foreach (string para in (text ?? "").Split('\n'))
                lines += wideLatin || MostlyCjk(para) ? OldLines(para, per) : WrapLines(para, per);
            return lines;
        }

        // The old model: one CJK character per width unit, Latin 0.56 a character.
        internal static int OldLines(string para, float per)
        {
            float run = 0f;
            // Characters at or above 0x2E80 count as full width.
            foreach (char c in para) run += c < 0x2E80 ? 0.56f : 1f;
            return Math.Max(1, (int)Math.Ceiling(run / per));
        }

        internal static bool MostlyCjk(string para)
        {
            int cjk = 0, other = 0;
            foreach (char c in para)
            {
                if (c == ' ') continue;
                if (c >= 0x2E80) cjk++; else other++;
            }
            // Integer form of cjk/(cjk+other) ≥ 0.3; an empty or all-space paragraph passes (0 ≥
            // 0) and takes OldLines, giving 1.
            return cjk * 10 >= (cjk + other) * 3;   // at least 30 % CJK
        }

        // Word wrap: text breaks at spaces, after hyphens and between CJK characters; a word
        // wider than a line is broken inside.
        internal static int WrapLines(string para, float per)
        {
            int lines = 1;
            float cur = 0f;
            int i = 0;
            while (i < para.Length)
            {
                char c = para[i];
                if (c >= 0x2E80)
                {
                    // Wraps only when the line already holds something, so no empty line is
                    // counted.
                    if (cur > 0f && cur + 1f > per) { lines++; cur = 0f; }
                    cur += 1f;
                    i++;
                    continue;
                }
                if (c == ' ')
                {
                    // Spaces never wrap by themselves; the next word wraps if they push cur past
                    // per.
                    cur += LatinWidth(' ');
                    i++;
                    continue;
                }
                // A word: Latin letters, digits and punctuation.
                int j = i;
                float w = 0f;
                while (j < para.Length && para[j] != ' ' && para[j] < 0x2E80)
                {
                    char d = para[j];
                    w += LatinWidth(d);
                    j++;
                    // The hyphen stays with the part before it, so "well-known" can split as
                    // "well-" and "known".
                    if (para[j - 1] == '-') break;       // a hyphen ends the word after it
                }
                if (cur > 0f && cur + w > per) { lines++; cur = 0f; }
                if (w > per)                             // an over-wide word is broken mid-word
                {
                    // For example, w = 25 and per = 10 add 2 lines and carry 5 onto the last line.
                    lines += (int)(w / per);
                    cur = w % per;
                }
                else
                {
                    cur += w;
                }
                i = j;
            }
            return lines;
        }
    }
}
