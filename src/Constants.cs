/*
 * Holds shared compile-time constants: a paging size, a masked password placeholder, a state-key
 * prefix, task-queue priorities, network validation strings and REST error key names.
 */
namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// Constants.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Page Size for Initial Sync to Alert APi
        /// </summary>
        public const int PAGE_SIZE = 50;
       

        /// <summary>
        /// Dummy password
        /// </summary>
        public const string DUMMY_PASSWORD = "**********";

        /// <summary>
        /// Application State key for all DUPs
        /// </summary>
        public const string TORRITIX_UPDATE_SOFTWARE_KEY = "TorritixUpdateSoftware_";

        // Task queue priorities
        public const int CASE_CREATION_PRIORITY = 1;
        /// <summary>
        /// The three task-queue priorities are the distinct values 1, 2 and 3; since they are
        /// const, callers compile the numbers in, so changing one requires rebuilding every
        /// assembly that uses it.
        /// </summary>
        public const int SEND_SYSTEM_LOGS_PRIORITY = 2;
        public const int PERIODIC_COLLECTION_PRIORITY = 3;


        // Network Validation Status
        public const string NW_VAL_CONNECTED = "Connected";
        /// <summary>
        /// Status strings are plain display text with spaces and mixed case, so any match against
        /// them must use these constants exactly, e.g. "In Progress" rather than "InProgress".
        /// </summary>
        public const string NW_VAL_INPROGRESS = "In Progress";
        public const string NW_VAL_FAILED = "Error";
        public const string NW_VAL_NOTVALIDATED = "Not Validated";

        // Test Network Connections
        public const string NW_VAL_TEST_INTERNET = "Internet";
        /// <summary>
        /// Test names use underscores instead of spaces, unlike the status strings above.
        /// </summary>
        public const string NW_VAL_TEST_LOCAL_SMTP_SERVER = "Local_SMTP_Server";
        public const string NW_VAL_TEST_FTP_SERVER = "FTP_Server";
        public const string NW_VAL_TEST_UPLOAD_SERVER = "Upload_Server";
        public const string NW_VAL_TEST_OME_SERVICE = "OpenManage_Essentials_Service";
        public const string NW_VAL_TEST_SUPPORTASSIST_SERVER = "SupportAssist_Server";

        //Rest Error Types

        public const string UnauthorsiedAttempts = "UnauthorsiedAttempts";
        /// <summary>
        /// Each key's text is identical to its constant's name, including the UnauthorsiedAttempts
        /// spelling, so lookups must use the constant rather than a retyped string.
        /// </summary>
        public const string LastUnauthorisedTimestamp = "LastUnauthorisedTimestamp";
        public const string UnauthorisedError = "UnauthorisedError";
        public const string UnauthorisedErrorNotificationTimestamp = "UnauthorisedErrorNotificationTimestamp";

        public const string OtherRestError = "OtherRestError";
        public const string OtherRestErrorTimestamp = "OtherRestErrorTimestamp";
        public const string OtherRestErrorNotificationTimestamp = "OtherRestErrorNotificationTimestamp";

    }
}
