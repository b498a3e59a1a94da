/*
 * Decides whether a downloaded setup file may be launched by running checks in a fixed order,
 * returning the first failure as a short reason or null when all pass. VerifyAuthenticode asks the
 * Windows trust API to validate the signature and chain, including revocation. CheckSigner then
 * inspects the signing certificate's subject, issuer and key usages, and CheckVersionInfo compares
 * the file's version resource with the release version. The private structs mirror the native
 * layout the trust API reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WeldeNor.Core.Updates;

/// <summary>Varmistaa asennusohjelman tekijän allekirjoituksen ennen käynnistystä.</summary>
public static class SetupSignature
{
   /// <summary>
   /// Sallitut Trusted Signingin myöntäjäketjujen nimet; varmenne vaihtuu muutaman päivän
   /// välein.
   /// </summary>
   public static readonly IReadOnlyList<string> IssuerPrefixes = new[]
   {
      "Microsoft ID Verified CS EOC CA",
      "Microsoft ID Verified CS AOC CA"
   };

   private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

   [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
   private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

   /// <summary>Null on hyväksyntä; muuten lyhyt kieltoperuste lokia ja apuohjelman ilmoitusta varten.</summary>
   [SupportedOSPlatform("windows")]
   public static string? Verify(string path, Version expected)
   {
      // A result of 0 means the signature and chain verified. Any other value is an HRESULT-style
      // code that Describe turns into text.
      var trust = VerifyAuthenticode(path);
      if (trust != 0)
         return $"allekirjoitus ei ole voimassa ({Describe(trust)})";
      X509Certificate2 certificate;
      try
      {
         // Reads the signer certificate embedded in the file. A file without a readable signature
         // throws CryptographicException, which becomes a reason instead of propagating.
         certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
      }
      catch (CryptographicException ex)
      {
         return $"allekirjoittajan varmennetta ei voitu lukea ({ex.Message})";
      }

      using (certificate)
      {
         var identity_reason = CheckSigner(certificate);
         if (identity_reason is not null)
            return identity_reason;
      }

      // Signer checks come first so version info is only trusted from a file already known to be
      // signed by Calnovan Oy.
      return CheckVersionInfo(path, expected);
   }

   public static string? CheckSigner(X509Certificate2 certificate)
   {
      var subject = Names(certificate.SubjectName);
      // The common name, organization and country must each appear as a single-valued name part
      // with exactly these values. The comparison is ordinal, so a difference in case or spacing
      // fails.
      if (!Has(subject, "2.5.4.3", "Calnovan Oy")
         || !Has(subject, "2.5.4.10", "Calnovan Oy")
         || !Has(subject, "2.5.4.6", "FI"))
      {
         return $"allekirjoittaja ei ole Calnovan Oy ({certificate.Subject})";
      }

      var issuer = Names(certificate.IssuerName);
      // The issuer common name only has to start with one of IssuerPrefixes, so names with text
      // after a prefix pass. The issuer organization must match exactly.
      if (!issuer.Any(n => n.Oid == "2.5.4.3" && IssuerPrefixes.Any(p => n.Value.StartsWith(p, StringComparison.Ordinal)))
         || !Has(issuer, "2.5.4.10", "Microsoft Corporation"))
      {
         return $"varmenteen myöntäjä ei ole Microsoft Trusted Signing ({certificate.Issuer})";
      }

      // Usages from every enhanced-key-usage extension are merged into one set. Both listed usages
      // must be present, so a certificate without such an extension fails.
      var purposes = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
         .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).Select(o => o.Value)
         .ToHashSet(StringComparer.Ordinal);
      if (!purposes.Contains("1.3.6.1.5.5.7.3.3") || !purposes.Contains("1.3.6.1.4.1.311.97.1.0"))
         return "varmenteessa ei ole Trusted Signingin koodin allekirjoituksen käyttötarkoitusta";
      return null;
   }

   public static string? CheckVersionInfo(string path, Version expected)
   {
      // The product name must match exactly, while the original file name comparison ignores case.
      var info = FileVersionInfo.GetVersionInfo(path);
      if (!string.Equals(info.ProductName, "WeldeNor", StringComparison.Ordinal)
         || !string.Equals(info.OriginalFilename, "WeldeNor.Setup.dll", StringComparison.OrdinalIgnoreCase))
      {
         return $"tiedosto ei ole WeldeNorin asennusohjelma ({info.ProductName}, {info.OriginalFilename})";
      }

      if (!UpdateManifest.TryParseVersion(info.FileVersion, out var version)
         || version != UpdateManifest.Normalize(expected))
      {
         return $"asennusohjelman versio {info.FileVersion} ei ole julkaisutiedoston versio {expected}";
      }

      return null;
   }

   [SupportedOSPlatform("windows")]
   public static int VerifyAuthenticode(string path)
   {
      // Both unmanaged blocks are freed in the finally only after the close call, so the native
      // path and file info stay valid for both WinVerifyTrust calls.
      var path_ptr = Marshal.StringToHGlobalUni(path);
      var file = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
      try
      {
         Marshal.StructureToPtr(new WintrustFileInfo
         {
            cbStruct = (uint) Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = path_ptr
         }, file, false);
         var data = new WintrustData
         {
            cbStruct = (uint) Marshal.SizeOf<WintrustData>(),
            dwUIChoice = 2, // WTD_UI_NONE
            fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
            dwUnionChoice = 1, // WTD_CHOICE_FILE
            pFile = file,
            dwStateAction = 1, // WTD_STATEACTION_VERIFY
            dwProvFlags = 0x80 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
         };
         var action = GenericVerifyV2;
         // A window handle of -1 tells WinVerifyTrust there is no interactive user, so no dialog
         // can appear.
         var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data); // INVALID_HANDLE_VALUE
         // The verify call leaves state in data.hWVTStateData, and this close call releases it.
         // The close call's own result is ignored, so the verify result is what gets returned.
         data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
         WinVerifyTrust(new IntPtr(-1), ref action, ref data);
         return result;
      }
      finally
      {
         Marshal.FreeHGlobal(file);
         Marshal.FreeHGlobal(path_ptr);
      }
   }

   /// <summary>
   /// Casting to uint lets negative results match the hex cases; for example, -2146762496 becomes
   /// 0x800B0100, a missing signature. Unlisted codes are shown as eight hex digits.
   /// </summary>
   public static string Describe(int result) => (uint) result switch
   {
      0x80096010 => "tiedosto on muuttunut allekirjoituksen jälkeen",
      0x800B0100 => "ei allekirjoitusta",
      0x800B0101 => "varmenne on vanhentunut",
      0x800B0109 => "varmenneketju ei johda luotettuun juureen",
      0x800B010C => "varmenne on mitätöity",
      0x800B010E => "sulkulistaa ei voitu tarkistaa",
      0x800B0111 => "varmenne on merkitty epäluotettavaksi",
      var value => $"0x{value:X8}"
   };

   private sealed record Name(string Oid, string Value);

   /// <summary>
   /// Multi-valued name parts are skipped entirely, so an attribute that appears only inside one
   /// never satisfies Has or the issuer prefix check.
   /// </summary>
   private static List<Name> Names(X500DistinguishedName name)
   {
      var list = new List<Name>();
      foreach (var relative in name.EnumerateRelativeDistinguishedNames())
      {
         if (!relative.HasMultipleElements && relative.GetSingleElementType().Value is { } oid
            && relative.GetSingleElementValue() is { } value)
         {
            list.Add(new Name(oid, value));
         }
      }
      return list;
   }

   private static bool Has(List<Name> names, string oid, string value) => names.Any(
      n => n.Oid == oid && string.Equals(n.Value, value, StringComparison.Ordinal));

   /// <summary>
   /// Sequential layout mirrors the native structure field by field, so fields must not be
   /// reordered or removed. cbStruct carries the marshaled size.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   private struct WintrustFileInfo
   {
      public uint cbStruct;
      public IntPtr pcwszFilePath;
      public IntPtr hFile;
      public IntPtr pgKnownSubject;
   }

   [StructLayout(LayoutKind.Sequential)]
   private struct WintrustData
   {
      public uint cbStruct;
      public IntPtr pPolicyCallbackData;
      public IntPtr pSIPClientData;
      public uint dwUIChoice;
      public uint fdwRevocationChecks;
      public uint dwUnionChoice;
      public IntPtr pFile;
      public uint dwStateAction;
      public IntPtr hWVTStateData;
      public IntPtr pwszURLReference;
      public uint dwProvFlags;
      public uint dwUIContext;
      public IntPtr pSignatureSettings;
   }
}
