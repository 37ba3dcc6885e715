using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace InstallHelper.Tests
{
   public class InstallHelperTests : IDisposable
   {
      private readonly string m_strInstallFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

      public InstallHelperTests()
      {
         // The temporary folder stands for the install folder: it holds the driver installer's stand-in.
         Directory.CreateDirectory(m_strInstallFolder);
         File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dpinst64.exe"), Path.Combine(m_strInstallFolder, "dpinst64.exe"));
      }

      public void Dispose()
      {
         Directory.Delete(m_strInstallFolder, true);
      }

      /// <summary>
      /// Creates the installer with its Context as the install framework sets it.
      /// </summary>
      private InstallHelper CreateInstaller(params string[] astrArgs)
      {
         InstallHelper clsInstaller = new InstallHelper();
         clsInstaller.Context = new InstallContext(null, astrArgs);
         clsInstaller.Context.Parameters["assemblypath"] = Path.Combine(m_strInstallFolder, "InstallHelper.exe");
         return clsInstaller;
      }

      private static object CallPrivate(Type clsType, object clsTarget, string strMethod, params object[] aclsArgs)
      {
         try
         {
            return clsType.GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(clsTarget, aclsArgs);
         }
         catch (TargetInvocationException clsExcpt)
         {
            throw clsExcpt.InnerException;
         }
      }

      /// <summary>
      /// Raises the event as the framework's Install or Uninstall does, and returns the installer's log.
      /// </summary>
      private static string Raise(InstallHelper clsInstaller, string strMethod)
      {
         StringWriter clsLog = new StringWriter();
         TextWriterTraceListener clsListener = new TextWriterTraceListener(clsLog);
         Trace.Listeners.Add(clsListener);
         try
         {
            CallPrivate(typeof(Installer), clsInstaller, strMethod, new Hashtable());
         }
         finally
         {
            Trace.Listeners.Remove(clsListener);
         }
         return clsLog.ToString();
      }

      [Fact]
      public void Install_StopsSyncToolsAndIsRefusedAtRapiStepBeforeDriverInstaller()
      {
         string strWmdc = Path.Combine(m_strInstallFolder, "wmdc");
         File.Copy("/bin/sleep", strWmdc);

         using (Process clsWmdc = Process.Start(strWmdc, "60"))
         {
            Exception clsExcpt = Assert.Throws<Exception>(() => Raise(CreateInstaller("inf=driver.inf", "uilevel=2"), "OnBeforeInstall"));

            Assert.Contains("left-over 'Windows Mobile Device Center' files", clsExcpt.Message);
            Assert.True(clsWmdc.WaitForExit(5000));
            Assert.False(File.Exists(Path.Combine(m_strInstallFolder, "DPINST.LOG")));
         }
      }

      [Fact]
      public void Uninstall_RunsDriverUninstallForInfAndDoesNotThrowWhenItFails()
      {
         string strInf = Path.Combine(m_strInstallFolder, "missing.inf");

         string strLog = Raise(CreateInstaller("inf=missing.inf"), "OnBeforeUninstall");

         Assert.Contains("+OnBeforeUninstall", strLog);
         Assert.Contains("-OnBeforeUninstall", strLog);
         // The stand-in records the call and its failure code; Linux passes on only its low byte.
         Assert.Equal(string.Format("/u {0} /d | {0} | 0x80010000", strInf), File.ReadAllText(Path.Combine(m_strInstallFolder, "DPINST.LOG")).Trim());
      }

      [Fact]
      public void IsDPInstSuccess_OnlyTopByteDecides()
      {
         InstallHelper clsInstaller = CreateInstaller();

         foreach (int nCode in new[] { 0, 0x40000000, 0x40000102 })
         {
            Assert.True((bool)CallPrivate(typeof(InstallHelper), clsInstaller, "IsDPInstSuccess", nCode));
         }
         foreach (int nCode in new[] { unchecked((int)0x80010000), -1, int.MinValue })
         {
            Assert.False((bool)CallPrivate(typeof(InstallHelper), clsInstaller, "IsDPInstSuccess", nCode));
         }
      }

      [Fact]
      public void IsQuietModeRequested_OnlyForUiLevelNone()
      {
         Assert.True((bool)CallPrivate(typeof(InstallHelper), CreateInstaller("uilevel=2"), "IsQuietModeRequested"));
         foreach (string[] astrArgs in new[] { new[] { "uilevel=5" }, new string[0], new[] { "uilevel=none" } })
         {
            Assert.False((bool)CallPrivate(typeof(InstallHelper), CreateInstaller(astrArgs), "IsQuietModeRequested"));
         }
      }
   }
}
