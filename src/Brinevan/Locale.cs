using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Brinevan {
    internal static class Locale {
        internal static string Language = "ru";
        private static readonly Dictionary<string, string> English = Load();
        private static Dictionary<string, string> Load() {
            using (Stream stream = Program.Resource("strings.en.json"))
            using (StreamReader reader = new StreamReader(stream))
                return Storage.Json().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
        }

        /// <summary>
        /// Falls back to the Russian source text when English is not selected or no translation
        /// exists. Null passes through unchanged.
        /// </summary>
        internal static string T(string text) {
            string value;
            return Language == "en" && text != null && English.TryGetValue(text, out value) ? value : text;
        }

        internal static bool Has(string text) {
            return English.ContainsKey(text);
        }

        /// <summary>
        /// Collects one action per translatable text found in the logical tree. Running them later
        /// applies T with the Language in effect at that time, so the UI can switch language
        /// without rebuilding.
        /// </summary>
        internal static List<Action> Capture(DependencyObject root) {
            List<Action> actions = new List<Action>();
            Capture(root, actions);
            return actions;
        }

        private static void Capture(DependencyObject node, List<Action> actions) {
            TextBlock text = node as TextBlock;
            if (text != null) {
                string value = text.Text;
                // The original Russian text is captured once. Each action translates from that
                // source rather than from the text currently shown, so switching back and forth
                // does not chain translations.
                if (English.ContainsKey(value)) actions.Add(() => text.Text = T(value));
            }
            ContentControl content = node as ContentControl;
            if (content != null && content.Content is string) {
                string value = (string)content.Content;
                if (English.ContainsKey(value)) actions.Add(() => content.Content = T(value));
            }
            FrameworkElement element = node as FrameworkElement;
            if (element != null && element.ToolTip is string) {
                string value = (string)element.ToolTip;
                if (English.ContainsKey(value)) actions.Add(() => element.ToolTip = T(value));
            }
            // Only the logical tree is walked, so text created by templates is not captured.
            // Non-DependencyObject children such as plain strings are skipped.
            foreach (object child in LogicalTreeHelper.GetChildren(node)) {
                DependencyObject dependency = child as DependencyObject;
                if (dependency != null) Capture(dependency, actions);
            }
        }
    }
}
