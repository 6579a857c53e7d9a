using System;
using System.Drawing;
using System.Windows.Forms;
using UILibrary;
using MiteVia.Properties;

namespace MiteVia.Controls
{
    /// <summary>
    /// Nav bar of the overlays page: its buttons switch the nested view between the GPX, maps and
    /// bookmarks pages. SlideDirection tells the page being activated from which side it slides
    /// in: from the right for a page right of the current one, from the left for one left of it,
    /// Center (no slide) when the view shows its first page.
    /// </summary>
    public class MultiViewNavBarSlide : UserControl, IMultiViewNavBar
    {
        MultiView parent;
        HorizontalAlignment slideDirection = HorizontalAlignment.Center;
        GradientButton[] buttons;

        public MultiViewNavBarSlide()
        {
            this.BackColor = Color.FromArgb(64, 64, 64);
            buttons = new GradientButton[] { NewButton(Translation.GPXFiles), NewButton(Translation.OfflineMaps), NewButton(Translation.Bookmarks) };
        }

        public HorizontalAlignment SlideDirection
        {
            get { return slideDirection; }
        }

        private GradientButton NewButton(string text)
        {
            GradientButton button = new GradientButton();
            button.BackColor = Color.FromArgb(64, 64, 64);
            button.BoarderColor = Color.Silver;
            button.StartColor = Color.Gray;
            button.EndColor = Color.Black;
            button.StartOffset = 0.16F;
            button.EndOffset = 0.46F;
            button.ForeColor = Color.White;
            button.RoundCorners = true;
            button.Text = text;
            button.Click += new EventHandler(button_Click);
            this.Controls.Add(button);
            return button;
        }

        private void button_Click(object sender, EventArgs e)
        {
            int index = Array.IndexOf(buttons, sender);
            if (index > parent.SelectedIndex)
            {
                slideDirection = HorizontalAlignment.Right;
            }
            else if (index < parent.SelectedIndex)
            {
                slideDirection = HorizontalAlignment.Left;
            }
            parent.SelectedIndex = index;
        }

        /// <summary>
        /// The bar is first laid out before its view has a size; the buttons wait for a real one.
        /// </summary>
        private void PlaceButtons()
        {
            if (Width / 3 - 2 <= 0 || Height - 4 <= 0)
            {
                return;
            }
            int left = 1;
            foreach (GradientButton button in buttons)
            {
                button.Location = new Point(left, 2);
                button.Size = new Size(Width / 3 - 2, Height - 4);
                left = button.Right + 2;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaceButtons();
        }

        #region IMultiViewNavBar Members

        public MultiView ParentMultiView
        {
            get { return parent; }
            set
            {
                if (parent != value)
                {
                    parent = value;
                    parent.SelectedIndexChanged += new EventHandler(parent_SelectedIndexChanged);
                }
            }
        }

        /// <summary>
        /// The button of the shown page is lit, the others are dark.
        /// </summary>
        void parent_SelectedIndexChanged(object sender, EventArgs e)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (i == parent.SelectedIndex)
                {
                    buttons[i].StartColor = Color.Silver;
                    buttons[i].EndColor = Color.DimGray;
                }
                else
                {
                    buttons[i].StartColor = Color.Gray;
                    buttons[i].EndColor = Color.Black;
                }
            }
        }

        public Control NavBarControl
        {
            get { return this; }
        }

        #endregion
    }
}
