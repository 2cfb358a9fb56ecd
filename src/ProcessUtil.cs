/*
 * Launches a program in the interactive session of a logged-on local administrator through
 * Terminal Services session APIs and CreateProcessAsUser. ListSessions enumerates local sessions,
 * reads the user and domain of each active one, and keeps the session IDs whose "domain/user"
 * matches an entry gathered by GetAllAdminUsers, which walks the built-in Administrators group and
 * its nested groups through the WinNT directory provider. CreateProcessAsAdminUser sorts those
 * IDs, takes each session's user token and starts the program with it, stopping at the first
 * success. The admin list is a static collection that ListSessions clears and refills after a
 * successful enumeration, so all callers share it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using Torritix.Services.PHome.Log;
using System.Security.Principal;
using System.Collections.Specialized;
using System.DirectoryServices;

namespace Torritix.Services.PHome.Common
{
    public class ProcessUtil
    {
        private static Logger log = Logger.GetInstance();

        /// <summary>
        /// Filled by GetAllAdminUsers with "domain/user" strings and read by IsUserAdministrator;
        /// being static, it is shared by every instance and caller.
        /// </summary>
        private static StringCollection AdminUserCollection = new StringCollection();

        /// <summary>
        /// Reserved must be 0 and Version 1; a nonzero result means success, and the returned array
        /// must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions")]
        private static extern int WTSEnumerateSessions(IntPtr hServer, [MarshalAs(UnmanagedType.U4)] int Reserved, [MarshalAs(UnmanagedType.U4)] int Version, ref IntPtr ppSessionInfo, [MarshalAs(UnmanagedType.U4)] ref int pCount);

        /// <summary>
        /// The returned handle must be released with WTSCloseServer, which ListSessions does in its
        /// finally block.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSOpenServer")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
        private static extern void WTSCloseServer(IntPtr hServer);

        /// <summary>
        /// Returns the primary token of the user signed in to a session; it succeeds only for
        /// callers holding the Act as part of the operating system privilege, as LocalSystem
        /// services do, and the caller must close the token.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr Token);

        /// <summary>
        /// The result buffer is allocated by the call and must be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        static extern bool WTSQuerySessionInformation(
                                                        IntPtr hServer,
                                                        int sessionId,
                                                        WTS_INFO_CLASS wtsInfoClass,
                                                        out IntPtr ppBuffer,
                                                        out uint pBytesReturned);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Declared with CharSet.Ansi, so the application path, command line and directory strings
        /// are marshalled as ANSI.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "CreateProcessAsUser", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandle, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Releases a token, process or thread handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Member order fixes the values: they must follow the native connect-state numbering, with
        /// WTSActive as 0.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS { WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit };


        /// <summary>
        /// Explicit values match the native information classes; ListSessions queries only
        /// WTSUserName and WTSDomainName.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram=0,
            WTSApplicationName=1,
            WTSWorkingDirectory=2,
            WTSOEMId=3,
            WTSSessionId=4,
            WTSUserName=5,
            WTSWinStationName=6,
            WTSDomainName=7,
            WTSConnectState=8,
            WTSClientBuildNumber=9,
            WTSClientName=10,
            WTSClientDirectory=11,
            WTSClientProductId=12,
            WTSClientHardwareId=13,
            WTSClientAddress=14,
            WTSClientDisplay=15,
            WTSClientProtocolType=16
        }

        // The WTS_SESSION_INFO structure contains information about a client session on a Remote Desktop Session Host (RD Session Host) server
        // WTS_SESSION_INFO MSDN -> https://msdn.microsoft.com/en-us/library/windows/desktop/aa383904(v=vs.85).aspx
        private struct WTS_SESSION_INFO
        {
            // Each client session has a session ID. 
            public int SessionID;

            // string containing the name of the WinStation for this session.
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            // WTS_CONNECTSTATE_CLASS enumeration value that indicates this session's connection state.
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// CreateProcessAsAdminUser passes one zero-initialized instance by reference for both the
        /// process and thread attributes.
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            public Int32 Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }


        public enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// The layout mirrors the native startup structure; cb must hold its marshalled size, which
        /// CreateProcessAsAdminUser sets before use, and all other fields stay zero or null.
        /// </summary>
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Receives handles to the new process and its primary thread; the caller owns both and
        /// must close them.
        /// </summary>
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public Int32 dwProcessID;
            public Int32 dwThreadID;
        }



        public static IntPtr OpenServer(String name)
        {
            return WTSOpenServer(name);
        }

        public static void CloseServer(IntPtr serverHandle)
        {
            WTSCloseServer(serverHandle);
        }

        /// <summary>
        /// Returns true once a process starts in any active admin session, and false when none
        /// exists, every attempt fails or an exception is caught; sessions are tried in ascending
        /// ID order.
        /// </summary>
        public bool CreateProcessAsAdminUser(string appPath, string currentDirectory)
        {
            try
            {

                IntPtr hPrimaryToken = IntPtr.Zero;
                SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
                PROCESS_INFORMATION processInformation = new PROCESS_INFORMATION();
                STARTUPINFO startInfo = new STARTUPINFO();
                // cb must equal the structure's marshalled size before the call, or
                // CreateProcessAsUser can reject the structure.
                startInfo.cb = Marshal.SizeOf(startInfo);

                List<UInt32> AdminSessions = ListSessions();

                if (AdminSessions != null && AdminSessions.Count > 0)
                {
                    log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Number of Active Admin Sessions :" + AdminSessions.Count);
                    // Sorting makes the lowest session ID the first candidate, e.g. sessions 3 and
                    // 1 are tried as 1 and then 3.
                    AdminSessions.Sort();

                    foreach (UInt32 entry in AdminSessions)
                    {
                        log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Getting Session Token for user having session id :" + entry);

                        // A token obtained here is owned by this method and closed whether or not
                        // process creation succeeds.
                        if (WTSQueryUserToken(entry, out hPrimaryToken))
                        {
                            log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Successfully got Session Token for user having session id :" + entry + " Creating Process Now.....");

                            // An empty command line, creation flags of 0 and no handle inheritance
                            // start appPath with defaults; a zero lpEnvironment gives the child
                            // this process's environment block.
                            if (CreateProcessAsUser(hPrimaryToken, appPath, String.Empty, ref securityAttributes, ref securityAttributes, false, 0, IntPtr.Zero, currentDirectory, ref startInfo, ref processInformation))
                            {
                                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Successfully Created Process for user having session id :" + entry);
                                // The handles are closed at once because the child runs on
                                // independently; the method does not wait for it.
                                CloseHandle(processInformation.hProcess);
                                CloseHandle(processInformation.hThread);
                                CloseHandle(hPrimaryToken);

                                return true;
                            }
                            else
                            {
                                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Could not Create Process for user having session id :" + entry);
                                CloseHandle(hPrimaryToken);
                            }
                        }
                        // This line also runs after a token was obtained but creation failed, so
                        // both failure messages can appear for one session.
                        log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Could not get Session Token for user having session id :" + entry);
                    }
                    return false;
                }
                else
                {
                    log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "No Active Admin Sessions found...Could not trigger AutoUpdate exe");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Error, "Some exception in createProcess() method :" + e.Message);

                return false;
            }

        }

        /// <summary>
        /// Resolves a SID to an account name and keeps the part after the backslash, e.g.
        /// BUILTIN\Administrators gives Administrators; a name without a backslash throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string GetGroupNameFromSID(string groupsid)
        {
            SecurityIdentifier sid = new SecurityIdentifier(groupsid);
            NTAccount account = (NTAccount)sid.Translate(typeof(NTAccount));
            string[] result = account.ToString().Split('\\');
            return result[1];
        }


        /// <summary>
        /// Returns an empty list when enumeration fails or an exception is caught; exceptions are
        /// logged here and never rethrown.
        /// </summary>
        public static List<uint> ListSessions()
        {
            IntPtr serverHandle = IntPtr.Zero;
            List<uint> resultList = new List<uint>();

            // The handle opened here is closed in the finally block on every path.
            serverHandle = OpenServer("localhost");
            try
            {
                IntPtr sessionInfoPtr = IntPtr.Zero;
                IntPtr userPtr = IntPtr.Zero;
                IntPtr domainPtr = IntPtr.Zero;
                int sessionCount = 0;

                // A nonzero result means success; sessionInfoPtr then points to sessionCount
                // WTS_SESSION_INFO records laid out back to back.
                int retval = WTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount);
                // The marshalled record size is the stride used to step from one record to the
                // next.
                int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = sessionInfoPtr;
                uint bytes = 0;
                string strDomain = string.Empty;
                string strUsername = string.Empty;


                if (retval != 0)
                {
                    log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Number of Sessions :" + sessionCount);

                    log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Getting All Admin Users for current machine");
                    // The admin list is rebuilt on each successful enumeration, so entries from
                    // earlier calls are dropped before any session is checked.
                    AdminUserCollection.Clear();
                    // S-1-5-32-544 is the well-known SID of the built-in Administrators group;
                    // resolving it gives the group name in the system's own language.
                    GetAllAdminUsers(GetGroupNameFromSID("S-1-5-32-544"), Environment.MachineName);

                    for (int i = 0; i < sessionCount; i++)
                    {

                        // Example: with 24-byte records, the third record (i = 2) is read at
                        // sessionInfoPtr + 48.
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));
                        current = IntPtr.Add(current, dataSize);
                        // Only active sessions are considered; disconnected, listening and other
                        // states are skipped.
                        if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            // The user and domain come back as ANSI buffers, which are copied into
                            // managed strings before being freed.
                            WTSQuerySessionInformation(serverHandle, si.SessionID, WTS_INFO_CLASS.WTSUserName, out userPtr, out bytes);
                            WTSQuerySessionInformation(serverHandle, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out domainPtr, out bytes);
                            strDomain = Marshal.PtrToStringAnsi(domainPtr);
                            strUsername = Marshal.PtrToStringAnsi(userPtr);
                            if (userPtr != IntPtr.Zero)
                                WTSFreeMemory(userPtr);
                            if (domainPtr != IntPtr.Zero)
                                WTSFreeMemory(domainPtr);
                            log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Found Active Session having Session Id : " + si.SessionID);

                            // A session with an empty user name has no signed-in user and is
                            // skipped.
                            if (!string.IsNullOrEmpty(strUsername))
                            {
                                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Checking if user is Admin....");

                                // Names are compared in the "DOMAIN/user" form that
                                // GetAllAdminUsers stores, e.g. domain PC01 and user user1 give
                                // PC01/user1.
                                if (IsUserAdministrator(strDomain + "/" + strUsername))
                                {
                                    log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "User is Admin. Session Id : " + si.SessionID);
                                    resultList.Add((uint)si.SessionID);
                                }
                            }
                        }
                    }
                    // The session array is freed after every record has been read; none of its
                    // records may be used after this call.
                    WTSFreeMemory(sessionInfoPtr);

                }
            }
            catch (Exception e)
            {
                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Error, "Some error in ListSessions() " + e.Message);
            }
            finally
            {
                CloseServer(serverHandle);
            }
            return resultList;
        }

        #region GetAdminUsersLogic

        /// <summary>
        /// Compares by upper-casing both sides, keeps scanning after a match, and returns true if
        /// any entry matched; a null username throws inside the try and yields false.
        /// </summary>
        private static bool IsUserAdministrator(string username)
        {
            bool isAdmin = false;
            try
            {
                foreach (string str in AdminUserCollection)
                {
                    if (str.ToUpper().Equals(username.ToUpper()))
                    {
                        isAdmin = true;
                    }
                }
            }
            catch (Exception e)
            {
                isAdmin = false;
                log.LogEvent(typeof(ProcessUtil), LogLevel.Error, "Error while detecting admin privelege: " + e.Message);
            }
            return isAdmin;
        }

        /// <summary>
        /// Adds each user member as "domain/name" and walks nested groups again under their own
        /// domain, so users in nested groups are included; an exception is logged and ends only the
        /// walk of the group where it happened.
        /// </summary>
        private static void GetAllAdminUsers(string groupName, string domain)
        {
            string userName = string.Empty;
            try
            {

                using (DirectoryEntry GroupEntry = new DirectoryEntry("WinNT://" + domain))
                {
                    // Find throws when no group of that name exists, which the catch below logs.
                    using (DirectoryEntry group = GroupEntry.Children.Find(groupName, "group"))
                    {
                        // The native members call returns an enumerable of directory objects, each
                        // wrapped in a DirectoryEntry below.
                        object members = group.Invoke("members", null);
                        foreach (object member in (IEnumerable)members)
                        {

                            using (DirectoryEntry SubMember = new DirectoryEntry(member))
                            {
                                if (SubMember != null)
                                {
                                    if ((SubMember.SchemaClassName.ToUpper().Equals("GROUP")
                                        || (SubMember.SchemaClassName.ToUpper().Equals("USER"))))
                                    {
                                        string[] pathArray = SubMember.Path.Replace("WinNT://", "").Split('/');
                                        if (pathArray != null && pathArray.Length >= 2)
                                        {
                                            string domainName = pathArray[pathArray.Length - 2];
                                            if (SubMember.SchemaClassName.ToUpper().Equals("USER"))
                                            {
                                                userName = domainName + "/" + SubMember.Name;
                                                AdminUserCollection.Add(userName);
                                            }
                                            if (SubMember.SchemaClassName.ToUpper().Equals("GROUP"))
                                            {
                                                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Debug, "Now getting users under this group");
                                                // A nested group is looked up again under the domain
                                                // taken from its own path.
                                                GetAllAdminUsers(SubMember.Name, domainName);
                                            }

                                        }

                                    }
                                }
                            }

                        }

                    }
                }

            }
            catch (Exception e)
            {
                log.LogEvent(typeof(ProcessUtil).Name, LogLevel.Error, "Some Exception occured in GetAllAdminUsers() method : " + e.Message);
            }
        }

        #endregion
    }
}
