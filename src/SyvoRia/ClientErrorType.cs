/*
 * Names the kinds of client failure: update, feed update, download, data.
 */
using Microsoft.WindowsMobile.PocketOutlook;

namespace SyvoRia
{
    public enum ClientErrorType { UpdateError, FeedUpdateError, DownloadError, DataError }
}
