using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Threading;

namespace MiteVia.Map
{
	/// <summary>
	/// Provides functionality to download a map from tileserver and store it to an *.nmp database not the cache.
	/// </summary>
	public class NmapMapper
	{
		/// <summary>
		/// Estimates an average tile size for a tileset for an area.
		/// </summary>
		public const float EstimatedTileSize = 0.01f;

		/// <summary>
		/// Buffers finished downloaded tiles for adding them to the data base, avoiding blocking the downloads.
		/// </summary>
		private List<TileData> tileBuffer = new List<TileData>(5);

		/// <summary>
		/// Counts the number of the actual running downloads.
		/// </summary>
		private int actualDownloadsCounter;

		/// <summary>
		/// Signalizes that a tile has been finished donwloading and buffered. Used to update data base.
		/// </summary>
		private AutoResetEvent tileInBufferEvent = new AutoResetEvent(false);

		/// <summary>
		/// Manages the tiles which need to be downloaded.
		/// </summary>
		private Queue<Point> pendingTiles;

		/// <summary>
		/// Manages the zoom levels which need to be downloaded.
		/// </summary>
		private Queue<int> pendingZoomLevels;

		/// <summary>
		/// Counts the actual retries for downloading the actual zoom level.
		/// </summary>
		private int retries;

		/// <summary>
		/// Lists all failed tiles.
		/// </summary>
		private List<Point> failedTiles = new List<Point>();

		/// <summary>
		/// The threads used for downloading tiles.
		/// </summary>
		private Thread[] downloadThread;
		/// <summary>
		/// Guards the pending tile and zoom queues, the failed list (whose adds take the list's own
		/// lock), the retry count and the finish flag. Every download thread takes it before
		/// picking its next tile.
		/// </summary>
		private object downloadsSyncLock = new object();

		/// <summary>
		/// Set to the first and last tile of the zoom level's list and written as the
		/// MinX/MaxX/MinY/MaxY bounds into MapInfo.
		/// </summary>
		private Point upperLeft;
		private Point lowerRight;
		private OsmTileFetcher fetcher;

		/// <summary>
		/// The number of all downloaded tiles since mapping start.
		/// </summary>
		private int finishedCounterTotal;

		/// <summary>
		/// The number of all downloaded tiles in the actual zoom level.
		/// </summary>
		private int finishedCounterZoom;

		/// <summary>
		/// The thread which is running downloaded tiles and try to buffer them.
		/// </summary>
		private Thread tileToMapThread;
		/// <summary>
		/// Area handed to GetAreaTileList each time the next zoom level is dequeued.
		/// </summary>
		private RectLatLng mapArea;

		/// <summary>
		/// The file in which the map should be saved to.
		/// </summary>
		private string file;

		/// <summary>
		/// Starts true so that an idle mapper reports finished. Both the download loops and the
		/// database writer loop stop once it is true.
		/// </summary>
		private bool downloadFinished = true;

		/// <summary>
		/// Indicates if the actual mapping process has successfully catched the entire map area.
		/// </summary>
		private bool success;

		/// <summary>
		/// Synchronizes access to the counter.
		/// </summary>
		private object downloadsCounterLock = new object();

		/// <summary>
		/// The total number of tiles to download in all zoom levels.
		/// </summary>
		private int tileCountTotal;

		/// <summary>
		/// The total number of tiles to download in the actual pass of the zoom level.
		/// </summary>
		private int tileCountZoom;

		/// <summary>
		/// The number of tiles of the actual zoom level, against which its failed tiles are judged.
		/// </summary>
		private int tileCountLevel;

		/// <summary>
		/// The actual zoom level.
		/// </summary>
		private int zoom;

		/// <summary>
		/// Initializes a nmap mapper thread.
		/// </summary>
		/// <param name="fetcher">The source from which the map should be downloaded.</param>
		/// <param name="maxThreads">The maximum number of threads used for downloading.</param>
		public NmapMapper(OsmTileFetcher fetcher, int maxThreads)
		{
			this.fetcher = fetcher;
			// The array length sets how many download threads BeginDownloadMap starts. Zero
			// threads would mean no zoom level is ever processed.
			downloadThread = new Thread[maxThreads];
		}

		/// <summary>
		/// Gets a value indicating whether the download has been finished.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if the download is finished; otherwise, <c>false</c>.
		/// </value>
		public bool DownloadFinished
		{
			get { return downloadFinished; }
		}

		/// <summary>
		/// Gets the number of all downloaded tiles since mapping start.
		/// </summary>
		/// <value>The number of downloaded tiles.</value>
		public int FinishedCounterTotal
		{
			get { return finishedCounterTotal; }
		}

		/// <summary>
		/// Gets a value indicating whether the download has been performed successfully.
		/// </summary>
		/// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
		public bool Success
		{
			get { return success; }
		}

		/// <summary>
		/// Gets the total number of tiles in all zoom levels.
		/// </summary>
		/// <value>The total number of tiles.</value>
		public int TileCountTotal
		{
			get { return tileCountTotal; }
		}

		/// <summary>
		/// Occurs when the download progress changed.
		/// </summary>
		public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

		/// <summary>
		/// Starts downloading and saving the map.
		/// </summary>
		/// <param name="mapArea">The map area to download.</param>
		/// <param name="zoomLevels">The zoom levels to download.</param>
		/// <param name="file">The file into which the map data is saved.</param>
		/// <param name="totalTiles">The total number of tiles in all zoom levels.</param>
		public void BeginDownloadMap(RectLatLng mapArea, List<int> zoomLevels, string file, int totalTiles)
		{
			// The threads of an earlier download on this instance are waited for, since they
			// would otherwise take part in this one once the finish flag is cleared below.
			foreach (Thread thread in downloadThread)
			{
				if (thread != null)
				{
					thread.Join();
				}
			}
			if (tileToMapThread != null)
			{
				tileToMapThread.Join();
			}

			// Progress is computed as finishedCounterTotal * 100 / tileCountTotal, so a totalTiles
			// of zero leads to a divide by zero on the first finished tile.
			tileCountTotal = totalTiles;
			tileCountZoom = 0;
			tileCountLevel = 0;
			// A cancelled or failed earlier download on this instance leaves tiles behind.
			pendingTiles = null;
			failedTiles.Clear();
			finishedCounterTotal = 0;
			finishedCounterZoom = 0;
			actualDownloadsCounter = 0;
			downloadFinished = false;
			// Starts optimistic. A zoom level with too many failed tiles, a tile batch that cannot
			// be stored, or a cancel, clears it.
			success = true;
			this.file = file;
			this.mapArea = mapArea;

			// Create data source. Without it no tile could be stored, so the download ends here.
			if (!CreateEmptyDB(this.file))
			{
				success = false;
				downloadFinished = true;
				OnDownloadProgressChanged(new DownloadProgressEventArgs("Download Failed", 0, 0, true));
				return;
			}

			// Only zoom levels are queued here. Tile queues are built lazily by the first download
			// thread that finds pendingTiles empty.
			pendingZoomLevels = new Queue<int>(zoomLevels);

			
				for (int i = 0; i < downloadThread.Length; i++ )
				{
					// A thread that has already run cannot be started again, so every call
					// starts new ones.
					downloadThread[i] = new Thread(DownloadTask);
					// Background threads do not keep the process alive when the main window
					// closes.
					downloadThread[i].IsBackground = true;
					downloadThread[i].Start();

				}

				tileToMapThread = new Thread(AddTilesToMapTask);
				tileToMapThread.IsBackground = true;
				tileToMapThread.Start();
		}

		/// <summary>
		/// Stops the actual mapping process.
		/// </summary>
		public void CancelDownloadMap()
		{
			lock (downloadsSyncLock)
			{
				// Taken under the same lock the download threads check, so no thread begins a new
				// tile after cancelling. Downloads already in progress still finish and are
				// buffered.
				success = false;
				downloadFinished = true;
			}

			OnDownloadProgressChanged(
				new DownloadProgressEventArgs("Download Canceled",
				0,
				0,
				true));
		}

		/// <summary>
		/// Creates an empty nmp map database.
		/// </summary>
		/// <param name="file">The file to generate.</param>
		/// <returns></returns>
		public bool CreateEmptyDB(string file)
		{
			bool success = true;
			try
			{
				string dir = Path.GetDirectoryName(file);
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}

				if (File.Exists(file))
				{
					File.Delete(file);
				}

				using (SQLiteConnection conn = new SQLiteConnection())
				{
					// FailIfMissing=False lets SQLite create the file. It was deleted just above,
					// so the database always starts empty.
					conn.ConnectionString = string.Format("Data Source=\"{0}\";FailIfMissing=False;", file);
					conn.Open();

					if (conn.State == System.Data.ConnectionState.Open)
					{
						using (SQLiteTransaction trans = conn.BeginTransaction())
						{
							try
							{
								using (SQLiteCommand cmd = new SQLiteCommand(conn))
								{
									// The schema script runs inside one transaction, so a partial
									// failure is rolled back and reported as false.
									cmd.CommandText = DBStrings.CreateMapDB;
									cmd.ExecuteNonQuery();
								}

								trans.Commit();
							}
							catch
							{
								trans.Rollback();
								success = false;
							}
						}

						conn.Close();
					}
				}
			}
			catch
			{
				success = false;
			}

			return success;
		}

		protected virtual void OnDownloadProgressChanged(DownloadProgressEventArgs e)
		{
			EventHandler<DownloadProgressEventArgs> handler = DownloadProgressChanged;

			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Updates the map file, as often as there are tiles ready, but gives downloads priority.
		/// </summary>
		private void AddTilesToMapTask()
		{
			SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source=\"{0}\";", file));
			conn.Open();

			List<TileData> actualTiles = new List<TileData>(5);

			// Keeps draining after the downloads finish until the buffer is empty, so tiles
			// buffered just before the finish flag was set are still written.
			while (downloadFinished == false || tileBuffer.Count > 0)
			{
				lock (tileBuffer)
				{
					if (tileBuffer.Count > 0)
					{
						// Copies the buffer and clears it under the lock, so the inserts below run
						// without blocking download threads from buffering new tiles.
						actualTiles = new List<TileData>(tileBuffer.ToArray());
						tileBuffer.Clear();
					}
					else
					{
						actualTiles.Clear();
					}
				}

				// Update data base
				if (actualTiles.Count > 0)
				{
					using (SQLiteTransaction trans = conn.BeginTransaction())
					{
						try
						{
							using (SQLiteCommand comm = new SQLiteCommand(conn))
							{
								comm.Transaction = trans;
								// This text is replaced inside the loop before any execution. Only
								// the @x/@y/@z statement is actually run.
								comm.CommandText = "INSERT INTO Tiles(X, Y, Zoom) VALUES(@p1, @p2, @p3)";
								SQLiteParameter px = new SQLiteParameter("@x");
								SQLiteParameter py = new SQLiteParameter("@y");
								SQLiteParameter pz = new SQLiteParameter("@z");
								// Parameters are added to the command before they have values.
								// Each loop pass only reassigns Value, so one command object is
								// reused for every tile.
								SQLiteParameter pData = new SQLiteParameter("@d");
								comm.Parameters.Add(px);
								comm.Parameters.Add(py);
								comm.Parameters.Add(pz);
								comm.Parameters.Add(pData);
								foreach (TileData tile in actualTiles)
								{
									px.Value = tile.Pos.X;
									py.Value = tile.Pos.Y;
									pz.Value = tile.Zoom;
									pData.Value = tile.Data;

									// The two inserts must stay in this order. TilesData takes its
									// id from last_insert_rowid(), which is the Tiles row inserted
									// just before it on this connection.
									comm.CommandText = "INSERT INTO Tiles(X, Y, Zoom) VALUES(@x, @y, @z)";
									comm.ExecuteNonQuery();
									comm.CommandText = "INSERT INTO TilesData(id, Tile) VALUES((SELECT last_insert_rowid()), @d)";
									comm.ExecuteNonQuery();
								}
							}

							trans.Commit();
						}
						catch
						{
							// On any error the whole batch of up to five tiles is rolled back and
							// discarded. Those tiles are neither retried nor added to failedTiles,
							// so the map is incomplete.
							trans.Rollback();
							success = false;
						}
					}
				}
				else
				{
					// Wait, until there are tiles ready to map.
					tileInBufferEvent.WaitOne(1000, false);
				}
			}

			conn.Close();
		}

		/// <summary>
		/// Adds information about the downloaded zoom level to the meta data table.
		/// </summary>
		/// <param name="path">The file to update.</param>
		/// <param name="type">Type of the map.</param>
		/// <param name="zoom">The zoom level.</param>
		/// <param name="upperLeft">The upper left corner of the area.</param>
		/// <param name="lowerRight">The lower right corner of the area.</param>
		/// <returns>Indicates success.</returns>
		private bool AddZoomLevelInfo(string path, MapSource type, int zoom, Point upperLeft, Point lowerRight)
		{
			if (!File.Exists(path))
			{
				return false;
			}

			bool success = true;
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection())
				{
					conn.ConnectionString = string.Format("Data Source=\"{0}\";FailIfMissing=False;", path);
					conn.Open();

					if (conn.State == System.Data.ConnectionState.Open)
					{
						using (SQLiteTransaction trans = conn.BeginTransaction())
						{
							try
							{
								using (SQLiteCommand cmd = new SQLiteCommand(conn))
								{
									// MinX/MinY come from the upper left tile and MaxX/MaxY from
									// the lower right tile. This assumes GetAreaTileList returns
									// tiles ordered from the upper left to the lower right corner.
									cmd.CommandText = "INSERT INTO MapInfo(MapType, Zoom, MinX, MaxX, MinY, MaxY) VALUES(@p1, @p2, @p3, @p4, @p5, @p6)";
									cmd.Parameters.AddWithValue("@p1", type.Name);
									cmd.Parameters.AddWithValue("@p2", zoom);
									cmd.Parameters.AddWithValue("@p3", upperLeft.X);
									cmd.Parameters.AddWithValue("@p4", lowerRight.X);
									cmd.Parameters.AddWithValue("@p5", upperLeft.Y);
									cmd.Parameters.AddWithValue("@p6", lowerRight.Y);
									cmd.ExecuteNonQuery();
								}

								trans.Commit();
							}
							catch
							{
								trans.Rollback();
								success = false;
							}
						}

						conn.Close();
					}
				}
			}
			catch
			{
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Interns function for download tiles.
		/// </summary>
		private void DownloadTask()
		{
			// Every download thread runs this same loop. Whichever thread finds the tile queue
			// empty, while holding downloadsSyncLock, advances to the retry pass, the next zoom
			// level, or the finish.
			while (downloadFinished == false)
			{
				Point aTile;
				int aZoom;

				lock (downloadsSyncLock)
				{
					if (downloadFinished)
					{
						break;
					}
					else if (pendingTiles == null || pendingTiles.Count == 0)
					{
						// Waits until every in-flight download has returned before judging the
						// failed list. Otherwise tiles still downloading would be missed from it.
						// Other threads block on downloadsSyncLock meanwhile.
						while (true)
						{
							lock (downloadsCounterLock)
							{
								if (actualDownloadsCounter == 0)
									break;
							}

							Thread.Sleep(100);
						}
						if (pendingZoomLevels.Count == 0)
						{
							// Final step. Runs when no zoom levels are left and there is nothing
							// more to retry.
							if(failedTiles.Count == 0 || retries == 0)
							{
								// A zoom level counts as complete when at most one in twenty tiles
								// failed. For example, with 100 tiles up to 5 may fail; with 19
								// tiles, 19/20 is 0, so none may fail.
								if (failedTiles.Count <= tileCountLevel/20 && tileCountLevel > 0)
								{
									AddZoomLevelInfo(file, fetcher.Type, zoom, upperLeft, lowerRight);
								}
								else if(tileCountLevel > 0)
								{
									success = false;
								}

								// Set under the lock, so the other download threads exit at their
								// next check and the database writer then drains the buffer and
								// stops.
								downloadFinished = true;

								OnDownloadProgressChanged(
								new DownloadProgressEventArgs("Download Finished",
								100,
								100,
								true));

								break;
							}
						}

						if (failedTiles.Count > 0 && retries > 0)
						{
							// Retries only the tiles that failed. The percentage and tileCountZoom
							// below are then based on the retry pass; tileCountLevel stays the
							// whole zoom level's.
							pendingTiles = new Queue<Point>(failedTiles);
							retries--;
						}
						else
						{
							// Closes the previous zoom level before moving on. On the very first
							// pass tileCountLevel is 0, so nothing is recorded and success is
							// untouched.
							if (failedTiles.Count <= tileCountLevel / 20 && tileCountLevel > 0)
							{
								AddZoomLevelInfo(file, fetcher.Type, zoom, upperLeft, lowerRight);
							}
							else if (tileCountLevel > 0)
							{
								success = false;
							}

							zoom = pendingZoomLevels.Dequeue();
							List<Point> tiles = MiteVia.Singleton<MapCore>.Instance.GetAreaTileList(mapArea, zoom);
							// Throws if the area yields no tiles at this zoom, because tiles[0]
							// does not exist.
							upperLeft = tiles[0];
							lowerRight = tiles[tiles.Count - 1];
							pendingTiles = new Queue<Point>(tiles);
							tileCountLevel = tiles.Count;
							// Each zoom level gets five retry passes over its failed tiles.
							retries = 5;
						}

						tileCountZoom = pendingTiles.Count;
						finishedCounterZoom = 0;
						failedTiles.Clear();
						// Loops back to re-check downloadFinished and to dequeue from the new tile
						// queue.
						continue;
					}

					aTile = pendingTiles.Dequeue();
					aZoom = zoom;

					lock (downloadsCounterLock)
					{
						// Counted while downloadsSyncLock is still held, so the zoom switch above
						// can see zero only after this download has returned and decremented.
						actualDownloadsCounter++;
					}
				}

				byte[] data = fetcher.DownloadTileBytes(aTile, aZoom);
				// Several threads count at once, so the increments are interlocked.
				Interlocked.Increment(ref finishedCounterZoom);

				if (data != null)
				{
					Interlocked.Increment(ref finishedCounterTotal);

					// Raised on the download thread, so handlers that touch controls must marshal
					// to the UI thread themselves.
					OnDownloadProgressChanged(
						new DownloadProgressEventArgs("Loading Zoomlevel " + aZoom,
						(finishedCounterZoom * 100 / tileCountZoom),
						(finishedCounterTotal * 100 / tileCountTotal),
						false));

					// Holds the buffer at five tiles. The downloader polls every 10 ms until the
					// database writer makes room, which bounds the memory held by tile data.
					while (true)
					{
						lock (tileBuffer)
						{
							if (tileBuffer.Count < 5)
							{
								tileBuffer.Add(new TileData(aTile, aZoom, data));
								tileInBufferEvent.Set();
								break;
							}
						}

						Thread.Sleep(10);
					}
				}
				else
				{
					OnDownloadProgressChanged(
						new DownloadProgressEventArgs("Error! Retries: " + retries,
						(finishedCounterZoom * 100 / tileCountZoom),
						(finishedCounterTotal * 100 / tileCountTotal),
						false));

					// Added outside downloadsSyncLock, so several threads add under the list's own
					// lock. The zoom switch reads and clears the list only once no download is in
					// flight.
					lock (failedTiles)
					{
						failedTiles.Add(aTile);
					}
					// Waits one second after a failure before this thread asks for its next tile.
					Thread.Sleep(1000);
				}

				lock (downloadsCounterLock)
				{
					actualDownloadsCounter--;
				}
			}
		}
	}
}
