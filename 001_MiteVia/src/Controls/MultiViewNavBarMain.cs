/*
 * A three-button navigation bar for a MultiView. Clicking a button sets the view's SelectedIndex:
 * map is 0, track is 1 and ov is 2. The bar listens to SelectedIndexChanged and repaints the
 * selected button's gradient. The view must be attached through ParentMultiView before any click,
 * and every resize lays the buttons out again across the bar's full width.
 */
using System;
using System.Windows.Forms;
using UILibrary;

namespace MiteVia.Controls
{
    public partial class MultiViewNavBarMain : UserControl, IMultiViewNavBar
    {
        /// <summary>
        /// Null until ParentMultiView is set, and the click handlers dereference it without a
        /// check.
        /// </summary>
        MultiView parent;

        public MultiViewNavBarMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each button's index has to agree with the order of the view's pages and with the cases
        /// in parent_SelectedIndexChanged.
        /// </summary>
        private void buttonTrack_Click(object sender, EventArgs e)
        {

            parent.SelectedIndex = 1;

        }

        private void buttonMap_Click(object sender, EventArgs e)
        {
            parent.SelectedIndex = 0;
        }

        private void buttonOv_Click(object sender, EventArgs e)
        {
            parent.SelectedIndex = 2;
        }

        /// <summary>
        /// Splits the width into three equal buttons with 2-pixel gaps and a 2-pixel top and bottom
        /// margin. For example, a 480x100 bar gives 158x96 buttons at x = 1, 161 and 321, and the
        /// last one ends at 479.
        /// </summary>
        private void PlaceButtons()
        {
            buttonMap.Location = new System.Drawing.Point(1, 2);
            buttonMap.Size = new System.Drawing.Size(Width / 3 - 2, Height - 4);
            buttonTrack.Location = new System.Drawing.Point(buttonMap.Right + 2, 2);
            buttonTrack.Size = buttonMap.Size;
            buttonOv.Location = new System.Drawing.Point(buttonTrack.Right + 2, 2);
            buttonOv.Size = buttonMap.Size;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaceButtons();
        }

        #region IMultiViewNavBar Members

        public UILibrary.MultiView ParentMultiView
        {
            get { return parent; }
            set
            {
                // Only a different view causes a subscription, so assigning the same view again
                // does not add a second handler.
                if (parent != value)
                {
                    parent = value;
                    parent.SelectedIndexChanged += new EventHandler(parent_SelectedIndexChanged);
                }
            }
        }

        void parent_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected button gets the Silver-to-DimGray gradient and the others get
            // Gray-to-Black, which matches the designer's initial state where the map button is
            // highlighted. A null CurrentPage, or an index outside 0 to 2, leaves the colors
            // unchanged.
            if (parent.CurrentPage != null)
            {
                switch (parent.SelectedIndex)
                {
                    case 0:
                        buttonMap.StartColor = System.Drawing.Color.Silver;
                        buttonMap.EndColor = System.Drawing.Color.DimGray;
                        buttonTrack.StartColor = System.Drawing.Color.Gray;
                        buttonTrack.EndColor = System.Drawing.Color.Black;
                        buttonOv.StartColor = System.Drawing.Color.Gray;
                        buttonOv.EndColor = System.Drawing.Color.Black;
                        break;
                    case 1:
                        buttonTrack.StartColor = System.Drawing.Color.Silver;
                        buttonTrack.EndColor = System.Drawing.Color.DimGray;
                        buttonMap.StartColor = System.Drawing.Color.Gray;
                        buttonMap.EndColor = System.Drawing.Color.Black;
                        buttonOv.StartColor = System.Drawing.Color.Gray;
                        buttonOv.EndColor = System.Drawing.Color.Black;
                        break;
                    case 2:
                        buttonOv.StartColor = System.Drawing.Color.Silver;
                        buttonOv.EndColor = System.Drawing.Color.DimGray;
                        buttonMap.StartColor = System.Drawing.Color.Gray;
                        buttonMap.EndColor = System.Drawing.Color.Black;
                        buttonTrack.StartColor = System.Drawing.Color.Gray;
                        buttonTrack.EndColor = System.Drawing.Color.Black;
                        break;
                    default:
                        break;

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
