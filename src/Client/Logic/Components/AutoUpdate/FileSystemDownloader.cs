using System;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Callbacks for when a download finishes or fails.
    /// </summary>
    public delegate void FileDownloadCompleted(string filePath);

    public delegate void FileDownloadErrored(Exception exception);
}
