/*
 * Checks that a failed admin-process launch returns false and logs its cause, and that STARTUPINFO
 * marshals to the native layout.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Torritix.Services.PHome.Common.Tests
{
    /// <summary>
    /// ProcessUtil: here the Windows session APIs are missing, so the launch fails and is logged.
    /// </summary>
    [Collection("PHome.log")]
    public class ProcessUtilTests
    {
        [Fact]
        public void CreateProcessAsAdminUser_WithoutWtsapi32_ReturnsFalseAndLogsWhy()
        {
            // Deleting the log first means the assertions see only this call's lines.
            File.Delete("PHome.log");

            Assert.False(new ProcessUtil().CreateProcessAsAdminUser("/bin/true", "/"));

            string log = File.ReadAllText("PHome.log");
            Assert.Contains("Error ProcessUtil: Some exception in createProcess() method :", log);
            Assert.Contains("wtsapi32", log);
        }

        [Fact]
        public void StartupInfo_MatchesTheNativeLayout()
        {
            // On 64-bit, cb plus padding and three 8-byte pointers take 32 bytes and eight 4-byte
            // fields follow, so wShowWindow sits at 64.
            Assert.Equal(IntPtr.Size == 8 ? 104 : 68, Marshal.SizeOf<ProcessUtil.STARTUPINFO>());
            Assert.Equal(IntPtr.Size == 8 ? 64 : 48, (int)Marshal.OffsetOf<ProcessUtil.STARTUPINFO>("wShowWindow"));
        }
    }
}
