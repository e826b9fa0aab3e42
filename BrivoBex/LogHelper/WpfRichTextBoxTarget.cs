/*
 * Renders each NLog event through the target's layout on the logging thread, then queues a
 * UI-thread step that finds the window and its RichTextBox, picks a colour rule and appends one
 * paragraph. After each append the oldest paragraphs are trimmed to MaxLines, and the box scrolls
 * to the end when AutoScroll is set.
 */
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrivoBex.LogHelper
{
    /// <summary>
    /// NLog target that writes each event as one paragraph into the RichTextBox named ControlName
    /// of the open window whose type is named FormName, on that window's dispatcher, coloured by
    /// the first WpfRichTextBoxRowColoringRule whose condition matches.
    /// </summary>
    [Target("WpfRichTextBox")]
    public sealed class WpfRichTextBoxTarget : TargetWithLayout
    {
        /// <summary>
        /// These rules are static, so every instance shares them. They are read in list order, and
        /// the first match wins.
        /// </summary>
        private static readonly List<WpfRichTextBoxRowColoringRule> DefaultRowColoringRules = new List<WpfRichTextBoxRowColoringRule>()
        {
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Fatal", "White", "Red", FontStyles.Normal, FontWeights.Bold),
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Error", "Red", "Empty"),
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Warn", "Orange", "Empty"),
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Info", "Black", "Empty"),
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Debug", "Gray", "Empty"),
            new WpfRichTextBoxRowColoringRule("level == LogLevel.Trace", "DarkGray", "Empty"),
        };

        public string ControlName { get; set; }

        public string FormName { get; set; }

        public bool AutoScroll { get; set; }

        /// <summary>
        /// Oldest paragraphs are dropped above this count; 0 keeps all.
        /// </summary>
        public int MaxLines { get; set; }

        public bool UseDefaultRowColoringRules { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            // Rendering happens before the dispatcher hop, so the queued lambda only uses the
            // finished string and the event.
            string message = Layout.Render(logEvent);
            Application app = Application.Current;
            // Without a WPF Application the event is dropped. BeginInvoke only queues the work, so
            // Write returns without waiting for the UI thread.
            app?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the type's short name is compared, and the first open window of that type
                // is used. If there is none, or it has no RichTextBox named ControlName, nothing
                // is written.
                Window window = app.Windows.Cast<Window>().FirstOrDefault(w => w.GetType().Name == FormName);
                if (window?.FindName(ControlName) is RichTextBox rtb)
                {
                    // Default also covers an event that no rule matches.
                    WpfRichTextBoxRowColoringRule rule = UseDefaultRowColoringRules
                        ? DefaultRowColoringRules.FirstOrDefault(r => r.CheckCondition(logEvent)) ?? WpfRichTextBoxRowColoringRule.Default
                        : WpfRichTextBoxRowColoringRule.Default;
                    Paragraph paragraph = new Paragraph(new Run(message)) { Margin = new Thickness(0) };
                    paragraph.FontStyle = rule.Style;
                    paragraph.FontWeight = rule.Weight;
                    // "Empty" leaves the colour inherited from the box. Any other string goes to
                    // BrushConverter, for example "Orange".
                    if (rule.FontColor != "Empty")
                    {
                        paragraph.Foreground = (Brush)new BrushConverter().ConvertFromString(rule.FontColor);
                    }
                    if (rule.BackgroundColor != "Empty")
                    {
                        paragraph.Background = (Brush)new BrushConverter().ConvertFromString(rule.BackgroundColor);
                    }
                    rtb.Document.Blocks.Add(paragraph);
                    // With MaxLines 3 and a fourth block just added, one pass removes the first
                    // block. A loop also trims a box that already held more blocks.
                    while (MaxLines > 0 && rtb.Document.Blocks.Count > MaxLines)
                    {
                        rtb.Document.Blocks.Remove(rtb.Document.Blocks.FirstBlock);
                    }
                    if (AutoScroll)
                    {
                        rtb.ScrollToEnd();
                    }
                }
            }));
        }
    }
}
