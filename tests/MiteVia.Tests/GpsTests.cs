/*
 * Tests IntermediateGps against a native GPS library that replays a text track file named by the
 * MITEVIA_GPS_TRACK environment variable. Each test points the variable at its own temp file,
 * creates the receiver, opens it, and collects what LocationChanged and GpsStateChanged report.
 * The variable must be set before Open, because the test changes nothing else to choose the track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MiteVia.GPS;
using Xunit;

namespace MiteVia.Tests
{
    // IntermediateGps on the gpsapi.dll stand-in (stubs/native), which plays the track file named
    // by MITEVIA_GPS_TRACK, one line a second.
    public class GpsTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, so each test instance owns a real path; Dispose
        /// deletes it after the test.
        /// </summary>
        private readonly string track = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(track);
        }

        [Fact]
        public void IntermediateGpsReportsTheTrackAndItsStates()
        {
            // Columns are latitude, longitude, sea-level altitude, speed, heading and satellite
            // count, as the asserts below show. An all-zero position is reported without a valid
            // fix.
            File.WriteAllLines(track, new[]
            {
                "0 0 0 0 0 1",
                "48.137200 11.575600 519.5 2.5 90.0 7",
                "48.137300 11.575800 521.0 3.1 45.5 9",
            });
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", track);
            var gps = new IntermediateGps();
            var positions = new List<GpsPosition>();
            var states = new List<GpsState>();
            // The wait loop below reads positions under the same lock, so a handler can add while
            // the loop counts.
            gps.LocationChanged += (s, e) => { lock (positions) positions.Add(e.Position); };
            gps.GpsStateChanged += (s, e) => { lock (states) states.Add(e.State); };

            Assert.True(gps.Open());
            Assert.True(gps.Opened);
            // Four positions are the three track lines plus the first line again after the replay
            // wraps; 8 seconds bounds the wait.
            DateTime end = DateTime.Now.AddSeconds(8);
            while (DateTime.Now < end)
            {
                lock (positions)
                    if (positions.Count >= 4)
                        break;
                Thread.Sleep(50);
            }
            gps.Close();
            Assert.False(gps.Opened);

            // Second 0 has no fix, seconds 1 and 2 are the fixes, then the track starts again.
            Assert.True(positions.Count >= 4);
            Assert.False(positions[0].LatitudeValid);
            Assert.False(positions[0].SpeedValid);
            Assert.Equal(1, positions[0].SatelliteCount);

            GpsPosition first = positions[1];
            Assert.True(first.LatitudeValid && first.LongitudeValid && first.SeaLevelAltitudeValid && first.SpeedValid && first.HeadingValid && first.SatellitesInViewCountValid);
            Assert.False(first.EllipsoidAltitudeValid);
            Assert.Equal(48.1372, first.Latitude, 6);
            Assert.Equal(11.5756, first.Longitude, 6);
            Assert.Equal(519.5f, first.SeaLevelAltitude);
            Assert.Equal(2.5f, first.Speed);
            Assert.Equal(90f, first.Heading);
            Assert.Equal(7, first.SatelliteCount);
            Assert.Equal(7, first.SatellitesInViewCount);

            GpsPosition second = positions[2];
            Assert.Equal(48.1373, second.Latitude, 6);
            Assert.Equal(11.5758, second.Longitude, 6);
            Assert.Equal(521f, second.SeaLevelAltitude);
            Assert.Equal(3.1f, second.Speed);
            Assert.Equal(45.5f, second.Heading);
            Assert.Equal(9, second.SatellitesInViewCount);

            Assert.False(positions[3].LatitudeValid);
            // Waiting (no fix), Fixed (first fix), Waiting (the no-fix line again), Off (Close).
            // The second fix adds no Fixed, so a state event is raised only when the state
            // changes.
            Assert.Equal(new[] { GpsState.Waiting, GpsState.Fixed, GpsState.Waiting, GpsState.Off }, states.ToArray());
        }

        [Fact]
        public void OpenFailsWithoutTheTrackFile()
        {
            File.Delete(track);
            Environment.SetEnvironmentVariable("MITEVIA_GPS_TRACK", track);
            var gps = new IntermediateGps();
            var states = new List<GpsState>();
            gps.GpsStateChanged += (s, e) => states.Add(e.State);

            // With no track file, Open fails before any state is reported, so the states list
            // stays empty.
            Assert.False(gps.Open());
            Assert.False(gps.Opened);
            Assert.Empty(states);
        }
    }
}
