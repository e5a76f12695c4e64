// Stand-in for the maker's licensing client, whose licence server is not reachable here. It
// behaves as a licence server that always refuses: every status is Trial (unpaid, as the
// program's own default state) and no activation succeeds. Only the licence request file, a local
// step, is really written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LicenseApi
{
    public enum ToolVersion
    {
        Unknown,
        Trial,
        Expire,
        Licensed
    }

    public class SubscriptionRequestModel
    {
        public string ModelName { get; set; }
        public int ModuleIndex { get; set; }
    }

    public class LicenseController
    {
        private const string Refused = "The licence server refused the request.";
        private readonly int _toolIndex;
        private readonly string _toolName;

        public LicenseController(int toolIndex, string toolName)
        {
            _toolIndex = toolIndex;
            _toolName = toolName;
        }

        public ToolVersion GetLicenceStatus(int moduleIndex) => ToolVersion.Trial;

        public ToolVersion GetLicenceStatus(License.LicensedJobFeature feature) => ToolVersion.Trial;

        public bool ActivateLicenseByKey(string licenseKey, int moduleIndex, ref string result)
        {
            result = Refused;
            return false;
        }

        public bool ActivateLicense(string licenseFilePath, ref string result)
        {
            result = Refused;
            return false;
        }

        /// <summary>
        /// Writes the request for the chosen modules to the user's documents folder and returns its path.
        /// </summary>
        public string GenerateCustomLicenceRequest(List<SubscriptionRequestModel> modules)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                $"{_toolName}_LicenseRequest_{DateTime.Now:yyyyMMddHHmmss}.txt");
            var lines = new List<string> { $"Tool: {_toolName} ({_toolIndex})", $"Machine: {Environment.MachineName}" };
            lines.AddRange(modules.Select(m => $"Module: {m.ModelName} ({m.ModuleIndex})"));
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}

namespace LicenseApi.License
{
    public enum LicensedJobFeature
    {
        Job
    }
}
