/*
 * Platform-invoke declarations and interop layouts for kernel32, dwmapi and wintrust. They cover
 * opening files by name or id, resolving paths, device control, window frame colors, and the
 * Authenticode and catalog APIs. The WinTrust types are sealed classes with sequential layout
 * whose field initializers already hold cbStruct and the default flags, so a new instance is ready
 * to copy to unmanaged memory with StructureToPtr. The class holds no state.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WarpSentinel.Win {
  internal static class Native {
    /// <summary>
    /// FILE_SHARE_ALL combines read, write and delete sharing, so opening a file does not block
    /// other processes that use it.
    /// </summary>
    public const uint GENERIC_READ = 0x80000000, FILE_READ_ATTRIBUTES = 0x80,
                      FILE_SHARE_ALL = 0x07, OPEN_EXISTING = 3,
                      FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
                                                   uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr inBuf, int inSize,
                                              IntPtr outBuf, int outSize, out int returned, IntPtr overlapped);
    /// <summary>
    /// Size = 24 reserves the full width of the native id union after dwSize and Type, although
    /// only the 64-bit FileId view at offset 8 is declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct FILE_ID_DESCRIPTOR {
      [FieldOffset(0)] public uint dwSize;
      [FieldOffset(4)] public int Type;
      [FieldOffset(8)] public long FileId;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeFileHandle OpenFileById(SafeFileHandle hint, ref FILE_ID_DESCRIPTOR id,
                                                     uint access, uint share, IntPtr security, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int size, int flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int QueryDosDevice(string device, StringBuilder target, int size);
    /// <summary>
    /// Milliseconds since system start as a 64-bit count, so it does not wrap the way the 32-bit
    /// tick count does.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")]
    public static extern bool AttachConsole(int pid);
    /// <summary>
    /// Attribute ids for DwmSetWindowAttribute, which takes each value through ref int together
    /// with its byte size.
    /// </summary>
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_BORDER_COLOR = 34,
                     DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36;
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
      new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    public const int WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1,
                     WTD_CHOICE_CATALOG = 2, WTD_STATEACTION_VERIFY = 1,
                     WTD_STATEACTION_CLOSE = 2, WTD_REVOCATION_CHECK_NONE = 0x10,
                     WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public sealed class WINTRUST_FILE_INFO {
      /// <summary>
      /// cbStruct is computed from the managed layout, and the API uses it to know which version of
      /// the struct it received.
      /// </summary>
      public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
      public IntPtr pcwszFilePath;
      public IntPtr hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public sealed class WINTRUST_CATALOG_INFO {
      public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)), dwCatalogVersion = 0;
      public IntPtr pcwszCatalogFilePath, pcwszMemberTag, pcwszMemberFilePath, hMemberFile,
                    pbCalculatedFileHash;
      public int cbCalculatedFileHash;
      public IntPtr pcCatalogContext = IntPtr.Zero, hCatAdmin;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CATALOG_INFO {
      public int cbStruct;
      /// <summary>
      /// An inline fixed buffer of 260 UTF-16 characters; ByValTStr truncates a longer value.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }
    [StructLayout(LayoutKind.Sequential)]
    public sealed class WINTRUST_DATA {
      public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
      public IntPtr pPolicyCallbackData = IntPtr.Zero, pSIPClientData = IntPtr.Zero;
      /// <summary>
      /// No user interface and no revocation checks by default, so verification never prompts.
      /// </summary>
      public int dwUIChoice = WTD_UI_NONE, fdwRevocationChecks = WTD_REVOKE_NONE, dwUnionChoice;
      public IntPtr pInfo;
      /// <summary>
      /// VERIFY leaves hWVTStateData open after the call; Run depends on this to read the signer
      /// and then sends CLOSE itself.
      /// </summary>
      public int dwStateAction = Native.WTD_STATEACTION_VERIFY;
      public IntPtr hWVTStateData = IntPtr.Zero, pwszURLReference = IntPtr.Zero;
      /// <summary>
      /// Revocation checking is off and URL retrieval is limited to the cache, so verifying a file
      /// does not reach the network.
      /// </summary>
      public int dwProvFlags = Native.WTD_REVOCATION_CHECK_NONE | Native.WTD_CACHE_ONLY_URL_RETRIEVAL;
      public int dwUIContext = 0;
      public IntPtr pSignatureSettings = IntPtr.Zero;
    }
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, int signerIndex,
                                                               bool counterSigner, int counterSignerIndex);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, int certIndex);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem,
                                                           string hashAlgorithm, IntPtr strongHashPolicy, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, SafeFileHandle file,
                                                                   ref int hashSize, byte[] hash, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash,
                                                                 int hashSize, int flags, IntPtr prevCatInfo);
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CATALOG_INFO info, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catInfo, int flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, int flags);
  }
}
