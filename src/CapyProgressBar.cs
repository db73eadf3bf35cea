/*
 * The updater window's progress bar, drawn in the form's colours: a rounded cream track with an
 * orange fill. Continuous style fills Value's share of Minimum..Maximum; Marquee style slides a
 * block along the track on a timer whose interval is MarqueeAnimationSpeed milliseconds.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorraVan
{
    internal sealed class CapyProgressBar : Control
    {
        private ProgressBarStyle style = ProgressBarStyle.Continuous;
        private int minimum;
        private int maximum = 100;
        private int value;
        /// <summary>
        /// Left edge of the marquee block in pixels; it runs from minus the block's width to the
        /// bar's width, then starts over.
        /// </summary>
        private int marqueeX;
        private readonly Timer marqueeTimer;

        public CapyProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            marqueeTimer = new Timer { Interval = 100 };
            marqueeTimer.Tick += (s, e) =>
            {
                marqueeX += Math.Max(4, Width / 60);
                if (marqueeX > Width)
                    marqueeX = -Width / 3;
                Invalidate();
            };
        }

        /// <summary>
        /// Marquee starts the slide timer; any other style stops it.
        /// </summary>
        public ProgressBarStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                marqueeX = -Width / 3;
                marqueeTimer.Enabled = style == ProgressBarStyle.Marquee;
                Invalidate();
            }
        }

        public int MarqueeAnimationSpeed
        {
            get { return marqueeTimer.Interval; }
            set { marqueeTimer.Interval = Math.Max(1, value); }
        }

        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; Invalidate(); }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; Invalidate(); }
        }

        /// <summary>
        /// Kept within Minimum..Maximum.
        /// </summary>
        public int Value
        {
            get { return value; }
            set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Color.FromArgb(255, 249, 238));
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var track = new Rectangle(0, 0, Width - 1, Height - 1);
            int radius = Height / 2;
            using (GraphicsPath path = CapyRoundButton.RoundedRect(track, radius))
            {
                using (var brush = new SolidBrush(Color.FromArgb(244, 227, 193)))
                    g.FillPath(brush, path);

                Rectangle fill;
                if (style == ProgressBarStyle.Marquee)
                {
                    fill = new Rectangle(marqueeX, 0, Width / 3, Height - 1);
                }
                else
                {
                    long span = Math.Max(1, maximum - minimum);
                    fill = new Rectangle(0, 0, (int)((Width - 1) * (long)(value - minimum) / span), Height - 1);
                }

                if (fill.Width > 0)
                {
                    // The fill is clipped to the track so that its ends follow the rounded corners.
                    g.SetClip(path);
                    using (var brush = new SolidBrush(Color.FromArgb(242, 134, 27)))
                        g.FillRectangle(brush, fill);
                    g.ResetClip();
                }

                using (var pen = new Pen(Color.FromArgb(226, 196, 142), 1.5f))
                    g.DrawPath(pen, path);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                marqueeTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
