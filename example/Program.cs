using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

namespace Example
{
   /// <summary>
   /// Does the install framework's part: creates InstallHelper, hands it an InstallContext made
   /// from the command line plus "assemblypath", and raises BeforeInstall, or BeforeUninstall when
   /// the parameter "u" is given, as the framework's Install and Uninstall do first.
   /// </summary>
   public class Program : InstallHelper.InstallHelper
   {
      public static int Main(string[] astrArgs)
      {
         Program clsInstaller = new Program();
         string strAssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallHelper.exe");

         // The path is set apart from the command line because Mono's InstallContext lowercases
         // what it parses, and Linux paths are case-sensitive.
         clsInstaller.Context = new InstallContext(null, astrArgs);
         clsInstaller.Context.Parameters["assemblypath"] = strAssemblyPath;

         try
         {
            if (clsInstaller.Context.Parameters.ContainsKey("u"))
            {
               clsInstaller.OnBeforeUninstall(new Hashtable());
            }
            else
            {
               clsInstaller.OnBeforeInstall(new Hashtable());
            }
         }
         catch (Exception clsExcpt)
         {
            Console.WriteLine(clsExcpt.Message);
            return 1;
         }

         return 0;
      }
   }
}
