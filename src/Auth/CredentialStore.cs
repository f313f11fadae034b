/*
 * Saves, reads and deletes UTF-8 strings as generic Windows credentials through advapi32, one
 * credential per key. Save copies the bytes into an unmanaged buffer that is freed after the
 * write. Load copies the blob into managed memory before releasing the native buffer. Save and
 * Delete ignore the API's success flag. Load returns null when the credential is missing or its
 * blob is empty.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PrivaDor.Auth;

/// <summary>
/// Windows Credential Manager wrapper.
/// Stores tokens securely per-user.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// Every key is stored as a generic credential targeted "PrivaDor_" plus the key name.
    /// </summary>
    private const string TargetPrefix = "PrivaDor_";

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref CREDENTIAL credential, [In] int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr cred);

    private const int CRED_TYPE_GENERIC = 1;
    /// <summary>
    /// Local-machine persistence keeps the credential across logon sessions for this user on this
    /// machine.
    /// </summary>
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and sizes must match the native CREDENTIAL struct for marshaling to work.
    /// LastWritten is a long so that it fills the 8 bytes of the native FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UserName;
    }

    public static void Save(string key, string value)
    {
        var target = TargetPrefix + key;
        // An empty value gives a zero-length blob, which Load reports as null, so saving "" reads
        // back as missing.
        var bytes = Encoding.UTF8.GetBytes(value);

        var cred = new CREDENTIAL
        {
            Type = CRED_TYPE_GENERIC,
            TargetName = target,
            CredentialBlobSize = bytes.Length,
            CredentialBlob = Marshal.AllocHGlobal(bytes.Length),
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = key
        };

        try
        {
            Marshal.Copy(bytes, 0, cred.CredentialBlob, bytes.Length);
            CredWrite(ref cred, 0);
        }
        finally
        {
            // Freed in finally, so the buffer is released even if the copy throws.
            Marshal.FreeHGlobal(cred.CredentialBlob);
        }
    }

    public static string? Load(string key)
    {
        var target = TargetPrefix + key;
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out var credPtr))
            return null;

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
            // An empty blob is treated the same as a missing credential.
            if (cred.CredentialBlobSize <= 0) return null;

            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, cred.CredentialBlobSize);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // Releases the memory CredRead allocated. It must run after the blob has been copied
            // out.
            CredFree(credPtr);
        }
    }

    public static void Delete(string key)
    {
        // Deleting a key that does not exist does nothing and raises no error.
        CredDelete(TargetPrefix + key, CRED_TYPE_GENERIC, 0);
    }
}
