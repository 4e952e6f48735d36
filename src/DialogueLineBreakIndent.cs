using HarmonyLib;
using BepInEx;
using Naninovel;
using Naninovel.UI;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

internal static class DialogueLineBreakIndentFormatter
{
    internal const string IndentOpen = "<indent=1em>";
    internal const string IndentClose = "</indent>";

    private const string OpeningPunctuation = "「『（";

    private static readonly Regex ExplicitBreakWithFullWidthSpace = new Regex(
        @"(?<break><br\s*/?>|\r\n|\r|\n)(?<tags>(?:(?!<br\s*/?>)<[^>]*>)*)　",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static string AddContinuationIndent(string value)
    {
        if (string.IsNullOrEmpty(value) || value.IndexOf(IndentOpen, StringComparison.OrdinalIgnoreCase) >= 0)
            return value;

        int firstVisibleCharacter = FindFirstVisibleCharacterOnFirstLine(value);
        if (firstVisibleCharacter < 0 || OpeningPunctuation.IndexOf(value[firstVisibleCharacter]) < 0)
            return value;

        string result = value.Insert(firstVisibleCharacter + 1, IndentOpen);
        result = ExplicitBreakWithFullWidthSpace.Replace(
            result,
            match => IndentClose + match.Groups["break"].Value + match.Groups["tags"].Value + "　" + IndentOpen);

        return result + IndentClose;
    }

    private static int FindFirstVisibleCharacterOnFirstLine(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            char current = value[i];
            if (current == '​' || current == '﻿')
                continue;
            if (current == '\r' || current == '\n')
                return -1;

            if (current == '<')
            {
                int closingAngle = value.IndexOf('>', i + 1);
                if (closingAngle < 0)
                    return i;
                string tag = value.Substring(i + 1, closingAngle - i - 1).TrimStart();
                if (tag.StartsWith("br", StringComparison.OrdinalIgnoreCase)
                    || tag.StartsWith("page", StringComparison.OrdinalIgnoreCase)
                    || tag.StartsWith("sprite", StringComparison.OrdinalIgnoreCase)
                    || tag.StartsWith("space", StringComparison.OrdinalIgnoreCase))
                    return -1;
                i = closingAngle;
                continue;
            }

            return i;
        }
        return -1;
    }
}

[BepInPlugin("com.torlator.linebreakindent", "Dialogue Line Break Indent", "1.0.0")]
public sealed class DialogueLineBreakIndentPlugin : BepInEx.BaseUnityPlugin
{
    private HarmonyLib.Harmony harmony;

    private void Awake()
    {
        harmony = new HarmonyLib.Harmony("com.torlator.linebreakindent");
        MethodInfo target = AccessTools.PropertySetter(typeof(NaninovelTMProText), "text");
        if (target == null)
        {
            base.Logger.LogError("Failed to find NaninovelTMProText.text setter.");
            return;
        }

        HarmonyMethod prefix = new HarmonyMethod(typeof(DialogueLineBreakIndentPlugin), nameof(PrefixSetText));
        harmony.Patch(target, prefix: prefix);
        base.Logger.LogInfo("Dialogue/backlog continuation-line indent hook installed.");
    }

    private void OnDestroy()
    {
        if (harmony != null)
            harmony.UnpatchSelf();
    }

    public static void PrefixSetText(NaninovelTMProText __instance, ref string value)
    {
        if (__instance == null || string.IsNullOrEmpty(value) || !IsDialogueOrBacklog(__instance))
            return;
        value = DialogueLineBreakIndentFormatter.AddContinuationIndent(value);
    }

    private static bool IsDialogueOrBacklog(NaninovelTMProText text)
    {
        if (text is RevealableText)
            return true;
        return text.GetComponentInParent<BacklogMessageUI>(true) != null;
    }
}
