// Stand-in for the driver package installer (dpinst64.exe) that InstallHelper runs. It installs no
// driver: it logs each call to DPINST.LOG beside itself and exits with the real program's code
// layout 0xWWXXYYZZ: WW flags (0x80: a package failed), XX packages not installed, YY packages
// copied to the driver store but not installed on a device, ZZ packages installed on a device.
using System;
using System.IO;

namespace DPInst
{
   public static class Program
   {
      public static int Main(string[] astrArgs)
      {
         string strFolder = AppDomain.CurrentDomain.BaseDirectory;
         int nFlags = 0, nNotInstalled = 0, nCopiedNotInstalled = 0, nInstalled = 0;
         string[] astrInfs;
         int nUninstall = Array.FindIndex(astrArgs, strArg => strArg.Equals("/u", StringComparison.OrdinalIgnoreCase));

         if (nUninstall >= 0 && nUninstall + 1 < astrArgs.Length)
         {
            // Uninstall: the named package is removed; one that isn't there has failed.
            astrInfs = new[] { Path.GetFullPath(astrArgs[nUninstall + 1]) };
            if (File.Exists(astrInfs[0]))
            {
               File.Delete(astrInfs[0]);
               nInstalled++;
            }
            else
            {
               nNotInstalled++;
               nFlags |= 0x80;
            }
         }
         else
         {
            // Install: no device is attached, so every package is only copied to the store.
            astrInfs = Directory.GetFiles(strFolder, "*.inf");
            nCopiedNotInstalled = astrInfs.Length;
            if (nCopiedNotInstalled == 0)
            {
               nFlags |= 0x80;
            }
         }

         int nExitCode = (nFlags << 24) | (nNotInstalled << 16) | (nCopiedNotInstalled << 8) | nInstalled;

         // The code is logged too, because Linux hands a parent only the low byte of an exit code.
         File.AppendAllText(Path.Combine(strFolder, "DPINST.LOG"),
            string.Format("{0} | {1} | 0x{2:X8}{3}", string.Join(" ", astrArgs), string.Join(", ", astrInfs), nExitCode, Environment.NewLine));

         return nExitCode;
      }
   }
}
