/*
 * Gives each test its own temp folder with reports and upload subfolders, makes it the current
 * directory, points UPLOAD_DIR at the upload folder and links the fixed rundll32 path to the
 * stubs/rundll32 file. Dispose restores the directory, clears the variable and deletes the folder.
 * The shared "PHome.log" collection keeps these tests from running alongside ProcessUtilTests,
 * since both change or read process-wide state.
 */
using System;
using System.IO;
using Xunit;

namespace Torritix.Services.PHome.Common.Tests
{
    /// <summary>
    /// FileUploader: uploads through the rundll32 stand-in, linked into a folder of the test's own
    /// that is the current directory, with UPLOAD_DIR as the upload server.
    /// </summary>
    [Collection("PHome.log")]
    public class FileUploaderTests : IDisposable
    {
        /// <summary>
        /// The link is made here in the constructor, and the last test deletes it.
        /// </summary>
        private const string Rundll32 = @"C:\Windows\SysWOW64\rundll32.exe";
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory
        /// before it is changed.
        /// </summary>
        private readonly string m_PreviousDirectory = Environment.CurrentDirectory;
        private readonly string m_WorkDir = Directory.CreateTempSubdirectory("phome").FullName;
        private readonly string m_ReportsDir;
        private readonly string m_UploadDir;

        public FileUploaderTests()
        {
            m_ReportsDir = Directory.CreateDirectory(Path.Combine(m_WorkDir, "reports")).FullName;
            m_UploadDir = Directory.CreateDirectory(Path.Combine(m_WorkDir, "upload")).FullName;
            // Logger writes PHome.log to the current directory, so each test reads a log that
            // holds only its own lines.
            Environment.CurrentDirectory = m_WorkDir;
            Environment.SetEnvironmentVariable("UPLOAD_DIR", m_UploadDir);
            // Path.GetFullPath resolves the four ".." steps from the build output.
            File.CreateSymbolicLink(Rundll32, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/rundll32")));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_PreviousDirectory;
            Environment.SetEnvironmentVariable("UPLOAD_DIR", null);
            // The recursive delete also removes PHome.log and the uploaded copies.
            Directory.Delete(m_WorkDir, true);
        }

        private bool Upload(string filename)
        {
            // Every test uploads from the reports folder.
            return new FileUploader().UploadFile(filename, m_WorkDir, m_ReportsDir, 60000, string.Empty);
        }

        [Fact]
        public void UploadFile_FileInReportsDir_ArrivesOnServer()
        {
            File.WriteAllText(Path.Combine(m_ReportsDir, "config.xml"), "<config/>");

            Assert.True(Upload("config.xml"));
            Assert.Equal("<config/>", File.ReadAllText(Path.Combine(m_UploadDir, "config.xml")));
        }

        [Fact]
        public void UploadFile_MissingFile_ReturnsFalseAndLogsCode26()
        {
            Assert.False(Upload("missing.xml"));
            Assert.Contains("error code 26 due to: File name /path is not valid", File.ReadAllText("PHome.log"));
        }

        [Fact]
        public void UploadFile_NoRundll32_ReturnsFalseAndLogsMissing()
        {
            // Removing the link makes the uploader report rundll32.exe as missing.
            File.Delete(Rundll32);

            Assert.False(Upload("config.xml"));
            Assert.Contains("rundll32.exe is missing", File.ReadAllText("PHome.log"));
        }
    }
}
