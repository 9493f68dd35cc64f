using System;

namespace SyvoRia
{
    /// <summary>
    /// Exception that's thrown when a download error occurs.
    /// </summary>
    public class DownloadException : Exception
    {
        public enum ExceptionType
        {
            /// <summary>
            /// No exception
            /// </summary>
            None = 0,
            /// <summary>
            /// Unknown exception
            /// </summary>
            Unknown,
            /// <summary>
            /// No data connection
            /// </summary>
            NoDataConnection,
            /// <summary>
            /// No connection
            /// </summary>
            NoConnection,
            /// <summary>
            /// 404 - Not Found
            /// </summary>
            NotFound,
            /// <summary>
            /// The download was cancelled or otherwise interrupted.
            /// </summary>
            Interrupted,
            /// <summary>
            /// File IO error
            /// </summary>
            IOError,
            /// <summary>
            /// There's insufficient storage space to complete the download.
            /// </summary>
            InsufficientStorageSpace,
        }

        private ExceptionType type;
        /// <summary>
        /// An enum indicating the type of exception.
        /// </summary>
        public ExceptionType Type
        {
            get { return type; }
        }

        private string url;
        /// <summary>
        /// The URL of the file that caused this exception to get thrown.
        /// </summary>
        public string URL
        {
            get { return url; }
        }

        public DownloadException(ExceptionType type, string url)
        {
            this.type = type;
            this.url = url;
        }
        public DownloadException(ExceptionType type, string url, string message)
            : base(message)
        {
            this.type = type;
            this.url = url;
        }
        public DownloadException(ExceptionType type, string url, string message, Exception innerException)
            : base(message, innerException)
        {
            this.type = type;
            this.url = url;
        }
    }

    /// <summary>
    /// Exception that's thrown when an update check error occurs.
    /// </summary>
    public class UpdateException : Exception
    {
        public enum ExceptionType
        {
            /// <summary>
            /// Unknown exception
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// The subscription list file does not exist.
            /// </summary>
            NoSubscriptionList,
            /// <summary>
            /// The subscription list file is corrupt.
            /// </summary>
            InvalidSubscriptionList,
            /// <summary>
            /// No network connection is available.
            /// </summary>
            NoConnection,
            /// <summary>
            /// There's insufficient storage space to complete the update check.
            /// </summary>
            InsufficientStorageSpace,
        }

        private ExceptionType type;
        /// <summary>
        /// An enum indicating the type of exception.
        /// </summary>
        public ExceptionType Type
        {
            get { return type; }
        }

        public UpdateException(ExceptionType type)
        {
            this.type = type;
        }
        public UpdateException(ExceptionType type, string message)
            : base(message)
        {
            this.type = type;
        }
        public UpdateException(ExceptionType type, string message, Exception innerException)
            : base(message, innerException)
        {
            this.type = type;
        }
    }

    /// <summary>
    /// Exception that's thrown when an update check is cancelled by the user.
    /// </summary>
    public class CancelUpdateException : Exception
    {
        public CancelUpdateException()
        {
        }
    }

    /// <summary>
    /// Exception that's thrown when a download is cancelled by the user.
    /// </summary>
    public class CancelDownloadException : Exception
    {
        private bool httpNotModified;
        /// <summary>
        /// Whether the subscription was cancelled due to a "304 - Not Modified" HTTP status.
        /// </summary>
        public bool HttpNotModified
        {
            get { return httpNotModified; }
        }

        public CancelDownloadException()
        {
        }
        public CancelDownloadException(bool httpNotModified)
        {
            this.httpNotModified = httpNotModified;
        }
    }
}
