namespace CommonApi
{
    public interface IBackupService
    {
        /// <summary>
        /// Resolves a ForwardLink contentUrl to binary identity
        /// </summary>
        AttachmentIdentity ResolveAttachmentIdentity(string contentUrl);

        /// <summary>
        /// Downloads binary content resolved from ForwardLink
        /// </summary>
        void DownloadAttachmentContentRanged(string downloadUrl, long totalSize, string destinationPath, ref string error, LogGenerator logger = null);

        /// <summary>
        /// Downloads without a known size. Errors are reported through error rather than by
        /// throwing.
        /// </summary>
        void DownloadAttachmentContentToFile(string contentUrl, string destinationPath, ref string error, LogGenerator logger = null);
    }
}
