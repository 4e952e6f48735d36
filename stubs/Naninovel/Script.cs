// Stand-in for Naninovel scripts: Script.FromText parses a subset of the script format (blank
// lines, comments, labels, @ commands, text lines "[Author: ]text[|#ID|]"), the serializer writes it
// back, and the playback and voice types that text lines use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Naninovel.Commands;
using UnityEngine;

namespace Naninovel
{
    public sealed class ScriptLine
    {
        internal ScriptLine(int lineIndex, string source)
        {
            LineIndex = lineIndex;
            Source = source;
        }

        public int LineIndex { get; }

        /// <summary>The line as written, for lines other than text lines.</summary>
        public string Source { get; }

        public Command Command { get; internal set; }

        public string AuthorId { get; internal set; }

        /// <summary>The text line's ID in the text map; null for other lines.</summary>
        public string TextId { get; internal set; }
    }

    public class Script : ScriptableObject
    {
        private static readonly Regex textLine = new Regex(@"^(?:(?<author>[^\s:@#;|]+): )?(?<text>.*?)(?:\|#(?<id>[^|]+)\|)?$");
        private string path;
        private Dictionary<string, string> textMap;
        private List<Command> playlist;
        private List<ScriptLine> lines;

        public string Path => path;

        public IReadOnlyDictionary<string, string> TextMap => textMap;

        public IReadOnlyList<ScriptLine> Lines => lines;

        public static Script FromText(string path, string text, string filePath)
        {
            var script = new Script { name = path, path = path, textMap = new Dictionary<string, string>(), lines = new List<ScriptLine>() };
            var sourceLines = text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < sourceLines.Length; i++)
            {
                var source = sourceLines[i].Trim();
                var line = new ScriptLine(i, source);
                if (source.StartsWith("@"))
                {
                    line.Command = Command.Parse(source);
                    line.Command.PlaybackSpot = new PlaybackSpot(path, i, 0);
                }
                else if (source.Length > 0 && source[0] != ';' && source[0] != '#')
                {
                    // A line without |#ID| is keyed by its line number, so a translation with the
                    // same lines gets the same IDs.
                    var match = textLine.Match(source);
                    line.AuthorId = match.Groups["author"].Success ? match.Groups["author"].Value : null;
                    line.TextId = match.Groups["id"].Success ? match.Groups["id"].Value : (i + 1).ToString();
                    script.textMap[line.TextId] = match.Groups["text"].Value;
                }
                script.lines.Add(line);
            }
            script.playlist = script.lines.Where(l => l.Command != null).Select(l => l.Command).ToList();
            return script;
        }

        public IReadOnlyList<Command> ExtractCommands() => playlist;
    }

    public sealed class ScriptAssetSerializer
    {
        /// <summary>
        /// The syntax argument is ignored in this stub, so Serialize always writes the fixed line
        /// forms below, whereas Naninovel's serializer builds script text from the syntax it is
        /// given.
        /// </summary>
        public ScriptAssetSerializer(Parsing.Syntax syntax)
        {
        }

        /// <summary>Writes the script back, text lines from its current text map.</summary>
        public string Serialize(Script script)
        {
            var builder = new StringBuilder();
            foreach (var line in script.Lines)
            {
                if (line.TextId == null)
                    builder.Append(line.Source).Append('\n');
                else
                    builder.Append(line.AuthorId == null ? "" : line.AuthorId + ": ").Append(script.TextMap[line.TextId]).Append("|#").Append(line.TextId).Append("|\n");
            }
            return builder.ToString();
        }
    }

    public static class Compiler
    {
        public static Parsing.Syntax Syntax { get; } = new Parsing.Syntax();

        public static ScriptAssetSerializer ScriptAssetSerializer { get; } = new ScriptAssetSerializer(Syntax);
    }

    public struct PlaybackSpot
    {
        public static readonly PlaybackSpot Invalid = new PlaybackSpot(null, -1, -1);

        public PlaybackSpot(string scriptPath, int lineIndex, int inlineIndex)
        {
            ScriptPath = scriptPath;
            LineIndex = lineIndex;
            InlineIndex = inlineIndex;
        }

        public string ScriptPath { get; }

        public int LineIndex { get; }

        public int InlineIndex { get; }

        public int LineNumber => LineIndex + 1;

        public bool Valid => !string.IsNullOrEmpty(ScriptPath) && LineIndex >= 0;
    }

    public sealed class LocalizableText
    {
        public LocalizableText(string scriptPath, string textId)
        {
            ScriptPath = scriptPath;
            TextId = textId;
        }

        public string ScriptPath { get; }

        public string TextId { get; }
    }

    public static class AutoVoiceResolver
    {
        /// <summary>The voice clip path of a text: "&lt;scriptPath&gt;/~&lt;textId&gt;".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Resolve(LocalizableText text) => text.ScriptPath + "/~" + text.TextId;
    }
}

namespace Naninovel.Parsing
{
    public sealed class Syntax
    {
    }
}
