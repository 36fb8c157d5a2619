/*
 * Runs one shared queue of upload and download jobs, taking them one at a time in list order on a
 * single background loop that EnsureWorkerStarted launches. Enqueue and pause/resume/remove
 * methods change job states under one lock and raise events for the UI. Each job is split into
 * ranges that several worker tasks claim in turn. Uploads resume from the offset the backend
 * reports for an upload session. Downloads resume from a .part file, but only if its .part.meta
 * still matches the remote length and ETag, and the file is cut back to the offset stored in
 * .part.offset. Transient network errors retry after a growing delay, auth errors pause the whole
 * queue, and other errors fail the job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuickSupportV3
{
    // ─────────────────────────────────────────────────────────────
    // 穩定傳輸引擎：佇列、上傳續傳（依後端 offset）、下載續傳（.part + meta）、自動重試。
    // 設計原則：網路中斷時保留進度，不誤刪 .part；自動重試間隔 4→6→8→10 秒封頂。
    // ─────────────────────────────────────────────────────────────
    public sealed class TransferEngine
    {
        // 上傳分塊大小：8MB（後端未回傳建議區塊大小時使用）。
        private const int UploadChunkSize = 8 * 1024 * 1024;
        /// <summary>
        /// Every network call in this class goes through this client; no requests are built here.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// True while a WorkerLoopAsync is active. It is set and cleared only under _lock, so at
        /// most one loop takes jobs at a time.
        /// </summary>
        private bool _workerRunning = false;
        /// <summary>
        /// While true, new jobs start as Paused, EnsureWorkerStarted starts nothing, and a running
        /// loop exits before it takes the next job.
        /// </summary>
        private bool _globalPaused = false;

        // 加速傳輸的可調參數（用環境變數覆蓋，方便不改程式碼就調校或暫時關閉加速）：
        //   QUICKSUPPORT_PARALLEL    並行段數        1–8，預設 4（設 1 可關閉並行傳輸）
        //   QUICKSUPPORT_CHUNK_MIB   每段 MiB 數，預設 32（1–64）
        //   QUICKSUPPORT_DOWNLOAD_MIB 並行下載每段 MiB 數，預設 64（1–64）
        private static int Setting(string name, int fallback, int min, int max)
        {
            // Unparsable or missing values use the fallback; parsed values are clamped, e.g.
            // PARALLEL "12" gives 8, "0" gives 1, "abc" gives 4.
            int value;
            return int.TryParse(Environment.GetEnvironmentVariable(name), out value)
                ? Math.Max(min, Math.Min(max, value))
                : fallback;
        }
        /// <summary>
        /// Download jobs always use this many worker tasks; upload jobs use it only when the
        /// backend returned a block size.
        /// </summary>
        public static int ParallelSegments { get; } = Setting("QUICKSUPPORT_PARALLEL", 4, 1, 8);
        /// <summary>
        /// The setting is in MiB and is converted to bytes here: the default 32 becomes 33,554,432.
        /// </summary>
        public static int ChunkSize { get; } = Setting("QUICKSUPPORT_CHUNK_MIB", 32, 1, 64) * 1024 * 1024;
        /// <summary>
        /// Size of each download range one worker claims, and the step by which the contiguous
        /// checkpoint advances; the default 64 MiB is 67,108,864 bytes.
        /// </summary>
        public static int DownloadChunkSize { get; } = Setting("QUICKSUPPORT_DOWNLOAD_MIB", 64, 1, 64) * 1024 * 1024;

        // ─── 事件（背景執行緒觸發，UI 端請用 BeginInvoke 安全轉送）───
        public event Action QueueChanged;              // 佇列內容有變（新增/刪除/清完成）
        /// <summary>
        /// These run on the thread that raised them; progress updates are raised while that job's
        /// own lock is held, so other workers wait until the handler returns.
        /// </summary>
        public event Action<TransferJob> JobUpdated;   // 單一任務進度、狀態有更新
        public event Action<TransferJob> JobCompleted; // 任務成功完成
        public event Action<string> AuthExpired;       // 工作階段失效（自動暫停、提示使用者改用新連結）
        public event Action<string, string> PermanentErrorAlert; // 永久性錯誤（檔名, 訊息），由 UI 彈窗提醒

        /// <summary>
        /// Guards _jobs, _globalPaused, _workerRunning and the status changes made by the control
        /// methods; the transfer methods write most job fields without it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<TransferJob> _jobs = new List<TransferJob>();

        public TransferEngine(ApiClient api)
        {
            _api = api;
        }

        public bool IsGlobalPaused
        {
            // Read under the lock because pause and resume calls change the flag from other
            // threads.
            get { lock (_lock) return _globalPaused; }
        }

        /// <summary>取得目前佇列的快照（UI 取用）。</summary>
        public List<TransferJob> SnapshotJobs()
        {
            lock (_lock)
            {
                // Copies only the list; the TransferJob objects inside are the same instances the
                // worker keeps updating.
                return new List<TransferJob>(_jobs);
            }
        }

        public bool HasActiveTransfers
        {
            get
            {
                lock (_lock)
                {
                    // Paused, Failed and Completed jobs do not count as active.
                    return _jobs.Any(j => j.Status == TransferStatus.Running || j.Status == TransferStatus.Reconnecting || j.Status == TransferStatus.Queued);
                }
            }
        }

        // ─── 入列：本機 → 遠端 ───

        /// <summary>將本機檔案與資料夾加入上傳佇列。資料夾會以「資料夾名稱/相對路徑」保留結構。</summary>
        public int EnqueueUploads(IEnumerable<string> localPaths, string targetRemoteFolder, out List<string> warnings)
        {
            // New jobs are collected in a local list, appended under one lock, and the worker is
            // started once, so a partly built batch is never visible. Skipped items add a warning
            // and are not counted in the return value.
            warnings = new List<string>();
            List<TransferJob> added = new List<TransferJob>();
            string targetNormalized = PathSafety.NormalizeRelativePath(targetRemoteFolder);

            foreach (string local in localPaths)
            {
                if (string.IsNullOrWhiteSpace(local)) continue;
                if (File.Exists(local))
                {
                    AddLocalFileJob(local, Path.GetFileName(local), targetNormalized, added, warnings);
                }
                else if (Directory.Exists(local))
                {
                    // Trailing separators are trimmed first, otherwise "C:\photos\" would give an
                    // empty folder name instead of "photos".
                    string rootName = Path.GetFileName(local.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    string[] files;
                    try
                    {
                        // Nested folders are included; if enumeration throws, the whole folder is
                        // skipped with one warning.
                        files = Directory.GetFiles(local, "*", SearchOption.AllDirectories);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add("無法讀取資料夾「" + rootName + "」：" + ex.Message);
                        continue;
                    }
                    // Empty folders produce no job, so they are not recreated on the remote side.
                    if (files.Length == 0)
                    {
                        warnings.Add("資料夾「" + rootName + "」裡面沒有檔案，已略過。");
                        continue;
                    }
                    // The root ends with exactly one separator, so the Substring below removes it.
                    // For example, "C:\data\photos" with file "C:\data\photos\x\a.jpg" gives rel
                    // "x/a.jpg" and upload path "photos/x/a.jpg".
                    string localRootFull = Path.GetFullPath(local).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (string sub in files)
                    {
                        string rel = sub.Substring(localRootFull.Length).Replace('\\', '/');
                        string uploadRelativeUnderTarget = rootName + "/" + rel;
                        AddLocalFileJob(sub, uploadRelativeUnderTarget, targetNormalized, added, warnings);
                    }
                }
            }

            if (added.Count > 0)
            {
                // Jobs are appended at the end, and the worker takes the first Queued job, so
                // uploads run in the order they were added.
                lock (_lock) { _jobs.AddRange(added); }
                QueueChanged?.Invoke();
                EnsureWorkerStarted();
            }
            return added.Count;
        }

        /// <summary>
        /// Checks run in a fixed order: the FileInfo is built, then the combined remote path is
        /// validated, then the size limit is checked. The first failure adds a warning and no job.
        /// </summary>
        private void AddLocalFileJob(string localFile, string relativeUnderTarget, string baseRemote, List<TransferJob> sink, List<string> warnings)
        {
            FileInfo fi;
            try { fi = new FileInfo(localFile); }
            catch (Exception ex) { warnings.Add("無法讀取「" + localFile + "」：" + ex.Message); return; }

            // The relative part is joined under the target folder before validation, so the full
            // remote path is what gets checked.
            string remoteFull = PathSafety.CombineRemotePath(baseRemote, relativeUnderTarget);
            string err;
            if (!PathSafety.ValidateRelativePath(remoteFull, out err))
            {
                warnings.Add("已略過「" + relativeUnderTarget + "」：" + err);
                return;
            }
            // The L suffix keeps the arithmetic in long; 300 × 1024³ = 322,122,547,200 bytes would
            // overflow int.
            if (fi.Length > 300L * 1024 * 1024 * 1024)
            {
                warnings.Add("「" + fi.Name + "」（" + PathSafety.FormatSize(fi.Length) + "）超過單檔上限 300 GB，請先分割再上傳。");
                return;
            }

            sink.Add(new TransferJob
            {
                Direction = TransferDirection.Upload,
                LocalPath = fi.FullName,
                RemotePath = remoteFull,
                DisplayName = fi.Name,
                TotalBytes = fi.Length,
                LocalMtimeUtc = fi.LastWriteTimeUtc,
                Status = _globalPaused ? TransferStatus.Paused : TransferStatus.Queued,
                StatusText = _globalPaused ? "已暫停" : "等待上傳"
            });
        }

        /// <summary>將遠端項目加入下載佇列。remoteBaseStripPrefix：下載時從遠端相對路徑中扣除的前綴（例如選取的資料夾本身）。</summary>
        public int EnqueueDownloads(IEnumerable<RemoteFileItem> remoteItems, string remoteBaseStripPrefix, string localTargetFolder, out List<string> warnings)
        {
            // Each remote item becomes one job whose local path keeps the folder structure below
            // the removed prefix. Null items and items with blank paths are skipped without a
            // warning.
            warnings = new List<string>();
            List<TransferJob> added = new List<TransferJob>();
            string prefix = PathSafety.NormalizeRelativePath(remoteBaseStripPrefix);

            foreach (var item in remoteItems)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.RelativePath)) continue;
                string rel = PathSafety.NormalizeRelativePath(item.RelativePath);
                string localRelative = rel;
                // The prefix is removed only when it is followed by "/": with prefix "docs",
                // "docs/a/b.txt" becomes "a/b.txt", while "docsX/c.txt" is kept unchanged.
                if (!string.IsNullOrEmpty(prefix) && rel.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                {
                    localRelative = rel.Substring(prefix.Length + 1);
                }

                string localPath;
                try
                {
                    // Any exception from building the local path skips only this item with a
                    // warning; the other items are still queued.
                    localPath = PathSafety.SafeCombineLocal(localTargetFolder, localRelative);
                }
                catch (Exception ex)
                {
                    warnings.Add("已略過「" + rel + "」：" + ex.Message);
                    continue;
                }

                added.Add(new TransferJob
                {
                    Direction = TransferDirection.Download,
                    LocalPath = localPath,
                    RemotePath = rel,
                    DisplayName = item.FileName,
                    TotalBytes = item.Size,
                    Status = _globalPaused ? TransferStatus.Paused : TransferStatus.Queued,
                    StatusText = _globalPaused ? "已暫停" : "等待下載"
                });
            }

            if (added.Count > 0)
            {
                lock (_lock) { _jobs.AddRange(added); }
                QueueChanged?.Invoke();
                EnsureWorkerStarted();
            }
            return added.Count;
        }

        // ─── 暫停 / 繼續 / 重試 / 移除 ───

        public void PauseAll()
        {
            // Sets the global flag and pauses every Queued, Running or Reconnecting job; Failed
            // and Completed jobs keep their state.
            lock (_lock)
            {
                _globalPaused = true;
                foreach (var j in _jobs)
                {
                    if (j.Status == TransferStatus.Queued)
                    {
                        j.Status = TransferStatus.Paused;
                        j.StatusText = "已暫停";
                    }
                    else if (j.Status == TransferStatus.Running || j.Status == TransferStatus.Reconnecting)
                    {
                        j.Status = TransferStatus.Paused;
                        j.StatusText = "正在暫停…";
                        // Running jobs are only marked here. The transfer sees the cancellation,
                        // unwinds, and MarkPausedIfRequested then sets the final text; exceptions
                        // from Cancel are swallowed so they cannot escape the lock.
                        try { var cts = j.ItemCts; if (cts != null) cts.Cancel(); } catch { }
                    }
                }
            }
            QueueChanged?.Invoke();
        }

        public void ResumeAll()
        {
            lock (_lock)
            {
                // Only Paused jobs are re-queued; Failed jobs need RetryFailed or
                // PauseOrResumeJob.
                _globalPaused = false;
                foreach (var j in _jobs)
                {
                    if (j.Status == TransferStatus.Paused)
                    {
                        j.Status = TransferStatus.Queued;
                        j.StatusText = j.Direction == TransferDirection.Upload ? "等待續傳" : "等待續載";
                    }
                }
            }
            QueueChanged?.Invoke();
            EnsureWorkerStarted();
        }

        public void RetryFailed()
        {
            lock (_lock)
            {
                // Clears the global pause too, so retrying also restarts a queue that an auth
                // failure had paused.
                _globalPaused = false;
                foreach (var j in _jobs)
                {
                    if (j.Status == TransferStatus.Failed)
                    {
                        j.Status = TransferStatus.Queued;
                        j.ErrorCode = "";
                        // Resetting RetryCount makes the reconnect backoff start again at 4
                        // seconds.
                        j.RetryCount = 0;
                        j.StatusText = "等待重試";
                    }
                }
            }
            QueueChanged?.Invoke();
            EnsureWorkerStarted();
        }

        /// <summary>
        /// Toggles one job: active or queued jobs become Paused, and Paused or Failed jobs go back
        /// to Queued. Completed jobs are left unchanged.
        /// </summary>
        public void PauseOrResumeJob(string jobId)
        {
            bool needStart = false;
            lock (_lock)
            {
                var j = _jobs.FirstOrDefault(x => x.JobId == jobId);
                if (j == null) return;
                if (j.Status == TransferStatus.Running || j.Status == TransferStatus.Reconnecting || j.Status == TransferStatus.Queued)
                {
                    j.Status = TransferStatus.Paused;
                    j.StatusText = "已暫停";
                    try { var cts = j.ItemCts; if (cts != null) cts.Cancel(); } catch { }
                }
                else if (j.Status == TransferStatus.Paused || j.Status == TransferStatus.Failed)
                {
                    // Resuming a single job lifts the global pause so the worker can start; other
                    // Paused jobs stay paused.
                    _globalPaused = false;
                    j.Status = TransferStatus.Queued;
                    j.ErrorCode = "";
                    j.StatusText = "等待繼續";
                    needStart = true;
                }
            }
            QueueChanged?.Invoke();
            if (needStart) EnsureWorkerStarted();
        }

        /// <summary>
        /// Cancels a running transfer and removes the job from the list at once; the transfer
        /// unwinds on its own afterwards.
        /// </summary>
        public void RemoveJob(string jobId)
        {
            lock (_lock)
            {
                var j = _jobs.FirstOrDefault(x => x.JobId == jobId);
                if (j == null) return;
                try { var cts = j.ItemCts; if (cts != null) cts.Cancel(); } catch { }
                _jobs.Remove(j);
            }
            QueueChanged?.Invoke();
        }

        public void ClearCompleted()
        {
            lock (_lock)
            {
                // Only Completed jobs are removed; failed and paused jobs stay so they can be
                // retried.
                _jobs.RemoveAll(j => j.Status == TransferStatus.Completed);
            }
            QueueChanged?.Invoke();
        }

        /// <summary>
        /// Shutting down is a global pause: running transfers are cancelled, and partial progress
        /// stays on disk or on the server for the next resume.
        /// </summary>
        public void Shutdown()
        {
            PauseAll();
        }

        // ─── 背景工作迴圈 ───

        private void EnsureWorkerStarted()
        {
            lock (_lock)
            {
                // The check and the set happen under one lock, so two concurrent enqueues cannot
                // start two loops.
                if (_workerRunning || _globalPaused) return;
                _workerRunning = true;
            }
            // The loop runs on the thread pool, so callers such as UI handlers return immediately.
            Task.Run(WorkerLoopAsync);
        }

        private async Task WorkerLoopAsync()
        {
            try
            {
                // Jobs run one after another; parallelism exists only inside a job, between its
                // range workers.
                while (true)
                {
                    TransferJob next;
                    lock (_lock)
                    {
                        if (_globalPaused) { _workerRunning = false; return; }
                        // The first Queued job in list order is taken; when none is left, the loop
                        // clears the running flag and ends.
                        next = _jobs.FirstOrDefault(j => j.Status == TransferStatus.Queued);
                        if (next == null) { _workerRunning = false; return; }
                        next.Status = TransferStatus.Running;
                        // Each job gets its own token source, stored on the job, so that pause and
                        // remove can cancel just that job.
                        next.ItemCts = new CancellationTokenSource();
                    }
                    JobUpdated?.Invoke(next);
                    CancellationToken ct = next.ItemCts.Token;

                    try
                    {
                        if (next.Direction == TransferDirection.Upload)
                            await ExecuteUploadJobAsync(next, ct);
                        else
                            await ExecuteDownloadJobAsync(next, ct);
                    }
                    finally
                    {
                        // Cleared under _lock, the same lock under which pause and remove read
                        // ItemCts before calling Cancel.
                        lock (_lock) { next.ItemCts?.Dispose(); next.ItemCts = null; }
                    }
                }
            }
            catch
            {
                // An exception that escapes a job ends the loop; clearing the flag lets the next
                // enqueue or resume start a new one.
                lock (_lock) _workerRunning = false;
            }
        }

        // ─────── 上傳一個檔案（續傳 + 自動重試）───────
        private async Task ExecuteUploadJobAsync(TransferJob job, CancellationToken ct)
        {
            // 測速：排除啟動前已存在的續傳位元組，以 Stopwatch 計時。
            Stopwatch sw = Stopwatch.StartNew();
            long speedBaselineBytes = 0; // 本次啟動時已續傳的位元組（速度只計算這次新傳輸的部分）
            long lastUiTick = 0;         // Stopwatch.ElapsedMilliseconds 計時的上次 UI 刷新時間
            bool baselineSet = false;

            while (true)
            {
                // Used only as a flag meaning "transient error, wait and retry"; the real wait is
                // computed after the catch blocks.
                int retryDelaySeconds = 0;
                try
                {
                    // Checked at the top of each attempt, so a pause during the reconnect
                    // countdown stops before any network call.
                    ct.ThrowIfCancellationRequested();
                    if (!File.Exists(job.LocalPath))
                    {
                        FailPermanent(job, "file_not_found", "找不到本機檔案，可能已被移動或刪除。");
                        break;
                    }
                    var fi = new FileInfo(job.LocalPath);
                    // Size and modification time are read again on each attempt, because the local
                    // file may have changed since it was queued.
                    if (fi.Length > 300L * 1024 * 1024 * 1024)
                    {
                        FailPermanent(job, "file_too_large", "單一檔案超過 300 GB 上限，請分割後再上傳。");
                        break;
                    }
                    job.TotalBytes = fi.Length;
                    job.LocalMtimeUtc = fi.LastWriteTimeUtc;
                    job.Status = TransferStatus.Running;
                    // The text shows whether a new session is being created or an existing
                    // session's offset is being checked.
                    job.StatusText = string.IsNullOrEmpty(job.RemoteUploadId) ? "正在準備上傳…" : "正在確認續傳進度…";
                    JobUpdated?.Invoke(job);

                    long offset;
                    // With no session id, a session is created or found for this path, size and
                    // mtime. Its reported offset is where this attempt resumes.
                    if (string.IsNullOrEmpty(job.RemoteUploadId))
                    {
                        UploadSessionInfo created = _api.CreateOrResumeUpload(job.RemotePath, fi.Length, fi.LastWriteTimeUtc, ct);
                        job.RemoteUploadId = created.Id;
                        job.UploadBlockSize = created.ChunkSize; // 採用後端建議的區塊大小
                        offset = created.Offset;
                        // Completion is checked only for non-empty files; an empty file always
                        // goes through the zero-length step below.
                        if (created.Completed || (fi.Length > 0 && offset >= fi.Length))
                        {
                            CompleteJob(job, fi.Length, "上傳完成（續傳完成）");
                            break;
                        }
                    }
                    else
                    {
                        // When a session id already exists, only its current offset is fetched. A
                        // 404 means the session is gone, so it is recreated here with the same
                        // rules as a first start.
                        try { offset = _api.GetUploadOffset(job.RemoteUploadId, ct); }
                        catch (ApiException ex) when (ex.StatusCode == 404)
                        {
                            // 既有會話消失 ⇒ 重建
                            job.RemoteUploadId = "";
                            UploadSessionInfo rec = _api.CreateOrResumeUpload(job.RemotePath, fi.Length, fi.LastWriteTimeUtc, ct);
                            job.RemoteUploadId = rec.Id;
                            job.UploadBlockSize = rec.ChunkSize;
                            offset = rec.Offset;
                            if (rec.Completed || (fi.Length > 0 && offset >= fi.Length))
                            {
                                CompleteJob(job, fi.Length, "上傳完成");
                                break;
                            }
                        }
                    }

                    job.TransferredBytes = offset;
                    // The speed baseline is set once per attempt at the confirmed offset, so bytes
                    // that were already on the server do not count toward the displayed speed.
                    if (!baselineSet)
                    {
                        speedBaselineBytes = offset; job.SpeedSampleBytes = offset; job.SpeedSampleSeconds = 0; job.SpeedBytesPerSec = 0; sw.Restart();
                        baselineSet = true;
                    }

                    // 0 位元組檔：建立空會話後直接完成
                    if (fi.Length == 0)
                    {
                        // Sends a single zero-length call; 404 and 409 responses are ignored
                        // because the job is completed either way.
                        try { _api.UploadChunk(job.RemoteUploadId, job.LocalPath, 0, 0, null, ct); } catch (ApiException ex) when (ex.StatusCode == 404 || ex.StatusCode == 409) { }
                        CompleteJob(job, 0, "上傳完成");
                        break;
                    }

                    // Reaching a confirmed offset counts as a successful reconnect, so the next
                    // outage starts the backoff again at 4 seconds.
                    job.RetryCount = 0;
                    // 並行區塊管線：多個工作緒競領區塊偏移交給 UploadChunk；區塊優先用後端建議的大小。
                    long nextOffset = offset;
                    long liveBytes = offset; // 含尚未落地（伺服器尚未 ack）的位元組
                    object schedule = new object();
                    // Without a backend block size, one worker sends 8 MiB blocks in order.
                    int block = job.UploadBlockSize > 0 ? job.UploadBlockSize : UploadChunkSize;
                    int workers = job.UploadBlockSize > 0 ? ParallelSegments : 1; // 後端未協商則回到單一順序區塊
                    Exception failure = null;
                    // Cancelling the batch stops this attempt's workers; the job's own token stays
                    // uncancelled, so the catch blocks can tell a worker failure from a user
                    // pause.
                    using (CancellationTokenSource batch = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        Action worker = delegate
                        {
                            try
                            {
                                while (true)
                                {
                                    batch.Token.ThrowIfCancellationRequested();
                                    long off; int len;
                                    lock (schedule)
                                    {
                                        off = nextOffset;
                                        if (off >= fi.Length) return; // 本次範圍已無剩餘 ⇒ 正常結束
                                        // Example: a 20 MiB file from offset 0 with 8 MiB blocks
                                        // gives ranges 0–8, 8–16 and 16–20 MiB; the last has len 4
                                        // MiB. The int cast is safe because len never exceeds
                                        // block.
                                        len = (int)Math.Min(block, fi.Length - off);
                                        nextOffset += len;
                                    }
                                    // The callback receives byte deltas from every worker;
                                    // lock(job) makes the shared counter and the 200 ms throttle
                                    // consistent across them.
                                    _api.UploadChunk(job.RemoteUploadId, job.LocalPath, off, len, delta =>
                                    {
                                        lock (job)
                                        {
                                            liveBytes += delta;
                                            // Capped at the file length so displayed progress
                                            // never goes past 100%.
                                            job.TransferredBytes = Math.Min(fi.Length, liveBytes);
                                            long ms = sw.ElapsedMilliseconds;
                                            if (ms - lastUiTick >= 200)
                                            {
                                                lastUiTick = ms;
                                                UpdateSpeedAndEta(job, speedBaselineBytes, sw.Elapsed.TotalSeconds);
                                                JobUpdated?.Invoke(job);
                                            }
                                        }
                                    }, batch.Token);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only the first exception is kept; siblings that fail afterwards,
                                // usually with cancellation, do not replace it.
                                Interlocked.CompareExchange(ref failure, ex, null);
                                batch.Cancel(); // 停止同批其餘 worker；失敗會沿用下方既有的續傳/錯誤分類路徑
                                throw;
                            }
                        };
                        var tasks = new List<Task>();
                        // Each worker runs on its own pool task and claims ranges until none are
                        // left.
                        for (int i = 0; i < workers; i++) tasks.Add(Task.Run(worker));
                        job.StatusText = "上傳中";
                        try { await Task.WhenAll(tasks); }
                        catch
                        {
                            // WhenAll may surface a sibling's cancellation first; rethrowing the
                            // recorded first failure with its stack lets the catch blocks below
                            // classify the real cause.
                            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
                            throw;
                        }
                    }
                    // Reached only when every worker returned normally, which means every range up
                    // to the file length was sent and accepted.
                    CompleteJob(job, fi.Length, "上傳完成");
                    break;
                }
                catch (OperationCanceledException)
                {
                    // User pause or removal: progress stays on the server, and the job becomes
                    // Paused unless it was already re-queued or finished.
                    MarkPausedIfRequested(job);
                    break;
                }
                catch when (ct.IsCancellationRequested)
                {
                    MarkPausedIfRequested(job);
                    break;
                }
                catch (OffsetConflictException)
                {
                    // 偏移衝突 ⇒ 進入下一輪 while，重新查詢伺服器實際 offset 後續傳
                    baselineSet = false;
                    continue;
                }
                catch (ApiException ex) when (ex.StatusCode == 404 && ex.ErrorCode == "upload_missing" && !string.IsNullOrEmpty(job.RemoteUploadId))
                {
                    // 上傳會話已不存在 ⇒ 清空後重建
                    job.RemoteUploadId = "";
                    baselineSet = false;
                    continue;
                }
                catch (ApiException ex) when (ex.StatusCode == 401 || ex.StatusCode == 403)
                {
                    // Fails this job and pauses the whole queue, since every later request would
                    // be rejected the same way.
                    FailAuthExpired(job, ex.UserMessage);
                    break;
                }
                catch (Exception ex) when (ApiClient.IsTransientNetworkError(ex))
                {
                    // Network errors go to the countdown below, and the loop then starts a new
                    // attempt with the same session.
                    retryDelaySeconds = 1;
                }
                catch (Exception ex)
                {
                    string code = (ex as ApiException)?.ErrorCode ?? (ex as UserFriendlyException)?.ErrorCode ?? "";
                    FailPermanent(job, code, ApiClient.ToFriendlyErrorMessage(ex));
                    break;
                }

                if (retryDelaySeconds > 0)
                {
                    job.RetryCount++;
                    // Delay is 2 + 2 × RetryCount seconds, capped at 10: retries 1, 2, 3 and 4 or
                    // more wait 4, 6, 8 and 10 seconds.
                    int delay = Math.Min(10, 2 + job.RetryCount * 2);
                    job.Status = TransferStatus.Reconnecting;
                    job.SpeedBytesPerSec = 0; job.EstimatedRemaining = null;
                    for (int remaining = delay; remaining > 0; remaining--)
                    {
                        // The countdown ticks once per second, so a pause takes effect within one
                        // second and the status text shows the seconds left.
                        if (ct.IsCancellationRequested) { MarkPausedIfRequested(job); return; }
                        job.StatusText = string.Format("網路中斷，{0} 秒後自動續傳（第 {1} 次重試）…", remaining, job.RetryCount);
                        JobUpdated?.Invoke(job);
                        try { await Task.Delay(1000, ct); }
                        catch (OperationCanceledException) { MarkPausedIfRequested(job); return; }
                    }
                    // The next attempt sets the speed baseline again from its own starting offset.
                    baselineSet = false;
                }
            }
        }

        // ─────── 下載一個檔案（續傳 + 自動重試）───────
        private async Task ExecuteDownloadJobAsync(TransferJob job, CancellationToken ct)
        {
            // Same structure as the upload loop, but the resume point comes from local files: data
            // goes to <path>.part, remote identity to <path>.part.meta, and the contiguous offset
            // to <path>.part.offset.
            Stopwatch sw = Stopwatch.StartNew();
            long speedBaselineBytes = 0;
            long lastUiTick = 0;
            bool baselineSet = false;

            while (true)
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    string localDir = Path.GetDirectoryName(job.LocalPath);
                    // Missing parent folders are created on each attempt, because downloads may
                    // write into nested paths that do not exist yet.
                    if (!string.IsNullOrEmpty(localDir)) Directory.CreateDirectory(localDir);

                    job.Status = TransferStatus.Running;
                    job.StatusText = "正在確認遠端檔案…";
                    JobUpdated?.Invoke(job);

                    // Each attempt reads the remote length and ETag again; PrepareDownloadPart
                    // then uses them to decide whether the old .part can be kept.
                    DownloadHeadInfo head = _api.HeadDownload(job.RemotePath, ct);
                    job.TotalBytes = head.Length;

                    string partPath = job.LocalPath + ".part";
                    string metaPath = job.LocalPath + ".part.meta";
                    long offset = PrepareDownloadPart(partPath, metaPath, job.RemotePath, head);

                    PathSafety.CheckLocalDownloadDestination(job.LocalPath, head.Length, offset);

                    // Empty remote files skip the ranges and the checkpoint: an empty .part is
                    // created and moved into place.
                    if (head.Length == 0)
                    {
                        using (var empty = File.Create(partPath)) { }
                        FinalizeDownloadFile(partPath, metaPath, job.LocalPath);
                        CompleteJob(job, 0, "下載完成");
                        break;
                    }

                    // The meta file is rewritten before any range runs, so the .part always has an
                    // identity record for the next resume check.
                    WriteDownloadMeta(metaPath, job.RemotePath, head);
                    job.TransferredBytes = offset;
                    if (!baselineSet)
                    {
                        speedBaselineBytes = offset; job.SpeedSampleBytes = offset; job.SpeedSampleSeconds = 0; job.SpeedBytesPerSec = 0; sw.Restart();
                        baselineSet = true;
                    }
                    // A successful HEAD counts as reconnected, so the backoff starts again at 4
                    // seconds.
                    job.RetryCount = 0;
                    // The checkpoint is written before the workers start, so .part.offset never
                    // points past the resume offset.
                    WriteCheckpoint(partPath, offset);
                    // 並行區段下載：多個工作緒競領區段偏移交給 DownloadRange；
                    // 各寫入自己的偏移，連續落地的位置寫入 .part.offset（重啟續傳）。
                    // 較後區段先完成只能暫存，不能把落地檢查點推過空洞。
                    long nextOffset = offset, committed = offset, liveBytes = offset;
                    // schedule hands out ranges and commitGate advances the checkpoint; they are
                    // separate so that claiming a range never waits behind a checkpoint write.
                    object schedule = new object(), commitGate = new object();
                    // Start offsets of ranges that finished while an earlier range was still
                    // missing.
                    var finished = new HashSet<long>();
                    Exception failure = null;
                    using (CancellationTokenSource batch = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        Action worker = delegate
                        {
                            try
                            {
                                while (true)
                                {
                                    batch.Token.ThrowIfCancellationRequested();
                                    long off, end;
                                    lock (schedule)
                                    {
                                        off = nextOffset;
                                        if (off >= head.Length) return;
                                        // end is inclusive. Example: a 150 MiB file from 0 gives
                                        // 0–64 MiB−1, 64 MiB–128 MiB−1 and 128 MiB–150 MiB−1.
                                        end = Math.Min(head.Length - 1, off + DownloadChunkSize - 1);
                                        nextOffset = end + 1;
                                    }
                                    // The ETag and full length are passed along with the range and
                                    // the shared .part path for every range request.
                                    _api.DownloadRange(job.RemotePath, off, end, head.Length, head.ETag, partPath, delta =>
                                    {
                                        lock (job)
                                        {
                                            liveBytes += delta;
                                            job.TransferredBytes = Math.Min(head.Length, liveBytes);
                                            long ms = sw.ElapsedMilliseconds;
                                            if (ms - lastUiTick >= 200)
                                            {
                                                lastUiTick = ms;
                                                UpdateSpeedAndEta(job, speedBaselineBytes, sw.Elapsed.TotalSeconds);
                                                JobUpdated?.Invoke(job);
                                            }
                                        }
                                    }, batch.Token);
                                    lock (commitGate)
                                    {
                                        finished.Add(off);
                                        // Example: if the 64 MiB range finishes first, finished
                                        // holds {64M} and committed stays 0. When range 0
                                        // finishes, committed goes 0→64M→128M. The 128M range
                                        // later adds the final 22 MiB to reach 150 MiB.
                                        while (finished.Remove(committed))
                                            committed += Math.Min(DownloadChunkSize, head.Length - committed);
                                        WriteCheckpoint(partPath, committed);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Interlocked.CompareExchange(ref failure, ex, null);
                                batch.Cancel();
                                throw;
                            }
                        };
                        var tasks = new List<Task>();
                        for (int i = 0; i < ParallelSegments; i++) tasks.Add(Task.Run(worker));
                        job.StatusText = "下載中";
                        // On failure the .part is shortened to committed, e.g. to 64 MiB even if
                        // bytes past 128 MiB were written, so a resume never keeps a hole.
                        try { await Task.WhenAll(tasks); }
                        catch
                        {
                            // .part 只保留已連續落地的前綴（無空洞）；續傳時再以中繼資料比對遠端檔案。
                            using (var f = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.Write)) f.SetLength(committed);
                            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
                            throw;
                        }
                    }
                    // Reached only when all ranges finished; the checkpoint then equals the full
                    // length.
                    FinalizeDownloadFile(partPath, metaPath, job.LocalPath);
                    CompleteJob(job, head.Length, "下載完成");
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Pause or removal keeps .part, .meta and .offset for the next resume.
                    MarkPausedIfRequested(job);
                    break;
                }
                catch when (ct.IsCancellationRequested)
                {
                    MarkPausedIfRequested(job);
                    break;
                }
                catch (RemoteFileChangedException ex)
                {
                    // The remote file changed under an ongoing resume, so the partial data and its
                    // identity record are removed and the job fails for the user to decide.
                    try
                    {
                        string pp = job.LocalPath + ".part";
                        string mp = job.LocalPath + ".part.meta";
                        if (File.Exists(pp)) File.Delete(pp);
                        if (File.Exists(mp)) File.Delete(mp);
                    }
                    catch { }
                    FailPermanent(job, "file_changed", ex.Message);
                    break;
                }
                catch (ApiException ex) when (ex.StatusCode == 401 || ex.StatusCode == 403)
                {
                    FailAuthExpired(job, ex.UserMessage);
                    break;
                }
                catch (Exception ex) when (ApiClient.IsTransientNetworkError(ex))
                {
                    // Uses the same 4→6→8→10 second backoff and one-second countdown as uploads;
                    // the next attempt resumes from the checkpoint.
                    job.RetryCount++;
                    int delay = Math.Min(10, 2 + job.RetryCount * 2);
                    job.Status = TransferStatus.Reconnecting;
                    job.SpeedBytesPerSec = 0; job.EstimatedRemaining = null;
                    for (int remaining = delay; remaining > 0; remaining--)
                    {
                        if (ct.IsCancellationRequested) { MarkPausedIfRequested(job); return; }
                        job.StatusText = string.Format("網路中斷，{0} 秒後自動續載（第 {1} 次重試）…", remaining, job.RetryCount);
                        JobUpdated?.Invoke(job);
                        try { await Task.Delay(1000, ct); }
                        catch (OperationCanceledException) { MarkPausedIfRequested(job); return; }
                    }
                    baselineSet = false;
                }
                catch (Exception ex)
                {
                    // Remaining errors take the error code from an ApiException or a
                    // UserFriendlyException when one is present, otherwise an empty code.
                    string code = (ex as ApiException)?.ErrorCode ?? (ex as UserFriendlyException)?.ErrorCode ?? "";
                    FailPermanent(job, code, ApiClient.ToFriendlyErrorMessage(ex));
                    break;
                }
            }
        }

        /// <summary>
        /// 決定下載續傳位置並處置陳舊 .part：
        /// 沒有 .part ⇒ 從 0 開始；
        /// .part 存在時比對 meta 記錄的遠端路徑、長度與 ETag，相符才續傳，否則將 .part 保存為陳舊檔並歸零；
        /// 有檢查點時截回已落地的 offset 續傳。
        /// </summary>
        private static long PrepareDownloadPart(string partPath, string metaPath, string remotePath, DownloadHeadInfo head)
        {
            // With no .part there is nothing to resume; a leftover meta file is removed and the
            // download starts at 0.
            if (!File.Exists(partPath))
            {
                if (File.Exists(metaPath)) { try { File.Delete(metaPath); } catch { } }
                return 0;
            }
            bool metaMatches = false;
            long partLength = 0;
            try
            {
                partLength = new FileInfo(partPath).Length;
                if (File.Exists(metaPath))
                {
                    string[] lines = File.ReadAllLines(metaPath, Encoding.UTF8);
                    // The meta file holds three lines: the Base64 of the UTF-8 remote path, the
                    // length in decimal, and the Base64 of the UTF-8 ETag. Fewer lines count as no
                    // match.
                    if (lines.Length >= 3)
                    {
                        string mPath = Encoding.UTF8.GetString(Convert.FromBase64String(lines[0]));
                        long mLen = long.Parse(lines[1]);
                        string mEtag = Encoding.UTF8.GetString(Convert.FromBase64String(lines[2]));
                        // 相符且不超過目前長度時才續傳；路徑、長度或 ETag 任一不符，
                        // 都只保存陳舊檔案並重下，拒絕拼接。
                        metaMatches = string.Equals(mPath, remotePath, StringComparison.Ordinal) && mLen == head.Length && string.Equals(mEtag, head.ETag, StringComparison.Ordinal) && partLength <= head.Length;
                    }
                }
            }
            catch { metaMatches = false; }

            if (metaMatches)
            {
                string offsetPath = partPath + ".offset";
                // 檢查點記錄連續落地的前綴；.part 較長時（中斷留下的後段區段）截回該前綴。
                if (File.Exists(offsetPath))
                {
                    long safe;
                    // A checkpoint that is unreadable, negative or longer than the .part falls
                    // back to 0. Example: with a 200 MiB .part and a checkpoint of 128 MiB, the
                    // file is cut to 128 MiB and 128 MiB is returned.
                    if (!long.TryParse(File.ReadAllText(offsetPath), out safe) || safe < 0 || safe > partLength) safe = 0;
                    using (var probe = new FileStream(partPath, FileMode.Open, FileAccess.Write)) probe.SetLength(safe);
                    return safe;
                }
                // Without a checkpoint file the whole existing .part length is trusted as the
                // resume point.
                return partLength;
            }
            else
            {
                // 其他檔案的檢查點不能套到這個 .part；偏移歸零同時刪除舊標記。
                if (File.Exists(partPath + ".offset")) File.Delete(partPath + ".offset");
                // 無法證明屬於同一份遠端檔案 ⇒ 舊內容先改名保存（檔名帶時間戳），再從 0 開始。
                string staleSuffix = ".stale-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // A timestamp in the new name keeps several stale copies from colliding.
                try { File.Move(partPath, partPath + staleSuffix); }
                catch { File.Delete(partPath); } // 改名失敗退回刪除，避免卡死
                try { if (File.Exists(metaPath)) File.Delete(metaPath); } catch { }
                return 0;
            }
        }

        /// <summary>檢查點寫入同一目錄的暫存檔，刷新後用替換／移動提交，避免部分寫入。</summary>
        private static void WriteCheckpoint(string partPath, long offset)
        {
            // A new checkpoint goes to a .tmp file beside the target, so the rename or replace
            // stays on the same volume.
            string offsetPath = partPath + ".offset";
            string temporaryPath = offsetPath + ".tmp";
            using (FileStream f = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write))
            {
                byte[] value = Encoding.ASCII.GetBytes(offset.ToString());
                f.Write(value, 0, value.Length);
                // Flush(true) also flushes OS buffers to disk before the file is swapped in, so a
                // crash cannot leave a committed but empty checkpoint.
                f.Flush(true);
            }
            // File.Replace needs an existing destination, so the first checkpoint uses Move
            // instead.
            if (File.Exists(offsetPath)) File.Replace(temporaryPath, offsetPath, null);
            else File.Move(temporaryPath, offsetPath);
        }

        /// <summary>寫入下載中繼資料（遠端路徑、長度、ETag），UTF-8 無 BOM。</summary>
        private static void WriteDownloadMeta(string metaPath, string remotePath, DownloadHeadInfo head)
        {
            // The path and ETag are Base64-encoded so that any characters in them fit on one line;
            // a null ETag is written as an empty string.
            File.WriteAllLines(metaPath, new string[]
            {
                Convert.ToBase64String(Encoding.UTF8.GetBytes(remotePath)),
                head.Length.ToString(),
                Convert.ToBase64String(Encoding.UTF8.GetBytes(head.ETag ?? ""))
            }, new UTF8Encoding(false));
        }

        /// <summary>將本機 .part 重命名為最終檔案，並清除暫存標記。</summary>
        private static void FinalizeDownloadFile(string partPath, string metaPath, string finalPath)
        {
            // An existing file at the final path is deleted first, because File.Move fails when
            // the destination exists.
            if (File.Exists(finalPath)) File.Delete(finalPath);
            File.Move(partPath, finalPath);
            // Leftover markers are removed so that a later download of the same path starts clean.
            if (File.Exists(partPath + ".offset")) File.Delete(partPath + ".offset");
            try { if (File.Exists(metaPath)) File.Delete(metaPath); } catch { }
        }

        /// <summary>
        /// Updates job speed and remaining time from the bytes moved since this attempt's baseline.
        /// It is called only from the throttled progress callbacks, under the job lock.
        /// </summary>
        private static void UpdateSpeedAndEta(TransferJob job, long baselineBytes, double elapsedSeconds)
        {
            if (elapsedSeconds < 0.35) return; // 剛開始不顯示速度，避免數字跳動
            long transferredThisRun = Math.Max(0, job.TransferredBytes - baselineBytes);

            // 以距上次取樣的區間計算瞬時速度；取樣區間太短則退回用整體平均速度。
            double sampleSeconds = elapsedSeconds - job.SpeedSampleSeconds;
            // Example: at 2.0 s with the last sample at 1.5 s and 10 MB, and 15 MB now, the rate
            // is 5 MB / 0.5 s = 10 MB/s. With a shorter window, or if bytes went down, the
            // whole-attempt average is used.
            double rate = (sampleSeconds >= 0.2 && job.TransferredBytes >= job.SpeedSampleBytes)
                ? (job.TransferredBytes - job.SpeedSampleBytes) / sampleSeconds
                : transferredThisRun / elapsedSeconds;
            // The sample point moves only after a window of at least 0.2 s, so the next instant
            // rate always covers at least that long.
            if (sampleSeconds >= 0.2) { job.SpeedSampleSeconds = elapsedSeconds; job.SpeedSampleBytes = job.TransferredBytes; }

            // 再套一層平滑（新值與舊值混合為可讀速度）
            if (job.SpeedBytesPerSec > 0) rate = 0.4 * rate + 0.6 * job.SpeedBytesPerSec;
            // Continuing the example, a previous 20 MB/s gives 0.4×10 + 0.6×20 = 16 MB/s.
            job.SpeedBytesPerSec = rate;
            // No estimate is shown when the rate is at most 1 byte/s or nothing is left to
            // transfer.
            if (rate > 1 && job.TotalBytes > job.TransferredBytes)
            {
                // Example: 100 MB total, 15 MB done at 16 MB/s gives about 5.3 seconds left.
                job.EstimatedRemaining = TimeSpan.FromSeconds((job.TotalBytes - job.TransferredBytes) / rate);
            }
            else
            {
                job.EstimatedRemaining = null;
            }
        }

        private void CompleteJob(TransferJob job, long totalBytes, string text)
        {
            // Transferred bytes are set to the total so that the bar shows full even if the last
            // throttled update was skipped.
            job.TotalBytes = totalBytes;
            job.TransferredBytes = totalBytes;
            job.SpeedBytesPerSec = 0;
            job.EstimatedRemaining = null;
            job.Status = TransferStatus.Completed;
            job.StatusText = text;
            JobUpdated?.Invoke(job);
            // JobUpdated fires before JobCompleted, so listeners already see the final state when
            // completion is announced.
            JobCompleted?.Invoke(job);
        }

        private void MarkPausedIfRequested(TransferJob job)
        {
            // Speed and estimate are cleared in every case, including when the final state is kept
            // below.
            job.SpeedBytesPerSec = 0;
            job.EstimatedRemaining = null;
            // A pause racing with completion or failure keeps the final state, and a job resumed
            // before this transfer unwound stays queued for the worker loop.
            lock (_lock)
            {
                if (job.Status != TransferStatus.Completed && job.Status != TransferStatus.Failed && job.Status != TransferStatus.Queued)
                {
                    job.Status = TransferStatus.Paused;
                    job.StatusText = "已暫停（進度已保留）";
                }
            }
            JobUpdated?.Invoke(job);
        }

        /// <summary>
        /// Marks the job Failed with code "code_invalid" and then pauses the queue.
        /// </summary>
        private void FailAuthExpired(TransferJob job, string message)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorCode = "code_invalid";
            job.SpeedBytesPerSec = 0;
            job.EstimatedRemaining = null;
            job.StatusText = "失敗：" + message;
            // PauseAll leaves this job Failed because it only changes Queued, Running and
            // Reconnecting jobs. It also sets the global flag, so the worker loop stops before the
            // next job.
            PauseAll();
            JobUpdated?.Invoke(job);
            AuthExpired?.Invoke(message);
        }

        /// <summary>
        /// Marks the job Failed with the given code and text. Unlike an auth failure, the rest of
        /// the queue keeps running, and the UI receives the file name and message for an alert.
        /// </summary>
        private void FailPermanent(TransferJob job, string code, string message)
        {
            job.Status = TransferStatus.Failed;
            job.ErrorCode = code;
            job.SpeedBytesPerSec = 0;
            job.EstimatedRemaining = null;
            job.StatusText = "失敗：" + message;
            JobUpdated?.Invoke(job);
            PermanentErrorAlert?.Invoke(job.DisplayName, message);
        }
    }
}
