using System;
using System.Linq;
using LocalOprations;
using Xunit;

namespace TeamsBackup.Tests
{
    public class EngineTests
    {
        [Fact]
        public void MissingJobFileEndsSessionAsFailedWithReason()
        {
            string jobId = Guid.NewGuid().ToString();

            TeamsBackupTool.Program.Main(new[] { "--jobId", jobId, "--file", "missing.json" });

            var session = new XmlSessionService(jobId).GetAllSessions().Single();
            Assert.Equal("Failed", session.Status);
            Assert.Equal("Invalid or missing job file", session.Remark);
            Assert.NotNull(session.EndTime);
        }
    }
}
