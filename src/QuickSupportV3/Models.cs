using System;
using System.Threading;

namespace QuickSupportV3
{
    public sealed class RemoteFileItem
    {
        public string RelativePath { get; set; } = "";
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string ETag { get; set; } = "";

        public string FileName
        {
            get
            {
                var p = RelativePath ?? "";
                return p.Substring(p.LastIndexOf('/') + 1);
            }
        }
    }

    public sealed class ServerInfo
    {
        public string Version { get; set; } = "3.0";
        public long FreeBytes { get; set; }
        public long ReserveBytes { get; set; }
        public long MaxFileBytes { get; set; } = 300L * 1024 * 1024 * 1024;
        public string PcLabel { get; set; } = "";
        public string CodeDate { get; set; } = "";
    }

    public sealed class UploadSessionInfo
    {
        public string Id { get; set; } = "";
        public long Offset { get; set; }
        public bool Completed { get; set; }
        public int ChunkSize { get; set; }
    }

    public sealed class DownloadHeadInfo
    {
        public long Length { get; set; }
        public string ETag { get; set; } = "";
    }

    public sealed class TransferJob
    {
        public string JobId { get; } = Guid.NewGuid().ToString("N");
        public TransferDirection Direction { get; set; }
        public string LocalPath { get; set; } = "";
        public string RemotePath { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public long TotalBytes { get; set; }
        public long TransferredBytes { get; set; }
        public DateTime LocalMtimeUtc { get; set; }
        public TransferStatus Status { get; set; }
        public string StatusText { get; set; } = "";
        public string ErrorCode { get; set; } = "";
        public int RetryCount { get; set; }
        public string RemoteUploadId { get; set; } = "";
        public int UploadBlockSize { get; set; }
        public double SpeedBytesPerSec { get; set; }
        public long SpeedSampleBytes { get; set; }
        public double SpeedSampleSeconds { get; set; }
        public TimeSpan? EstimatedRemaining { get; set; }
        public CancellationTokenSource ItemCts { get; set; }
    }

    public sealed class ApiException : Exception
    {
        public int StatusCode { get; }
        public string ErrorCode { get; }
        public string UserMessage { get; }

        public ApiException(int status, string errorCode, string userMessage) : base(userMessage)
        {
            StatusCode = status;
            ErrorCode = errorCode ?? "";
            UserMessage = userMessage ?? "";
        }
    }

    public sealed class UserFriendlyException : Exception
    {
        public string ErrorCode { get; }

        public UserFriendlyException(string message, string errorCode) : base(message)
        {
            ErrorCode = errorCode ?? "";
        }
    }

    public sealed class RemoteFileChangedException : Exception
    {
        public RemoteFileChangedException(string message) : base(message) { }
    }

    public sealed class OffsetConflictException : Exception
    {
        public long ServerOffset { get; }

        public OffsetConflictException(long serverOffset) : base(ApiClient.DefaultFriendlyHttpMessage(409))
        {
            ServerOffset = serverOffset;
        }
    }
}
