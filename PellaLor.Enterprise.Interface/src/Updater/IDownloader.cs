using System;
using System.Xml;

namespace PellaLor.Enterprise.Interface.Updater
{
    /// <summary>
    /// Validating is a separate state, so a finished download is not ready until its check
    /// completes.
    /// </summary>
    public enum JobStatus { Ready, Downloading, Error, Cancelled, Validating };

    /// <summary>
    /// IDownloader provides file downloading functionality
    /// </summary>
    public interface IDownloader:IDisposable
    {
        /// <summary>
        /// Initializes the inner state of instances
        /// </summary>
        /// <param name="config">Initialization data</param>
        void Init(XmlNode config);

        /// <summary>
        /// Synchronously downloads the file
        /// </summary>
        /// <param name="sourceFile">Address of file to download.</param>
        /// <param name="destFile">Path where to save downloaded file</param>
        /// <param name="maxTimeWait">Max time to wait for download completion</param>
        void Download(string sourceFile, string destFile, TimeSpan maxTimeWait);

        /// <summary>
        /// Queues file downloading process.
        /// </summary>
        /// <param name="sourceFile">Addresses of files to download.</param>
        /// <param name="destFile">Paths where to save downloaded files</param>
        /// <returns>ID under which access the job</returns>
        Guid BeginDownload(string[] sourceFile, string[] destFile);

        /// <summary>
        /// Returns job status.
        /// </summary>
        /// <param name="jobId">ID of the job</param>
        /// <returns>Current status of the job</returns>
        JobStatus GetJobStatus(Guid jobId);
    }
}
