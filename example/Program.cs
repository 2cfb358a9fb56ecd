/*
 * Checks that a file and a secret were given, then dedupes the remaining arguments as alert tags,
 * round-trips the secret through a SecureString, prints today's date in the culture picked for
 * date formatting, uploads the file and tries to start this executable as an admin-user process,
 * printing one line per step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Torritix.Services.PHome.Common;
using Torritix.Services.PHome.SharedLibrary;

namespace Torritix.Services.PHome.Example
{
    /// <summary>
    /// Calls each helper of the library once on the command line's arguments and prints its result.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// example FILE SECRET [TAG...]
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than two arguments no helper runs and the exit code is 1.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example FILE SECRET [TAG...]");
                return 1;
            }

            // Tags "A B A" print as "A B", since AlertComparer matches alerts by tag.
            var alerts = args.Skip(2).Select(tag => new PhoneHomeAlertsResult { ServiceTag = tag });
            Console.WriteLine("alerts: " + string.Join(" ", alerts.Distinct(new AlertComparer()).Select(a => a.ServiceTag)));

            using (var secret = args[1].CreateSecureString())
            {
                Console.WriteLine("secret: " + secret.ConvertSecureStringToString());
            }

            CultureInfo culture = CultureInfo.CurrentCulture.GetCultureForDateFormatting();
            Console.WriteLine("date: " + DateTime.Today.ToString("D", culture) + " (" + culture.Name + ")");

            string file = Path.GetFullPath(args[0]);
            // The full path is split into file name and folder for UploadFile; a failed upload is
            // only printed, and the exit code stays 0.
            bool uploaded = new FileUploader().UploadFile(Path.GetFileName(file), AppContext.BaseDirectory, Path.GetDirectoryName(file), 60000, string.Empty);
            Console.WriteLine("upload: " + uploaded);

            // Environment.ProcessPath makes the new process a copy of this program.
            bool started = new ProcessUtil().CreateProcessAsAdminUser(Environment.ProcessPath, Environment.CurrentDirectory);
            Console.WriteLine("admin process: " + started);
            return 0;
        }
    }
}
