/*
 * Tests the UILibrary controls on a real, shown form: gradient painting, a button swapping colours
 * while pressed, clearing a button image, resizing to zero, placing label text, KTouchList taps
 * and holds with a context menu, CheckList toggling and MultiView layout. Each test gets its own
 * form, disposed after it; Show adds the control, shows the form and pumps messages until the
 * control has a visible handle, then repaints so pixels can be read straight away. Pointer input
 * goes through XInput and Pump waits for the events it causes, so assertions only run once the
 * control has handled the press. Pump and Mouse come from the MiteViaTestKit static import.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using UILibrary;
using Xunit;
using static MiteVia.Tests.MiteViaTestKit;

namespace MiteVia.Tests
{
    // The controls run on the stand-ins for the phone's libraries (stubs/native): 96 DPI, so
    // sizes given at 192 DPI are halved. Presses are real X input (XTest) on a shown form.
    [Collection("MiteVia UI")]
    public class UILibraryTests : IDisposable
    {
        /// <summary>
        /// A fixed screen position and size give the XInput pointer moves a known place on screen.
        /// </summary>
        private readonly Form form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(600, 300), ClientSize = new Size(300, 300) };

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// Returns the control so it can be created, shown and assigned in one expression.
        /// </summary>
        private T Show<T>(T control) where T : Control
        {
            form.Controls.Add(control);
            form.Show();
            form.BringToFront();
            Pump(() => control.IsHandleCreated && control.Visible);
            control.Refresh();
            return control;
        }

        /// <summary>
        /// Each channel may differ by up to 24, which allows for gradient rounding; the mid blend
        /// of red and blue is expected as 128, 0, 128.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.InRange(actual.R, expected.R - 24, expected.R + 24);
            Assert.InRange(actual.G, expected.G - 24, expected.G + 24);
            Assert.InRange(actual.B, expected.B - 24, expected.B + 24);
        }

        // The box around the dark pixels the control paints of itself.
        private static Rectangle Ink(Control control)
        {
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            using (var bitmap = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(bitmap, control.ClientRectangle);
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        if (bitmap.GetPixel(x, y).GetBrightness() < 0.3)
                        {
                            left = Math.Min(left, x); top = Math.Min(top, y);
                            right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                        }
            }
            return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        [Fact]
        public void GradientPanelAndButtonPaintTheirGradient()
        {
            // A 200 px red to blue fill from left to right: red at x 2, the half blend at x 100,
            // blue at x 197.
            var panel = new GradientPanel { Bounds = new Rectangle(0, 0, 200, 40), StartColor = Color.Red, EndColor = Color.Blue, FillDirection = GradientFill.FillDirection.LeftToRight };
            Show(panel);
            Bitmap back = (Bitmap)panel.BackImage;
            AssertColor(Color.Red, back.GetPixel(2, 20));
            AssertColor(Color.FromArgb(128, 0, 128), back.GetPixel(100, 20));
            AssertColor(Color.Blue, back.GetPixel(197, 20));

            // A button fills between its solid start and end bands, and pressed swaps the colours.
            var button = new GradientButton { Bounds = new Rectangle(0, 50, 60, 200), StartColor = Color.Lime, EndColor = Color.Black, StartOffset = 0.25f, EndOffset = 0.25f };
            Show(button);
            back = (Bitmap)button.BackImage;
            AssertColor(Color.Lime, back.GetPixel(30, 20));
            AssertColor(Color.Lime, back.GetPixel(30, 52));
            AssertColor(Color.FromArgb(0, 128, 0), back.GetPixel(30, 100));
            AssertColor(Color.Black, back.GetPixel(30, 148));
            AssertColor(Color.Black, back.GetPixel(30, 180));

            // A press in the middle of the button; Pump waits until the button captures the mouse
            // before the repaint is read.
            XInput.Move(button, 30, 100);
            XInput.Button(1, true);
            Pump(() => button.Capture);
            button.Refresh();
            AssertColor(Color.Black, back.GetPixel(30, 20));
            AssertColor(Color.Lime, back.GetPixel(30, 180));
            // The button is released and the capture awaited, so no press is left pending for the
            // next test.
            XInput.Button(1, false);
            Pump(() => !button.Capture);
        }

        [Fact]
        public void GradientButtonImageCanBeCleared()
        {
            var image = new Bitmap(40, 40);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.Red);
                g.FillRectangle(Brushes.White, 0, 0, 4, 4);
            }
            // Scaled to 20x20 at 96 DPI and centred; the top-left colour is transparent.
            var button = Show(new GradientButton { Bounds = new Rectangle(0, 0, 100, 100), StartColor = Color.Lime, EndColor = Color.Lime, Image = image });
            var back = (Bitmap)button.BackImage;
            AssertColor(Color.Red, back.GetPixel(50, 50));

            button.Image = null;
            button.Refresh();
            Assert.Null(button.Image);
            // With the image cleared, the centre shows the button's own lime fill again.
            AssertColor(Color.Lime, back.GetPixel(50, 50));
        }

        [Fact]
        public void PanelsListsAndButtonsPaintAtAnySize()
        {
            // A minimized form or a collapsing layout sizes docked controls to zero, as
            // DownloadForm does with its empty list.
            var panel = new GradientPanel { StartColor = Color.Red, EndColor = Color.Red };
            // Each control is shown at 100×100, collapsed to zero height, then zero width, then
            // restored; the repaint must work after every step.
            foreach (Control control in new Control[] { new BackgroundImage(), new GradientButton(), new KTouchList(), new CheckList { ItemHeight = 80 }, panel })
            {
                control.Bounds = new Rectangle(0, 0, 100, 100);
                Show(control);
                control.Height = 0;
                control.Width = 0;
                control.Size = new Size(100, 100);
                control.Refresh();
            }
            AssertColor(Color.Red, ((Bitmap)panel.BackImage).GetPixel(50, 50));

            // A panel left at its default size (200x100) is never resized, and paints all the same.
            panel = Show(new GradientPanel { StartColor = Color.Red, EndColor = Color.Red });
            AssertColor(Color.Red, ((Bitmap)panel.BackImage).GetPixel(150, 50));
        }

        [Fact]
        public void TransparentLabelDrawsItsTextAtTheTopAsAligned()
        {
            // On a background panel, as the title bar's labels are.
            var panel = new GradientPanel { Bounds = new Rectangle(0, 0, 200, 60), StartColor = Color.White, EndColor = Color.White, BoarderColor = Color.White };
            var label = new TransparentLabel { Bounds = new Rectangle(0, 0, 200, 60), ForeColor = Color.Black, Text = "MM" };
            panel.Controls.Add(label);
            Show(panel);
            label.TextAlign = ContentAlignment.TopCenter;
            Rectangle ink = Ink(label);
            // The ink must end within the top 25 px of the 60 px label, so the text sits at the
            // top.
            Assert.InRange(ink.Bottom, 1, 25);
            // Left plus right near 200 means the text is centred on x 100 of the 200 px label.
            Assert.InRange(ink.Left + ink.Right, 190, 210);
            label.TextAlign = ContentAlignment.TopRight;
            ink = Ink(label);
            Assert.InRange(ink.Bottom, 1, 25);
            Assert.InRange(ink.Right, 190, 200);

            // On a parent without a background image, such as a plain form, the text is drawn too.
            var plain = Show(new TransparentLabel { Bounds = new Rectangle(0, 0, 200, 60), BackColor = Color.White, ForeColor = Color.Black, Text = "MM" });
            ink = Ink(plain);
            Assert.InRange(ink.Bottom, 1, 25);
            // On a plain form the text starts within 8 px of the left edge.
            Assert.InRange(ink.Left, 0, 8);
        }

        /// <summary>
        /// A row that only records its selection and paints nothing.
        /// </summary>
        private class Row : KTouchList.ITouchListItem
        {
            public bool Selected { get; set; }
            public void RenderListItem(Graphics g, Rectangle bounds) { }
        }

        /// <summary>
        /// A KTouchList of five rows, 80 px high at 192 DPI and so 40 px on screen, that records
        /// the sender of each ItemClicked and counts mouse downs and ups.
        /// </summary>
        private class TouchListProbe
        {
            public readonly KTouchList List = new KTouchList { Bounds = new Rectangle(0, 0, 200, 200), ItemHeight = 80 };
            public readonly List<object> Clicked = new List<object>();
            public readonly Row[] Rows = { new Row(), new Row(), new Row(), new Row(), new Row() };
            public int Downs, Ups;

            public TouchListProbe()
            {
                foreach (Row row in Rows)
                    List.AddItem(row);
                List.ItemClicked += (s, e) => Clicked.Add(s);
                List.MouseDown += (s, e) => Downs++;
                List.MouseUp += (s, e) => Ups++;
            }

            /// <summary>
            /// Press moves the pointer to x 100 and the given y, presses the X button number and
            /// waits for MouseDown; with release false the button stays down so a hold can be
            /// tested.
            /// </summary>
            public void Press(int button, int y, bool release = true)
            {
                int downs = Downs;
                XInput.Move(List, 100, y);
                XInput.Button(button, true);
                Pump(() => Downs > downs);
                if (release)
                    Release(button);
            }

            /// <summary>
            /// Waits until MouseUp has been handled, so later assertions see the release.
            /// </summary>
            public void Release(int button)
            {
                int ups = Ups;
                XInput.Button(button, false);
                Pump(() => Ups > ups);
            }
        }

        [Fact]
        public void KTouchListSelectsTheTappedRowAndRaisesItemClicked()
        {
            var probe = new TouchListProbe();
            Show(probe.List);

            // Rows are 40 px high at 96 DPI: y 100 is the third row.
            probe.Press(1, 100);
            Assert.Equal(2, probe.List.SelectedIndex);
            Assert.True(probe.Rows[2].Selected);
            Assert.Equal(new object[] { probe.Rows[2] }, probe.Clicked);

            // y 10 is in row 0; the new selection clears the old one, and Clicked collects the row
            // itself as sender.
            probe.Press(1, 10);
            Assert.Equal(0, probe.List.SelectedIndex);
            Assert.False(probe.Rows[2].Selected);
            Assert.Equal(new object[] { probe.Rows[2], probe.Rows[0] }, probe.Clicked);
        }

        [Fact]
        public void ContextMenuOpensOnAHoldUnlessBeforeContextPopupCancels()
        {
            var probe = new TouchListProbe();
            var menu = new ContextMenu();
            int popups = 0, menuPopups = 0;
            bool cancel = false;
            menu.Popup += (s, e) => menuPopups++;
            probe.List.ContextMenu = menu;
            probe.List.ContextPopup += (s, e) => popups++;
            probe.List.BeforeContextPopup += (s, e) => e.Cancel = cancel;
            Show(probe.List);

            try
            {
                // A tap is no hold: the row is clicked, no menu.
                probe.Press(1, 60);
                Assert.Equal(0, popups);
                Assert.Equal(new object[] { probe.Rows[1] }, probe.Clicked);

                // Held down (the right button here), the menu opens on the row under the press.
                probe.Press(3, 140, false);
                Assert.Equal(1, popups);
                Assert.Equal(1, menuPopups);
                Assert.Equal(3, probe.List.SelectedIndex);
                probe.Release(3);
                // Releasing after the menu opened adds no click.
                Assert.Equal(new object[] { probe.Rows[1] }, probe.Clicked);
                popups = menuPopups = 0;
                probe.Clicked.Clear();

                // From here BeforeContextPopup cancels, so neither event is raised.
                cancel = true;
                probe.Press(3, 20, false);
                Assert.Equal(0, popups);
                Assert.Equal(0, menuPopups);
                // A cancelled hold is a plain press: releasing it taps the row.
                probe.Release(3);
                Assert.Equal(new object[] { probe.Rows[0] }, probe.Clicked);
            }
            finally
            {
                // Releases button 3 even when an assertion failed, so it is not left held for
                // later tests.
                XInput.Button(3, false);
            }
        }

        [Fact]
        public void CheckListTogglesTheTappedItem()
        {
            // ItemHeight 80 gives 40 px rows on screen, so y 60 falls on the second item.
            var list = new CheckList { ItemHeight = 80 };
            var items = new[] { new CheckItem("a", ""), new CheckItem("b", ""), new CheckItem("c", "") };
            list.Items.AddRange(items);
            list.Bounds = new Rectangle(0, 0, 200, 200);
            var clicked = new List<object>();
            list.ItemClick += (s, e) => clicked.Add(s);
            Show(list);

            for (int taps = 1; taps <= 2; taps++)
            {
                XInput.Move(list, 100, 60);
                XInput.Button(1, true);
                XInput.Button(1, false);
                // Waits until the tap count reaches this pass; the first tap checks the item and
                // the second clears it.
                Pump(() => clicked.Count == taps);
                Assert.Equal(taps == 1, items[1].CheckState);
            }
            Assert.False(items[0].CheckState);
            Assert.False(items[2].CheckState);
            Assert.Equal(new object[] { items[1], items[1] }, clicked);

            // An entry that is no CheckItem (DrawItem leaves its row blank) is clicked as it is.
            list.Items.Add("plain");
            list.RefreshLayout();
            // The kit's Mouse helper is given the handler name OnMouseUp and a left release at y
            // 140, the fourth row, which holds the string.
            Mouse(list, "OnMouseUp", MouseButtons.Left, 100, 140);
            Assert.Equal(new object[] { items[1], items[1], "plain" }, clicked);
        }

        [Fact]
        public void CheckListSizedBeforeItsItemHeightPaintsEmptyAndThenFilled()
        {
            // DownloadForm's designer code sets the size first; the list is shown empty.
            var list = new CheckList { Bounds = new Rectangle(0, 0, 200, 200) };
            list.ItemHeight = 80;
            Show(list);
            var bitmap = new Bitmap(200, 200);
            list.DrawToBitmap(bitmap, list.ClientRectangle);

            // Filled later, its one row is drawn at the top: the row's bottom line at y 39 only.
            list.Items.Add(new CheckItem("a", ""));
            list.RefreshLayout();
            list.DrawToBitmap(bitmap, list.ClientRectangle);
            // The single 40 px row ends in a dim grey line at y 39, while y 79, where a second
            // row's line would be, stays black.
            AssertColor(Color.DimGray, bitmap.GetPixel(100, 39));
            AssertColor(Color.Black, bitmap.GetPixel(100, 79));
        }

        /// <summary>
        /// Records the bounds MultiView passes to Resize, to compare with PageBounds.
        /// </summary>
        private class Page : IMultiViewPage
        {
            public Rectangle Bounds;
            public string Caption { get { return "page"; } }
            public Control PageControl { get { return null; } }
            public MultiView ParentMultiView { get; set; }
            public void Activate() { }
            public void Deactivate() { }
            public void Resize(Rectangle bounds) { Bounds = bounds; }
        }

        private class NavBar : IMultiViewNavBar
        {
            private readonly Control control = new Control();
            public MultiView ParentMultiView { get; set; }
            public Control NavBarControl { get { return control; } }
        }

        [Fact]
        public void MultiViewLaysOutPagesAndNavBar()
        {
            // NaviBarHeight 80 becomes a 40 px bar at 96 DPI.
            var view = new MultiView { Bounds = new Rectangle(0, 0, 240, 300), NaviBarHeight = 80 };
            var pages = new[] { new Page(), new Page() };
            var bar = new NavBar();
            view.NavBar = bar;
            foreach (Page page in pages)
                view.AddPage(page);
            Show(view);

            view.NaviBarPos = NaviBarPositon.Bottom;
            // At the bottom the bar takes y 260 to 300 and every page gets the remaining 240×260.
            Assert.Equal(new Rectangle(0, 0, 240, 260), view.PageBounds);
            Assert.All(pages, p => Assert.Equal(view.PageBounds, p.Bounds));
            Assert.Equal(new Rectangle(0, 260, 240, 40), bar.NavBarControl.Bounds);
            Assert.True(bar.NavBarControl.Visible);

            view.NaviBarPos = NaviBarPositon.None;
            // With no bar, pages fill the whole view and the bar is hidden.
            Assert.Equal(new Rectangle(0, 0, 240, 300), view.PageBounds);
            Assert.All(pages, p => Assert.Equal(view.PageBounds, p.Bounds));
            Assert.False(bar.NavBarControl.Visible);

            view.NaviBarPos = NaviBarPositon.Top;
            Assert.Equal(new Rectangle(0, 40, 240, 260), view.PageBounds);
            Assert.All(pages, p => Assert.Equal(view.PageBounds, p.Bounds));
            Assert.Equal(new Rectangle(0, 0, 240, 40), bar.NavBarControl.Bounds);
            Assert.True(bar.NavBarControl.Visible);

            // Resizing lays out again.
            view.Height = 200;
            // Height 200 minus the 40 px bar leaves the pages 160 px, still starting below the bar
            // at y 40.
            Assert.Equal(new Rectangle(0, 40, 240, 160), pages[1].Bounds);
        }
    }
}
