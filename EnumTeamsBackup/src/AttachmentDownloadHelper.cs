using System;
using System.Collections.Generic;
using System.IO;
using CommonApi;
using AldeNor;

namespace EnumTeamsBackup
{
    /// <summary>
    /// Downloads each message's attachments once per key into the shared resources folder and
    /// repoints every attachment's ContentUrl at the local file.
    /// </summary>
    public static class AttachmentDownloadHelper
    {
        /// <summary>
        /// The three ref counters are added to, not reset, so callers must pass them in at zero.
        /// relativePrefixToResources is not read here, so links come out as absolute paths.
        /// </summary>
        public static void DownloadAttachmentsForMessages(
            IBackupService service,
            IEnumerable<BackupMessage> messages,
            string resourcesFolder,
            AttachmentManifest manifest,
            string relativePrefixToResources,
            LogGenerator logger,
            ref int totalDownloads,
            ref int totalDedupSkips,
            ref int failedCount)
        {
            try
            {
                foreach (var item in messages)
                {
                    foreach (var attachment in item.Attachments)
                    {
                        try
                        {
                            // Must be null before each download: only a non-empty reason
                            // afterwards marks the attachment as failed.
                            string failureReason = null;

                            // 1. Resolve the stable identity (Key for deduplication, DownloadUrl + Size for downloading).
                            AttachmentIdentity identity = service.ResolveAttachmentIdentity(attachment.ContentUrl);

                            // 2. SECONDARY dedup: if this exact content (same key) was already downloaded in this run,
                            //    reuse the existing local file instead of downloading it again.
                            string finalName = manifest.TryGetSavedFileName(identity.Key);
                            // A key already in the manifest means the file exists locally, so the
                            // download is skipped and only the link is rewritten.
                            if (finalName != null)
                            {
                                totalDedupSkips++;
                            }
                            else
                            {
                                // 3. Reserve a unique local path up front.
                                string localPath = GetUniqueFilePath(resourcesFolder, identity.Name, out finalName);

                                // 4. Ranged download when we have a download URL + size; otherwise the plain path.
                                if (!string.IsNullOrEmpty(identity.DownloadUrl) && identity.Size > 0)
                                {
                                    // Used only when both a download URL and a positive size are
                                    // known; a size of zero or less falls back to the plain
                                    // content-URL download.
                                    service.DownloadAttachmentContentRanged(
                                        identity.DownloadUrl, identity.Size, localPath, ref failureReason, null);
                                }
                                else
                                {
                                    service.DownloadAttachmentContentToFile(attachment.ContentUrl, localPath, ref failureReason, null);
                                }

                                // On failure the manifest is not updated and the ContentUrl keeps
                                // its remote value, so a later run can try the same key again.
                                if (!string.IsNullOrEmpty(failureReason))
                                {
                                    failedCount++;
                                    logger.WriteLog($"[ERROR]:Attachment Failed to Download {attachment.Name} {failureReason} ", 55, "DownloadAttachmentsForMessages");
                                    // Skips the link rewrite below so a failed attachment never
                                    // points at a missing or partial local file.
                                    continue;
                                }

                                // Recorded only after a successful download, so dedup never hands
                                // out a file that was never written.
                                manifest.Record(identity.Key, finalName);
                                totalDownloads++;
                            }

                            // 5. Rewrite the attachment link to a WORKING LOCAL PATH.
                            //    GetFullPath resolves off the actual resources path (never hardcoded) and normalizes
                            //    separators.
                            attachment.ContentUrl = Path.Combine(Path.GetFullPath(resourcesFolder), finalName);
                        }
                        catch (Exception ex)
                        {
                            // Any failure is counted per attachment, and the remaining
                            // attachments and messages still run.
                            failedCount++;
                            logger.WriteLog($"      -> WARNING: failed to resolve/download attachment '{attachment.Name}': {ex.Message}", 70, "DownloadAttachmentsForMessages");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Runs even when the loops stop early, so entries recorded before the stop are
                // still persisted.
                manifest.Save();
            }
        }

        // Reserves a non-colliding local path, so the file and the
        // link we record always agree. The desired name is sanitized first.
        private static string GetUniqueFilePath(string folder, string desiredName, out string finalName)
        {
            // Any failure is thrown as an InvalidOperationException, which the caller counts as a
            // failed attachment.
            try {
                Directory.CreateDirectory(folder);
                string sanitized = SanitizeForPath(desiredName);

                string candidate = Path.Combine(folder, sanitized);
                // The first free name is kept as is; "report.pdf" colliding becomes
                // "report_2.pdf", then "report_3.pdf", and so on.
                if (!File.Exists(candidate))
                {
                    finalName = sanitized;
                    return candidate;
                }

                string extension = Path.GetExtension(sanitized);
                string filenameOnly = Path.GetFileNameWithoutExtension(sanitized);
                // Numbering starts at 2 because the bare name stands for the first copy.
                int count = 2;
                string nextCandidateName;
                string path;
                do
                {
                    nextCandidateName = $"{filenameOnly}_{count}{extension}";
                    path = Path.Combine(folder, nextCandidateName);
                    count++;
                } while (File.Exists(path));

                finalName = nextCandidateName;
                return path;
            }
            catch(Exception ex) {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', so names that differ only in those
        /// characters map to the same name and go through the collision numbering.
        /// </summary>
        private static string SanitizeForPath(string input)
        {
            foreach (var character in Path.GetInvalidFileNameChars())
            {
                input = input.Replace(character, '_');
            }
            return input;
        }
    }
}
