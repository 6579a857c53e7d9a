/*
 * Represents one GPX file as a row in a touch list. The constructor records the file's name and
 * last-write time, ParseGpxContent counts its wpt, rte and trk elements when asked, and
 * RenderListItem draws the name, the date and a trailing arrow. WptCount, RteCount and TrkCount
 * are filled only by ParseGpxContent, so they read zero until it has run. Selected only changes
 * the background that RenderListItem draws.
 */
using System;
using static UILibrary.KTouchList;
using System.IO;
using System.Xml;
using System.Drawing;

namespace MiteVia.Controls
{
    public class GpxItem : ITouchListItem
    {
        #region Properties

        public int WptCount
        {
            get { return wptCount; }
        }

        public int RteCount
        {
            get { return rteCount; }
        }

        public int TrkCount
        {
            get { return trkCount; }
        }

        public string Fullpath
        {
            get { return fullpath; }
        }

        public DateTime Date
        {
            get { return date; }
        }

        public string Filename
        {
            get { return filename; }
        }

        #endregion

        #region Fields

        private string filename;
        private string fullpath;

        /// <summary>
        /// Counts stay zero until a parse runs; a failed parse part-way can leave partial counts
        /// behind until the next parse.
        /// </summary>
        private int wptCount = 0;
        /// <summary>
        /// Set only once a read reaches the end of the file; an exception leaves it false, so the
        /// next call reads the file again.
        /// </summary>
        bool contentParsed = false;
        private int rteCount;
        private int trkCount;

        private DateTime date;

        #endregion 

        #region Construction

        /// <summary>
        /// The name and date are taken once here and never refreshed, so later changes to the file
        /// do not show in the list.
        /// </summary>
        public GpxItem(string fullPath)
        {
            this.fullpath = fullPath;

            FileInfo info = new FileInfo(fullpath);

            this.filename = info.Name;
            this.date = info.LastWriteTime;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true when the file holds at least one wpt, rte or trk element. Any exception
        /// while reading returns false and leaves the item unparsed.
        /// </summary>
        public bool ParseGpxContent()
        {
            // A successful parse is cached, so later calls never reread the file even if it
            // changed, and give the same answer.
            if( contentParsed )
                return ( wptCount > 0 || rteCount > 0 || trkCount > 0 );

            // A parse that failed part-way is counted again from zero.
            wptCount = rteCount = trkCount = 0;
            XmlTextReader xr = null;
            try
            {
                xr = new XmlTextReader(this.fullpath);

                // With no resolver, the reader does not fetch external DTDs or entities that the
                // file refers to.
                xr.XmlResolver = null;
                xr.WhitespaceHandling = WhitespaceHandling.None;

                xr.MoveToContent();

                // Advances node by node to the first wpt, rte or trk. If there is none, the reader
                // reaches EOF, and the loop below runs once on an empty name and counts nothing,
                // so the file is cached as parsed with a false result.
                while (!xr.EOF && !xr.Name.Equals("wpt") && !xr.Name.Equals("rte") && !xr.Name.Equals("trk"))
                {
                    xr.Read();
                }

                do
                {
                    switch (xr.Name)
                    {
                        case "wpt":
                            wptCount++;
                            break;
                        case "rte":
                            rteCount++;
                            break;
                        case "trk":
                            trkCount++;
                            break;
                    }

                    // Skip jumps past the whole current element, so only the first match and the
                    // nodes after it at its level or above are visited; matching names nested
                    // inside any skipped element are not counted.
                    xr.Skip();
                }
                while (!xr.EOF);

                contentParsed = true;

                return ( wptCount > 0 || rteCount > 0 || trkCount > 0 );
            }
            catch
            {
                return false;
            }
            finally
            {
                if (xr != null)
                    xr.Close();
            }
        }

        #endregion

        #region ITouchListItem Member

        bool selected = false;

        public bool Selected
        {
            get
            {
                return this.selected;
            }
            set
            {
                this.selected = value;
            }
        }

        public void RenderListItem(System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            // A selected row gets a white-to-silver gradient; an unselected row is drawn on
            // whatever background is already there.
            if (this.Selected)
            {
                UILibrary.GradientFill.Fill(g, bounds, Color.White, Color.Silver, UILibrary.GradientFill.FillDirection.LeftToRight);
            }

            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                Rectangle rect = bounds;

                using (StringFormat format = new StringFormat())
                {
                    using (Font font = new Font("Tahoma", 9.0f, FontStyle.Regular))
                    {
                        // Insets the text area on both sides, scaled for the device; for example,
                        // a 240x40 row at scale 1 becomes 210x32.
                        rect.Inflate((int)(-15 * UILibrary.DeviceProperties.ScaleFactor), (int)(-4 * UILibrary.DeviceProperties.ScaleFactor));

                        format.Alignment = StringAlignment.Far;
                        format.LineAlignment = StringAlignment.Center;

                        g.DrawString(">", font, brush, rect, format);

                        // Keeps the text clear of the right-aligned arrow; in the example, the
                        // width drops from 210 to 190.
                        rect.Width -= (int)(20 * UILibrary.DeviceProperties.ScaleFactor);

                        format.Alignment = StringAlignment.Near;
                        format.LineAlignment = StringAlignment.Near; ;

                        g.DrawString(this.Filename, font, brush, rect, format);

                        // The date shares the same rectangle but sits on the bottom edge, under
                        // the top-aligned filename.
                        format.LineAlignment = StringAlignment.Far;

                        brush.Color = Color.DimGray;

                        g.DrawString(this.Date.ToShortDateString(), font, brush, rect, format);
                    }
                }
            }
        }

        #endregion
    }
}
