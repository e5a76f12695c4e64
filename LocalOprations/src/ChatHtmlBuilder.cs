/*
 * Turns backed-up chat data into standalone HTML pages. Two-person chats get a layout of left and
 * right bubbles. Group chats and channel threads share a post layout. Each public builder writes
 * its own stylesheet, a header, a count subheader and an optional tab strip. It then walks the
 * messages in list order, adds a date divider whenever the day changes, and hands each message to
 * a row renderer that pulls in shared helpers for quotes, file cards, tab cards and reaction
 * pills. Class names from RenderMessage must match Styles, and those from RenderChannelMessage
 * must match ChannelStyles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using CommonApi;

namespace LocalOprations
{
    /// <summary>
    /// Holds no mutable state. Every method builds its output in a local StringBuilder, and the
    /// only static data is the read-only SenderColors palette.
    /// </summary>
    public static class ChatHtmlBuilder
    {
        /// <summary>
        /// Builds the two-person layout, with ownerDisplayName deciding which side each bubble sits
        /// on. Messages are rendered in the order given. The divider check only compares against
        /// the last divider's day, so an unsorted list makes a day show up again under a second
        /// divider. messages must be non-null because its Count is read for the subheader.
        /// </summary>
        public static string Build(
            string ownerDisplayName,
            string partnerDisplayName,
            List<BackupMessage> messages,
            List<BackupTab> tabs = null)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>");
            // The charset declaration lets emoji from GetReactionEmoji and non-ASCII names display
            // correctly when the saved file is opened from disk.
            sb.Append("<html><head><meta charset=\"utf-8\">");
            sb.Append("<title>" + Escape(ownerDisplayName) + " &amp; " + Escape(partnerDisplayName) + " - Chat Backup</title>");
            sb.Append(Styles());
            sb.Append("</head><body>");
            sb.Append("<div class=\"page\">");
            sb.Append("<div class=\"header\">" + Escape(ownerDisplayName) + " &amp; " + Escape(partnerDisplayName) + "</div>");
            // The "backed up" stamp comes from the local clock at render time, so rendering the
            // same data twice gives different HTML.
            sb.Append("<div class=\"subheader\">" + messages.Count + " messages &middot; backed up " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm") + "</div>");

            // A null or empty tab list skips the whole strip, so no lone "Tabs" label is written.
            if (tabs != null && tabs.Count > 0)
            {
                sb.Append(BuildTabsSection(tabs));
            }


            // lastDate holds the timestamp of the message that opened the current day, and only
            // its Date part is compared. For example, messages at 09:00 and 17:30 on one day and
            // 08:00 on the next produce two dividers, the second placed before the 08:00 message.
            DateTimeOffset? lastDate = null;
            foreach (var msg in messages)
            {
                if (!lastDate.HasValue || msg.CreatedDateTime.Date != lastDate.Value.Date)
                {
                    sb.Append(BuildDateDivider(msg.CreatedDateTime));
                    lastDate = msg.CreatedDateTime;
                }
                RenderMessage(sb, msg, ownerDisplayName);
            }

            sb.Append("</div>");
            sb.Append(ReactionScript());
            sb.Append("</body></html>");
            return sb.ToString();
        }


        /// <summary>
        /// Builds a group chat page in the post layout, treating each message as a top-level row
        /// rather than a thread. When the same sender posts several messages in a row, only the
        /// first shows the avatar, name and time header.
        /// </summary>
        public static string BuildGroupChat(string chatName, List<BackupMessage> messages, List<BackupTab> tabs = null)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>");
            sb.Append("<html><head><meta charset=\"utf-8\">");
            sb.Append("<title>" + Escape(chatName) + " - Group Chat Backup</title>");
            // Group chats use ChannelStyles rather than Styles because their rows come from
            // RenderChannelMessage, not the bubble renderer.
            sb.Append(ChannelStyles());
            sb.Append("</head><body>");
            sb.Append("<div class=\"page\">");
            sb.Append("<div class=\"header\">" + Escape(chatName) + "</div>");
            sb.Append("<div class=\"subheader\">" + messages.Count + " messages &middot; backed up " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm") + "</div>");

            if (tabs != null && tabs.Count > 0)
            {
                sb.Append(BuildTabsSection(tabs));
            }


            DateTimeOffset? lastDate = null;
            // prevSender tracks the previous row's sender for grouping. It resets to null at each
            // date divider, so the first message of a new day always shows its header, even when
            // the same person spoke last.
            string prevSender = null;
            foreach (var msg in messages)
            {
                if (!lastDate.HasValue || msg.CreatedDateTime.Date != lastDate.Value.Date)
                {
                    sb.Append(BuildDateDivider(msg.CreatedDateTime));
                    prevSender = null;
                    lastDate = msg.CreatedDateTime;
                }
                // System messages never collapse. Because prevSender becomes "System" after one,
                // the next real message always gets a full header. For example, A, A, System, A
                // shows headers on the first and fourth rows only, with the second grouped. Names
                // are compared exactly, including case.
                bool collapseHeader = msg.SenderDisplayName != "System"
                                      && msg.SenderDisplayName == prevSender;
                RenderChannelMessage(sb, msg, isReply: false, collapseHeader: collapseHeader);
                prevSender = msg.SenderDisplayName;
            }

            sb.Append("</div>");
            sb.Append(ReactionScript());
            sb.Append("</body></html>");
            return sb.ToString();
        }


        /// <summary>
        /// Builds a channel page where each thread becomes a card holding its root post and then an
        /// indented reply list. Dividers are placed by the root post's date only, so replies from
        /// later days stay inside their thread's card with no divider.
        /// </summary>
        public static string BuildChannel(
            string teamName,
            string channelName,
            List<ChannelThread> threads,
            List<BackupTab> tabs = null)
        {
            var sb = new StringBuilder();
            // Counts each root post plus its replies. For example, three threads with 0, 2 and 5
            // replies give 3 + 7 = 10 total messages. Every thread must have a non-null Replies
            // list.
            int totalMessages = threads.Sum(t => 1 + t.Replies.Count);

            sb.Append("<!DOCTYPE html>");
            sb.Append("<html><head><meta charset=\"utf-8\">");
            sb.Append("<title>" + Escape(teamName) + " / " + Escape(channelName) + " - Channel Backup</title>");
            sb.Append(ChannelStyles());
            sb.Append("</head><body>");
            sb.Append("<div class=\"page\">");
            sb.Append("<div class=\"header\">" + Escape(teamName) + " / " + Escape(channelName) + "</div>");
            sb.Append("<div class=\"subheader\">" + threads.Count + " thread(s), " + totalMessages + " total messages &middot; backed up " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm") + "</div>");

            if (tabs != null && tabs.Count > 0)
            {
                sb.Append(BuildTabsSection(tabs));
            }


            DateTimeOffset? lastDate = null;
            foreach (var thread in threads)
            {
                // Only the root post's day is tested. A thread started on the same day as the
                // previous one shares its divider.
                var postDate = thread.RootMessage.CreatedDateTime.Date;
                if (!lastDate.HasValue || postDate != lastDate.Value.Date)
                {
                    sb.Append(BuildDateDivider(thread.RootMessage.CreatedDateTime));
                    lastDate = thread.RootMessage.CreatedDateTime;
                }


                // The post-card opened here is closed only after the reply block. Reply markup
                // must be appended between these two points to sit inside the card.
                sb.Append("<div class=\"post-card\">");
                RenderChannelMessage(sb, thread.RootMessage, isReply: false, collapseHeader: false);

                // The separator, arrow and reply container are written only when at least one
                // reply exists. The label switches between singular and plural, for example "1
                // reply" against "4 replies".
                if (thread.Replies.Count > 0)
                {
                    string replyWord = thread.Replies.Count == 1 ? "reply" : "replies";
                    sb.Append("<div class=\"reply-separator\">");
                    sb.Append("<span class=\"reply-arrow\">&#8627;</span>");
                    sb.Append("<span class=\"reply-count\">" + thread.Replies.Count + " " + replyWord + "</span>");
                    sb.Append("<div class=\"reply-line\"></div>");
                    sb.Append("</div>");
                    sb.Append("<div class=\"reply-thread\">");

                    // Grouping restarts for every thread, and the root post is not counted. The
                    // first reply therefore always shows its header, even when the root's author
                    // wrote it.
                    string prevReplySender = null;
                    foreach (var reply in thread.Replies)
                    {
                        bool collapse = reply.SenderDisplayName != "System" && reply.SenderDisplayName == prevReplySender;
                        RenderChannelMessage(sb, reply, isReply: true, collapseHeader: collapse);
                        prevReplySender = reply.SenderDisplayName;
                    }

                    sb.Append("</div>");
                }

                sb.Append("</div>");
            }

            sb.Append("</div>");
            sb.Append(ReactionScript());
            sb.Append("</body></html>");
            return sb.ToString();
        }


        /// <summary>
        /// Writes one post-layout row for group chats and channels. isReply adds the smaller reply
        /// variants of the row, avatar and system classes. collapseHeader swaps the avatar for an
        /// invisible spacer, drops the name and time line, and moves the time below the body. The
        /// body parts come in a fixed order: subject, quote, content, attachments, tab card,
        /// reactions, then the grouped time.
        /// </summary>
        private static void RenderChannelMessage(StringBuilder sb, BackupMessage msg, bool isReply, bool collapseHeader)
        {
            // A sender named exactly "System" becomes a plain text line with no avatar,
            // attachments or reactions, and rendering stops here. The line is centred for
            // top-level rows and left-indented for replies.
            if (msg.SenderDisplayName == "System")
            {
                sb.Append("<div class=\"channel-system-row" + (isReply ? " reply" : "") + "\">"
                          + Escape(msg.Content) + "</div>");
                return;
            }

            string rowClasses = "post-row" + (isReply ? " reply" : "") + (collapseHeader ? " grouped" : "");
            string avatarClasses = "post-avatar" + (isReply ? " reply" : "");

            sb.Append("<div class=\"" + rowClasses + "\">");
            // The spacer has the same size as the avatar, so a grouped row's body lines up with
            // the row above that carries the real avatar.
            if (collapseHeader)
            {
                sb.Append("<div class=\"" + avatarClasses + " spacer\"></div>");
            }
            else
            {
                // Avatar colours come from the name hash, so one display name gets the same
                // colours on every row and in reaction popovers.
                var color = GetSenderColor(msg.SenderDisplayName);
                string initials = GetInitials(msg.SenderDisplayName);
                sb.Append("<div class=\"" + avatarClasses + "\" style=\"background:" + color.Background + ";color:" + color.Text + "\">"
                          + Escape(initials) + "</div>");
            }
            sb.Append("<div class=\"post-body\">");
            if (!collapseHeader)
            {
                sb.Append("<div class=\"post-meta\">");
                sb.Append("<span class=\"post-sender\">" + Escape(msg.SenderDisplayName) + "</span>");
                sb.Append("<span class=\"post-time\">" + msg.CreatedDateTime.ToString("yyyy-MM-dd HH:mm") + "</span>");
                sb.Append("</div>");
            }

            // A subject is shown only when it has non-whitespace text. The two-person renderer has
            // no subject slot at all.
            if (!string.IsNullOrWhiteSpace(msg.Subject))
            {
                sb.Append("<div class=\"post-subject\">" + Escape(msg.Subject) + "</div>");
            }


            if (msg.QuotedReply != null)
            {
                sb.Append(BuildQuoteBox(msg.QuotedReply));
            }

            if (!string.IsNullOrWhiteSpace(msg.Content))
            {
                sb.Append("<div class=\"post-content\">" + msg.Content + "</div>");
            }

            // Attachments is enumerated without a null check, so each message needs a list,
            // possibly empty.
            foreach (var attachment in msg.Attachments)
            {
                sb.Append(BuildFileCard(attachment));
            }

            if (msg.TabReference != null)
            {
                sb.Append(BuildTabReferenceCard(msg.TabReference));
            }

            // A null or empty reaction list skips the reaction row.
            if (msg.Reactions != null && msg.Reactions.Count > 0)
            {
                sb.Append(BuildReactionPills(msg.Reactions));
            }

            // Grouped rows have no meta line, so their time goes below the body instead, and every
            // row still shows when it was sent.
            if (collapseHeader)
            {
                sb.Append("<div class=\"post-time-grouped\">" + msg.CreatedDateTime.ToString("yyyy-MM-dd HH:mm") + "</div>");
            }

            sb.Append("</div>");
            sb.Append("</div>");
        }

        /// <summary>
        /// Picks a palette entry by summing the name's UTF-16 code units and taking the remainder
        /// by the palette length. For example, "Al" sums to 65 + 108 = 173, and 173 % 7 = 5, which
        /// selects the sixth entry. Null or empty names get the first entry. Names made of the same
        /// characters in any order share a colour.
        /// </summary>
        private static SenderColor GetSenderColor(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return SenderColors[0];
            int hash = 0;
            foreach (char c in displayName) hash += c;
            int index = Math.Abs(hash) % SenderColors.Length;
            return SenderColors[index];
        }


        /// <summary>
        /// Shows only the short weekday, short month and day number, with no year, so dividers from
        /// different years can read alike. The names follow the current culture, which is why the
        /// text is escaped.
        /// </summary>
        private static string BuildDateDivider(DateTimeOffset date)
        {
            return "<div class=\"date-divider\"><div class=\"date-divider-line\"></div>"
                   + "<span class=\"date-divider-text\">" + Escape(date.ToString("ddd, MMM d")) + "</span>"
                   + "<div class=\"date-divider-line\"></div></div>";
        }

        /// <summary>
        /// Writes one bubble row for the two-person layout. The owner's rows get "owner" classes,
        /// which the stylesheet reverses and colours dark. Everyone else gets "partner". Unlike the
        /// post layout, every row repeats the avatar, name and timestamp, and avatar colours come
        /// from CSS rather than the name hash.
        /// </summary>
        private static void RenderMessage(StringBuilder sb, BackupMessage msg, string ownerDisplayName)
        {
            if (msg.SenderDisplayName == "System")
            {
                sb.Append("<div class=\"system-row\">" + Escape(msg.Content) + "</div>");
                return;
            }

            // A sender name that differs from ownerDisplayName only in letter case still counts as
            // the owner.
            bool isOwner = string.Equals(msg.SenderDisplayName, ownerDisplayName, StringComparison.OrdinalIgnoreCase);
            string rowClass = isOwner ? "row owner" : "row partner";
            string bubbleClass = isOwner ? "bubble owner" : "bubble partner";
            string avatarClass = isOwner ? "avatar owner" : "avatar partner";

            // Initials are computed for every sender, the owner included, and shown in the avatar
            // circle.
            string initials = GetInitials(msg.SenderDisplayName);

            sb.Append("<div class=\"" + rowClass + "\">");
            sb.Append("<div class=\"" + avatarClass + "\">" + Escape(initials) + "</div>");
            sb.Append("<div class=\"col\">");
            sb.Append("<div class=\"sender-name\">" + Escape(msg.SenderDisplayName) + "</div>");
            sb.Append("<div class=\"" + bubbleClass + "\">");


            // The quote box goes inside the bubble ahead of the content, so it picks up the
            // bubble's owner or partner quote styling.
            if (msg.QuotedReply != null)
            {
                sb.Append(BuildQuoteBox(msg.QuotedReply));
            }

            if (!string.IsNullOrWhiteSpace(msg.Content))
            {
                sb.Append(msg.Content);
            }

            // Attachments, the tab card and reactions follow the content inside the bubble, in the
            // same order as the post layout.
            foreach (var attachment in msg.Attachments) sb.Append(BuildFileCard(attachment));
            if (msg.TabReference != null) sb.Append(BuildTabReferenceCard(msg.TabReference));
            if (msg.Reactions != null && msg.Reactions.Count > 0)
            {
                sb.Append(BuildReactionPills(msg.Reactions));
            }

            sb.Append("</div>");
            // The timestamp sits outside the bubble but inside the column, so it lines up under
            // the bubble on the same side.
            sb.Append("<div class=\"timestamp\">" + msg.CreatedDateTime.ToString("yyyy-MM-dd HH:mm") + "</div>");
            sb.Append("</div>");
            sb.Append("</div>");
        }

        /// <summary>
        /// Groups reactions by their type string, keeping groups in order of first appearance. Each
        /// group becomes a pill whose count is the number of reactions in it. Grouping is
        /// case-sensitive, so "like" and "Like" become two pills with the same emoji. A name that
        /// appears twice in a group is listed and counted twice.
        /// </summary>
        private static string BuildReactionPills(List<BackupReaction> reactions)
        {
            var groups = reactions
                .GroupBy(r => r.ReactionType)
                .Select(g => new
                {
                    Type = g.Key,
                    Names = g.Select(r => r.UserDisplayName).ToList()
                });

            var sb = new StringBuilder();
            sb.Append("<div class=\"reaction-row\">");
            foreach (var group in groups)
            {
                string emoji = GetReactionEmoji(group.Type);
                string label = GetReactionLabel(group.Type);
                // A details/summary pair gives a click-to-open popover without any script.
                // ReactionScript only closes the other open pills.
                sb.Append("<details class=\"reaction-pill\">");
                sb.Append("<summary>");
                sb.Append(emoji);
                sb.Append("<span class=\"reaction-count\">" + group.Names.Count + "</span>");
                sb.Append("</summary>");
                sb.Append("<div class=\"reaction-popover\">");
                sb.Append("<div class=\"reaction-popover-title\">" + Escape(label) + "</div>");
                foreach (string name in group.Names)
                {
                    // Each reactor in the popover gets a hash-coloured avatar, matching the
                    // colours that name has on post-layout rows.
                    var color = GetSenderColor(name);
                    string initials = GetInitials(name);
                    sb.Append("<div class=\"reaction-popover-row\">");
                    sb.Append("<span class=\"reaction-avatar\" style=\"background:" + color.Background + ";color:" + color.Text + "\">"
                              + Escape(initials) + "</span>");
                    sb.Append("<span class=\"reaction-popover-name\">" + Escape(name) + "</span>");
                    sb.Append("<span>" + emoji + "</span>");
                    sb.Append("</div>");
                }
                sb.Append("</div>");
                sb.Append("</details>");
            }
            sb.Append("</div>");
            return sb.ToString();
        }


        /// <summary>
        /// Maps the known type names to emoji, ignoring case. Null and empty both reach the "" case
        /// and show a star. Any other type string is shown in the pill as given.
        /// </summary>
        private static string GetReactionEmoji(string reactionType)
        {
            switch ((reactionType ?? "").ToLowerInvariant())
            {
                case "like": return "\U0001F44D";
                case "heart": return "\u2764\uFE0F";
                case "laugh": return "\U0001F606";
                case "surprised": return "\U0001F62E";
                case "sad": return "\U0001F622";
                case "angry": return "\U0001F620";
                case "": return "\u2B50";
                default: return reactionType;
            }
        }

        /// <summary>
        /// Uses the same keys as GetReactionEmoji. Unknown types get their first character
        /// upper-cased, so "celebrate" becomes "Celebrate". Null or empty types fall through the
        /// default branch to "Reaction".
        /// </summary>
        private static string GetReactionLabel(string reactionType)
        {
            switch ((reactionType ?? "").ToLowerInvariant())
            {
                case "like": return "Like";
                case "heart": return "Heart";
                case "laugh": return "Laugh";
                case "surprised": return "Surprised";
                case "sad": return "Sad";
                case "angry": return "Angry";
                default:
                    if (string.IsNullOrEmpty(reactionType)) return "Reaction";
                    return System.Char.ToUpperInvariant(reactionType[0]) + reactionType.Substring(1);
            }
        }


        /// <summary>
        /// The listener sits on document in the capture phase because the toggle event of a details
        /// element does not bubble. When any reaction pill opens, every other open pill is closed,
        /// so at most one popover shows. Closing a pill also fires toggle, but the open check
        /// ignores it.
        /// </summary>
        private static string ReactionScript()
        {
            return @"
<script>
document.addEventListener('toggle', function (e) {
  if (!e.target.classList.contains('reaction-pill') || !e.target.open) return;
  document.querySelectorAll('details.reaction-pill[open]').forEach(function (d) {
    if (d !== e.target) d.open = false;
  });
}, true);
</script>
";
        }

        /// <summary>
        /// Renders a tab mentioned inside a message. It becomes a link card when WebUrl is set and
        /// a plain card otherwise. The icon shows the upper-cased first character of TabName, or
        /// "T" when the name is empty. A null name renders as an empty label.
        /// </summary>
        private static string BuildTabReferenceCard(BackupTabReference tabRef)
        {
            string initials = !string.IsNullOrEmpty(tabRef.TabName)
                ? tabRef.TabName.Substring(0, 1).ToUpperInvariant() : "T";

            bool hasUrl = !string.IsNullOrEmpty(tabRef.WebUrl);
            var sb = new StringBuilder();
            sb.Append(hasUrl
                ? "<a class=\"tab-card\" href=\"" + Escape(tabRef.WebUrl) + "\" target=\"_blank\">"
                : "<div class=\"tab-card\">");
            sb.Append("<div class=\"tab-icon\">" + Escape(initials) + "</div>");
            sb.Append("<span class=\"tab-name\">" + Escape(tabRef.TabName) + "</span>");
            sb.Append(hasUrl ? "</a>" : "</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the page-level tab strip. Each tab links to WebUrl and falls back to WebsiteUrl.
        /// When both are empty, it becomes a card that cannot be clicked.
        /// </summary>
        private static string BuildTabsSection(List<BackupTab> tabs)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"tabs-section\">");
            sb.Append("<div class=\"tabs-label\">Tabs</div>");
            sb.Append("<div class=\"tabs-row\">");

            foreach (var tab in tabs)
            {
                // A non-empty WebUrl always wins, even when WebsiteUrl is also set.
                string url = !string.IsNullOrEmpty(tab.WebUrl) ? tab.WebUrl : tab.WebsiteUrl;
                string initials = !string.IsNullOrEmpty(tab.DisplayName)
                    ? tab.DisplayName.Substring(0, 1).ToUpperInvariant()
                    : "T";

                // Both branches write the same icon and name. Only the wrapping element changes: a
                // div with no link, or an anchor opening in a new tab.
                if (string.IsNullOrEmpty(url))
                {
                    sb.Append("<div class=\"tab-card\">");
                    sb.Append("<div class=\"tab-icon\">" + Escape(initials) + "</div>");
                    // The "Tab" default applies only when DisplayName is null. An empty name gives
                    // an empty label next to a "T" icon.
                    sb.Append("<span class=\"tab-name\">" + Escape(tab.DisplayName ?? "Tab") + "</span>");
                    sb.Append("</div>");
                }
                else
                {
                    sb.Append("<a class=\"tab-card\" href=\"" + Escape(url) + "\" target=\"_blank\">");
                    sb.Append("<div class=\"tab-icon\">" + Escape(initials) + "</div>");
                    sb.Append("<span class=\"tab-name\">" + Escape(tab.DisplayName ?? "Tab") + "</span>");
                    sb.Append("</a>");
                }
            }

            sb.Append("</div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Shows the quoted sender and preview text, both escaped. The stylesheet cuts the preview
        /// to one line with an ellipsis.
        /// </summary>
        private static string BuildQuoteBox(QuotedReply quote)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"quote-box\">");
            sb.Append("<div class=\"quote-sender\">" + Escape(quote.SenderDisplayName) + "</div>");
            sb.Append("<div class=\"quote-text\">" + Escape(quote.PreviewText) + "</div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders an attachment as a link that opens ContentUrl in a new tab, with a coloured
        /// glyph and type label chosen by extension. The glyph and colours are fixed strings from
        /// GetFileTypeStyle, so only the name, URL and label go through Escape.
        /// </summary>
        private static string BuildFileCard(BackupAttachment attachment)
        {
            var style = GetFileTypeStyle(attachment.Name);
            var sb = new StringBuilder();
            sb.Append("<a class=\"file-card\" href=\"" + Escape(attachment.ContentUrl) + "\" target=\"_blank\">");
            sb.Append("<div class=\"file-icon\" style=\"background:" + style.BackgroundColor + ";color:" + style.IconColor + "\">"
                      + style.Glyph + "</div>");
            sb.Append("<div class=\"file-info\">");
            sb.Append("<div class=\"file-name\">" + Escape(attachment.Name) + "</div>");
            sb.Append("<div class=\"file-type\">" + Escape(style.TypeLabel) + "</div>");
            sb.Append("</div>");
            sb.Append("</a>");
            return sb.ToString();
        }

        /// <summary>
        /// The extension is the text after the last dot, lower-cased. A name with no dot, or a dot
        /// in the last position, gives an empty extension. For example, "Q3.final.PDF" gives "pdf",
        /// "notes." gives "File", and ".env" gives "ENV file".
        /// </summary>
        private static FileTypeStyle GetFileTypeStyle(string fileName)
        {
            string ext = "";
            int dot = fileName.LastIndexOf('.');
            if (dot >= 0 && dot < fileName.Length - 1)
            {
                ext = fileName.Substring(dot + 1).ToLowerInvariant();
            }

            switch (ext)
            {
                case "docx":
                case "doc":
                    return new FileTypeStyle("W", "#E6F1FB", "#185FA5", "Word document");
                case "xlsx":
                case "xls":
                    return new FileTypeStyle("X", "#EAF3DE", "#3B6D11", "Excel workbook");
                case "pptx":
                case "ppt":
                    return new FileTypeStyle("P", "#FAEEDA", "#854F0B", "PowerPoint presentation");
                // PowerPoint and PDF share the "P" glyph and are told apart only by colour and
                // label.
                case "pdf":
                    return new FileTypeStyle("P", "#FCEBEB", "#A32D2D", "PDF document");
                case "zip":
                case "rar":
                case "7z":
                    return new FileTypeStyle("Z", "#F1EFE8", "#5F5E5A", "Compressed file");
                case "jpeg":
                case "png":
                case "jpg":
                case "gif":
                    return new FileTypeStyle("I", "#EEEDFE", "#534AB7", "Image");
                case "txt":
                case "md":
                    return new FileTypeStyle("T", "#F1EFE8", "#5F5E5A", "Text file");
                default:
                    return new FileTypeStyle("F", "#F1EFE8", "#5F5E5A", ext.Length > 0 ? ext.ToUpperInvariant() + " file" : "File");
            }
        }


        /// <summary>
        /// Holds the glyph, icon background, icon foreground and type label for one file-card icon,
        /// set once in the constructor. The values go straight into the style attribute and icon
        /// text.
        /// </summary>
        private class FileTypeStyle
        {
            public string Glyph { get; }
            public string BackgroundColor { get; }
            public string IconColor { get; }
            public string TypeLabel { get; }

            public FileTypeStyle(string glyph, string backgroundColor, string iconColor, string typeLabel)
            {
                Glyph = glyph;
                BackgroundColor = backgroundColor;
                IconColor = iconColor;
                TypeLabel = typeLabel;
            }
        }

        /// <summary>
        /// Splits on spaces only and drops empty parts. Two or more words give the first letters of
        /// the first two words, so "Team Alpha Ops" gives "TA". A single word of two or more
        /// characters gives its first two characters, so "Cher" gives "CH". A single character
        /// gives itself upper-cased, and null or whitespace gives "?". Tabs and other separators
        /// stay inside words.
        /// </summary>
        private static string GetInitials(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "?";
            var parts = displayName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) return (parts[0][0].ToString() + parts[1][0]).ToUpperInvariant();
            if (parts.Length == 1 && parts[0].Length >= 2) return parts[0].Substring(0, 2).ToUpperInvariant();
            if (parts.Length == 1) return parts[0].Substring(0, 1).ToUpperInvariant();
            return "?";
        }

        /// <summary>
        /// HTML-encodes text and turns null into an empty string. Characters such as &lt;, &gt;,
        /// &amp; and quotes are encoded, so a value fits inside element text and inside
        /// double-quoted attributes without ending them early.
        /// </summary>
        private static string Escape(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        /// <summary>
        /// Styles the two-person bubble layout. Rules under .bubble style markup inside message
        /// content, such as pre, code, codeblock, blockquote and tables. The dark owner bubble gets
        /// lighter variants of these rules. Quotes inside the verbatim string are doubled.
        /// </summary>
        private static string Styles()
        {
            return @"
<style>
body { font-family: -apple-system, Segoe UI, Arial, sans-serif; background: #f3f2f1; margin: 0; }
.page { max-width: 680px; margin: 0 auto; padding: 24px; }
.header { font-size: 18px; font-weight: 600; margin-bottom: 4px; color: #242424; }
.subheader { font-size: 13px; color: #616161; margin-bottom: 24px; }
.tabs-section { margin-bottom: 20px; }
.tabs-label { font-size: 12px; font-weight: 600; color: #8a8886; margin-bottom: 8px; text-transform: uppercase; letter-spacing: 0.03em; }
.tabs-row { display: flex; flex-wrap: wrap; gap: 8px; }
.tab-card { display: flex; align-items: center; gap: 8px; background: #ffffff; border: 1px solid #e1dfdd; border-radius: 8px; padding: 8px 12px; text-decoration: none; }
.tab-icon { width: 24px; height: 24px; border-radius: 4px; background: #E6F1FB; color: #185FA5; display: flex; align-items: center; justify-content: center; font-size: 12px; font-weight: 700; flex-shrink: 0; }
.tab-name { font-size: 13px; font-weight: 500; color: #242424; white-space: nowrap; }
.system-row { text-align: center; font-size: 12px; color: #8a8886; margin: 12px 0; }
.row { display: flex; align-items: flex-end; gap: 8px; margin-bottom: 16px; }
.row.owner { flex-direction: row-reverse; }
.avatar { width: 28px; height: 28px; border-radius: 50%; display: flex; align-items: center; justify-content: center; font-size: 12px; font-weight: 600; flex-shrink: 0; }
.avatar.partner { background: #e6f1fb; color: #185fa5; }
.avatar.owner { background: #242424; color: #ffffff; }
.col { max-width: 68%; display: flex; flex-direction: column; }
.row.owner .col { align-items: flex-end; }
.sender-name { font-size: 12px; color: #616161; margin-bottom: 2px; }
.bubble { border-radius: 12px; padding: 8px 12px; font-size: 14px; line-height: 1.4; }
.bubble.partner { background: #ffffff; border: 1px solid #e1dfdd; border-radius: 12px 12px 12px 2px; color: #242424; }
.bubble.owner { background: #185fa5; border-radius: 12px 12px 2px 12px; color: #ffffff; }
.bubble.owner a { color: #d6e8fb; }
.timestamp { font-size: 11px; color: #a19f9d; margin-top: 2px; }
.file-card { display: flex; align-items: center; gap: 10px; background: rgba(255,255,255,0.9); border-radius: 8px; padding: 10px; margin-top: 6px; text-decoration: none; }
.bubble.partner .file-card { background: #f5f5f5; }
.file-icon { width: 36px; height: 36px; border-radius: 6px; display: flex; align-items: center; justify-content: center; font-weight: 700; font-size: 14px; flex-shrink: 0; }
.file-info { min-width: 0; }
.file-name { font-size: 13px; font-weight: 600; color: #242424; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; max-width: 180px; }
.file-type { font-size: 11px; color: #8a8886; }
.quote-box { border-left: 3px solid #c7c7c7; padding: 4px 8px; margin-bottom: 6px; background: rgba(0,0,0,0.04); border-radius: 0 6px 6px 0; }
.bubble.owner .quote-box { border-left-color: #a9cdea; background: rgba(255,255,255,0.15); }
.quote-sender { font-size: 12px; font-weight: 600; opacity: 0.85; }
.quote-text { font-size: 12px; opacity: 0.75; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; max-width: 320px; }
.deleted-message { font-style: italic; color: #a19f9d; }
.bubble pre { background: rgba(0,0,0,0.05); border: 1px solid rgba(0,0,0,0.08); border-radius: 6px; padding: 10px 12px; overflow-x: auto; margin: 6px 0; font-family: Consolas, ""Courier New"", monospace; font-size: 13px; line-height: 1.4; }
.bubble code { font-family: Consolas, ""Courier New"", monospace; font-size: 0.9em; background: rgba(0,0,0,0.06); padding: 1px 5px; border-radius: 3px; }
.bubble pre code { background: none; padding: 0; }
.bubble.owner pre { background: rgba(255,255,255,0.15); border-color: rgba(255,255,255,0.3); }
.bubble.owner code { background: rgba(255,255,255,0.2); }
.bubble codeblock { display: block; background: rgba(0,0,0,0.05); border: 1px solid rgba(0,0,0,0.08); border-radius: 6px; padding: 10px 12px; overflow-x: auto; margin: 6px 0; font-family: Consolas, ""Courier New"", monospace; font-size: 13px; line-height: 1.5; white-space: pre-wrap; }
.bubble codeblock code { background: none; padding: 0; display: block; }
.emoji-only { font-size: 40px; line-height: 1.2; display: inline-block; }
.bubble.owner codeblock { background: rgba(255,255,255,0.15); border-color: rgba(255,255,255,0.3); }
.bubble blockquote { border-left: 3px solid #c7c7c7; margin: 6px 0; padding: 2px 12px; color: #616161; font-style: italic; }
.bubble blockquote p { margin: 4px 0; }
.bubble.owner blockquote { border-left-color: rgba(255,255,255,0.4); color: rgba(255,255,255,0.85); }
.bubble table { display: block; overflow-x: auto; max-width: 100%; border-collapse: collapse; margin: 8px 0; font-size: 13px; }
.bubble table td, .bubble table th { border: 1px solid #e1dfdd; padding: 6px 10px; text-align: left; vertical-align: top; }
.bubble table th { background: rgba(0,0,0,0.04); font-weight: 600; }
.bubble table p { margin: 0; }
.bubble.owner table td, .bubble.owner table th { border-color: rgba(255,255,255,0.3); }
.bubble.owner table th { background: rgba(255,255,255,0.15); }
.date-divider { display: flex; align-items: center; gap: 10px; margin: 20px 0 16px; }
.date-divider-line { flex: 1; height: 1px; background: #e1dfdd; }
.date-divider-text { font-size: 12px; color: #a19f9d; white-space: nowrap; }
.reaction-row { display: flex; flex-wrap: wrap; gap: 4px; margin-top: 6px; position: relative; }
.reaction-pill { position: relative; }
.reaction-pill summary { display: inline-flex; align-items: center; gap: 3px; background: rgba(0,0,0,0.06); border-radius: 10px; padding: 2px 7px; font-size: 12px; cursor: pointer; list-style: none; }
.reaction-pill summary::-webkit-details-marker { display: none; }
.bubble.owner .reaction-pill summary { background: rgba(255,255,255,0.2); }
.reaction-count { font-size: 11px; font-weight: 600; opacity: 0.8; }
.reaction-popover { position: absolute; top: calc(100% + 4px); left: 0; background: #ffffff; border: 1px solid #e1dfdd; border-radius: 10px; box-shadow: 0 4px 12px rgba(0,0,0,0.12); padding: 10px 12px; min-width: 170px; z-index: 5; }
.reaction-popover-title { font-size: 12px; font-weight: 600; color: #8a8886; margin-bottom: 8px; }
.reaction-popover-row { display: flex; align-items: center; gap: 8px; margin-bottom: 6px; }
.reaction-popover-row:last-child { margin-bottom: 0; }
.reaction-avatar { width: 22px; height: 22px; border-radius: 50%; display: flex; align-items: center; justify-content: center; font-size: 10px; font-weight: 600; flex-shrink: 0; }
.reaction-popover-name { font-size: 13px; color: #242424; flex: 1; }
</style>
";
        }


        /// <summary>
        /// Styles the post layout used by group chats and channels. The same content rules are
        /// scoped under .post-content instead of .bubble, and reply classes shrink avatars and
        /// text. If a shared helper changes a class name, both this sheet and Styles need the
        /// change.
        /// </summary>
        private static string ChannelStyles()
        {
            return @"
<style>
body { font-family: -apple-system, Segoe UI, Arial, sans-serif; background: #f3f2f1; margin: 0; }
.page { max-width: 680px; margin: 0 auto; padding: 24px; }
.header { font-size: 18px; font-weight: 600; margin-bottom: 4px; color: #242424; }
.subheader { font-size: 13px; color: #616161; margin-bottom: 24px; }
.tabs-section { margin-bottom: 20px; }
.tabs-label { font-size: 12px; font-weight: 600; color: #8a8886; margin-bottom: 8px; text-transform: uppercase; letter-spacing: 0.03em; }
.tabs-row { display: flex; flex-wrap: wrap; gap: 8px; }
.tab-card { display: flex; align-items: center; gap: 8px; background: #ffffff; border: 1px solid #e1dfdd; border-radius: 8px; padding: 8px 12px; text-decoration: none; }
.tab-icon { width: 24px; height: 24px; border-radius: 4px; background: #E6F1FB; color: #185FA5; display: flex; align-items: center; justify-content: center; font-size: 12px; font-weight: 700; flex-shrink: 0; }
.tab-name { font-size: 13px; font-weight: 500; color: #242424; white-space: nowrap; }
.post-card { background: #ffffff; border: 1px solid #e1dfdd; border-radius: 8px; padding: 16px; margin-bottom: 16px; }
.channel-system-row { text-align: center; font-size: 12px; color: #8a8886; margin: 8px 0; }
.channel-system-row.reply { text-align: left; margin-left: 42px; }
.post-row { display: flex; gap: 10px; }
.post-row.reply { margin-bottom: 0; }
.post-row.grouped { margin-top: -6px; }
.post-avatar { width: 32px; height: 32px; border-radius: 50%; display: flex; align-items: center; justify-content: center; font-size: 13px; font-weight: 600; flex-shrink: 0; }
.post-avatar.reply { width: 26px; height: 26px; font-size: 11px; }
.post-avatar.spacer { visibility: hidden; }
.post-time-grouped { font-size: 11px; color: #a19f9d; margin-top: 2px; }
.date-divider { display: flex; align-items: center; gap: 10px; margin: 20px 0 16px; }
.date-divider-line { flex: 1; height: 1px; background: #e1dfdd; }
.date-divider-text { font-size: 12px; color: #a19f9d; white-space: nowrap; }
.post-body { flex: 1; min-width: 0; }
.post-meta { display: flex; align-items: baseline; gap: 8px; }
.post-sender { font-size: 14px; font-weight: 600; color: #242424; }
.post-row.reply .post-sender { font-size: 13px; }
.post-time { font-size: 12px; color: #a19f9d; }
.post-row.reply .post-time { font-size: 11px; }
.post-content { font-size: 14px; color: #242424; line-height: 1.5; margin-top: 4px; }
.post-subject { font-size: 15px; font-weight: 700; color: #242424; margin-top: 4px; }
.post-row.reply .post-content { font-size: 13px; }
.reply-separator { display: flex; align-items: center; gap: 8px; margin: 14px 0 10px 42px; }
.reply-arrow { font-size: 14px; color: #a19f9d; }
.reply-count { font-size: 12px; font-weight: 600; color: #185fa5; white-space: nowrap; }
.reply-line { flex: 1; height: 1px; background: #e1dfdd; }
.reply-thread { margin-left: 42px; border-left: 2px solid #e1dfdd; padding-left: 14px; display: flex; flex-direction: column; gap: 14px; }
.file-card { display: flex; align-items: center; gap: 10px; background: #f5f5f5; border-radius: 8px; padding: 10px; margin-top: 6px; text-decoration: none; }
.file-icon { width: 36px; height: 36px; border-radius: 6px; display: flex; align-items: center; justify-content: center; font-weight: 700; font-size: 14px; flex-shrink: 0; }
.file-info { min-width: 0; }
.file-name { font-size: 13px; font-weight: 600; color: #242424; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; max-width: 180px; }
.file-type { font-size: 11px; color: #8a8886; }
.quote-box { border-left: 3px solid #c7c7c7; padding: 4px 8px; margin: 4px 0 6px; background: rgba(0,0,0,0.03); border-radius: 0 6px 6px 0; }
.quote-sender { font-size: 12px; font-weight: 600; opacity: 0.85; }
.quote-text { font-size: 12px; opacity: 0.7; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; max-width: 320px; }
.deleted-message { font-style: italic; color: #a19f9d; }
.post-content pre { background: #f3f2f1; border: 1px solid #e1dfdd; border-radius: 6px; padding: 10px 12px; overflow-x: auto; margin: 6px 0; font-family: Consolas, ""Courier New"", monospace; font-size: 13px; line-height: 1.4; }
.post-content code { font-family: Consolas, ""Courier New"", monospace; font-size: 0.9em; background: #f3f2f1; padding: 1px 5px; border-radius: 3px; }
.post-content pre code { background: none; padding: 0; }
.post-content codeblock { display: block; background: #f3f2f1; border: 1px solid #e1dfdd; border-radius: 6px; padding: 10px 12px; overflow-x: auto; margin: 6px 0; font-family: Consolas, ""Courier New"", monospace; font-size: 13px; line-height: 1.5; white-space: pre-wrap; }
.post-content codeblock code { background: none; padding: 0; display: block; }
.post-content blockquote { border-left: 3px solid #c7c7c7; margin: 6px 0; padding: 2px 12px; color: #616161; font-style: italic; }
.post-content blockquote p { margin: 4px 0; }
.post-content table { display: block; overflow-x: auto; max-width: 100%; border-collapse: collapse; margin: 8px 0; font-size: 13px; }
.post-content table td, .post-content table th { border: 1px solid #e1dfdd; padding: 6px 10px; text-align: left; vertical-align: top; }
.post-content table th { background: #f3f2f1; font-weight: 600; }
.post-content table p { margin: 0; }
.emoji-only { font-size: 40px; line-height: 1.2; display: inline-block; }
.reaction-row { display: flex; flex-wrap: wrap; gap: 4px; margin-top: 6px; position: relative; }
.reaction-pill { position: relative; }
.reaction-pill summary { display: inline-flex; align-items: center; gap: 3px; background: #f3f2f1; border-radius: 10px; padding: 2px 7px; font-size: 12px; cursor: pointer; list-style: none; }
.reaction-pill summary::-webkit-details-marker { display: none; }
.reaction-count { font-size: 11px; font-weight: 600; color: #616161; }
.reaction-popover { position: absolute; top: calc(100% + 4px); left: 0; background: #ffffff; border: 1px solid #e1dfdd; border-radius: 10px; box-shadow: 0 4px 12px rgba(0,0,0,0.12); padding: 10px 12px; min-width: 170px; z-index: 5; }
.reaction-popover-title { font-size: 12px; font-weight: 600; color: #8a8886; margin-bottom: 8px; }
.reaction-popover-row { display: flex; align-items: center; gap: 8px; margin-bottom: 6px; }
.reaction-popover-row:last-child { margin-bottom: 0; }
.reaction-avatar { width: 22px; height: 22px; border-radius: 50%; display: flex; align-items: center; justify-content: center; font-size: 10px; font-weight: 600; flex-shrink: 0; }
.reaction-popover-name { font-size: 13px; color: #242424; flex: 1; }
</style>
";
        }


        /// <summary>
        /// An immutable pair of background and text colours for avatar circles in the post layout
        /// and in reaction popovers.
        /// </summary>
        private class SenderColor
        {
            public string Background { get; }
            public string Text { get; }
            public SenderColor(string background, string text) { Background = background; Text = text; }
        }

        /// <summary>
        /// Seven light backgrounds, each paired with a darker text colour. GetSenderColor indexes
        /// this array by the name hash modulo its length, so reordering or adding entries can
        /// change the colour an existing name gets.
        /// </summary>
        private static readonly SenderColor[] SenderColors = new[]
        {
            new SenderColor("#E6F1FB", "#185FA5"),
            new SenderColor("#EAF3DE", "#3B6D11"),
            new SenderColor("#FAEEDA", "#854F0B"),
            new SenderColor("#EEEDFE", "#534AB7"),
            new SenderColor("#FAECE7", "#993C1D"),
            new SenderColor("#FBEAF0", "#993556"),
            new SenderColor("#E1F5EE", "#0F6E56"),
        };
    }
}
