/*
 * Downloads the tiles of a map area for a list of zoom levels into a freshly created SQLite file.
 * Several download threads share one tile queue under downloadsSyncLock. A thread that finds the
 * queue empty waits for in-flight fetches to end. It then either requeues the level's failed tiles
 * for up to five retries, or records the level in MapInfo if few enough tiles failed and starts
 * the next zoom. Fetched bytes pass through a five-slot buffer to a single writer thread that
 * stores them in batches. Setting downloadFinished stops all threads, and progress, cancel and
 * completion are reported through DownloadProgressChanged.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Data.Common;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MiteVia.Map
{
    public class NmapMapper
    {
        /// <summary>
        /// Estimated tile size in KB, 0.01 KB = 10 Byte
        /// </summary>
        public const float EstimatedTileSize = 0.01F;
        /// <summary>
        /// Number of tiles taken from the queue whose download has not yet ended. A pass only
        /// advances once this is back to zero, so late failures are still in failedTiles when the
        /// next pass is built.
        /// </summary>
        private int actualDownloadsCounter;
        /// <summary>
        /// True while idle. BeginDownloadMap clears it, and finish, cancel or a failed file
        /// creation set it again. Both thread loops test it to stop.
        /// </summary>
        private bool downloadFinished = true;
        private Point lowerRight;
        /// <summary>
        /// Kept separate from downloadsSyncLock. The thread that holds the sync lock while waiting
        /// for the counter to reach zero relies on the other threads still being able to take this
        /// lock to decrement it.
        /// </summary>
        private object downloadsCounterLock = new object();
        /// <summary>
        /// Guards the tile queue, the zoom-level queue and the level and retry state, so only one
        /// thread at a time takes a tile or switches phase.
        /// </summary>
        private object downloadsSyncLock = new object();
        private Thread[] downloadThread;
        private OsmTileFetcher fetcher;
        private string file;

        /// <summary>
        /// Tiles of the current pass that returned no data; this list becomes the queue of the next
        /// retry pass.
        /// </summary>
        private List<Point> failedTiles = new List<Point>();
        /// <summary>
        /// Tiles fetched successfully across all levels, measured against tileCountTotal for the
        /// overall percentage.
        /// </summary>
        private int finishedCounterTotal;
        /// <summary>
        /// Tiles of the current pass that have ended, whether fetched or failed, measured against
        /// tileCountZoom.
        /// </summary>
        private int finishedCounterZoom;

        private RectLatLng mapArea;

        /// <summary>
        /// Null until the first thread builds the first level. An empty queue makes DownloadTask
        /// switch phase.
        /// </summary>
        private Queue<Point> pendingTiles;
        private Queue<int> pendingZoomLevels;
        /// <summary>
        /// Retry passes left for the current level. It starts at 0, so the very first phase switch
        /// always takes the next zoom level.
        /// </summary>
        private int retries;
        /// <summary>
        /// Cleared by a cancel, a failed file creation, a failed batch write or a level with too
        /// many failed tiles.
        /// </summary>
        private bool success;

        /// <summary>
        /// Used to buffer the tile data before writing to db.
        /// </summary>
        private List<TileData> tileBuffer = new List<TileData>(5);

        /// <summary>
        /// Signalled for each buffered tile, so the writer thread wakes before its one-second wait
        /// runs out.
        /// </summary>
        private AutoResetEvent tileInBufferEvent = new AutoResetEvent(false);
        /// <summary>
        /// Supplied by the caller and used only as the divisor of the total percentage.
        /// </summary>
        private int tileCountTotal;
        private int tileCountZoom;
        // The zoom level's number of tiles; tileCountZoom is that of the actual (retry) pass.
        private int tileCountLevel;
        private Thread tileToMapThread;
        private Point upperLeft;
        /// <summary>
        /// Zoom of the level being downloaded; read under downloadsSyncLock whenever a tile is
        /// taken.
        /// </summary>
        private int zoom;
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        public NmapMapper(OsmTileFetcher fetcher, int maxThreads)
        {
            this.fetcher = fetcher;
            // The thread array is sized once; every BeginDownloadMap fills it with new threads.
            downloadThread = new Thread[maxThreads];
        }

        public bool DownloadFinished { get { return downloadFinished; } }

        public int FinishedCounterTotal { get { return finishedCounterTotal; } }

        public bool Success { get { return success; } }

        public int TileCountTotal { get { return tileCountTotal; } }

        /// <summary>
        /// Resets all counters, recreates the database file and starts the download and writer
        /// threads, then returns at once. Completion is seen through DownloadFinished, Success and
        /// the Finished flag of the progress event.
        /// </summary>
        public void BeginDownloadMap(RectLatLng mapArea, List<int> zoomLevels, string file, int totalTiles)
        {
            // The threads of an earlier download on this mapper are waited for, since they would
            // otherwise take part in this one once downloadFinished is cleared below.
            foreach (Thread thread in downloadThread)
            {
                if (thread != null) thread.Join();
            }
            if (tileToMapThread != null) tileToMapThread.Join();

            tileCountTotal = totalTiles;
            tileCountZoom = 0;
            tileCountLevel = 0;
            // A cancelled or failed earlier download on this mapper leaves tiles behind.
            pendingTiles = null;
            failedTiles.Clear();
            finishedCounterTotal = 0;
            finishedCounterZoom = 0;
            actualDownloadsCounter = 0;
            downloadFinished = false;

            this.success = true;
            this.file = file;
            this.mapArea = mapArea;
            // Any existing file at this path is deleted and recreated empty before the download
            // begins. Without it no tile could be stored, so the download ends here.
            if (!CreateEmptyDB(this.file))
            {
                success = false;
                downloadFinished = true;
                OnDownloadProgressChanged(new DownloadProgressEventArgs("Download Failed", 0, 0, true));
                return;
            }
            // Copied into a queue, so the caller's list is left as it is. The first DownloadTask
            // to reach an empty tile queue dequeues the first level.
            pendingZoomLevels = new Queue<int>(zoomLevels);

            for (int i = 0; i < downloadThread.Length; i++)
            {
                // A thread that has already run cannot be started again.
                downloadThread[i] = new Thread(new ThreadStart(DownloadTask));
                downloadThread[i].IsBackground = true;
                downloadThread[i].Start();
            }
            // The writer runs until downloadFinished is set and the buffer is empty, so tiles
            // buffered before the end are still written.
            tileToMapThread = new Thread(new ThreadStart(AddTilesToMapTask));
            tileToMapThread.IsBackground = true;
            tileToMapThread.Start();
        }

        /// <summary>
        /// Taking downloadsSyncLock means no thread is part-way through taking a tile or switching
        /// phase when the flags change. Threads already fetching a tile complete that fetch.
        /// </summary>
        public void CancelDownloadMap()
        {
            lock (downloadsSyncLock)
            {
                success = false;
                downloadFinished = true;
            }
            OnDownloadProgressChanged(new DownloadProgressEventArgs("Download Canceled", 0, 0, true));
        }

        /// <summary>
        /// Creates the directory if needed, deletes any file at the path and builds the schema from
        /// DBStrings.CreateMapDB in one transaction. Any exception gives false instead of
        /// propagating.
        /// </summary>
        public bool CreateEmptyDB(string file)
        {
            bool success = true;

            try
            {
                string path = Path.GetDirectoryName(file);
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                if (File.Exists(file)) File.Delete(file);
                using (SQLiteConnection db = new SQLiteConnection())
                {
                    db.ConnectionString = string.Format("Data Source=\"{0}\";FailIfMissing=False;", file);
                    db.Open();

                    if (db.State == System.Data.ConnectionState.Open)
                    {
                        using (SQLiteTransaction t = db.BeginTransaction())
                        {
                            try
                            {
                                using (SQLiteCommand command = new SQLiteCommand(db))
                                {
                                    command.CommandText = DBStrings.CreateMapDB;
                                    command.ExecuteNonQuery();
                                }
                                t.Commit();
                            }
                            catch
                            {
                                t.Rollback();
                                success = false;
                            }
                        }
                        db.Close();
                    }
                }
            }
            catch { success = false; }
            return success;
        }

        /// <summary>
        /// Handlers run on the reporting thread: the caller's thread for a cancel or a failed
        /// start, and a download thread otherwise.
        /// </summary>
        protected virtual void OnDownloadProgressChanged(DownloadProgressEventArgs e)
        {
            if (DownloadProgressChanged != null)
            {
                DownloadProgressChanged(this, e);
            }
        }

        /// <summary>
        /// The writer loop copies the buffer out under its lock, so download threads are blocked
        /// only for the copy. It then writes the batch outside the lock, on its own connection.
        /// </summary>
        private void AddTilesToMapTask()
        {
            SQLiteConnection db = new SQLiteConnection(string.Format("Data Source=\"{0}\";", file));
            db.Open();
            List<TileData> dataTmp = new List<TileData>(5);
            // Keeps running after downloadFinished is set, for as long as the buffer still holds
            // tiles.
            while (!downloadFinished || tileBuffer.Count > 0)
            {
                lock (tileBuffer)
                {
                    if (tileBuffer.Count > 0)
                    {
                        dataTmp = new List<TileData>(tileBuffer.ToArray());
                        tileBuffer.Clear();
                    }
                    else
                        dataTmp.Clear();
                }

                if (dataTmp.Count > 0)
                {
                    using (SQLiteTransaction t = db.BeginTransaction())
                    {
                        try
                        {
                            using (SQLiteCommand command = new SQLiteCommand(db))
                            {
                                command.Transaction = t;
                                command.CommandText = "INSERT INTO Tiles(X, Y, Zoom) VALUES(@p1, @p2, @p3)";
                                SQLiteParameter px = new SQLiteParameter("@x");
                                SQLiteParameter py = new SQLiteParameter("@y");
                                SQLiteParameter pz = new SQLiteParameter("@z");
                                SQLiteParameter pData = new SQLiteParameter("@d");
                                command.Parameters.Add(px);
                                command.Parameters.Add(py);
                                command.Parameters.Add(pz);
                                command.Parameters.Add(pData);
                                // Each tile is two inserts: a Tiles row for its position and zoom,
                                // then a TilesData row carrying the bytes whose id is the rowid
                                // just created.
                                foreach (TileData data in dataTmp)
                                {
                                    px.Value = data.Pos.X;
                                    py.Value = data.Pos.Y;
                                    pz.Value = data.Zoom;
                                    pData.Value = data.Data;
                                    command.CommandText = "INSERT INTO Tiles(X, Y, Zoom) VALUES(@x, @y, @z)";
                                    command.ExecuteNonQuery();
                                    command.CommandText = "INSERT INTO TilesData(id, Tile) VALUES((SELECT last_insert_rowid()), @d)";
                                    command.ExecuteNonQuery();
                                }
                            }
                            t.Commit();
                        }
                        catch
                        {
                            // A failed insert rolls back the whole batch of up to 5 tiles, and
                            // those tiles are not retried, so the map is incomplete.
                            t.Rollback();
                            success = false;
                        }
                    }
                }
                else
                {
                    // Wakes on the next buffered tile or after one second, which is also how often
                    // downloadFinished is rechecked when no tiles arrive.
                    tileInBufferEvent.WaitOne(1000, false);
                }
            }

            db.Close();
        }

        /// <summary>
        /// Writes one MapInfo row for a finished level: the source name, the zoom, and the X and Y
        /// range of its corner tiles. Returns false if the file is missing or any step throws.
        /// </summary>
        private bool AddZoomLevelInfo(string path, MapSource type, int zoom, Point upperLeft, Point lowerRight)
        {
            if (!File.Exists(path)) return false;
            bool success = true;

            try
            {
                using (SQLiteConnection db = new SQLiteConnection())
                {
                    db.ConnectionString = string.Format("Data Source=\"{0}\";FailIfMissing=False;", path);
                    db.Open();

                    if (db.State == System.Data.ConnectionState.Open)
                    {
                        using (SQLiteTransaction t = db.BeginTransaction())
                        {
                            try
                            {
                                using (SQLiteCommand command = new SQLiteCommand(db))
                                {
                                    command.CommandText = "INSERT INTO MapInfo(MapType, Zoom, MinX, MaxX, MinY, MaxY) VALUES(@p1, @p2, @p3, @p4, @p5, @p6)";

                                    command.Parameters.AddWithValue("@p1", type.Name);
                                    command.Parameters.AddWithValue("@p2", zoom);
                                    command.Parameters.AddWithValue("@p3", upperLeft.X);
                                    command.Parameters.AddWithValue("@p4", lowerRight.X);
                                    command.Parameters.AddWithValue("@p5", upperLeft.Y);
                                    command.Parameters.AddWithValue("@p6", lowerRight.Y);

                                    command.ExecuteNonQuery();
                                }
                                t.Commit();
                            }
                            catch
                            {
                                t.Rollback();
                                success = false;
                            }
                        }
                        db.Close();
                    }
                }
            }
            catch { success = false; }
            return success;
        }

        /// <summary>
        /// Worker loop run by every download thread. Under downloadsSyncLock it either takes the
        /// next tile of the current pass or, if the pass is empty, switches phase. The fetch and
        /// the buffering happen outside the lock, so threads download in parallel.
        /// </summary>
        private void DownloadTask()
        {
            while (!downloadFinished)
            {
                Point pos;
                int tileZoom;

                lock (downloadsSyncLock)
                {
                    if (downloadFinished) break;
                    if (pendingTiles == null || pendingTiles.Count == 0)
                    {
                        // Holds the sync lock while waiting, so no thread takes new tiles until
                        // every in-flight download of the pass has ended and added its failure.
                        while (true)
                        {
                            lock (downloadsCounterLock)
                            {
                                if (actualDownloadsCounter == 0) break;
                            }
                            Thread.Sleep(100);
                        }

                        if (pendingZoomLevels.Count == 0)
                        {
                            // This is the last level and nothing is left to retry: record it or
                            // mark failure, then end the whole download.
                            if (failedTiles.Count == 0 || retries == 0)
                            {
                                // A level counts as done if at most a twentieth of its tiles
                                // failed, by integer division. For example, 100 tiles allow 5
                                // failures and 19 tiles allow none. tileCountLevel is 0 before the
                                // first level, so nothing is recorded then.
                                if (failedTiles.Count <= tileCountLevel / 20 && tileCountLevel > 0)
                                {
                                    AddZoomLevelInfo(file, fetcher.Type, zoom, upperLeft, lowerRight);
                                }
                                else if (tileCountLevel > 0)
                                {
                                    success = false;
                                }
                                downloadFinished = true;
                                OnDownloadProgressChanged(new DownloadProgressEventArgs("Download Finished", 100, 100, true));
                                break;
                            }
                        }

                        // With failed tiles and retries left, the next pass downloads only those
                        // tiles, at the same zoom.
                        if (failedTiles.Count > 0 && retries > 0)
                        {
                            pendingTiles = new Queue<Point>(failedTiles);
                            retries--;
                        }
                        else
                        {
                            // Closes the previous level by the same rule before starting the next
                            // one.
                            if (failedTiles.Count <= tileCountLevel / 20 && tileCountLevel > 0)
                            {
                                AddZoomLevelInfo(file, fetcher.Type, zoom, upperLeft, lowerRight);
                            }
                            else if (tileCountLevel > 0)
                            {
                                success = false;
                            }
                            zoom = pendingZoomLevels.Dequeue();
                            List<Point> tiles = Singleton<MapCore>.Instance.GetAreaTileList(mapArea, zoom);
                            // The first and last tiles of the area's list are stored as the
                            // level's corners for MapInfo.
                            upperLeft = tiles[0];
                            lowerRight = tiles[tiles.Count - 1];
                            pendingTiles = new Queue<Point>(tiles);
                            tileCountLevel = tiles.Count;
                            retries = 5; // reset number of download attemps for every zlevel
                        }

                        // Each pass has its own percentage base, so a retry of 7 failed tiles
                        // counts from 0 to 7.
                        tileCountZoom = pendingTiles.Count;
                        finishedCounterZoom = 0;
                        failedTiles.Clear();

                        // Loops back to take a tile from the new queue under a fresh lock.
                        continue;
                    }

                    pos = pendingTiles.Dequeue();
                    // Copied under the lock because another thread may change zoom for the next
                    // level before this fetch ends.
                    tileZoom = this.zoom;
                    // Counted before the lock is released, so a phase change cannot miss it.
                    lock (downloadsCounterLock)
                    {
                        actualDownloadsCounter++;
                    }
                }

                // Null means the fetch failed; the tile then joins failedTiles for the next retry
                // pass.
                byte[] data = fetcher.DownloadTileBytes(pos, tileZoom);
                // Several threads count and add to failedTiles at once, so the counters are
                // interlocked and failedTiles is locked.
                Interlocked.Increment(ref finishedCounterZoom);

                if (data != null)
                {
                    Interlocked.Increment(ref finishedCounterTotal);
                    // Percentages use integer division: 30 of 120 pass tiles gives 25, and 30 of
                    // 400 total tiles gives 7.
                    OnDownloadProgressChanged(new DownloadProgressEventArgs("Loading Zoomlevel " + tileZoom, finishedCounterZoom * 100 / tileCountZoom, finishedCounterTotal * 100 / tileCountTotal, false));
                    // Polls every 10 ms while the buffer holds 5 tiles, which limits how far
                    // downloads can run ahead of the writer.
                    while (true)
                    {
                        lock (tileBuffer)
                        {
                            if (tileBuffer.Count < 5)
                            {
                                tileBuffer.Add(new TileData(pos, tileZoom, data));
                                tileInBufferEvent.Set();
                                break;
                            }
                        }
                        Thread.Sleep(10);
                    }
                }
                else
                {
                    OnDownloadProgressChanged(new DownloadProgressEventArgs("Error! Retries: " + retries, finishedCounterZoom * 100 / tileCountZoom, finishedCounterTotal * 100 / tileCountTotal, false));
                    lock (failedTiles)
                    {
                        failedTiles.Add(pos);
                    }
                    // After a failed fetch, this thread waits one second before it takes another
                    // tile.
                    Thread.Sleep(1000);
                }
                // Decremented only after the tile is buffered or recorded as failed, so the phase
                // switch sees complete results.
                lock (downloadsCounterLock)
                {
                    actualDownloadsCounter--;
                }
            }
        }
    }

    /// <summary>
    /// Immutable carrier of one fetched tile, passed from a download thread to the writer.
    /// </summary>
    internal struct TileData
    {
        private Point pos;
        private int zoom;
        private byte[] data;

        public Point Pos { get { return pos; } }

        public int Zoom { get { return zoom; } }

        public byte[] Data { get { return data; } }

        public TileData(Point pos, int zoom, byte[] data)
        {
            this.pos = pos;
            this.zoom = zoom;
            this.data = data;
        }
    }

    /// <summary>
    /// Progress report: Percentage covers the current pass and TotalPercentage the whole download.
    /// Finished is true only in the final failed, canceled or finished reports.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        private bool finished;
        private int percentage;
        private string text;
        private int totalPercentage;

        public DownloadProgressEventArgs(string text, int percentage, int totalPercentage, bool finished)
        {
            this.text = text;
            this.percentage = percentage;
            this.totalPercentage = totalPercentage;
            this.finished = finished;
        }

        public bool Finished { get { return finished; } set { finished = value; } }

        public int Percentage { get { return percentage; } set { percentage = value; } }

        public string Text { get { return text; } set { text = value; } }

        public int TotalPercentage { get { return totalPercentage; } set { totalPercentage = value; } }
    }
}
