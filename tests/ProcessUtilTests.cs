using System.IO;
using Xunit;

namespace Torritix.Services.PHome.Common.Tests
{
    /// <summary>
    /// Jobs 5 and 6: here the Windows session APIs are missing, so the launch fails and is logged.
    /// </summary>
    [Collection("PHome.log")]
    public class ProcessUtilTests
    {
        [Fact]
        public void CreateProcessAsAdminUser_WithoutWtsapi32_ReturnsFalseAndLogsWhy()
        {
            File.Delete("PHome.log");

            Assert.False(new ProcessUtil().CreateProcessAsAdminUser("/bin/true", "/"));

            string log = File.ReadAllText("PHome.log");
            Assert.Contains("Error ProcessUtil: Some exception in createProcess() method :", log);
            Assert.Contains("wtsapi32", log);
        }
    }
}
