/*
 * Describes one tool to a host through the ITool interface, giving a fixed name, index, module
 * list and set of web and mail links. Every member returns constant values, and
 * GetObject.GetToolObject builds the TeamsMigrator instance, so a caller can read everything
 * through ITool without naming the concrete class.
 */
using System.Collections.Generic;

namespace ApplicationConfig
{
    public class TeamsMigrator : ITool
    {
        public string GetToolName()
        {
            return "Solrevo Microsoft Teams Backup";
        }

        public int GetToolIndex() => 59;

        /// <summary>
        /// Builds a new list and new ModuleData on each call, so a caller that edits the returned
        /// list leaves later calls unchanged.
        /// </summary>
        public List<ModuleData> GetModuleList()
        {
            return new List<ModuleData>()
            {
                new ModuleData() { ModuleName = "Solrevo Microsoft Teams Backup", ModuleDescription = "Backup your Microsoft Teams into you Local  or Network Storage", ModuleId = 61 },
            };
        }

        public string GetProductPageLink()
        {
            return @"https://solrevo.com/products/teams-backup/";
        }

        public string GetBuyPageLink()
        {
            return @"https://solrevo.com/products/teams-backup/buy-online
";
        }

        public string GetSalesPageLink()
        {
            return @"mailto:sales@Solrevo.com";
        }

        public string GetSupportLink()
        {
            return @"mailto:support@Solrevo.com";
        }

        public string GetContactPageLink()
        {
            return "https://solrevo.com/contactUs";
        }
    }

    public static class GetObject
    {
        /// <summary>
        /// Returns a fresh instance on every call; TeamsMigrator holds no fields, so any two
        /// instances give the same answers.
        /// </summary>
        public static ITool GetToolObject()
        {
            return new TeamsMigrator();
        }
    }

    /// <summary>
    /// Its properties stay null or zero until set, as GetModuleList does with an object
    /// initializer.
    /// </summary>
    public class ModuleData
    {
        public string ModuleName { get; set; }
        public int ModuleId { get; set; }
        public string ModuleDescription { get; set; }
    }

    public interface ITool
    {
        string GetToolName();
        string GetProductPageLink();
        string GetSalesPageLink();
        string GetContactPageLink();
        string GetSupportLink();
        int GetToolIndex();
        string GetBuyPageLink();
        List<ModuleData> GetModuleList();
    }
}
