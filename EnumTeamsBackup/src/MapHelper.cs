/*
 * Copies the matching tab's WebUrl onto each message that references a tab by TabId. The first tab
 * with that Id is used, and messages with no reference or no match are left unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using CommonApi;

namespace EnumTeamsBackup
{
    public static class MapHelper
    {
        public static void AttachTabWebUrls(List<BackupMessage> messages, List<BackupTab> tabs)
        {
            foreach (var msg in messages)
            {
                if (msg.TabReference != null)
                {
                    var matchingTab = tabs.FirstOrDefault(t => t.Id == msg.TabReference.TabId);
                    if (matchingTab != null) msg.TabReference.WebUrl = matchingTab.WebUrl;
                }
            }
        }


    }
}
