/*
 * Decides whether a file carries a valid Authenticode signature and who signed it, and returns a
 * FileSig with a status word and a short display text. Check first verifies any signature embedded
 * in the file with WinVerifyTrust. When that finds no signature or no provider, it hashes the
 * file, looks the hash up in the system catalogs (SHA256 first, then SHA1) and takes that verdict
 * instead. Both paths go through Run, which opens a WinVerifyTrust state, reads the signing
 * certificate from it and then closes it. Verdicts are cached by path and file stamp under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using WarpSentinel.Core;
using System.Security.Cryptography.X509Certificates;

namespace WarpSentinel.Win {
  internal static class Authenticode {
    /// <summary>
    /// WinVerifyTrust results that Check maps to named statuses; zero means Valid, and any code not
    /// listed here ends up as Untrusted.
    /// </summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
    private const int CRYPT_E_FILE_ERROR = unchecked((int)0x80092003);
    /// <summary>
    /// Never throws, because any exception leaves a fresh FileSig. The early returns for missing,
    /// cloud-only or oversized files leave the try block before the cache write, so those answers
    /// are recomputed on every call.
    /// </summary>
    public static FileSig Check(string path) {
      // The key is the lower-cased path plus FileAttr.Stamp, so a cached verdict is reused only
      // while that stamp stays the same; a null path contributes an empty prefix.
      var key = (path ?? "").ToLowerInvariant() + FileAttr.Stamp(path);
      // The lock covers only the lookup. Two threads can verify the same file at once, and the
      // later write simply overwrites an identical entry.
      lock (Gate) { FileSig cached; if (Cache.TryGetValue(key, out cached)) return cached; }
      var result = new FileSig();
      try {
        if (!System.IO.File.Exists(path)) { result.Status = "Missing"; result.Text = "pliku już nie ma"; return result; }
        if (FileAttr.IsCloudOnly(path)) { result.Text = "plik tylko w chmurze, podpisu nie sprawdzono"; return result; }
        long len = new System.IO.FileInfo(path).Length;
        // 268435456 bytes is 256 MiB; bigger files are never hashed here.
        if (len > 268435456L) { result.Text = "duży plik, podpisu nie sprawdzono"; return result; }
        string signer;
        int hr = VerifyEmbedded(path, out signer);
        // Only these two codes try the catalog path. A catalog result of int.MinValue means no
        // catalog matched, and the embedded result and signer are kept.
        if (hr == TRUST_E_NOSIGNATURE || hr == TRUST_E_PROVIDER_UNKNOWN) {
          string catSigner; int catHr = VerifyCatalog(path, out catSigner);
          if (catHr != int.MinValue) { hr = catHr; signer = catSigner; }
        }
        // The certificate subject is reduced to its CN before display, and ?? "" keeps Signer
        // non-null for the Length test below.
        result.Signer = Privacy.Limit(CertName(signer), 60, false) ?? "";
        if (hr == 0) { result.Status = "Valid"; result.Text = "podpis: " + result.Signer; }
        else if (hr == TRUST_E_NOSIGNATURE || hr == TRUST_E_PROVIDER_UNKNOWN) { result.Status = "NotSigned"; result.Text = "bez podpisu cyfrowego"; }
        else if (hr == TRUST_E_SUBJECT_FORM_UNKNOWN || hr == CRYPT_E_FILE_ERROR) { result.Status = "Unknown"; result.Text = "podpisu nie sprawdzono"; }
        else if (hr == TRUST_E_BAD_DIGEST) { result.Status = "Bad"; result.Text = "podpis uszkodzony - plik zmieniony po podpisaniu"; }
        else { result.Status = "Untrusted"; result.Text = "podpis niezaufany"; if (result.Signer.Length > 0) result.Text += " (" + result.Signer + ")"; }
      } catch (Exception) { result = new FileSig(); }
      // Unknown verdicts are left out of the cache so the next call checks the file again.
      if (result.Status != "Unknown") lock (Gate) Cache[key] = result;
      return result;
    }
    /// <summary>
    /// Entries are only ever added; ordinal comparison is enough because the path part of the key
    /// is already lower-cased.
    /// </summary>
    private static readonly Dictionary<string, FileSig> Cache =
      new Dictionary<string, FileSig>(StringComparer.Ordinal);
    private static readonly object Gate = new object();
    private static readonly Regex Cn =
      new Regex(@"CN=(""[^""]+""|[^,]+)");
    /// <summary>
    /// For "CN=Example Signer, O=Example" the result is "Example Signer"; a quoted CN loses its
    /// quotes, and a subject without CN is returned unchanged.
    /// </summary>
    private static string CertName(string subject) {
      if (string.IsNullOrEmpty(subject)) return "";
      var match = Cn.Match(subject);
      return match.Success ? match.Groups[1].Value.Trim().Trim('"') : subject;
    }
    /// <summary>
    /// Walks the open state from provider data to signer 0 to certificate 0 of its chain, and
    /// returns "" at the first missing link or on any exception.
    /// </summary>
    private static string Signer(IntPtr state) {
      try {
        if (state == IntPtr.Zero) return "";
        var prov = Native.WTHelperProvDataFromStateData(state);
        if (prov == IntPtr.Zero) return "";
        var signer = Native.WTHelperGetProvSignerFromChain(prov, 0, false, 0);
        if (signer == IntPtr.Zero) return "";
        var chain = Native.WTHelperGetProvCertFromChain(signer, 0);
        if (chain == IntPtr.Zero) return "";
        // The certificate context pointer is the second pointer-sized field of the chain element,
        // after a 32-bit size padded to pointer width, so the offset is IntPtr.Size on both 32-bit
        // and 64-bit.
        var certContext = Marshal.ReadIntPtr(chain, IntPtr.Size);
        if (certContext == IntPtr.Zero) return "";
        using (var cert = new X509Certificate2(certContext)) { return cert.Subject ?? ""; }
      } catch (Exception) { return ""; }
    }
    /// <summary>
    /// Copies data to unmanaged memory and verifies it. It copies the struct back to get
    /// hWVTStateData, reads the signer while that state is still open, then sends the same struct
    /// with CLOSE to release the state. The result of the first call is the one returned.
    /// </summary>
    private static int Run(Native.WINTRUST_DATA data, out string signer) {
      var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.WINTRUST_DATA)));
      try {
        Marshal.StructureToPtr(data, ptr, false);
        var hr = Native.WinVerifyTrust(IntPtr.Zero, Native.WINTRUST_ACTION_GENERIC_VERIFY_V2, ptr);
        Marshal.PtrToStructure(ptr, data);
        // With no signature there is no signer chain to walk, so the lookup is skipped.
        signer = hr == TRUST_E_NOSIGNATURE ? "" : Signer(data.hWVTStateData);
        data.dwStateAction = Native.WTD_STATEACTION_CLOSE;
        Marshal.StructureToPtr(data, ptr, false);
        Native.WinVerifyTrust(IntPtr.Zero, Native.WINTRUST_ACTION_GENERIC_VERIFY_V2, ptr);
        return hr;
      } finally { Marshal.FreeHGlobal(ptr); }
    }
    /// <summary>
    /// WinVerifyTrust reads the path and file-info buffers during both the verify and the close
    /// call, so they are freed only after Run returns.
    /// </summary>
    private static int VerifyEmbedded(string path, out string signer) {
      var info = new Native.WINTRUST_FILE_INFO();
      var filePtr = Marshal.StringToHGlobalUni(path);
      var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.WINTRUST_FILE_INFO)));
      try {
        info.pcwszFilePath = filePtr;
        Marshal.StructureToPtr(info, infoPtr, false);
        var data = new Native.WINTRUST_DATA { dwUnionChoice = Native.WTD_CHOICE_FILE, pInfo = infoPtr };
        return Run(data, out signer);
      } finally { Marshal.FreeHGlobal(infoPtr); Marshal.FreeHGlobal(filePtr); }
    }
    /// <summary>
    /// The first algorithm that gives anything other than int.MinValue wins, even when that result
    /// is a failure code; int.MinValue comes back only when neither algorithm finds a catalog.
    /// </summary>
    private static int VerifyCatalog(string path, out string signer) {
      signer = "";
      foreach (var algorithm in new[] { "SHA256", "SHA1" }) {
        int result = VerifyCatalog(path, algorithm, out signer);
        if (result != int.MinValue) return result;
      }
      return int.MinValue;
    }
    /// <summary>
    /// Hashes the open file with the catalog context's algorithm, finds a catalog that lists the
    /// hash, and verifies the file as a member of that catalog. Every failure before verification
    /// returns int.MinValue.
    /// </summary>
    private static int VerifyCatalog(string path, string algorithm, out string signer) {
      signer = "";
      IntPtr context = IntPtr.Zero, catalog = IntPtr.Zero;
      try {
        if (!Native.CryptCATAdminAcquireContext2(out context, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
          return int.MinValue;
        using (var file = Native.CreateFile(path, Native.GENERIC_READ, Native.FILE_SHARE_ALL, IntPtr.Zero,
                                            Native.OPEN_EXISTING, 0, IntPtr.Zero)) {
          if (file.IsInvalid) return int.MinValue;
          int size = 0;
          // First call with a null buffer only reports the hash size in bytes.
          Native.CryptCATAdminCalcHashFromFileHandle2(context, file, ref size, null, 0);
          // Sizes outside 1 to 256 bytes are rejected before the buffer is allocated.
          if (size <= 0 || size > 256) return int.MinValue;
          var hash = new byte[size];
          if (!Native.CryptCATAdminCalcHashFromFileHandle2(context, file, ref size, hash, 0))
            return int.MinValue;
          catalog = Native.CryptCATAdminEnumCatalogFromHash(context, hash, size, 0, IntPtr.Zero);
          if (catalog == IntPtr.Zero) return int.MinValue;
          var info = new Native.CATALOG_INFO { cbStruct = Marshal.SizeOf(typeof(Native.CATALOG_INFO)) };
          if (!Native.CryptCATCatalogInfoFromContext(catalog, ref info, 0)) return int.MinValue;
          // The member tag is the hash as uppercase hex, two digits per byte; bytes 0x0A, 0xFF
          // give "0AFF".
          var hex = new StringBuilder(size * 2);
          foreach (var b in hash) hex.Append(b.ToString("X2"));
          var catalogPtr = Marshal.StringToHGlobalUni(info.wszCatalogFile);
          var tagPtr = Marshal.StringToHGlobalUni(hex.ToString());
          var memberPtr = Marshal.StringToHGlobalUni(path);
          var hashPtr = Marshal.AllocHGlobal(size);
          var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.WINTRUST_CATALOG_INFO)));
          try {
            Marshal.Copy(hash, 0, hashPtr, size);
            var cat = new Native.WINTRUST_CATALOG_INFO {
              pcwszCatalogFilePath = catalogPtr, pcwszMemberTag = tagPtr,
              pcwszMemberFilePath = memberPtr, hMemberFile = file.DangerousGetHandle(),
              pbCalculatedFileHash = hashPtr, cbCalculatedFileHash = size, hCatAdmin = context
            };
            Marshal.StructureToPtr(cat, dataPtr, false);
            return Run(new Native.WINTRUST_DATA { dwUnionChoice = Native.WTD_CHOICE_CATALOG,
                                                  pInfo = dataPtr }, out signer);
          } finally {
            Marshal.FreeHGlobal(dataPtr); Marshal.FreeHGlobal(hashPtr);
            Marshal.FreeHGlobal(memberPtr); Marshal.FreeHGlobal(tagPtr); Marshal.FreeHGlobal(catalogPtr);
          }
        }
      } catch (Exception) { return int.MinValue; }
      finally {
        // The catalog came from context, so it is released before the context itself.
        if (catalog != IntPtr.Zero) Native.CryptCATAdminReleaseCatalogContext(context, catalog, 0);
        if (context != IntPtr.Zero) Native.CryptCATAdminReleaseContext(context, 0);
      }
    }
  }
}
