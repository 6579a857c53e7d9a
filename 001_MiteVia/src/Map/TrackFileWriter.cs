using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Globalization;

namespace MiteVia.Map {
    /// <summary>
    /// Writes GPS tracks to a file
    /// </summary>
    public class TrackFileWriter {
        /// <summary>
        /// Path of the binary log, fixed at construction. Start, StartAppend and MakeGpx all open
        /// this same file.
        /// </summary>
        private string file;
        private BinaryWriter writer;
        private FileStream stream;

        /// <summary>
        /// Name of the track file.
        /// </summary>
        public string File {
            get { return file; }
        }

        /// <summary>
        /// Sets up a new track writer.
        /// </summary>
        /// <param name="file">File to write track data to</param>
        public TrackFileWriter(string file) {
            this.file = file;
        }

        /// <summary>
        /// Creates a new file and starts logging. UTC-time is written as track header.
        /// </summary>
        public void Start() {
            // FileMode.Create truncates an existing file at this path, so an earlier log there is
            // replaced.
            this.stream = new FileStream(this.file, FileMode.Create);
            this.writer = new BinaryWriter(this.stream);
            WriteHeader();
        }

        /// <summary>
        /// Loads an existing file and tries to resume logging. A track is returned if the file could be loaded successfully.
        /// Note that StartAppend must not be called once the logger already is reading or writing an existing file.
        /// </summary>
        /// <returns>Track that has been read from the file</returns>
        public Track StartAppend() {
            // The file must already exist, because FileMode.Open throws otherwise. ReadWrite lets
            // MakeTrack read the records and the writer append after them on the same stream.
            this.stream = new FileStream(this.file, FileMode.Open, FileAccess.ReadWrite);
            this.writer = new BinaryWriter(this.stream);
            Track track;
            try {
                track = MakeTrack();
            }
            catch {
                // A file shorter than the header, or with a broken header date, cannot be resumed.
                track = null;
            }
            // Fewer than two readable points counts as a failed resume, and the file is closed
            // again.
            if (track == null) {
                writer.Close();
                stream.Close();
                return null;
            }
            return track;
        }

        private void WriteHeader() {
            // The header is six UInt16 values in UTC, from year to second, 12 bytes in all.
            // MakeTrack and MakeGpx read them back in this order.
            // The clock is read once, so all six come from the same moment.
            DateTime now = DateTime.UtcNow;
            writer.Write((UInt16)now.Year);
            writer.Write((UInt16)now.Month);
            writer.Write((UInt16)now.Day);
            writer.Write((UInt16)now.Hour);
            writer.Write((UInt16)now.Minute);
            writer.Write((UInt16)now.Second);
        }

        /// <summary>
        /// Reads the header and every complete record from the shared stream. The reader is not
        /// closed, because closing it would also close the stream the writer still uses. Afterwards
        /// the position sits at the end of the last complete record, so later writes overwrite any
        /// partial tail.
        /// </summary>
        private Track MakeTrack() {
            Track track = new Track();
            BinaryReader reader = new BinaryReader(this.stream);

            stream.Seek(0, SeekOrigin.Begin);
            int year = reader.ReadUInt16();
            int month = reader.ReadUInt16();
            int day = reader.ReadUInt16();
            int hour = reader.ReadUInt16();
            int minute = reader.ReadUInt16();
            int second = reader.ReadUInt16();
            track.StartTime = new DateTime(year, month, day, hour, minute, second);
            long length = this.stream.Length;

            //Merke den letzten vollen Eintrag, falls ein Überbleibsel dahinter steht
            if ((this.stream.Length - 12) % 24 != 0) {
                // Each record is 24 bytes: a UInt32 of seconds, two doubles and a float. Example:
                // a 94-byte file has (94 - 12) % 24 = 10 bytes left over, so reading stops at 12 +
                // 24 * 3 = 84.
                length = 12 + 24 * ((this.stream.Length - 12) / 24);
            }

            while (this.stream.Position < length) {
                try {
                    uint secondsFromStart = reader.ReadUInt32();
                    PointLatLng loc = new PointLatLng(reader.ReadDouble(), reader.ReadDouble());
                    float alt = reader.ReadSingle();

                    Trackpoint tp = new Trackpoint(loc.Lat, loc.Lng, TimeSpan.FromSeconds(secondsFromStart), alt);
                    track.AddTrackPoint(tp, 3e-3f);
                }
                catch {
                }
            }
            if (track.Points.Count > 1) {
                return track;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Writes a Trackpoint to the track file.
        /// </summary>
        /// <param name="p">Trackpoint</param>
        public void AddTrackpoint(Trackpoint p) {
            // Must match the 24-byte record layout read back by MakeTrack and MakeGpx. The cast
            // drops fractions of a second.
            writer.Write((UInt32)p.Time.TotalSeconds);
            writer.Write(p.Location.Lat);
            writer.Write(p.Location.Lng);
            writer.Write(p.Altitude);
            // On the file at once, so a track cut off by a crash or reset can be resumed.
            writer.Flush();
        }

        /// <summary>
        /// Stops logging and closes the file.
        /// </summary>
        public void Stop() {
            this.stream.Close();
            this.writer.Close();
        }

        /// <summary>
        /// Converts a track file into a Gpx track with timestamps and optional waypoints.
        /// </summary>
        /// <param name="gpxFile">Name of the GPX-file</param>
        /// <param name="waypoints">Waypoints that are written to the GPX-file</param>
        public void MakeGpx(string gpxFile, int intervall, List<POI> waypoints) {
            // This opens the track file separately from the logging stream and reads the header
            // from offset 0.
            using (FileStream stream = new FileStream(this.file, FileMode.Open))
            using (BinaryReader reader = new BinaryReader(stream))
            using (XmlTextWriter writer = new XmlTextWriter(gpxFile, Encoding.UTF8)) {
                writer.Formatting = System.Xml.Formatting.Indented;

                int year = reader.ReadUInt16();
                int month = reader.ReadUInt16();
                int day = reader.ReadUInt16();
                int hour = reader.ReadUInt16();
                int minute = reader.ReadUInt16();
                int second = reader.ReadUInt16();
                DateTime startTime = new DateTime(year, month, day, hour, minute, second);

                writer.WriteStartDocument();
                writer.WriteStartElement("gpx");
                writer.WriteAttributeString("version", "1.0");
                writer.WriteAttributeString("creator", "MiteVia");
                writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xmlns", "http://www.topografix.com/GPX/1/0");

                if (waypoints != null) {
                    foreach (POI poi in waypoints) {
                        writer.WriteStartElement("wpt");
                        // Replace turns a decimal comma from the current culture into the point
                        // that GPX needs.
                        writer.WriteAttributeString("lat", poi.Location.Lat.ToString().Replace(',', '.'));
                        writer.WriteAttributeString("lon", poi.Location.Lng.ToString().Replace(',', '.'));
                        writer.WriteElementString("name", poi.Name);
                        writer.WriteElementString("cmt", poi.Comment);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteStartElement("trk");

                writer.WriteElementString("name", Path.GetFileNameWithoutExtension(gpxFile));
                writer.WriteElementString("desc", startTime.ToString());

                writer.WriteStartElement("trkseg");

                uint lastSeconds = 0;

                //Merke den letzten vollen Eintrag, falls ein Überbleibsel dahinter steht
                long length = stream.Length;
                if ((stream.Length - 12) % 24 != 0) {
                    length = 12 + 24 * ((stream.Length - 12) / 24);
                }

                while (stream.Position < length) {
                    uint secondsFromStart = reader.ReadUInt32();
                    PointLatLng loc = new PointLatLng(reader.ReadDouble(), reader.ReadDouble());
                    float alt = reader.ReadSingle();
                    // A point is written only when at least intervall seconds have passed since
                    // the last written one, counting from 0. Example: with intervall 10 and
                    // records at 0, 4, 10, 13 and 21 seconds, only 10 and 21 are written. With 0,
                    // every record is written.
                    if (secondsFromStart - lastSeconds >= intervall) {
                        lastSeconds = secondsFromStart;
                        DateTime time = startTime.AddSeconds(secondsFromStart);
                        string TimeString = time.ToString("s", CultureInfo.InvariantCulture);
                        // The header time is UTC, so the sortable "s" format gets a Z suffix.
                        TimeString += "Z";

                        writer.WriteStartElement("trkpt");
                        writer.WriteAttributeString("lat", loc.Lat.ToString().Replace(',', '.'));
                        writer.WriteAttributeString("lon", loc.Lng.ToString().Replace(',', '.'));
                        writer.WriteElementString("ele", alt.ToString().Replace(',', '.'));
                        writer.WriteElementString("time", TimeString);
                        writer.WriteEndElement();
                    }
                }
                // These close trkseg, trk and gpx, in that order.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }
    }
}
