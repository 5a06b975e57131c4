using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.LogicalTree;

namespace DalteNor.Launcher
{
    // Text in English in the source is looked up in the table for the chosen language.
    // The key is the English, so a string nobody has translated yet still reads fine, and adding a
    // language is adding a table.
    //
    // Windows are translated after they are assembled, by walking them.
    internal static class Loc
    {
        // One entry per language whose string file is shipped.
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>
        {
            ["zhCN"] = LocZhCN.Strings,
        };

        private static Dictionary<string, string>? s_table;

        public static void Use(string code)
        {
            // An unknown code clears the table, so every string falls back to English.
            Tables.TryGetValue(code, out s_table);
        }

        /// The lookup key for a string: its English.
        public static string Key(string english)
        {
            return english;
        }

        public static string T(string english)
        {
            return s_table != null && s_table.TryGetValue(english, out var translated) ? translated : english;
        }

        public static string T(string english, params object[] values)
        {
            // The format string is the translated text, so translations must keep the same {n}
            // placeholders.
            return string.Format(CultureInfo.InvariantCulture, T(english), values);
        }

        // The English a property held and the text it was last given.
        private sealed class Shown
        {
            public string English = "";
            public string Text = "";
        }
        private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, Shown>> Originals = new ConditionalWeakTable<AvaloniaObject, Dictionary<AvaloniaProperty, Shown>>();

        public static void Apply(Control root)
        {
            // The seen set stops controls reached twice, through logical children, items and
            // context menus, from being visited again.
            foreach (Control control in Controls(root, new HashSet<Control>()))
            {
                if (control is Window)
                {
                    Translate(control, Window.TitleProperty);
                }
                // Text built from inlines is left alone, because setting Text would replace the
                // inlines.
                if (control is TextBlock text && (text.Inlines == null || text.Inlines.Count == 0))
                {
                    Translate(control, TextBlock.TextProperty);
                }
                if (control is ContentControl)
                {
                    Translate(control, ContentControl.ContentProperty);
                }
                if (control is MenuItem)
                {
                    Translate(control, MenuItem.HeaderProperty);
                }
                // Every control is tried for a tooltip; non-string values are skipped inside
                // Translate.
                Translate(control, ToolTip.TipProperty);
            }
        }

        private static IEnumerable<Control> Controls(Control control, HashSet<Control> seen)
        {
            if (!seen.Add(control))
            {
                yield break;
            }

            yield return control;

            var inside = new List<Control>();
            foreach (var logical in control.GetLogicalChildren())
            {
                if (logical is Control child)
                {
                    inside.Add(child);
                }
            }
            if (control is ItemsControl items)
            {
                foreach (object? item in items.Items)
                {
                    if (item is Control itemControl)
                    {
                        inside.Add(itemControl);
                    }
                }
            }
            if (control.ContextMenu != null)
            {
                inside.Add(control.ContextMenu);
            }

            foreach (Control child in inside)
            {
                foreach (Control found in Controls(child, seen))
                {
                    yield return found;
                }
            }
        }

        private static void Translate(AvaloniaObject target, AvaloniaProperty property)
        {
            // Only string values are translated. Bound objects and empty text are left as they
            // are.
            if (!(target.GetValue(property) is string shown) || shown.Length == 0)
            {
                return;
            }

            var originals = Originals.GetOrCreateValue(target);
            // Looked up BEFORE the translation below stores its own result over the same entry.
            originals.TryGetValue(property, out Shown? stored);
            // If the property still shows what was last set, the stored English is reused, so
            // applying twice or switching language translates from the English and not from a
            // translation. Text changed since then is taken as new English.
            string english = stored != null && stored.Text == shown ? stored.English : shown;
            string translated = T(english);
            originals[property] = new Shown { English = english, Text = translated };
            if (translated != shown)
            {
                // Only written on a real change, to avoid setting values that would stay the same.
                target.SetValue(property, translated);
            }
        }
    }
}
