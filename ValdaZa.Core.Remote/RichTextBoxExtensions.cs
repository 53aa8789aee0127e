/*
 * Adds RichTextBox helpers that append text in chosen colors and restyle existing matches of given
 * words. Each helper works by moving the box's selection and setting selection formatting, so any
 * selection the user had is replaced.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValdaZa.Core.Remote
{
    public static class RichTextBoxExtensions
    {
        public static void AppendText(this RichTextBox box, string text, Color color,
            HorizontalAlignment align)
        {
            // Collapsing the selection at the end makes the color set next apply to the appended
            // text, not to text already in the box.
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;

            box.SelectionColor = color;
            box.AppendText(text);
            // After AppendText the caret sits at the end, so resetting the color here keeps later
            // input in the box's default color.
            box.SelectionColor = box.ForeColor;
            box.SelectionAlignment = align;
        }

        /// <summary>
        /// Same as the overload above, but it also sets a background color for the appended text;
        /// BackColor is restored afterwards too.
        /// </summary>
        public static void AppendText(this RichTextBox box, string text, Color forecolor, Color backcolor,
            HorizontalAlignment align)
        {
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;

            box.SelectionColor = forecolor;
            box.SelectionBackColor = backcolor;
            box.AppendText(text);
            box.SelectionColor = box.ForeColor;
            box.SelectionBackColor = box.BackColor;
            box.SelectionAlignment = align;
        }

        public static void SetColorWords(this RichTextBox box, System.Collections.Generic.List<string> words, Color color, Font font)
        {
            foreach (string word in words)
            {
                int pos = 0;
                while (true)
                {
                    // Find selects the case-sensitive match and returns its index, or -1 when no
                    // match is left. Moving pos past the match makes the next search start after
                    // it, so "aa" in "aaa" is found once.
                    pos = box.Find(word, pos, RichTextBoxFinds.MatchCase);

                    if (pos == -1) break;

                    pos += word.Length;

                    //색 변경
                    box.SelectionColor = color;
                    box.SelectionFont = font;
                    // The formatting above applies to the selected match; the selection is then
                    // dropped and black is set at the caret.
                    box.DeselectAll();
                    box.SelectionColor = Color.Black;
                }
                box.DeselectAll();
            }
        }
    }
}
