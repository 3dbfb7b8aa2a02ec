/*
 * Checks the client files named in a remote patch list against local copies, downloads any that
 * differ, and then starts the game. StartPatch runs on the UI thread, resets progress, and hands
 * Run to a worker task. Run fetches and validates the list, then hashes each local file; a
 * size-and-timestamp cache saved to disk lets it skip files that have not changed. Files that fail
 * are downloaded into ".part" files with HTTP range resume, checked against their hash, and moved
 * into place. The worker and the UI share progress only through the State object under stateLock,
 * which a 100 ms DispatcherTimer renders; OnFinished runs back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DorleNex.Components
{
	public static class Network
	{
		/// <summary>
		/// Must be set before StartPatch: Render and FinishWithError return early on null, but
		/// StartPatch and OnFinished use it directly.
		/// </summary>
		public static MainWindow Window;

		static readonly object cacheLock = new object();
		/// <summary>
		/// Maps a file path, compared case-insensitively, to its last seen size, last-write ticks
		/// and computed hash; all access goes through cacheLock.
		/// </summary>
		static Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Progress snapshot that the worker writes under stateLock and Render copies; no UI
		/// control is touched from the worker.
		/// </summary>
		class State
		{
			public string Status = "";
			public string FileName = "";
			public string FileNote = "";
			public bool Checking;
			public int Index;
			public int Count;
			public long FileDone;
			public long FileSize;
			public long TotalDone;
			public long TotalSize;
			/// <summary>
			/// Running total of bytes downloaded or hashed for speed display; it only grows within
			/// a run, and speed is taken from its change over time.
			/// </summary>
			public long Moved;
		}

		class Result
		{
			public Outcome Outcome;
			public string Message;
		}

		enum Outcome { UpToDate, Updated, Cancelled, Failed }

		public static bool IsBusy { get { return running; } }

		static volatile bool running;
		static CancellationTokenSource cts;
		static Action afterCancel;
		/// <summary>
		/// Repair mode clears the loaded cache so every file is hashed again.
		/// </summary>
		static bool repairMode;

		/// <summary>
		/// Applies separately to the patch list download and to each file download.
		/// </summary>
		const int MaxAttempts = 3;

		static readonly object stateLock = new object();
		static State st = new State();

		static readonly Stopwatch clock = new Stopwatch();
		static readonly List<KeyValuePair<double, long>> samples = new List<KeyValuePair<double, long>>();
		static DispatcherTimer uiTimer;

		const string PartSuffix = ".part";
		const string CacheFileName = "patchcache.txt";

		public static void StartPatch(bool repair)
		{
			if (running)
				return;

			// Sets the protocols ServicePointManager offers for both WebClient and HttpWebRequest
			// calls below.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

			// Rejected before running is set, so the launcher stays idle and can be started again.
			if (!Environment.Is64BitOperatingSystem)
			{
				FinishWithError("Ez az Jalvotec kliens 64 bites Windowst (Windows 10 vagy 11, 64 bit) igényel.");
				return;
			}

			repairMode = repair;
			running = true;
			cts = new CancellationTokenSource();

			Window.Start.IsEnabled = false;
			Window.RepairButton.IsEnabled = false;
			Interface.ResetProgress();
			// Replacing the whole object also resets Moved and all counters from any earlier run.
			lock (stateLock) { st = new State { Status = repair ? "Teljes kliens-ellenőrzés..." : "Frissítések ellenőrzése...", FileName = "Patchlista letöltése..." }; }
			Interface.Log(repair ? "Repair ellenőrzés indítása." : "Patch ellenőrzés indítása.");
			StartUiTimer();

			var token = cts.Token;
			// OnFinished is scheduled on the captured synchronization context, so StartPatch must
			// be called on the UI thread for the completion handler to touch controls.
			Task.Run(() => Run(token)).ContinueWith(OnFinished, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// When idle the callback runs at once; otherwise it is stored and cancellation requested,
		/// and OnFinished calls it once the worker notices the token. A second call before that
		/// replaces the first callback.
		/// </summary>
		public static void CancelAndThen(Action done)
		{
			if (!running)
			{
				done();
				return;
			}
			afterCancel = done;
			lock (stateLock) { st.Status = "Megszakítás..."; st.FileNote = "a letöltött rész megmarad"; }
			cts.Cancel();
		}

		static void OnFinished(Task<Result> t)
		{
			running = false;
			StopUiTimer();
			// A last Render shows the final worker state before the outcome texts below overwrite
			// it.
			Render();

			// A faulted task is turned into a Failed result carrying the innermost exception
			// message.
			Result r = t.IsFaulted
				? new Result { Outcome = Outcome.Failed, Message = "Váratlan hiba: " + t.Exception.GetBaseException().Message }
				: t.Result;

			// With a pending callback the outcome is ignored: no dialog, no game start, and the
			// buttons stay disabled.
			if (afterCancel != null)
			{
				var a = afterCancel;
				afterCancel = null;
				a();
				return;
			}

			Window.Start.IsEnabled = true;
			Window.RepairButton.IsEnabled = true;

			switch (r.Outcome)
			{
				case Outcome.Cancelled:
					Interface.SetStatus("Megszakítva");
					Window.fajlnev.Text = "A letöltött rész megmarad, a következő indításkor onnan folytatódik.";
					Window.download_speed.Text = "Megállítva • hátralévő idő: –";
					break;
				case Outcome.Failed:
					FinishWithError(r.Message);
					break;
				default:
					Window.completeProgress.Value = 100;
					Window.currentProgress.Maximum = 1;
					Window.currentProgress.Value = 1;
					Window.completeProgressText.Text = r.Outcome == Outcome.Updated ? "100% kész • Frissítés befejezve" : "100% kész • A kliens naprakész";
					Window.download_speed.Text = "Kész • hátralévő idő: 0 mp";
					Window.fajlnev.Text = r.Outcome == Outcome.Updated ? "Minden frissítés sikeresen telepítve" : "Minden kliensfájl rendben van";
					Interface.SetStatus("Játék indítása...");
					Game.StartGame();
					break;
			}
		}

		/// <summary>
		/// Runs on the worker thread in three phases: fetch and validate the list, check every
		/// listed file, then download the invalid ones. Each phase checks the token and returns
		/// Cancelled instead of throwing.
		/// </summary>
		static Result Run(CancellationToken token)
		{
			string[] list = null;
			string lastError = null;

			// Stops at the first successful download. If attempts 1 and 2 fail, each is followed
			// by a 1.5 s pause; a failure on attempt 3 ends the loop with no pause.
			for (int attempt = 1; attempt <= MaxAttempts && list == null; attempt++)
			{
				try { list = DownloadList(Interface.List); }
				catch (Exception ex)
				{
					lastError = ex.Message;
					Interface.Log("Patchlista hiba: " + ex.Message);
					if (attempt < MaxAttempts)
						lock (stateLock) { st.FileNote = "újrapróbálás " + (attempt + 1) + "/" + MaxAttempts; }
					if (attempt < MaxAttempts && WaitOrCancelled(token, 1500))
						return new Result { Outcome = Outcome.Cancelled };
				}
			}
			if (token.IsCancellationRequested)
				return new Result { Outcome = Outcome.Cancelled };
			// An empty list is treated the same as an unreachable one.
			if (list == null || list.Length == 0)
				return new Result { Outcome = Outcome.Failed, Message = "A patchlista nem érhető el." + (lastError != null ? "\n\n" + lastError : "") };

			string securityError;
			if (!LauncherSecurity.ValidatePatchManifest(list, out securityError))
				return new Result { Outcome = Outcome.Failed, Message = "Biztonsági ellenőrzés sikertelen:\n\n" + securityError };

			// Malformed lines are dropped here only; the unfiltered list still goes to the
			// security checks in Finalize.
			var files = ParseList(list);
			LoadCache();
			// Clearing after loading means the next SaveCache rewrites the file with only freshly
			// computed hashes.
			if (repairMode)
				lock (cacheLock) { cache.Clear(); }

			lock (stateLock)
			{
				st.Checking = true;
				st.Count = files.Count;
				st.TotalSize = files.Sum(x => x.Size);
				st.TotalDone = 0;
				st.FileNote = "";
			}

			var invalid = new List<NewFile>();
			// Sum of listed sizes already checked; IsValid adds its hashing progress to it for the
			// overall bar.
			long checkedBytes = 0;

			for (int i = 0; i < files.Count; i++)
			{
				if (token.IsCancellationRequested)
				{
					// Saving on cancel keeps the hashes computed so far for the next run.
					SaveCache();
					return new Result { Outcome = Outcome.Cancelled };
				}
				NewFile f = files[i];
				lock (stateLock)
				{
					st.Index = i + 1;
					st.Status = (repairMode ? "Teljes ellenőrzés: " : "Fájlok ellenőrzése: ") + (i + 1) + " / " + files.Count;
					st.FileName = f.Name;
					st.FileDone = 0;
					st.FileSize = Math.Max(1, f.Size);
					st.TotalDone = checkedBytes;
				}

				bool fileOk = false;
				// Any exception other than cancellation leaves fileOk false, so the file is queued
				// for download.
				try { fileOk = IsValid(f, token, checkedBytes); }
				catch (OperationCanceledException)
				{
					SaveCache();
					return new Result { Outcome = Outcome.Cancelled };
				}
				catch (Exception ex) { Interface.Log("Ellenőrzési hiba: " + f.Name + " - " + ex.Message); }
				if (!fileOk)
					invalid.Add(f);
				// Advances by the listed size even for missing files, so the overall bar reaches
				// its end after the last file.
				checkedBytes += f.Size;
			}
			SaveCache();

			if (invalid.Count == 0)
				return Finalize(list, false);

			string gameFile = Path.GetFileNameWithoutExtension(Interface.exename);
			// Checks for a process named after the game executable without its extension, and
			// fails before anything is downloaded.
			if (Process.GetProcessesByName(gameFile).Length > 0)
				return new Result { Outcome = Outcome.Failed, Message = "Frissítés érhető el. A frissítéshez zárd be a futó Jalvotec2 klienst, majd indítsd újra a launchert." };

			long totalBytes = invalid.Sum(x => x.Size);
			long movedBytes = 0;
			lock (stateLock)
			{
				st.Checking = false;
				st.Count = invalid.Count;
				st.TotalSize = totalBytes;
				st.TotalDone = 0;
			}
			// Restarts the speed window so bytes hashed during checking do not count toward the
			// download rate.
			ResetSpeed();

			var failed = new List<string>();

			for (int i = 0; i < invalid.Count; i++)
			{
				NewFile f = invalid[i];
				string lastFileError = null;
				for (int attempt = 1; attempt <= MaxAttempts; attempt++)
				{
					if (token.IsCancellationRequested)
						return new Result { Outcome = Outcome.Cancelled };
					lock (stateLock)
					{
						st.Index = i + 1;
						st.Status = "Letöltés: " + (i + 1) + " / " + invalid.Count;
						st.FileName = f.Name;
						st.FileNote = attempt > 1 ? "újrapróbálás " + attempt + "/" + MaxAttempts : "";
						st.FileDone = 0;
						st.FileSize = Math.Max(1, f.Size);
					}
					try
					{
						// movedBytes is the total of earlier files, so the overall bar shows those
						// plus this file's bytes.
						DownloadAndInstall(f, token, movedBytes);
						lastFileError = null;
						break;
					}
					catch (OperationCanceledException) { return new Result { Outcome = Outcome.Cancelled }; }
					catch (Exception ex)
					{
						// A request aborted by cancellation can surface as an ordinary exception;
						// the token decides how it is reported.
						if (token.IsCancellationRequested)
							return new Result { Outcome = Outcome.Cancelled };
						lastFileError = ex.Message;
						Interface.Log(f.Name + " hiba (" + attempt + "/" + MaxAttempts + "): " + ex.Message);
						if (attempt < MaxAttempts && WaitOrCancelled(token, 1500))
							return new Result { Outcome = Outcome.Cancelled };
					}
				}
				// A file that fails every attempt is recorded and the loop moves on to the
				// remaining files.
				if (lastFileError != null)
					failed.Add(f.Name + " – " + lastFileError);
				movedBytes += f.Size;
				lock (stateLock) { st.TotalDone = movedBytes; }
			}

			if (failed.Count > 0)
			{
				// Lists at most ten failures; with 13 the message has ten lines and then a
				// remainder line for the other 3.
				string shown = string.Join("\n", failed.Take(10));
				if (failed.Count > 10) shown += "\n... és még " + (failed.Count - 10) + " fájl";
				return new Result
				{
					Outcome = Outcome.Failed,
					Message = (invalid.Count - failed.Count) + " fájl rendben frissült, " + failed.Count + " fájlt nem sikerült letölteni:\n\n" + shown
					+ "\n\nA már letöltött részek megmaradnak: indítsd újra a launchert, és onnan folytatja."
				};
			}

			return Finalize(list, true);
		}

		/// <summary>
		/// Reached both when nothing needed updating and after every download succeeded; both
		/// LauncherSecurity checks must pass before the game starts.
		/// </summary>
		static Result Finalize(string[] list, bool updated)
		{
			string securityError;
			if (LauncherSecurity.IsGameAlreadyRunning(out securityError))
				return new Result { Outcome = Outcome.Failed, Message = securityError };
			if (!LauncherSecurity.ValidateProtectedFiles(list, out securityError))
				return new Result { Outcome = Outcome.Failed, Message = "A kliens biztonsági ellenőrzése sikertelen:\n\n" + securityError };
			return new Result { Outcome = updated ? Outcome.Updated : Outcome.UpToDate };
		}

		/// <summary>
		/// Each line is split on spaces into name, MD5 hash, size and an optional SHA-256 hash. For
		/// "x.dat h1 2048", Name is x.dat, Hash h1, Size 2048 and Sha256 empty. Lines with fewer
		/// than three fields or a non-numeric size are logged and skipped.
		/// </summary>
		static List<NewFile> ParseList(string[] list)
		{
			var files = new List<NewFile>();
			foreach (string line in list)
			{
				string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				long size;
				if (p.Length < 3 || !long.TryParse(p[2].Trim(), out size))
				{
					Interface.Log("Hibás patch sor: " + line);
					continue;
				}
				files.Add(new NewFile { Name = p[0], Hash = p[1].Trim().ToLowerInvariant(), Sha256 = p.Length >= 4 ? p[3].Trim().ToLowerInvariant() : string.Empty, Size = size });
			}
			return files;
		}

		static bool IsValid(NewFile f, CancellationToken token, long baseBytes)
		{
			if (!File.Exists(f.Name))
				return false;
			var info = new FileInfo(f.Name);
			// A size mismatch fails at once without reading the file.
			if (info.Length != f.Size)
				return false;

			bool sha = !string.IsNullOrWhiteSpace(f.Sha256);
			string expected = sha ? f.Sha256 : f.Hash;

			long ticks = info.LastWriteTimeUtc.Ticks;
			CacheEntry e;
			lock (cacheLock) { cache.TryGetValue(f.Name, out e); }
			// A cache hit needs both size and last-write ticks to match; the stored hash is then
			// compared without reading the file.
			if (e != null && e.Size == info.Length && e.Ticks == ticks)
				return string.Equals(e.Hash, expected, StringComparison.OrdinalIgnoreCase);

			// A non-negative baseBytes makes HashFile advance the file bar, the overall bar and
			// Moved.
			string actual = HashFile(f.Name, sha, token, baseBytes);
			lock (cacheLock) { cache[f.Name] = new CacheEntry { Size = info.Length, Ticks = ticks, Hash = actual }; }
			return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
		}

		static void DownloadAndInstall(NewFile f, CancellationToken token, long baseBytes)
		{
			string dir = Path.GetDirectoryName(f.Name);
			if (!string.IsNullOrWhiteSpace(dir))
				Directory.CreateDirectory(dir);

			string part = f.Name + PartSuffix;
			// Backslashes become slashes and each segment is escaped separately: "data\my
			// file.bin" becomes Folder + "/data/my%20file.bin".
			var uri = new Uri(Interface.Folder.TrimEnd('/') + "/" + string.Join("/", f.Name.Replace("\\", "/").Split('/').Select(Uri.EscapeDataString)));

			Interface.Log(f.Name + " letöltése...");
			DownloadWithResume(uri, part, f.Size, token, baseBytes);

			lock (stateLock) { st.FileNote = "ellenőrzés"; st.FileDone = 0; }
			bool sha = !string.IsNullOrWhiteSpace(f.Sha256);
			string expected = sha ? f.Sha256 : f.Hash;
			// -1 makes HashFile update only the file bar, leaving TotalDone and Moved unchanged.
			string actual = HashFile(part, sha, token, -1);
			if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
			{
				// Deleting the part file makes the next attempt start from zero instead of
				// resuming corrupt data.
				TryDelete(part);
				throw new IOException("a letöltött fájl " + (sha ? "SHA-256" : "MD5") + " ellenőrzőösszege nem egyezik");
			}

			try
			{
				// File.Move does not overwrite, so the old file is removed first; any failure
				// becomes an IOException that the retry loop in Run handles.
				if (File.Exists(f.Name))
					File.Delete(f.Name);
				File.Move(part, f.Name);
			}
			catch (Exception ex)
			{
				throw new IOException("a fájl nem cserélhető (fut az Jalvotec2 kliens?): " + ex.Message);
			}

			var info = new FileInfo(f.Name);
			// The cache gets the new file's timestamp so the next check skips hashing, and it is
			// saved immediately in case a later file fails.
			lock (cacheLock) { cache[f.Name] = new CacheEntry { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = actual }; }
			SaveCache();
			Interface.Log(f.Name + " letöltve és ellenőrizve.");
		}

		static void DownloadWithResume(Uri uri, string part, long size, CancellationToken token, long baseBytes)
		{
			long have = File.Exists(part) ? new FileInfo(part).Length : 0;
			// A part file larger than expected cannot be resumed, so it is discarded.
			if (have > size)
			{
				File.Delete(part);
				have = 0;
			}
			SetFileBytes(have, baseBytes);
			// An already complete part needs no request; for a zero-byte file an empty part is
			// created so the move in DownloadAndInstall has a source.
			if (have == size)
			{
				if (size == 0)
					File.WriteAllBytes(part, new byte[0]);
				return;
			}

			var request = (HttpWebRequest)WebRequest.Create(uri);
			request.Proxy = null;
			request.Timeout = 30000;
			request.ReadWriteTimeout = 60000;
			request.UserAgent = "JalvoTor/" + Interface.selfversion;
			if (have > 0)
				request.AddRange(have);

			// Aborting the request on cancellation unblocks a pending GetResponse or Read.
			using (token.Register(() => { try { request.Abort(); } catch { } }))
			using (var response = (HttpWebResponse)request.GetResponse())
			{
				// A server that ignores the range answers with the whole file, so the part file is
				// recreated and counting restarts at zero.
				bool append = response.StatusCode == HttpStatusCode.PartialContent;
				if (!append)
					have = 0;
				using (Stream input = response.GetResponseStream())
				using (var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
				{
					var buffer = new byte[65536];
					int read;
					while (true)
					{
						try { read = input.Read(buffer, 0, buffer.Length); }
						catch (Exception) { if (token.IsCancellationRequested) throw new OperationCanceledException(); throw; }
						if (read <= 0)
							break;
						output.Write(buffer, 0, read);
						have += read;
						lock (stateLock) { st.FileDone = have; st.TotalDone = baseBytes + have; st.Moved += read; }
						if (token.IsCancellationRequested)
							throw new OperationCanceledException();
					}
				}
			}

			// Catches a stream that ended early without an error.
			if (new FileInfo(part).Length != size)
				throw new IOException("a letöltött méret nem egyezik (" + new FileInfo(part).Length + " / " + size + " bájt)");
		}

		static void SetFileBytes(long have, long baseBytes)
		{
			lock (stateLock) { st.FileDone = have; st.TotalDone = baseBytes + have; }
		}

		/// <summary>
		/// Returns the lowercase hex digest. baseBytes selects progress reporting: -2 reports
		/// nothing, -1 reports only the file bar, and 0 or more also advances TotalDone and Moved.
		/// </summary>
		static string HashFile(string path, bool sha, CancellationToken token, long baseBytes)
		{
			using (HashAlgorithm hash = sha ? (HashAlgorithm)SHA256.Create() : MD5.Create())
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
			{
				var buffer = new byte[1 << 20];
				long readTotal = 0;
				int readNow;
				while ((readNow = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					hash.TransformBlock(buffer, 0, readNow, null, 0);
					readTotal += readNow;

					if (baseBytes > -2)
					{
						lock (stateLock)
						{
							st.FileDone = readTotal;
							if (baseBytes >= 0)
							{
								st.TotalDone = baseBytes + readTotal;
								st.Moved += readNow;
							}
						}
					}
					if (token.IsCancellationRequested)
						throw new OperationCanceledException();
				}

				hash.TransformFinalBlock(buffer, 0, 0);

				var sb = new StringBuilder();
				foreach (byte b in hash.Hash)
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		static bool WaitOrCancelled(CancellationToken token, int ms)
		{
			// Returns true if the token is cancelled within the wait, and false when the time runs
			// out.
			return token.WaitHandle.WaitOne(ms);
		}

		static void TryDelete(string path)
		{
			try { if (File.Exists(path)) File.Delete(path); } catch { }
		}

		/// <summary>
		/// Removes anything between angle brackets, carriage returns and blank lines, and returns
		/// the remaining non-blank lines.
		/// </summary>
		static string[] DownloadList(string url)
		{
			using (var client = new WebClient { Encoding = Encoding.UTF8, Proxy = null })
			{
				string content = Regex.Replace(client.DownloadString(url), "<.*?>", string.Empty);
				content = Regex.Replace(content, @"^\s*$\n|\r", "", RegexOptions.Multiline).TrimEnd();
				return Array.FindAll(content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None), x => !string.IsNullOrWhiteSpace(x));
			}
		}

		static void StartUiTimer()
		{
			ResetSpeed();
			if (uiTimer == null)
			{
				// Background priority keeps the 100 ms redraw behind input and layout work.
				uiTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
				uiTimer.Tick += (s, e) => Render();
			}
			uiTimer.Start();
		}

		static void StopUiTimer()
		{
			if (uiTimer != null) uiTimer.Stop();
		}

		static void ResetSpeed()
		{
			lock (samples)
			{
				samples.Clear();
				clock.Restart();
			}
		}

		static void Render()
		{
			if (Window == null) return;

			State s;
			// Copying under the lock lets formatting and control updates run without blocking the
			// worker.
			lock (stateLock) { s = Clone(st); }

			Interface.SetStatus(s.Status);

			string name = string.IsNullOrEmpty(s.FileName) ? "" : s.FileName;
			// Size is hidden while FileSize is 1, the floor set for zero-byte files, and while it
			// is still 0 during the list download.
			string size = s.FileSize > 1 ? ("  •  " + Mb(s.FileDone) + " / " + Mb(s.FileSize)) : "";
			string note = string.IsNullOrEmpty(s.FileNote) ? "" : ("  •  " + s.FileNote);
			if (s.Checking)
				Window.fajlnev.Text = (s.Count > 0 ? ("Fájlok ellenőrzése: " + name + " (" + s.Index + " / " + s.Count + ")") : name) + size + note;
			else
				Window.fajlnev.Text = (s.Count > 0 ? ("Fájl: " + name + " (" + s.Index + " / " + s.Count + ")") : name) + size + note;

			Window.currentProgress.Minimum = 0;
			Window.currentProgress.Maximum = 1000;
			Window.currentProgress.Value = s.FileSize > 0 ? Math.Min(1000, s.FileDone * 1000.0 / s.FileSize) : 0;

			double pct = s.TotalSize > 0 ? Math.Min(100, s.TotalDone * 100.0 / s.TotalSize) : 0;
			Window.completeProgress.Value = pct;
			Window.completeProgressText.Text = s.Checking
				? (string.Format("{0:0}% • fájlok ellenőrzése", pct) + " • " + Mb(s.TotalDone) + " / " + Mb(s.TotalSize))
				: (string.Format("{0:0}% kész", pct) + " • " + Mb(s.TotalDone) + " / " + Mb(s.TotalSize));

			double speed = 0;
			lock (samples)
			{
				double now = clock.Elapsed.TotalSeconds;
				samples.Add(new KeyValuePair<double, long>(now, s.Moved));
				// Drops old samples while the second-oldest is more than 3 s old, always keeping
				// two. Speed is measured from the oldest sample once it is over 0.3 s old; 6 MB
				// more Moved over 3 s gives 2 MB/s.
				while (samples.Count > 2 && now - samples[1].Key > 3)
					samples.RemoveAt(0);
				var first = samples[0];
				if (now - first.Key > 0.3)
					speed = (s.Moved - first.Value) / (now - first.Key);
			}

			// During checking this estimates time from hashing speed rather than download speed.
			long remaining = Math.Max(0, s.TotalSize - s.TotalDone);
			if (speed > 1)
				Window.download_speed.Text = string.Format("{0:0.0} MB/s", speed / 1048576.0) + " • hátralévő idő: " + FormatTime(remaining / speed);
			else
				Window.download_speed.Text = s.Checking ? "ellenőrzés..." : "0,0 MB/s • hátralévő idő: –";
		}

		static State Clone(State s)
		{
			return new State
			{
				Checking = s.Checking,
				Status = s.Status,
				FileName = s.FileName,
				FileNote = s.FileNote,
				Index = s.Index,
				Count = s.Count,
				FileDone = s.FileDone,
				FileSize = s.FileSize,
				TotalDone = s.TotalDone,
				TotalSize = s.TotalSize,
				Moved = s.Moved
			};
		}

		static string Mb(long bytes)
		{
			return string.Format("{0:0.0} MB", bytes / 1048576.0);
		}

		/// <summary>
		/// 3725 s gives "1ó 02p", 95 s gives "1p 35mp", and anything under 1 s, NaN or infinite
		/// gives a dash.
		/// </summary>
		static string FormatTime(double seconds)
		{
			if (seconds < 1 || double.IsNaN(seconds) || double.IsInfinity(seconds))
				return "–";
			var t = TimeSpan.FromSeconds(seconds);
			if (t.TotalHours >= 1)
				return string.Format("{0}ó {1:00}p", (int)t.TotalHours, t.Minutes);
			if (t.TotalMinutes >= 1)
				return string.Format("{0}p {1:00}mp", t.Minutes, t.Seconds);
			return string.Format("{0}mp", t.Seconds);
		}

		static void FinishWithError(string message)
		{
			if (Window == null) return;
			Window.Start.IsEnabled = true;
			Window.RepairButton.IsEnabled = true;
			Interface.SetStatus("Hiba történt");
			Window.download_speed.Text = "Letöltés leállítva • hátralévő idő: –";
			MessageBox.Show(Window, message, "Jalvotec2 Launcher", MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		/// <summary>
		/// Reads lines of path|size|ticks|hash. Lines without exactly four fields or with bad
		/// numbers are skipped, and a read error leaves the cache empty.
		/// </summary>
		static void LoadCache()
		{
			lock (cacheLock)
			{
				cache.Clear();
				try
				{
					if (!File.Exists(CacheFileName))
						return;
					foreach (string line in File.ReadAllLines(CacheFileName))
					{
						string[] parts = line.Split('|');
						if (parts.Length != 4)
							continue;
						long size, ticks;
						if (long.TryParse(parts[1], out size) && long.TryParse(parts[2], out ticks))
							cache[parts[0]] = new CacheEntry { Size = size, Ticks = ticks, Hash = parts[3].Trim().ToLowerInvariant() };
					}
				}
				catch (Exception ex)
				{
					Interface.Log("Cache olvasási hiba: " + ex.Message);
					cache.Clear();
				}
			}
		}

		/// <summary>
		/// Writes a temporary file first and then replaces the old cache; errors are only logged.
		/// </summary>
		static void SaveCache()
		{
			lock (cacheLock)
			{
				try
				{
					var lines = new List<string>(cache.Count);
					foreach (var entry in cache)
						lines.Add(entry.Key + "|" + entry.Value.Size + "|" + entry.Value.Ticks + "|" + entry.Value.Hash);
					string tmp = CacheFileName + ".tmp";
					File.WriteAllLines(tmp, lines);
					if (File.Exists(CacheFileName))
						File.Delete(CacheFileName);
					File.Move(tmp, CacheFileName);
				}
				catch (Exception ex)
				{
					Interface.Log("Cache mentési hiba: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// -2 and no token make HashFile skip all progress updates and never cancel.
		/// </summary>
		public static string GetMD5HashFromFile(string filename)
		{
			return HashFile(filename, false, CancellationToken.None, -2);
		}

		public static string GetSha256HashFromFile(string filename)
		{
			return HashFile(filename, true, CancellationToken.None, -2);
		}
	}
}
