// Stand-in for Naninovel's commands and their parameters: @back, @char, @hide and @hideAll run on the
// actor managers; other commands are kept and do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Naninovel.Commands;

namespace Naninovel
{
    public class Command
    {
        private string source;

        public PlaybackSpot PlaybackSpot { get; internal set; }

        /// <summary>
        /// Always true here; Naninovel evaluates the command's if expression.
        /// </summary>
        public virtual bool ShouldExecute => true;

        /// <summary>Makes the command of a line "@name [value] [param:value]..."; the value without a name is keyed "".</summary>
        internal static Command Parse(string line)
        {
            // Splits on spaces only, so a quoted value holding spaces becomes several parts, where
            // Naninovel's script parser keeps it whole.
            var parts = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in parts.Skip(1))
            {
                var colon = part.IndexOf(':');
                values[colon < 0 ? "" : part.Substring(0, colon)] = colon < 0 ? part : part.Substring(colon + 1);
            }
            Command command;
            switch (parts.Length == 0 ? "" : parts[0])
            {
                case "back": command = new ModifyBackground(values); break;
                case "char": command = new ModifyCharacter(values); break;
                case "hide": command = new HideActors(values); break;
                case "hideAll": command = new HideAllActors(); break;
                default: command = new Command(); break;
            }
            command.source = line;
            return command;
        }

        public virtual void Execute()
        {
        }

        public override string ToString() => source;

        protected static string Value(Dictionary<string, string> values, string name) => values.TryGetValue(name, out var value) ? value : null;
    }

    public class StringParameter
    {
        public StringParameter(string value)
        {
            Value = value;
        }

        public bool HasValue => Value != null;

        public string Value { get; }
    }

    /// <summary>A "Name.Value" parameter, such as an appearance with its transition.</summary>
    public class NamedStringParameter
    {
        public NamedStringParameter(string value)
        {
            HasValue = value != null;
            var dot = value?.IndexOf('.') ?? -1;
            Name = dot < 0 ? value : value.Substring(0, dot);
            NamedValue = dot < 0 ? null : value.Substring(dot + 1);
        }

        public bool HasValue { get; }

        public string Name { get; }

        public string NamedValue { get; }
    }

    public class BooleanParameter
    {
        public BooleanParameter(string value)
        {
            HasValue = bool.TryParse(value, out var parsed);
            Value = parsed;
        }

        public bool HasValue { get; }

        public bool Value { get; }
    }

    public class StringListParameter
    {
        private readonly List<string> values;

        public StringListParameter(string value)
        {
            values = value?.Split(',').Select(v => v.Trim()).ToList();
        }

        public IReadOnlyList<string> ToReadOnlyList() => values;
    }
}

namespace Naninovel.Commands
{
    public class ModifyBackground : Command
    {
        public StringParameter Id;
        public NamedStringParameter AppearanceAndTransition;
        public StringParameter Appearance;
        public BooleanParameter Visible;

        internal ModifyBackground(Dictionary<string, string> values)
        {
            AppearanceAndTransition = new NamedStringParameter(Value(values, ""));
            Id = new StringParameter(Value(values, "id"));
            Appearance = new StringParameter(Value(values, "appearance"));
            Visible = new BooleanParameter(Value(values, "visible"));
        }

        public override void Execute()
        {
            var appearance = Appearance.HasValue ? Appearance.Value : AppearanceAndTransition.Name;
            Engine.GetService<BackgroundManager>().Modify(Id.HasValue ? Id.Value : "MainBackground", appearance, !Visible.HasValue || Visible.Value);
        }
    }

    public class ModifyCharacter : Command
    {
        public NamedStringParameter IdAndAppearance;
        public BooleanParameter Visible;

        internal ModifyCharacter(Dictionary<string, string> values)
        {
            IdAndAppearance = new NamedStringParameter(Value(values, ""));
            Visible = new BooleanParameter(Value(values, "visible"));
        }

        public override void Execute()
        {
            Engine.GetService<CharacterManager>().Modify(IdAndAppearance.Name, IdAndAppearance.NamedValue, !Visible.HasValue || Visible.Value);
        }
    }

    public class HideActors : Command
    {
        public StringListParameter ActorIds;

        internal HideActors(Dictionary<string, string> values)
        {
            ActorIds = new StringListParameter(Value(values, ""));
        }

        public override void Execute()
        {
            foreach (var id in ActorIds.ToReadOnlyList() ?? new string[0])
            {
                Engine.GetService<BackgroundManager>().Hide(id);
                Engine.GetService<CharacterManager>().Hide(id);
            }
        }
    }

    public class HideAllActors : Command
    {
        public override void Execute()
        {
            // Hides backgrounds and characters only; Naninovel's @hideAll also hides text printers
            // and choice handlers.
            Engine.GetService<BackgroundManager>().HideAll();
            Engine.GetService<CharacterManager>().HideAll();
        }
    }
}
