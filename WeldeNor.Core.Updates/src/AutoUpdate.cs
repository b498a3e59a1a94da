/*
 * Works out where updates are downloaded (under the shared application-data folder), where they
 * run (under Program Files) and where the status file lives (inside the download folder). It also
 * reads a machine-wide registry policy that can switch updating off.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WeldeNor.Core.Updates;

/// <summary>
/// Päivityksen hakemisto- ja tilatiedostopolut sekä käytäntöasetus.
/// </summary>
public static class AutoUpdate
{
   /// <summary>Latauskansio yhteisessä sovellustietokansiossa.</summary>
   public static string DataDir => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "WeldeNor", "Update");

   /// <summary>Päivityksen ajokansio Program Files -kansiossa.</summary>
   public static string RunRootDir => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      "WeldeNor.update");

   public static string StatusFile => Path.Combine(DataDir, "status.json");

   [SupportedOSPlatform("windows")]
   public static bool IsDisabledByPolicy()
   {
      try
      {
         using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\WeldeNor");
         // Only a DWORD value of exactly 0 disables updates. A missing key or value, a value of
         // another type, or any registry error leaves updates enabled.
         return key?.GetValue("AutoUpdate") is int value && value == 0;
      }
      catch
      {
         return false;
      }
   }
}
