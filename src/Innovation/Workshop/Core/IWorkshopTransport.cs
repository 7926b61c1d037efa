/*
 * Declares the download interface the workshop depends on: one method fetches text such as the
 * index or a pack.json, and one saves a file and returns its size in bytes, with progress
 * reporting available as a separate event interface.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Innovation.Workshop.Core
{
    /// <summary>工坊的下载传输：取文本（索引、pack.json）与下载文件（包）。</summary>
    public interface IWorkshopTransport
    {
        Task<string> GetTextAsync(string url, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>下载到文件，返回落盘字节数。</summary>
        Task<long> DownloadToFileAsync(string url, string destinationPath, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>能上报下载进度的传输（已下载字节数，总字节数；总数未知为 0）。</summary>
    public interface IWorkshopTransportProgress
    {
        event Action<long, long> DownloadProgress;
    }
}
