/*
 * An HTTP client for a file-transfer server that checks health, reads server info, lists remote
 * files, runs resumable uploads and runs ranged downloads. Uploads follow a Tus-style flow: POST
 * /uploads creates or resumes a session, HEAD reads its Upload-Offset, and PATCH sends chunks at
 * that offset. Downloads use HEAD for length and ETag, then GET with Range and If-Range, writing
 * each range into a part file. Every request comes from CreateRequest, and cancellation aborts the
 * pending request. Server errors become ApiException with a readable message, and
 * IsTransientNetworkError tells callers which failures to retry. GetInfo sets ParallelUpload,
 * which CreateOrResumeUpload reads, so info should be fetched before uploads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuickSupportV3
{
    /// <summary>
    /// v3.0 API 介面與 Range / Tus 協定實作。
    /// 支援以 HEAD 查詢 Upload-Offset 續傳偏移量。
    /// </summary>
    public sealed class ApiClient
    {
        /// <summary>
        /// Stored without a trailing slash, so CreateRequest can append paths that begin with "/".
        /// </summary>
        public string BaseUrl { get; }
        /// <summary>
        /// Sent as a bearer token only when not blank, and trimmed first.
        /// </summary>
        public string AccessCode { get; set; } = "";
        /// <summary>
        /// Sent in the X-RustDesk-ID header only when not blank, and trimmed first.
        /// </summary>
        public string RustDeskId { get; set; } = "";
        /// <summary>
        /// Set only by the JSON branch of GetInfo; the plain-text branch leaves the earlier value
        /// in place.
        /// </summary>
        public bool ParallelUpload { get; private set; }

        /// <summary>
        /// Raised to 64 MiB so large JSON file listings can be deserialized.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public ApiClient(string baseUrl)
        {
            BaseUrl = (baseUrl ?? AppConfig.DefaultProductionServerUrl).TrimEnd('/');
        }

        public bool CheckHealth(CancellationToken ct)
        {
            // Sent without the authorization headers, so the check works before an access code is
            // known.
            var req = CreateRequest("/health", "GET", 10000, includeAuth: false);
            // Registering Abort makes cancellation abort the blocked GetResponse. Error statuses
            // throw a WebException from GetResponse rather than returning false.
            using (var reg = ct.Register(req.Abort))
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                return resp.StatusCode == HttpStatusCode.OK;
            }
        }

        public ServerInfo GetInfo(CancellationToken ct)
        {
            // A null body is treated as empty, which then takes the key=value branch and yields
            // version 2.3.
            string text = (SendForText("/info", "GET", 20000, ct) ?? "").Trim();
            if (text.StartsWith("{"))
            {
                var dict = _json.Deserialize<Dictionary<string, object>>(text);
                var info = new ServerInfo
                {
                    Version = ReadString(dict, "version", "3.0"),
                    FreeBytes = ReadLong(dict, "free_bytes", 0),
                    PcLabel = ReadString(dict, "pc_label", ""),
                    CodeDate = ReadString(dict, "code_date", "")
                };
                // Reserve is applied only when present and non-negative, and the max file size
                // only when positive; otherwise ServerInfo keeps its own defaults.
                long res = ReadLong(dict, "reserve_bytes", -1);
                if (res >= 0) info.ReserveBytes = res;
                long maxFile = ReadLong(dict, "max_file_bytes", -1);
                if (maxFile > 0) info.MaxFileBytes = maxFile;
                ParallelUpload = ReadBool(dict, "parallel_upload", false);
                return info;
            }

            // A body that is not JSON is read as key=value lines and assumed to be version 2.3
            // unless a version key overrides it.
            var result = new ServerInfo { Version = "2.3" };
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are case-insensitive and trimmed. Lines with no '=' or a leading '=' are
            // skipped, and a repeated key keeps its last value.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                int idx = line.IndexOf('=');
                if (idx > 0) map[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
            }
            if (map.TryGetValue("version", out string v)) result.Version = v;
            if (map.TryGetValue("reserve_bytes", out string r) && long.TryParse(r, out long rv)) result.ReserveBytes = rv;
            if (map.TryGetValue("max_file_bytes", out string m) && long.TryParse(m, out long mv)) result.MaxFileBytes = mv;
            // Depends on reserve_bytes being parsed first. For example, available 500 with reserve
            // 100 gives FreeBytes 600.
            if (map.TryGetValue("available_upload_bytes", out string a) && long.TryParse(a, out long av)) result.FreeBytes = av + result.ReserveBytes;
            return result;
        }

        public List<RemoteFileItem> ListFiles(CancellationToken ct)
        {
            string text = (SendForText("/files", "GET", 30000, ct) ?? "").Trim();
            var list = new List<RemoteFileItem>();
            if (string.IsNullOrEmpty(text)) return list;

            // JSON may be a bare array or an object holding a "files" array; any other shape
            // returns an empty list.
            if (text.StartsWith("[") || text.StartsWith("{"))
            {
                var root = _json.DeserializeObject(text);
                object[] items = root as object[];
                if (items == null && root is Dictionary<string, object> rootObj)
                {
                    if (rootObj.TryGetValue("files", out object f)) items = f as object[];
                }

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (!(item is Dictionary<string, object> d)) continue;
                        // "path" wins over "name"; entries whose normalized path is empty are
                        // dropped.
                        string path = PathSafety.NormalizeRelativePath(ReadString(d, "path", ReadString(d, "name", "")));
                        if (string.IsNullOrEmpty(path)) continue;
                        // Falls back to "length", then to 0.
                        long size = ReadLong(d, "size", ReadLong(d, "length", 0));
                        // A missing or unparsable mtime becomes the current UTC time.
                        DateTime modified = ParseIsoUtc(ReadString(d, "mtime", ""));
                        string etag = ReadString(d, "etag", "");
                        list.Add(new RemoteFileItem
                        {
                            RelativePath = path,
                            Size = size,
                            ModifiedUtc = modified,
                            ETag = etag
                        });
                    }
                }
                return list;
            }

            // Plain-text format: each line is base64 UTF-8 path, size and UTC ticks, separated by
            // tabs. Lines without exactly three fields or with non-numeric numbers are skipped,
            // and bad base64 or out-of-range ticks are swallowed by the catch.
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var parts = line.Split('\t');
                if (parts.Length == 3 && long.TryParse(parts[1], out long sz) && long.TryParse(parts[2], out long ticks))
                {
                    try
                    {
                        string pathRaw = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                        list.Add(new RemoteFileItem
                        {
                            RelativePath = PathSafety.NormalizeRelativePath(pathRaw),
                            Size = sz,
                            ModifiedUtc = new DateTime(ticks, DateTimeKind.Utc)
                        });
                    }
                    catch { }
                }
            }
            return list;
        }

        public UploadSessionInfo CreateOrResumeUpload(string relativePath, long size, DateTime mtimeUtc, CancellationToken ct)
        {
            // The normalized path is sent so the server sees the same form that ListFiles reports.
            string path = PathSafety.NormalizeRelativePath(relativePath);
            var payload = new Dictionary<string, object>
            {
                ["path"] = path,
                ["size"] = size,
                ["chunk_size"] = ParallelUpload ? TransferEngine.ChunkSize : 0,
                ["mtime"] = mtimeUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            };
            byte[] body = Encoding.UTF8.GetBytes(_json.Serialize(payload));

            var req = CreateRequest("/uploads", "POST", 30000);
            req.ContentType = "application/json; charset=utf-8";
            // ContentLength is fixed before the body is written.
            req.ContentLength = body.Length;

            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        string text = ReadResponseText(resp);
                        // Only a JSON object counts as a valid session; any other body raises
                        // InvalidDataException.
                        if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{"))
                        {
                            var d = _json.Deserialize<Dictionary<string, object>>(text);
                            string id = ReadString(d, "id", "");
                            long offset = ReadLong(d, "offset", 0);
                            bool completed = ReadBool(d, "completed", false);
                            // Without an "id" field, the last Location segment is used, so
                            // "/uploads/abc" yields "abc".
                            if (string.IsNullOrEmpty(id))
                            {
                                string loc = resp.Headers["Location"] ?? "";
                                if (loc.Contains("/")) id = loc.Substring(loc.LastIndexOf('/') + 1);
                            }
                            return new UploadSessionInfo { Id = id, Offset = offset, Completed = completed, ChunkSize = (int)ReadLong(d, "chunk_size", 0) };
                        }
                        throw new InvalidDataException("伺服器未回傳有效的上傳工作資訊。");
                    }
                }
                catch (WebException ex)
                {
                    // The translator throws ApiException when the server sent a response. With no
                    // response it returns, and the bare throw rethrows the original WebException.
                    // The same pair appears in every request method.
                    ThrowTranslatedWebException(ex);
                    throw;
                }
            }
        }

        public long GetUploadOffset(string uploadId, CancellationToken ct)
        {
            var req = CreateRequest("/uploads/" + Uri.EscapeDataString(uploadId), "HEAD", 30000);
            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        var offStr = resp.Headers["Upload-Offset"];
                        // A missing or non-numeric Upload-Offset reads as 0, which restarts the
                        // upload from the beginning.
                        if (long.TryParse(offStr, out long off)) return off;
                        return 0;
                    }
                }
                catch (WebException ex)
                {
                    ThrowTranslatedWebException(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends chunkLength bytes of the local file starting at offset and returns the server's
        /// new offset. A 409 becomes OffsetConflictException carrying the server's offset, or -1 if
        /// unknown.
        /// </summary>
        public long UploadChunk(string uploadId, string localFilePath, long offset, int chunkLength, Action<long> onBytesSentDelta, CancellationToken ct)
        {
            var req = CreateRequest("/uploads/" + Uri.EscapeDataString(uploadId), "PATCH", 600000);
            req.ContentType = "application/offset+octet-stream";
            req.Headers["Upload-Offset"] = offset.ToString(CultureInfo.InvariantCulture);
            req.ContentLength = chunkLength;
            // With ContentLength set and buffering off, the chunk streams straight from disk
            // instead of being held whole in memory.
            req.AllowWriteStreamBuffering = false;
            req.ReadWriteTimeout = 600000;

            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    // FileShare.ReadWrite lets the file be opened even while other handles have it
                    // open.
                    using (var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fs.Position = offset;
                        try
                        {
                            using (var stream = req.GetRequestStream())
                            {
                                byte[] buf = new byte[128 * 1024];
                                int remain = chunkLength;
                                while (remain > 0)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    int toRead = Math.Min(buf.Length, remain);
                                    int read = fs.Read(buf, 0, toRead);
                                    // Running out of file before chunkLength is sent means the
                                    // file shrank, so the upload stops with the local_file_changed
                                    // code.
                                    if (read <= 0) throw new UserFriendlyException("本機檔案大小在傳送途中已變更，請重新選擇上傳。", "local_file_changed");
                                    stream.Write(buf, 0, read);
                                    remain -= read;
                                    // Progress is reported per write, so bytes counted here may
                                    // not have been accepted if the request later fails.
                                    onBytesSentDelta?.Invoke(read);
                                }
                            }
                        }
                        catch (IOException ioe) when (!(ioe is FileNotFoundException) && !(ioe is DirectoryNotFoundException))
                        {
                            // Write-side IOExceptions become ConnectionClosed WebExceptions so
                            // IsTransientNetworkError treats them as retryable. Missing-file and
                            // missing-directory errors pass through unchanged.
                            throw new WebException("上傳連線中斷。", ioe, WebExceptionStatus.ConnectionClosed, null);
                        }
                    }
                    // The response is read only after the whole body has been written and the file
                    // closed.
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        var offStr = resp.Headers["Upload-Offset"];
                        if (long.TryParse(offStr, out long off)) return off;
                        // Without the header, the offset is computed: offset 0 with a 1048576-byte
                        // chunk returns 1048576.
                        return offset + chunkLength;
                    }
                }
                catch (WebException ex)
                {
                    var resp = ex.Response as HttpWebResponse;
                    // A 409 means the server holds a different offset. It is read from the
                    // Upload-Offset header, else from a JSON "offset" field, else left at -1.
                    if (resp != null && resp.StatusCode == HttpStatusCode.Conflict)
                    {
                        long newOffset = -1;
                        string offStr = resp.Headers["Upload-Offset"];
                        if (!long.TryParse(offStr, out newOffset))
                        {
                            string text = ReadResponseText(resp);
                            if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{"))
                            {
                                try {
                                    var d = _json.Deserialize<Dictionary<string, object>>(text);
                                    newOffset = ReadLong(d, "offset", -1);
                                } catch {}
                            }
                        }
                        // Closed here because this path throws before ThrowTranslatedWebException,
                        // which would otherwise close it.
                        resp.Close();
                        throw new OffsetConflictException(newOffset);
                    }
                    ThrowTranslatedWebException(ex);
                    throw;
                }
            }
        }

        public DownloadHeadInfo HeadDownload(string relativePath, CancellationToken ct)
        {
            string encoded = PathSafety.EncodePathForUrl(relativePath);
            var req = CreateRequest("/download/" + encoded, "HEAD", 30000);
            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        long len = resp.ContentLength;
                        string etag = resp.Headers["ETag"] ?? "";
                        // ContentLength is -1 when the server sends none, and a download cannot be
                        // planned without a size.
                        if (len < 0) throw new InvalidDataException("伺服器未提供檔案大小資訊。");
                        return new DownloadHeadInfo { Length = len, ETag = etag };
                    }
                }
                catch (WebException ex)
                {
                    ThrowTranslatedWebException(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes bytes startOffset through endOffsetInclusive into the part file at the same
        /// positions, but only if the server returns exactly that range of an unchanged file.
        /// </summary>
        public void DownloadRange(string relativePath, long startOffset, long endOffsetInclusive, long totalLength, string expectedETag, string partFilePath, Action<long> onBytesReceivedDelta, CancellationToken ct)
        {
            string encoded = PathSafety.EncodePathForUrl(relativePath);
            var req = CreateRequest("/download/" + encoded, "GET", 600000);
            req.AddRange(startOffset, endOffsetInclusive);
            if (!string.IsNullOrEmpty(expectedETag))
            {
                // With If-Range, a server whose ETag no longer matches sends the whole file with
                // 200 instead of 206.
                req.Headers[HttpRequestHeader.IfRange] = expectedETag;
            }
            req.ReadWriteTimeout = 600000;

            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        var status = resp.StatusCode;
                        string curEtag = resp.Headers["ETag"] ?? "";
                        
                        // A 200 therefore means the file changed, and its full body is never
                        // written into the part file.
                        if (status == HttpStatusCode.OK)
                        {
                            throw new RemoteFileChangedException("租用電腦上的檔案內容已更新，將重新下載最新版本。");
                        }

                        // Inclusive bounds: start 0 and end 1048575 give 1048576 bytes.
                        long expectedLen = endOffsetInclusive - startOffset + 1;
                        string contentRange = resp.Headers["Content-Range"] ?? "";
                        // For that range of a 5000000-byte file, Content-Range must be "bytes
                        // 0-1048575/5000000". Any other value, or a status other than 206, stops
                        // the download before writing.
                        string expectedRange = string.Format("bytes {0}-{1}/{2}", startOffset, endOffsetInclusive, totalLength);
                        
                        if (status != HttpStatusCode.PartialContent || !string.Equals(contentRange, expectedRange, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("伺服器回傳的續傳區間不符，已停止以避免檔案損毀。");
                        }

                        // ETags are compared only when both sides have one, and the match is
                        // case-sensitive.
                        if (!string.IsNullOrEmpty(expectedETag) && !string.IsNullOrEmpty(curEtag) && !string.Equals(curEtag, expectedETag, StringComparison.Ordinal))
                        {
                            throw new RemoteFileChangedException("租用電腦上的檔案內容已更新，將重新下載最新版本。");
                        }

                        using (var netStream = resp.GetResponseStream())
                        using (var fs = new FileStream(partFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                        {
                            // Each call writes only its own region, and FileShare.ReadWrite lets
                            // other handles write other ranges of the same part file.
                            fs.Position = startOffset;
                            byte[] buf = new byte[256 * 1024];
                            long remain = expectedLen;
                            while (remain > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                int read;
                                try {
                                    read = netStream.Read(buf, 0, (int)Math.Min(buf.Length, remain));
                                } catch (IOException re) {
                                    // Read failures become ConnectionClosed WebExceptions so
                                    // callers classify them as transient.
                                    throw new WebException("下載連線中斷。", re, WebExceptionStatus.ConnectionClosed, null);
                                }
                                // The loop needs exactly expectedLen bytes. An early end throws
                                // EndOfStreamException, which IsTransientNetworkError treats as
                                // retryable.
                                if (read <= 0) throw new EndOfStreamException("下載區段提早中斷。");
                                fs.Write(buf, 0, read);
                                remain -= read;
                                onBytesReceivedDelta?.Invoke(read);
                            }
                            // Flushing to disk before returning means a finished range survives a
                            // crash.
                            fs.Flush(true);
                        }
                    }
                }
                catch (WebException we)
                {
                    var resp = we.Response as HttpWebResponse;
                    // A 412 means the ETag precondition failed, so the file was replaced on the
                    // server.
                    if (resp != null && resp.StatusCode == HttpStatusCode.PreconditionFailed)
                    {
                        resp.Close();
                        throw new RemoteFileChangedException("租用電腦上的檔案已被更換，請重新整理後再下載。");
                    }
                    ThrowTranslatedWebException(we);
                    throw;
                }
            }
        }

        private string SendForText(string path, string method, int timeoutMs, CancellationToken ct)
        {
            // Sends a request with no body and returns the whole response as UTF-8 text.
            var req = CreateRequest(path, method, timeoutMs);
            using (var reg = ct.Register(req.Abort))
            {
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        return ReadResponseText(resp);
                    }
                }
                catch (WebException ex)
                {
                    ThrowTranslatedWebException(ex);
                    throw;
                }
            }
        }

        private HttpWebRequest CreateRequest(string path, string method, int timeoutMs, bool includeAuth = true)
        {
            // A path without a leading slash gets one, so "files" and "/files" build the same URL.
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + (path.StartsWith("/") ? path : "/" + path));
            req.Method = method;
            req.Timeout = timeoutMs;
            // Both timeouts start equal; upload and download reset ReadWriteTimeout afterward.
            req.ReadWriteTimeout = timeoutMs;
            // Redirects are not followed, so the authorization header only goes to BaseUrl.
            req.AllowAutoRedirect = false;
            // Without Expect: 100-continue, request bodies are sent at once instead of waiting for
            // a 100 reply.
            req.ServicePoint.Expect100Continue = false;
            // The ServicePoint is shared per host, so this limit of 32 applies across all
            // concurrent chunk and range requests to the server.
            req.ServicePoint.ConnectionLimit = 32;
            req.UserAgent = "QuanoTec-QuickSupport/" + AppConfig.AppVersion;

            if (includeAuth)
            {
                if (!string.IsNullOrWhiteSpace(AccessCode))
                {
                    req.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessCode.Trim();
                }
                if (!string.IsNullOrWhiteSpace(RustDeskId))
                {
                    req.Headers["X-RustDesk-ID"] = RustDeskId.Trim();
                }
            }
            return req;
        }

        private void ThrowTranslatedWebException(WebException ex)
        {
            // Requests that got no HTTP response, such as a timeout or refused connection, fall
            // through without throwing.
            var resp = ex.Response as HttpWebResponse;
            if (resp != null)
            {
                int code = (int)resp.StatusCode;
                string txt = "";
                // Reading and closing are wrapped so a broken error body still yields an
                // ApiException.
                try { txt = ReadResponseText(resp); } catch { }
                try { resp.Close(); } catch { }

                string err = "";
                string msg = "";
                if (!string.IsNullOrWhiteSpace(txt) && txt.TrimStart().StartsWith("{"))
                {
                    try {
                        var d = _json.Deserialize<Dictionary<string, object>>(txt);
                        err = ReadString(d, "error", "");
                        msg = ReadString(d, "message", "");
                    } catch {}
                }
                // A server "message" takes precedence; otherwise the status code picks a default,
                // e.g. 507 gives the storage-full message.
                if (string.IsNullOrWhiteSpace(msg))
                {
                    msg = DefaultFriendlyHttpMessage(code);
                }
                throw new ApiException(code, err, msg);
            }
        }

        public static string DefaultFriendlyHttpMessage(int statusCode)
        {
            switch (statusCode)
            {
                case 400: return "檔案名稱或路徑格式不正確，請確認後重試。";
                case 401:
                case 403: return "授權碼不正確或已失效，請向客服確認。";
                case 404: return "找不到指定的檔案或續傳工作，請重新整理後再試。";
                case 409: return "續傳進度不一致，系統將自動同步位置。";
                case 412: return "租用電腦上的檔案已更新，請重新整理清單。";
                case 413: return "單一檔案超過 300 GB 上限，請先分割後再上傳。";
                case 507: return "租用電腦儲存空間不足，無法繼續上傳，請通知客服協助清理空間。";
                case 502:
                case 503:
                case 504: return "傳輸服務暫時忙碌或連線中斷，系統會自動重試。";
                default: return $"伺服器回應異常（HTTP {statusCode}），請稍後再試。";
            }
        }

        public static bool IsTransientNetworkError(Exception ex)
        {
            if (ex is EndOfStreamException || ex is SocketException) return true;
            if (ex is IOException ioe && ioe.InnerException is SocketException) return true;
            // ApiException and WebException with a response share one retryable set: 408, 429,
            // 500, 502, 503 and 504. Others, such as 401 or 507, are final.
            if (ex is ApiException ae) return ae.StatusCode == 408 || ae.StatusCode == 429 || ae.StatusCode == 500 || ae.StatusCode == 502 || ae.StatusCode == 503 || ae.StatusCode == 504;
            if (ex is WebException we)
            {
                var resp = we.Response as HttpWebResponse;
                if (resp != null)
                {
                    int c = (int)resp.StatusCode;
                    return c == 408 || c == 429 || c == 500 || c == 502 || c == 503 || c == 504;
                }
                // With no response, only connection-level statuses count. RequestCanceled, from
                // Abort on cancellation, is not in the list, so cancelled requests are not
                // retried.
                return we.Status == WebExceptionStatus.Timeout ||
                       we.Status == WebExceptionStatus.ConnectFailure ||
                       we.Status == WebExceptionStatus.ConnectionClosed ||
                       we.Status == WebExceptionStatus.KeepAliveFailure ||
                       we.Status == WebExceptionStatus.ReceiveFailure ||
                       we.Status == WebExceptionStatus.SendFailure ||
                       we.Status == WebExceptionStatus.NameResolutionFailure ||
                       we.Status == WebExceptionStatus.PipelineFailure ||
                       we.Status == WebExceptionStatus.UnknownError;
            }
            return false;
        }

        public static string ToFriendlyErrorMessage(Exception ex)
        {
            // Checked in order, so translated server errors show their own message first.
            if (ex is ApiException ae) return ae.UserMessage;
            if (ex is UserFriendlyException ue) return ue.Message;
            if (ex is RemoteFileChangedException rfc) return rfc.Message;
            if (ex is WebException w)
            {
                if (w.Status == WebExceptionStatus.Timeout) return "連線逾時，請檢查網路狀態。";
                if (w.Status == WebExceptionStatus.NameResolutionFailure) return "無法解析伺服器網址，請檢查網路連線。";
                if (w.Status == WebExceptionStatus.ConnectFailure) return "無法連上租用電腦傳輸服務，請檢查網路或稍後再試。";
                return "網路連線中斷：" + w.Message;
            }
            if (ex is IOException ioe)
            {
                // Compares the low 16 bits of HResult against two codes that get the disk-full
                // message.
                int code = ioe.HResult & 0xFFFF;
                if (code == 112 || code == 39) return "您的電腦磁碟空間不足，請清理空間或改存其他磁碟。";
                return "本機檔案讀寫失敗：" + ioe.Message;
            }
            // Any other exception shows its own message unchanged.
            return ex.Message;
        }

        private static string ReadResponseText(HttpWebResponse resp)
        {
            using (var sr = resp.GetResponseStream())
            {
                if (sr == null) return "";
                // Always decoded as UTF-8, whatever charset the response declares.
                using (var reader = new StreamReader(sr, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static string ReadString(Dictionary<string, object> d, string key, string fallback)
        {
            // Non-string values use ToString, so a JSON number 3 reads as "3".
            if (d != null && d.TryGetValue(key, out object val) && val != null) return val.ToString();
            return fallback;
        }

        private static long ReadLong(Dictionary<string, object> d, string key, long fallback)
        {
            if (d != null && d.TryGetValue(key, out object val) && val != null)
            {
                // JavaScriptSerializer yields int, long or decimal for numbers. Fractions are
                // truncated, so 12.9 reads as 12, and numeric strings are parsed.
                if (val is long l) return l;
                if (val is int) return (int)val;
                if (val is decimal de) return (long)de;
                if (val is double db) return (long)db;
                if (long.TryParse(val.ToString(), out long res)) return res;
            }
            return fallback;
        }

        private static bool ReadBool(Dictionary<string, object> d, string key, bool fallback)
        {
            if (d != null && d.TryGetValue(key, out object val) && val != null)
            {
                // Accepts a JSON bool or a string that bool.TryParse reads, such as "True".
                if (val is bool b) return b;
                if (bool.TryParse(val.ToString(), out bool res)) return res;
            }
            return fallback;
        }

        private static DateTime ParseIsoUtc(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DateTime.UtcNow;
            // A string with no offset is taken as UTC. One with an offset is converted, so
            // 10:00+08:00 becomes 02:00 UTC. Blank or unparsable input returns the current UTC
            // time.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
                return dt;
            return DateTime.UtcNow;
        }
    }
}
