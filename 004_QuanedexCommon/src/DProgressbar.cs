/*
 * A progress bar that shows its percentage in a label on the same parent and hides itself while
 * its value is 0. The new Parent, Top, Width and Visible properties shadow the base ones so the
 * label moves with the bar. They take effect only when called through a DProgressbar reference.
 * Value and PerformStep refresh the label text and the visibility after each change.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Quanedex.Common
{
    public class DProgressbar : ProgressBar
    {
        /// <summary>
        /// A separate control whose parent is set through the shadowed Parent, so it is a sibling
        /// of the bar, not a child.
        /// </summary>
        private Label label = new Label();

        public DProgressbar(Control parent, int x, int y, int width)
        {
            Parent = parent;
            Left = x;
            Top = y;
            Width = width;
            Height = 28;
            Step = 1;
            Visible = false;
            label.BringToFront();
            label.Width = 68;
            label.Height = 20;
            label.BorderStyle = BorderStyle.Fixed3D;
            label.TextAlign = ContentAlignment.MiddleRight;
            label.Font = new Font("Tahoma", 11, FontStyle.Bold);
        }

        public bool LabelVisible
        {
            set { label.Visible = value; }
            get { return label.Visible; }
        }

        public new Control Parent
        {
            set
            {
                base.Parent = value;
                label.Parent = value;
            }
            get { return base.Parent; }
        }

        public new int Top
        {
            set
            {
                base.Top = value;
                // Places the label 4 pixels below the top edge of the bar, which centres the
                // 20-pixel label in the 28-pixel bar.
                label.Top = value + 4;
            }
            get { return base.Top; }
        }

        public new int Width
        {
            set
            {
                base.Width = value;
                // Centres the 68-pixel label: for Left 10 and width 200 it starts at 10 + 100 - 34
                // = 76. Left is read at the time of the call, so it must be set before Width, as
                // the constructor does.
                label.Left = Left + value / 2 - 34;
            }
            get { return base.Width; }
        }

        public new bool Visible
        {
            set
            {
                base.Visible = value;
                label.Visible = value;
            }
            get { return base.Visible; }
        }

        public new int Value
        {
            set
            {
                if (value != base.Value)
                {
                    // Clamped into 0..Maximum, for example 150 with Maximum 100 becomes 100.
                    // Passing the current value again skips the update.
                    base.Value = (value < 0 ? 0 : value > Maximum ? Maximum : value);
                    UpdateValue();
                }
            }
            get { return base.Value; }
        }

        public new void PerformStep()
        {
            base.PerformStep();
            UpdateValue();
        }

        private void UpdateValue()
        {
            // A value of 0 hides the bar and the label together through the shadowed Visible.
            if (base.Value == 0)
            {
                if (Visible)
                    Visible = false;
            }
            else
            {
                if (!Visible)
                    Visible = true;
                // Integer percentage of Maximum, truncated: 37 of 200 gives 3700 / 200 = 18 %.
                label.Text = (base.Value * 100 / Maximum).ToString() + " %";
                label.Update();
            }
        }
    }
}
