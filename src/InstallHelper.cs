/*
 * Runs as a .NET Installer whose BeforeInstall handler does four things: it stops processes with
 * matching names, renames any rapi.dll in the system folders to a free numbered name, appends the
 * install directory to the machine Path, and runs a bundled dpinst32.exe or dpinst64.exe. Before
 * renaming, it rewrites the file's DACL, taking ownership first if access is denied. The
 * BeforeUninstall handler removes that Path entry and runs the same executable with an uninstall
 * argument built from the "inf" context parameter. Both handlers take the install directory from
 * the "assemblypath" context parameter. Helpers report results through bool or int return values
 * and trace through Log, wrapping each step in a LogBlock so entry and exit lines bracket its
 * output. Install failures are thrown out of the handler as exceptions, while uninstall failures
 * are only logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;

namespace InstallHelper
{
   /// <summary>
   /// RunInstaller(true) marks this class as one the installer tooling instantiates and runs when
   /// it processes this assembly.
   /// </summary>
   [RunInstaller(true)]
   public class InstallHelper : Installer
   {
      #region Constants

      /// <summary>
      /// File name of the rapi.dll library
      /// </summary>
      private const string k_strRapiDllFnm = "rapi.dll";

      #endregion

      #region Class LogBlock

      /// <summary>
      /// Used to write "open" and "close" messages to a debug window output so the output is easier to read without fumbling around with
      /// empty lines for spacing and newline characters at the end of messages that include a result.
      /// </summary>
      private class LogBlock : IDisposable
      {
         #region Contructor, Destructor, and Dispose

         /// <summary>
         /// Constructor
         /// </summary>
         /// <param name="strLabel"></param>
         public LogBlock(string strLabel)
         {
            // The label is kept so the closing line written by Dispose repeats it, pairing
            // "+label" with "-label: result".
            m_strLabel = strLabel;
            Log("+{0}", strLabel);
         }

         /// <summary>
         /// If a block is never disposed, the closing line is still written when the object is
         /// finalized, at a time the garbage collector picks.
         /// </summary>
         ~LogBlock()
         {
            Dispose(false);
         }

         public void Dispose()
         {
            // SuppressFinalize after the closing line is written keeps the finalizer from running
            // for a block already disposed.
            Dispose(true);
            GC.SuppressFinalize(this);
         }

         protected virtual void Dispose(bool bIsDisposingManaged)
         {
            // The flag makes repeated Dispose calls write the closing line once; the first call
            // wins.
            if (!m_bIsDisposed)
            {
               m_bIsDisposed = true;
               // EndMessage is whatever the caller set before the using block ended; if it was
               // never set, the line ends after the colon.
               Log("-{0}: {1}", m_strLabel, EndMessage);
            }
         }
         #endregion

         #region Properties
         /// <summary>
         /// Value written at the end of a LogBlock
         /// </summary>
         public string EndMessage { set; get; }
         #endregion

         #region Member Variables

         /// <summary>
         /// Label written to the output at the beginning and the end of the LogBlock
         /// </summary>
         private string m_strLabel;

         /// <summary>
         /// Set to true after Dispose() has been called once; to guarantee Dispose() is only called once
         /// </summary>
         private bool m_bIsDisposed = false;
         #endregion
      }
      #endregion

      #region Constructors

      /// <summary>
      /// Does nothing; all install work is driven by the Installer events subscribed in the
      /// constructor.
      /// </summary>
      public static void Main()
      {
      }

      public InstallHelper()
      {
         // Only the two Before-events are handled, so every action in this class runs before the
         // framework's own install or uninstall step.
         BeforeInstall += new InstallEventHandler(OnBeforeInstall);
         BeforeUninstall += new InstallEventHandler(OnBeforeUninstall);
      }
      #endregion

      #region Class Methods

      /// <summary>
      /// Removes the Path entry first, then asks the driver installer to uninstall using the
      /// package file named by the "inf" parameter, relative to the install directory. A failed
      /// uninstall is logged and not thrown, so the uninstall itself continues.
      /// </summary>
      private void OnBeforeUninstall(object sender, InstallEventArgs e)
      {
         using (LogBlock clsLogger = new LogBlock("OnBeforeUninstall"))
         {
            // "assemblypath" holds the full path of this assembly, so its directory is the install
            // directory that AddToPathVariable added and that holds the dpinst executables.
            string strAssemblyPath = Context.Parameters["assemblypath"];
            string strInstallPath = Path.GetDirectoryName(strAssemblyPath);
            string strInfFnm = Context.Parameters["inf"];

            RemoveFromPathVariable(strInstallPath);

            // With install directory C:\App and inf "drv.inf", the arguments become /u
            // "C:\App\drv.inf" /d, and the quotes keep a path with spaces as one argument.
            if (!IsDPInstSuccess(CallDPInst(string.Format("/u \"{0}\" /d", Path.Combine(strInstallPath, strInfFnm)))))
            {
               Log("OnBeforeUninstall, Uninstall failed");
            }
         }
      }

      /// <summary>
      /// Steps run in a fixed order, and each failure throws before the next step runs. Processes
      /// are stopped first, then rapi.dll is renamed, then Path is updated, then the driver is
      /// installed. A change made by an earlier step, such as the renamed file or the Path entry,
      /// stays in place when a later step throws.
      /// </summary>
      private void OnBeforeInstall(object sender, InstallEventArgs e)
      {
         using (LogBlock clsLogger = new LogBlock("OnBeforeInstall"))
         {
            // KillProcess matches by case-insensitive substring, so any process whose name
            // contains these words is ended, not only an exact name.
            KillProcess("wmdc");
            KillProcess("Windows Mobile Device");

            // RenameWMDCRapi returns true when no rapi.dll exists, so this throws only when a file
            // was found and could not be moved, or when folder lookup threw.
            if (!RenameWMDCRapi())
            {
               Log("Install failed: RenameWMDCRapi");
               throw new Exception("\r\n\r\nCouldn't remove left-over 'Windows Mobile Device Center' files.");
            }

            string strAssemblyPath = Context.Parameters["assemblypath"];
            string strInstallPath = Path.GetDirectoryName(strAssemblyPath);

            if (!AddToPathVariable(strInstallPath))
            {
               Log("Path update failed");
               throw new Exception("\r\n\r\nCouldn't update the system path.");
            }

            bool bIsDriverInstalled = false;

            // A "uilevel" parameter of exactly 2 selects /Q; otherwise dpinst runs with no
            // arguments at all, not with an empty quoted argument.
            if (IsQuietModeRequested())
            {
               bIsDriverInstalled = IsDPInstSuccess(CallDPInst("/Q"));
            }
            else
            {
               bIsDriverInstalled = IsDPInstSuccess(CallDPInst(null));
            }

            // IsDPInstSuccess looks only at the top byte of the exit code, so a run that installed
            // nothing can still count as success here.
            if (!bIsDriverInstalled)
            {
               Log("Install failed: CallDPInst");
               throw new Exception("\r\n\r\nDriver installation failed");
            }
         }
      }

      /// <summary>
      /// Reads the machine-level Path, not the process copy, splits it on ';' and compares whole
      /// entries ignoring case. For Path "C:\A;C:\B\", a lookup of "C:\B" is false, because the
      /// trailing backslash makes a different string. An empty entry produced by ";;" never equals
      /// a non-empty value.
      /// </summary>
      private bool IsInPath(string strValue)
      {
         string[] aclsPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine).Split(';');
         bool bIsInPath = false;

         // The loop stops at the first match, so duplicate entries do not change the result.
         for (int nInx = 0; !bIsInPath && nInx < aclsPath.Length; nInx++)
         {
            if (aclsPath[nInx].Equals(strValue, StringComparison.OrdinalIgnoreCase))
            {
               bIsInPath = true;
            }
         }

         return bIsInPath;
      }

      /// <summary>
      /// Returns true when the value was already present or is present after the write. Exceptions
      /// are logged and make it return false. The separator rule keeps entries apart. "C:\A" plus
      /// "C:\X" gives "C:\A;C:\X", and "C:\A;" plus "C:\X" gives the same result with no doubled
      /// ';'.
      /// </summary>
      private bool AddToPathVariable(string strValue)
      {
         bool bIsAdded = false;

         using (LogBlock clsLogger = new LogBlock(string.Format("AddToPathVariable({0})", strValue)))
         {
            try
            {
               if (!IsInPath(strValue))
               {
                  string strPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);

                  // The separator is added only when the Path does not already end with ';'.
                  if (!strPath.EndsWith(";", StringComparison.OrdinalIgnoreCase))
                  {
                     strPath += ";";
                  }

                  strPath += strValue;

                  Environment.SetEnvironmentVariable("Path", strPath, EnvironmentVariableTarget.Machine);
                  // Success is confirmed by reading the machine Path back through IsInPath rather
                  // than assumed from the write.
                  bIsAdded = IsInPath(strValue);
               }
               else
               {
                  bIsAdded = true;
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = bIsAdded.ToString();
         }
         return bIsAdded;
      }

      /// <summary>
      /// Removes only the first case-insensitive match, leaving any later duplicates in place, and
      /// writes the Path back only when something was removed. Errors are logged and not reported
      /// to the caller, so OnBeforeUninstall continues either way.
      /// </summary>
      private void RemoveFromPathVariable(string strValue)
      {
         using (LogBlock clsLogger = new LogBlock(string.Format("RemoveFromPathVariable({0})", strValue)))
         {
            try
            {
               string strPath = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);
               List<string> aclsPaths = new List<string>();

               aclsPaths.AddRange(strPath.Split(';'));

               bool bIsFound = false;
               // The loop stops right after RemoveAt, so the index shift caused by removal never
               // skips an element.
               for (int nInx = 0; !bIsFound && nInx < aclsPaths.Count(); nInx++)
               {
                  if (aclsPaths[nInx].Equals(strValue, StringComparison.OrdinalIgnoreCase))
                  {
                     Log("Removed index {0}", nInx);
                     aclsPaths.RemoveAt(nInx);
                     bIsFound = true;
                  }
               }

               if (bIsFound)
               {
                  strPath = string.Empty;

                  // The rejoin puts ';' between entries and keeps empty ones. "C:\A;C:\X;" splits
                  // into "C:\A", "C:\X" and "", and removing "C:\X" leaves "C:\A;" with its
                  // trailing separator kept.
                  for (int nInx = 0; nInx < aclsPaths.Count(); nInx++)
                  {
                     if (nInx > 0)
                     {
                        strPath += ";";
                     }

                     strPath += aclsPaths[nInx];
                  }

                  Environment.SetEnvironmentVariable("Path", strPath, EnvironmentVariableTarget.Machine);
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }
         }
      }

      /// <summary>
      /// Lists the folders where a rapi.dll may sit, as the current process must address them. On a
      /// 32-bit OS it returns one folder. On a 64-bit OS it returns two, so that both the native
      /// and the 32-bit system folder are covered whatever the bitness of this process.
      /// </summary>
      private string[] GetRapiSystemFolders()
      {
         List<string> aclsSystemFolders = new List<string>();

         using (LogBlock clsLogger = new LogBlock("GetRapiSystemFolders"))
         {
            if (Is64BitOperatingSystem())
            {
               if (Is64BitProcess())
               {
                  // I am a 64-bit process running on a 64-bit O.S.; rapi.dll appears where I expect it to be
                  Log("64-bit machine, 64-bit process");
                  aclsSystemFolders.Add(Environment.SystemDirectory);
                  Log("Added {0}", aclsSystemFolders[aclsSystemFolders.Count - 1]);
                  // The sibling is built from the parent of SystemDirectory; C:\Windows\System32
                  // gives C:\Windows\SysWOW64.
                  aclsSystemFolders.Add(Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "SysWOW64"));
                  Log("Added {0}", aclsSystemFolders[aclsSystemFolders.Count - 1]);
               }
               else
               {
                  // I am a 32-bit process; I have been redirected to the "Wow64" virtual location of rapi.dll
                  Log("64-bit machine, 32-bit process");
                  aclsSystemFolders.Add(Environment.SystemDirectory);
                  Log("Added {0}", aclsSystemFolders[aclsSystemFolders.Count - 1]);
                  // Under WOW64 file redirection, a 32-bit process addressing the system directory
                  // reaches the 32-bit copy. The Sysnative alias beside it reaches the native
                  // folder instead.
                  aclsSystemFolders.Add(Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "Sysnative"));
                  Log("Added {0}", aclsSystemFolders[aclsSystemFolders.Count - 1]);
               }
            }
            else
            {
               Log("32-bit machine, 32-bit process");
               aclsSystemFolders.Add(Environment.SystemDirectory);
               Log("Added {0}", aclsSystemFolders[aclsSystemFolders.Count - 1]);
            }
         }

         return aclsSystemFolders.ToArray();
      }

      /// <summary>
      /// Visits each folder from GetRapiSystemFolders and handles any rapi.dll found there. It
      /// first tries to open up the file's access; that result is only logged and the rename is
      /// attempted either way. It then moves the file to the first unused name of the form
      /// rapi.dll.N. It returns true when every found file was moved or none existed, and stops at
      /// the first failed move.
      /// </summary>
      private bool RenameWMDCRapi()
      {
         bool bIsRapiDllRenamed = true;

         using (LogBlock clsLogger = new LogBlock("RenameWMDCRapi"))
         {
            try
            {
               foreach (string strSystemFolder in GetRapiSystemFolders())
               {
                  string strCurrentRapiDllFnm = Path.Combine(strSystemFolder, k_strRapiDllFnm);

                  Log("Try: {0}", strCurrentRapiDllFnm);

                  if (File.Exists(strCurrentRapiDllFnm))
                  {
                     // AllowFullFileAccess replaces the file's DACL, taking ownership for
                     // Administrators if the first attempt is denied, so the Move below has rights
                     // to work with.
                     if (AllowFullFileAccess(strCurrentRapiDllFnm))
                     {
                        Log("Ownership taken of {0}", strCurrentRapiDllFnm);
                     }
                     else
                     {
                        Log("Failed to take ownershipof {0}", strCurrentRapiDllFnm);
                     }
                        
                     try
                     {
                        // Rename the file
                        try
                        {
                           string strNewFileName = string.Empty;

                           // The counter starts at 0 and probes until a name is free. If
                           // rapi.dll.0 and rapi.dll.1 exist, the file becomes rapi.dll.2, so
                           // earlier renamed copies are never overwritten.
                           int nFnmAdder = 0;
                           do
                           {
                              strNewFileName = strCurrentRapiDllFnm + "." + nFnmAdder.ToString();
                              nFnmAdder++;
                           }
                           while (File.Exists(strNewFileName));

                           Log("Moving: {0} to {1}", strCurrentRapiDllFnm, strNewFileName);
                           File.Move(strCurrentRapiDllFnm, strNewFileName);
                        }
                        catch (Exception clsExcpt)
                        {
                           LogException(clsExcpt);
                           bIsRapiDllRenamed = false;
                        }
                     }
                     catch (Exception clsExcpt)
                     {
                        LogException(clsExcpt);
                        bIsRapiDllRenamed = false;
                     }
                  }
                  else
                  {
                     Log("Doesn't exist: {0}", strCurrentRapiDllFnm);
                  }

                  // After the first failure the remaining folders are not checked, and false is
                  // returned.
                  if (!bIsRapiDllRenamed)
                  {
                     break;
                  }
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
               bIsRapiDllRenamed = false;
            }
         }

         return bIsRapiDllRenamed;
      }

      /// <summary>
      /// Picks dpinst64.exe or dpinst32.exe from the install directory according to OS bitness, not
      /// process bitness. It runs the program visibly and waits for it to exit. The result is the
      /// program's exit code, int.MinValue if this method threw before RunExe returned, or -1 if
      /// RunExe itself failed. Both sentinel values fail IsDPInstSuccess: int.MinValue is
      /// 0x80000000 with top byte 0x80, and -1 has top byte 0xFF.
      /// </summary>
      private int CallDPInst(string strArgs)
      {
         int nExitCode = int.MinValue;

         using (LogBlock clsLogger = new LogBlock("CallDPInst"))
         {
            try
            {
               string strAssemblyPath = Context.Parameters["assemblypath"];
               string strApp = Path.GetDirectoryName(strAssemblyPath);
               string strFnm;

               if (Is64BitOperatingSystem())
               {
                  strFnm = Path.Combine(strApp, "dpinst64.exe");
               }
               else
               {
                  strFnm = Path.Combine(strApp, "dpinst32.exe");
               }

               nExitCode = RunExe(strFnm, strArgs, strApp, false, null, null);
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }
         }

         return nExitCode;
      }

      /// <summary>
      /// Runs pnputil.exe from the native system folder with the given arguments and the install
      /// directory as working folder. It returns true only for exit code 0; an exception or a -1
      /// from RunExe gives false.
      /// </summary>
      private bool CallPnpUtil(string strArgs)
      {
         bool bIsSuccess = false;

         using (LogBlock clsLogger = new LogBlock("CallPnpUtil"))
         {
            try
            {
               string strSystem32Path;

               if (Is64BitOperatingSystem())
               {
                  if (Is64BitProcess())
                  {
                     strSystem32Path = Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "System32");
                  }
                  else
                  {
                     // A 32-bit process on a 64-bit OS uses Sysnative so that the native
                     // pnputil.exe is started rather than a redirected path.
                     strSystem32Path = Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "Sysnative");
                  }
               }
               else
               {
                  strSystem32Path = Path.Combine(Directory.GetParent(Environment.SystemDirectory).FullName, "System32");
               }

               string strAssemblyPath = Context.Parameters["assemblypath"];
               string strApp = Path.GetDirectoryName(strAssemblyPath);
               string strPnpUtilFnm = Path.Combine(strSystem32Path, "pnputil.exe");

               int nExitCode = RunExe(strPnpUtilFnm, strArgs, strApp, false, null, null);
               bIsSuccess = (nExitCode == 0);
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
               bIsSuccess = false;
            }
         }

         return bIsSuccess;
      }

      private static void Log(string strMsg, params object[] aclsParams)
      {
         // Messages go to Trace listeners, so where they appear depends on the listeners
         // configured for the installing process.
         Trace.WriteLine(string.Format(strMsg, aclsParams));
      }

      private static void LogException(Exception clsExcpt)
      {
         // The exception is passed as a format argument, not as the format string, so braces in
         // its message or stack trace cannot break string.Format.
         Log("{0}", clsExcpt);
      }

      /// <summary>
      /// Splits the exit code into four bytes, labelled error, not installed, copied-not-installed
      /// and installed, and logs them all. Success depends only on the top byte being 0 or 0x40.
      /// For 0x00000102 the fields are 0, 0, 1 and 2, which counts as success. For 0x80000000 the
      /// top byte is 0x80, which counts as failure. The &amp; 0xFF mask keeps each field in 0..255
      /// even when the shifted value is negative.
      /// </summary>
      private bool IsDPInstSuccess(int nExitCode)
      {
         bool bIsSuccess = false;

         using (LogBlock clsLogger = new LogBlock(string.Format("IsDPInstSuccess({0})", nExitCode)))
         {
            int nCatastrphicErrorCode = ((nExitCode >> 24) & 0xFF);
            int nNotInstalled = ((nExitCode >> 16) & 0xFF);
            int nCopiedNotInstalled = ((nExitCode >> 8) & 0xFF);
            int nInstalled = (nExitCode & 0xFF);

            Log("Err[{0}] NotInstalled[{1}] CopiedNotInstalled[{2}] Installed[{3}]", nCatastrphicErrorCode, nNotInstalled, nCopiedNotInstalled, nInstalled);

            bIsSuccess = (nCatastrphicErrorCode == 0 || nCatastrphicErrorCode == 0x40);
            clsLogger.EndMessage = bIsSuccess.ToString();
         }

         return bIsSuccess;
      }

      /// <summary>
      /// Starts a program, waits for it to exit and returns its exit code, or -1 if anything
      /// throws. With bRunInBackground false, the program is started through the shell in a normal
      /// window and may show an error dialog. With it true, the program is started directly with no
      /// window and with stdout and stderr redirected. Both callers pass false, with no user and no
      /// password.
      /// </summary>
      private int RunExe(
         string strApp,
         string strCmdParams,
         string strStartupDir,
         bool bRunInBackground,
         string strUser,
         SecureString strPassword)
      {
         int nExitCode = -1;
         using (LogBlock clsLogger = new LogBlock("RunExe"))
         {
            try
            {
               using (Process clsProc = new Process())
               {
                  clsProc.StartInfo.FileName = strApp;
                  clsProc.StartInfo.Arguments = strCmdParams;
                  clsProc.StartInfo.CreateNoWindow = bRunInBackground;
                  clsProc.StartInfo.WindowStyle = bRunInBackground ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
                  clsProc.StartInfo.RedirectStandardOutput = bRunInBackground;
                  clsProc.StartInfo.RedirectStandardError = bRunInBackground;
                  clsProc.StartInfo.UseShellExecute = !bRunInBackground;
                  clsProc.StartInfo.ErrorDialog = !bRunInBackground;

                  // An alternate account is applied only for a non-empty name; null or "" runs the
                  // program as the current user.
                  if (!string.IsNullOrEmpty(strUser))
                  {
                     clsProc.StartInfo.UserName = strUser;
                  }

                  if (strUser != null)
                  {
                     clsProc.StartInfo.Password = strPassword;
                  }

                  if (!string.IsNullOrEmpty(strStartupDir))
                  {
                     clsProc.StartInfo.WorkingDirectory = strStartupDir;
                  }

                  clsProc.Start();

                  // Redirected output is read asynchronously so the child's pipes are drained
                  // while this method polls; no line handlers are attached, so the text is
                  // discarded.
                  if (bRunInBackground)
                  {
                     clsProc.BeginOutputReadLine();
                     clsProc.BeginErrorReadLine();
                  }

                  Log("{0} {1} started...", strApp, strCmdParams);
                  // Polls every 100 ms with no timeout, so the installer thread stays here until
                  // the started program exits, however long that takes.
                  while (!clsProc.HasExited)
                  {
                     Thread.Sleep(100);
                  }

                  if (!clsProc.HasExited)
                  {
                     clsProc.Kill();
                     Log("{0} killed...", strApp);
                  }
                  else
                  {
                     nExitCode = clsProc.ExitCode;
                     Log("{0} ended...", strApp);
                  }
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = nExitCode.ToString();
         }
         return nExitCode;
      }

      /// <summary>
      /// Mirrors Windows Installer UI level values as they may arrive in the "uilevel" context
      /// parameter; IsQuietModeRequested compares only against msiUILevelNone.
      /// </summary>
      private enum UILevel
      {
         msiUILevelNoChange = 0,              // UI level is unchanged
         msiUILevelDefault = 1,               // Default UI is used
         msiUILevelNone = 2,                  // No UI
         msiUILevelBasic = 3,                 // Basic UI
         msiUILevelReduced = 4,               // Reduced UI
         msiUILevelFull = 5,                  // Full UI
         msiUILevelHideCancel = 0x20,         // Obsolete
         msiUILevelProgressOnly = 0x40,       // Only progress bar
         msiUILevelEndDialog = 0x80,          // Success/failure dialog at end
      }

      /// <summary>
      /// Quiet mode is reported only when "uilevel" parses as an integer equal to exactly 2. A
      /// missing or non-numeric parameter gives false, and so does a combined value such as 2 |
      /// 0x40 = 0x42, because no flag bits are masked off.
      /// </summary>
      private bool IsQuietModeRequested()
      {
         bool bIsQuietMode = false;

         try
         {
            using (LogBlock clsLogger = new LogBlock("IsQuietModeRequested"))
            {
               int nUiLevel;
               if (int.TryParse(Context.Parameters["uilevel"], out nUiLevel))
               {
                  if (nUiLevel == (int)UILevel.msiUILevelNone)
                  {
                     bIsQuietMode = true;
                  }
               }

               Log("bIsQuietMode: {0}", bIsQuietMode);
            }
         }
         catch (Exception clsExcpt)
         {
            LogException(clsExcpt);
         }

         return bIsQuietMode;
      }

      /// <summary>
      /// Reports a 64-bit OS when this process uses 8-byte pointers, or when a 32-bit process is
      /// running under WOW64. If IsWow64Process is absent or the call fails, the answer is false.
      /// </summary>
      private bool Is64BitOperatingSystem()
      {
         bool bIs64BitOperatingSystem = false;

         if (IntPtr.Size == 8)
         {
            // Pointers are of size 8; this is a 64-bit process. It goes without saying, that this is a 64-bit O.S.
            bIs64BitOperatingSystem = true;
         }
         else
         {
            // Pointers appear to be of size 4; this process is either 32-bit, or a 64-bit process that has been artificially 
            // limited to 4-byte pointers. If the latter, IsWow64Process() should return true.

            bool bIsWow64Process;
            // The export is looked up before calling it, so a kernel32.dll without IsWow64Process
            // yields false here instead of an entry-point failure at the call.
            if (DoesWin32MethodExist("kernel32.dll", "IsWow64Process"))
            {
               if (WinAPI.IsWow64Process(WinAPI.GetCurrentProcess(), out bIsWow64Process))
               {
                  if (bIsWow64Process)
                  {
                     bIs64BitOperatingSystem = true;
                  }
               }
            }
         }

         return bIs64BitOperatingSystem;
      }

      private bool Is64BitProcess()
      {
         return IntPtr.Size == 8;
      }

      /// <summary>
      /// GetModuleHandle finds only modules already loaded in this process; kernel32.dll, which the
      /// only caller passes, is loaded in every Win32 process. A zero handle or a missing export
      /// both give false.
      /// </summary>
      private bool DoesWin32MethodExist(string moduleName, string methodName)
      {
         IntPtr _moduleHandle = WinAPI.GetModuleHandle(moduleName);
         if (_moduleHandle == IntPtr.Zero)
         {
            return false;
         }
         return (WinAPI.GetProcAddress(_moduleHandle, methodName) != IntPtr.Zero);
      }

      /// <summary>
      /// Ends every process whose name contains the given text, compared in lower case, and skips
      /// processes that report no threads. Each failure to kill, for example access denied or a
      /// process that already exited, is logged and the loop moves on. Kill is not followed by
      /// WaitForExit, so a process may still be ending when the caller's next step runs.
      /// </summary>
      private void KillProcess(string strProcessName)
      {
         using (LogBlock clsLogger = new LogBlock(string.Format("KillProcess({0})", strProcessName)))
         {
            foreach (Process clsProc in Process.GetProcesses())
            {
               if ((clsProc.Threads.Count > 0) && (clsProc.ProcessName.ToLower().Contains(strProcessName.ToLower())))
               {
                  Log("Killing {0}", clsProc.ProcessName);
                  try
                  {
                     clsProc.Kill();
                     Log("Killed {0}", clsProc.ProcessName);
                  }
                  catch (Exception clsExcpt)
                  {
                     LogException(clsExcpt);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Enables or disables one named privilege in the given token and returns true only when the
      /// change was applied. The privilege's LUID is looked up on the local system by name. The
      /// enabled attribute is set when enabling and 0 when disabling. AdjustTokenPrivileges can
      /// succeed without granting a privilege the token lacks. The ERROR_NOT_ALL_ASSIGNED check
      /// separates that case from real success.
      /// </summary>
      private bool SetPrivilege(IntPtr hToken, string strPrivilege, bool bEnablePrivilege)
      {
         bool bSuccess = false;
         using (LogBlock clsLogger = new LogBlock(string.Format("SetPrivilege({0}, {1})", strPrivilege, bEnablePrivilege)))
         {
            try
            {
               Log("Calling LookupPrivilegeValue");

               WinAPI.LUID luid = new WinAPI.LUID();
               if (WinAPI.LookupPrivilegeValue(IntPtr.Zero, strPrivilege, ref luid))
               {
                  WinAPI.TOKEN_PRIVILEGES tp = new WinAPI.TOKEN_PRIVILEGES();
                  tp.PrivilegeCount = 1;
                  // The structure is sized for exactly one entry, matching PrivilegeCount = 1, and
                  // Marshal.SizeOf(tp) passes that size to the call.
                  tp.Privileges = new WinAPI.LUID_AND_ATTRIBUTES[1];
                  tp.Privileges[0].Luid = luid;

                  if (bEnablePrivilege)
                  {
                     tp.Privileges[0].Attributes = (uint)WinAPI.SE_PRIVILEGE_ATTRIBUTES.SE_PRIVILEGE_ENABLED;
                  }
                  else
                  {
                     tp.Privileges[0].Attributes = 0;
                  }

                  Log("Calling AdjustTokenPrivileges");
                  if (WinAPI.AdjustTokenPrivileges(hToken, false, ref tp, (uint)Marshal.SizeOf(tp), IntPtr.Zero, IntPtr.Zero))
                  {
                     if (WinAPI.GetLastError() == (uint)WinAPI.SystemError.ERROR_NOT_ALL_ASSIGNED)
                     {
                        Log("GetLastError: ERROR_NOT_ALL_ASSIGNED");
                     }
                     else
                     {
                        bSuccess = true;
                     }
                  }
               }

               // Any failure path, including a failed lookup, logs the last Win32 error before
               // returning false.
               if (!bSuccess)
               {
                  Log("GetLastError: {0}", WinAPI.GetLastError());
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = bSuccess.ToString();
         }

         return bSuccess;
      }

      /// <summary>
      /// Builds a SID from a fixed string form and copies its binary form into unmanaged memory
      /// from AllocHGlobal. The pointer goes to the caller, which must release it with
      /// Marshal.FreeHGlobal and not FreeSid. On failure it returns IntPtr.Zero.
      /// </summary>
      private IntPtr CreateTrustedInstallerSID()
      {
         IntPtr pstcTrustedInstallerSID = IntPtr.Zero;
         using (LogBlock clsLogger = new LogBlock("CreateTrustedInstallerSID"))
         {
            try
            {
               SecurityIdentifier clsTrustedInstallerSID = new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

               byte[] baSID = new byte[clsTrustedInstallerSID.BinaryLength];
               clsTrustedInstallerSID.GetBinaryForm(baSID, 0);

               pstcTrustedInstallerSID = Marshal.AllocHGlobal(baSID.Length);
               if (pstcTrustedInstallerSID != IntPtr.Zero)
               {
                  Marshal.Copy(baSID, 0, pstcTrustedInstallerSID, baSID.Length);
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = pstcTrustedInstallerSID.ToString();
         }

         return pstcTrustedInstallerSID;
      }

      /// <summary>
      /// Returns a SID with the world authority and the single subauthority SECURITY_WORLD_RID. Its
      /// memory comes from AllocateAndInitializeSid, so the caller releases it with FreeSid. If
      /// creation fails, the error is logged and IntPtr.Zero is returned.
      /// </summary>
      private IntPtr CreateEveryoneSID()
      {
         IntPtr pSIDEveryone = IntPtr.Zero;

         using (LogBlock clsLogger = new LogBlock("CreateEveryoneSID"))
         {
            try
            {
               WinAPI.SID_IDENTIFIER_AUTHORITY SIDAuthWorld = WinAPI.SECURITY_WORLD_SID_AUTHORITY;
               if (!WinAPI.AllocateAndInitializeSid(
                  ref SIDAuthWorld,
                  1,
                  WinAPI.SECURITY_WORLD_RID,
                  0, 0, 0, 0, 0, 0, 0,
                  out pSIDEveryone))
               {
                  Log("GetLastError: {0}", WinAPI.GetLastError());
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = pSIDEveryone.ToString();
         }

         return pSIDEveryone;
      }

      /// <summary>
      /// Returns a two-subauthority SID, the built-in domain RID followed by the Administrators
      /// alias RID, under the NT authority. The caller must release it with FreeSid. It is
      /// IntPtr.Zero if allocation fails.
      /// </summary>
      private IntPtr CreateAdministratorsSID()
      {
         IntPtr pSIDAdmin = IntPtr.Zero;

         using (LogBlock clsLogger = new LogBlock("CreateAdministratorsSID"))
         {
            try
            {
               WinAPI.SID_IDENTIFIER_AUTHORITY SIDAuthNT = WinAPI.SECURITY_NT_AUTHORITY;
               if (!WinAPI.AllocateAndInitializeSid(
                  ref SIDAuthNT,
                  2,
                  WinAPI.SECURITY_BUILTIN_DOMAIN_RID,
                  WinAPI.DOMAIN_ALIAS_RID_ADMINS,
                  0, 0, 0, 0, 0, 0,
                  out pSIDAdmin))
               {
                  Log("GetLastError: {0}", WinAPI.GetLastError());
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = pSIDAdmin.ToString();
         }

         return pSIDAdmin;
      }

      /// <summary>
      /// Builds three entries that together define the file's new DACL. Everyone gets read rights,
      /// and the Administrators SID and the third SID get full rights. SET_ACCESS replaces any
      /// rights a trustee had, and no entry is inherited. The entries hold the SID pointers without
      /// copying them, so the SIDs must stay allocated until SetEntriesInAcl has run. If building
      /// fails, an empty array is returned.
      /// </summary>
      private WinAPI.EXPLICIT_ACCESS[] CreateRapiDllAccessConfigurations(IntPtr pstcEveryoneSID, IntPtr pSIDAdmin, IntPtr pstcTrustedInstaller)
      {
         List<WinAPI.EXPLICIT_ACCESS> lstclsAccessList = new List<WinAPI.EXPLICIT_ACCESS>();

         using (LogBlock clsLogger = new LogBlock("CreateAccessConfigurations"))
         {
            try
            {
               // Everyone
               WinAPI.EXPLICIT_ACCESS clsAccess = new WinAPI.EXPLICIT_ACCESS();
               {
                  clsAccess.grfAccessPermissions = (uint)WinAPI.ACCESS_RIGHTS.GENERIC_READ;
                  clsAccess.grfAccessMode = (uint)WinAPI.ACCESS_MODE.SET_ACCESS;
                  clsAccess.grfInheritance = (uint)WinAPI.INHERITANCE_FLAGS.NO_INHERITANCE;

                  clsAccess.Trustee.TrusteeForm = WinAPI.TRUSTEE_FORM.TRUSTEE_IS_SID;
                  clsAccess.Trustee.TrusteeType = WinAPI.TRUSTEE_TYPE.TRUSTEE_IS_WELL_KNOWN_GROUP;
                  clsAccess.Trustee.ptstrName = pstcEveryoneSID;
               }
               lstclsAccessList.Add(clsAccess);

               // Administrators
               clsAccess = new WinAPI.EXPLICIT_ACCESS();
               {
                  clsAccess.grfAccessPermissions = (uint)WinAPI.ACCESS_RIGHTS.GENERIC_ALL;
                  clsAccess.grfAccessMode = (uint)WinAPI.ACCESS_MODE.SET_ACCESS;
                  clsAccess.grfInheritance = (uint)WinAPI.INHERITANCE_FLAGS.NO_INHERITANCE;

                  clsAccess.Trustee.TrusteeForm = WinAPI.TRUSTEE_FORM.TRUSTEE_IS_SID;
                  clsAccess.Trustee.TrusteeType = WinAPI.TRUSTEE_TYPE.TRUSTEE_IS_GROUP;
                  clsAccess.Trustee.ptstrName = pSIDAdmin;
               }
               lstclsAccessList.Add(clsAccess);

               // TrustedInstaller
               clsAccess = new WinAPI.EXPLICIT_ACCESS();
               {
                  clsAccess.grfAccessPermissions = (uint)WinAPI.ACCESS_RIGHTS.GENERIC_ALL;
                  clsAccess.grfAccessMode = (uint)WinAPI.ACCESS_MODE.SET_ACCESS;
                  clsAccess.grfInheritance = (uint)WinAPI.INHERITANCE_FLAGS.NO_INHERITANCE;

                  clsAccess.Trustee.TrusteeForm = WinAPI.TRUSTEE_FORM.TRUSTEE_IS_SID;
                  clsAccess.Trustee.TrusteeType = WinAPI.TRUSTEE_TYPE.TRUSTEE_IS_USER;
                  clsAccess.Trustee.ptstrName = pstcTrustedInstaller;
               }
               lstclsAccessList.Add(clsAccess);
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
               // Clearing on error means the caller gets either all three entries or none, never a
               // partial list.
               lstclsAccessList.Clear();
            }

            clsLogger.EndMessage = string.Format("Created {0} ACEs", lstclsAccessList.Count);
         }

         return lstclsAccessList.ToArray();
      }

      /// <summary>
      /// Writes only the DACL of the named file, passing zero for owner, group and SACL. The result
      /// is the Win32 error code from SetNamedSecurityInfo, or uint.MaxValue if the call threw.
      /// AllowFullFileAccess tells ERROR_ACCESS_DENIED apart from other codes to decide on a retry.
      /// </summary>
      private uint SetFileAccess(string strFileName, IntPtr pstcACL)
      {
         uint nResult = uint.MaxValue;
         using (LogBlock clsLogger = new LogBlock(string.Format("SetFileAccess({0})", strFileName)))
         {
            try
            {
               nResult = WinAPI.SetNamedSecurityInfo(
                  strFileName,
                  WinAPI.SE_OBJECT_TYPE.SE_FILE_OBJECT,
                  (uint)WinAPI.INFORMATION_SETTING.DACL_SECURITY_INFORMATION,
                  IntPtr.Zero,
                  IntPtr.Zero,
                  pstcACL,
                  IntPtr.Zero);
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = nResult.ToString();
         }

         return nResult;
      }

      /// <summary>
      /// Makes the given SID the file's owner. It opens this process's token, enables
      /// SeTakeOwnershipPrivilege, writes only the owner field, then disables the privilege again.
      /// It returns true only when the owner change and the disabling both succeed. The token
      /// handle is closed whenever OpenProcessToken succeeded, whatever happened in between.
      /// </summary>
      private bool TakeOwnership(string strFileName, IntPtr pSIDAdmin)
      {
         bool bIsSuccess = false;

         using (LogBlock clsLogger = new LogBlock(string.Format("TakeOwnership({0})", strFileName)))
         {
            try
            {
               Log("Calling OpenProcessToken");

               IntPtr hToken;
               if (WinAPI.OpenProcessToken(WinAPI.GetCurrentProcess(), (uint)WinAPI.ACCESS_RIGHTS.TOKEN_ADJUST_PRIVILEGES, out hToken))
               {
                  Log("Calling SetPrivilege TakeOwnership=true");
                  // Setting an owner other than oneself needs the take-ownership privilege
                  // enabled, so a false result here skips straight to closing the token.
                  if (SetPrivilege(hToken, "SeTakeOwnershipPrivilege", true))
                  {
                     Log("Calling SetNamedSecurityInfo Ownership");
                     
                     uint nResult = WinAPI.SetNamedSecurityInfo(
                        strFileName,
                        WinAPI.SE_OBJECT_TYPE.SE_FILE_OBJECT,
                        (uint)WinAPI.INFORMATION_SETTING.OWNER_SECURITY_INFORMATION,
                        pSIDAdmin,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero);
                     
                     if (nResult == (uint)WinAPI.SystemError.ERROR_SUCCESS)
                     {
                        Log("Ownership taken");

                        Log("Calling SetPrivilege TakeOwnership=false");
                        if (SetPrivilege(hToken, "SeTakeOwnershipPrivilege", false))
                        {
                           bIsSuccess = true;
                        }
                     }
                     else
                     {
                        Log("SetNamedSecurityInfo Ownership error: {0}", nResult);
                     }
                  }

                  WinAPI.CloseHandle(hToken);
               }
               else
               {
                  Log("OpenProcessToken error; {0}", WinAPI.GetLastError());
               }
            }
            catch (Exception clsExcpt)
            {
               LogException(clsExcpt);
            }

            clsLogger.EndMessage = bIsSuccess.ToString();
         }

         return bIsSuccess;
      }

      /// <summary>
      /// Gives the file a new DACL built from the three entries of
      /// CreateRapiDllAccessConfigurations. If the first write is refused with ERROR_ACCESS_DENIED,
      /// it takes ownership for Administrators and retries once. The SIDs are created in a nested
      /// order, and each is released only if it was created, in reverse order. Any other failure
      /// leaves the file untouched and returns false.
      /// </summary>
      private bool AllowFullFileAccess(string strFileName)
      {
         const string strSubLabel = "AllowFullFileAccess";
         bool bIsRapiDllOpenAccessAdded = false;
         Log("{0}({1})", strSubLabel, strFileName);

         try
         {
            IntPtr pstcTrustedInstallerSID = CreateTrustedInstallerSID();

            if (pstcTrustedInstallerSID != IntPtr.Zero)
            {
               IntPtr pstcEveryoneSID = CreateEveryoneSID();

               if (pstcEveryoneSID != IntPtr.Zero)
               {
                  IntPtr pstcAdminSID = CreateAdministratorsSID();

                  if (pstcAdminSID != IntPtr.Zero)
                  {

                     // If building the entries threw, this array is empty and SetEntriesInAcl
                     // builds a DACL with no entries from it.
                     WinAPI.EXPLICIT_ACCESS[] aclsAccessArray = CreateRapiDllAccessConfigurations(pstcEveryoneSID, pstcAdminSID, pstcTrustedInstallerSID);

                     Log("Calling SetEntriesInAcl");

                     IntPtr pstcRapiDllACL;
                     // Passing IntPtr.Zero as the old ACL makes the result contain only these
                     // entries; the ACL is allocated by the system and released with LocalFree
                     // below.
                     uint nResult = WinAPI.SetEntriesInAcl(aclsAccessArray.Length, aclsAccessArray, IntPtr.Zero, out pstcRapiDllACL);
                     if (nResult == (uint)WinAPI.SystemError.ERROR_SUCCESS)
                     {
                        nResult = SetFileAccess(strFileName, pstcRapiDllACL);
                        if (nResult == (uint)WinAPI.SystemError.ERROR_SUCCESS)
                        {
                           bIsRapiDllOpenAccessAdded = true;
                        }
                        else if ((nResult == (uint)WinAPI.SystemError.ERROR_ACCESS_DENIED) && TakeOwnership(strFileName, pstcAdminSID))
                        {
                           nResult = SetFileAccess(strFileName, pstcRapiDllACL);
                           if (nResult == (uint)WinAPI.SystemError.ERROR_SUCCESS)
                           {
                              bIsRapiDllOpenAccessAdded = true;
                           }
                        }

                        // The ACL is freed once both attempts are done, since SetFileAccess reads
                        // it on each call.
                        WinAPI.LocalFree(pstcRapiDllACL);
                     }
                     else
                     {
                        Log("SetEntriesInAcl error: {0}", nResult);
                     }

                     WinAPI.FreeSid(pstcAdminSID);
                  }

                  WinAPI.FreeSid(pstcEveryoneSID);
               }
            }

            // Only this SID was allocated with AllocHGlobal, so it is freed with FreeHGlobal here;
            // the SIDs from AllocateAndInitializeSid are freed with FreeSid above.
            if (pstcTrustedInstallerSID != IntPtr.Zero)
            {
               Marshal.FreeHGlobal(pstcTrustedInstallerSID);
            }
         }
         catch (Exception clsExcpt)
         {
            LogException(clsExcpt);
         }

         return bIsRapiDllOpenAccessAdded;
      }
      #endregion
   }
}
