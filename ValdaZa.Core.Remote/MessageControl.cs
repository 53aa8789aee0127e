/*
 * Shows text messages as a vertical stack of owner-drawn bubble child controls inside an
 * auto-scrolling panel, placing each bubble at the left or right edge according to its message's
 * position. Add records the message, creates a Bubble child for it and lays out every bubble
 * again, and a resize also triggers layout. Layout measures each bubble against the width
 * available and stacks the bubbles top to bottom with BubbleSpacing gaps, offset by the current
 * scroll position. Each bubble reads its colours and the arrow flag from its owner every time it
 * paints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValdaZa.Core.Remote
{
    /// <summary>
    /// A scrolling list of chat bubbles: the other side's on the left, the user's own on the right.
    /// </summary>
    public class MessageControl : Panel
    {
        /// <summary>
        /// Left is 0, so a Message whose position is never set counts as a left bubble.
        /// </summary>
        public enum BubblePositionEnum
        {
            Left = 0,
            Right
        }

        public class Message
        {
            public string Text { get; set; }
            public BubblePositionEnum BubblePosition { get; set; }
        }

        /// <summary>
        /// The two lists grow together in Add, and each bubble keeps a reference to its own
        /// message, so layout works only from _bubbles.
        /// </summary>
        private readonly List<Message> _messages = new List<Message>();
        private readonly List<Bubble> _bubbles = new List<Bubble>();

        public IEnumerable<Message> Messages { get { return _messages; } }

        /// <summary>
        /// The widest a bubble may be.
        /// </summary>
        public int BubbleIndent { get; set; }
        /// <summary>
        /// Serves as the top margin, the gap between bubbles and the side margin all at once.
        /// </summary>
        public int BubbleSpacing { get; set; }
        /// <summary>
        /// The constructor sets neither the arrow flag nor the four colours, so they keep false and
        /// default(Color) until assigned.
        /// </summary>
        public bool DrawArrow { get; set; }
        public Color LeftBubbleColor { get; set; }
        public Color LeftBubbleTextColor { get; set; }
        public Color RightBubbleColor { get; set; }
        public Color RightBubbleTextColor { get; set; }

        public MessageControl()
        {
            AutoScroll = true;
            BubbleIndent = 300;
            BubbleSpacing = 10;
        }

        /// <summary>
        /// Every call lays out all bubbles again, so adding costs time in proportion to the number
        /// of messages already shown.
        /// </summary>
        public void Add(string text, BubblePositionEnum position)
        {
            var message = new Message { Text = text, BubblePosition = position };
            _messages.Add(message);
            var bubble = new Bubble(this, message);
            _bubbles.Add(bubble);
            // The bubble must be in _bubbles before LayoutBubbles runs, otherwise the new child
            // would stay at its default location and size.
            Controls.Add(bubble);
            LayoutBubbles();
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // A new width changes where text wraps, so every bubble is measured and placed again.
            LayoutBubbles();
        }

        private void LayoutBubbles()
        {
            // AutoScrollPosition.Y is zero or negative, so positions are given in scrolled
            // coordinates and the content stays put while the user scrolls.
            int y = BubbleSpacing + AutoScrollPosition.Y;
            // Room for the vertical scroll bar is subtracted whether or not the bar is showing.
            // For example, a client width of 400 with a 17-pixel bar gives a width of 383.
            int width = ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            foreach (var bubble in _bubbles)
            {
                // The bubble is capped at BubbleIndent but kept at 60 or wider. With width 383 the
                // call is Measure(max(60, min(300, 363))) = Measure(300), and a right bubble 200
                // wide is then placed at x = 383 - 10 - 200 = 173.
                bubble.Size = bubble.Measure(Math.Max(60, Math.Min(BubbleIndent, width - 2 * BubbleSpacing)));
                int x = bubble.Message.BubblePosition == BubblePositionEnum.Left ? BubbleSpacing : width - BubbleSpacing - bubble.Width;
                bubble.Location = new Point(x, y);
                y += bubble.Height + BubbleSpacing;
            }
        }

        /// <summary>
        /// Body and arrow are drawn into a single control. Arrow columns are reserved on the side
        /// the arrow points to, so the body is shifted right for left bubbles.
        /// </summary>
        private class Bubble : Control
        {
            /// <summary>
            /// Padding_ is the inner margin on every side. Arrow is horizontal room that Measure
            /// adds whether or not the arrow is drawn.
            /// </summary>
            private const int Padding_ = 8;
            private const int Arrow = 6;
            private readonly MessageControl _owner;
            public readonly Message Message;

            public Bubble(MessageControl owner, Message message)
            {
                _owner = owner;
                Message = message;
                // The text is taken once, when the bubble is created, so a later change to
                // Message.Text does not reach the bubble.
                Text = message.Text;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
                // The owner's background colour is read only here, at creation.
                BackColor = owner.BackColor;
            }

            private bool IsLeft { get { return Message.BubblePosition == BubblePositionEnum.Left; } }

            public Size Measure(int maxWidth)
            {
                // The height limit of int.MaxValue lets the text wrap as tall as it needs, and
                // short text measures narrower than the limit, so short messages get narrow
                // bubbles.
                var text = TextRenderer.MeasureText(Text, Font, new Size(maxWidth - 2 * Padding_ - Arrow, int.MaxValue), TextFormatFlags.WordBreak);
                // With maxWidth 300 the text box is 300 - 16 - 6 = 278 wide; text measuring 200x30
                // gives a bubble of 222x46.
                return new Size(text.Width + 2 * Padding_ + Arrow, text.Height + 2 * Padding_);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The -1 keeps the body inside the control's last pixel column and row. The body
                // starts at x = Arrow for left bubbles and at 0 for right bubbles.
                var body = new Rectangle(IsLeft ? Arrow : 0, 0, Width - Arrow - 1, Height - 1);
                using (var brush = new SolidBrush(IsLeft ? _owner.LeftBubbleColor : _owner.RightBubbleColor))
                {
                    e.Graphics.FillRectangle(brush, body);
                    if (_owner.DrawArrow)
                    {
                        int tip = IsLeft ? 0 : Width - 1;
                        int edge = IsLeft ? Arrow : Width - Arrow - 1;
                        // The triangle spans y 6 to 14 with its tip at y 10, so it stays at the
                        // top whatever the bubble's height. For a left bubble its points are
                        // (6,6), (0,10) and (6,14).
                        e.Graphics.FillPolygon(brush, new[] { new Point(edge, 6), new Point(tip, 10), new Point(edge, 14) });
                    }
                }
                // Insetting the body by Padding_ on each side matches the 2 * Padding_ that
                // Measure added, so the wrapped text fits the measured size.
                var textArea = Rectangle.Inflate(body, -Padding_, -Padding_);
                TextRenderer.DrawText(e.Graphics, Text, Font, textArea, IsLeft ? _owner.LeftBubbleTextColor : _owner.RightBubbleTextColor, TextFormatFlags.WordBreak);
            }
        }
    }
}
