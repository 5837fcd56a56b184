/*
 * Registers, checks and removes a folder as a Cloud Files sync root by calling cldapi.dll through
 * P/Invoke. IsSupportedOs probes the API with CfGetPlatformInfo and treats a missing DLL or export
 * as unsupported. TryRegister pins the identity bytes, fills the registration and policy structs,
 * tries a plain registration and then a second call with the update flag. It returns null on
 * success, or the HRESULT or exception text. TryUnregister swallows every failure, so callers get
 * no result from it.
 */
using System;
using System.Runtime.InteropServices;

namespace Cpq.Cad;

/// <summary>
/// Windows Cloud Files API (cldapi.dll): registers the library folder as an OS sync root.
/// The engine downloads full files itself, so the root is registered with full hydration/population.
/// </summary>
public static class LibraryCfSyncRoot
{
    private static readonly Guid ProviderId = new("6f1b2e0c-3c8e-4f7a-9a55-2f3a9c0d1e42");

    /// <summary>Asks the Cloud Files API itself (Windows 10 1809+); false where cldapi is absent.</summary>
    public static bool IsSupportedOs()
    {
        try {
            // A non-negative HRESULT means success; the platform version written to the out struct
            // is discarded.
            return CfGetPlatformInfo(out _) >= 0;
        } catch (DllNotFoundException) {
            return false;
        } catch (EntryPointNotFoundException) {
            return false;
        }
    }

    /// <returns>null when the folder is a sync root; otherwise the error text.</returns>
    public static string? TryRegister(string root)
    {
        try {
            var identity = System.Text.Encoding.UTF8.GetBytes("PlatformaCPQ Library");
            // The buffer is pinned so its address stays valid for both native calls below; it is
            // freed in finally only after they return.
            var handle = GCHandle.Alloc(identity, GCHandleType.Pinned);
            try {
                // StructSize is taken from Marshal.SizeOf so the native side receives the size of
                // the marshalled layout; FileIdentity stays zero.
                var reg = new CfSyncRegistration {
                    StructSize = (uint)Marshal.SizeOf<CfSyncRegistration>(),
                    ProviderName = "PlatformaCPQ Library",
                    ProviderVersion = "1.0",
                    SyncRootIdentity = handle.AddrOfPinnedObject(),
                    SyncRootIdentityLength = (uint)identity.Length,
                    ProviderId = ProviderId
                };
                var policies = new CfSyncPolicies {
                    StructSize = (uint)Marshal.SizeOf<CfSyncPolicies>(),
                    HydrationPrimary = 2, // CF_HYDRATION_POLICY_FULL
                    PopulationPrimary = 2 // CF_POPULATION_POLICY_FULL
                };
                var hr = CfRegisterSyncRoot(root, ref reg, ref policies, 0);
                // Any negative HRESULT from the first call leads to a second attempt with flag 1,
                // not only the already-registered case.
                if (hr < 0)
                    hr = CfRegisterSyncRoot(root, ref reg, ref policies, 1); // CF_REGISTER_FLAG_UPDATE: already a root
                // A negative HRESULT prints as its eight-digit two's-complement hex, for example
                // -1 becomes "0xFFFFFFFF".
                return hr >= 0 ? null : "0x" + hr.ToString("X8");
            } finally {
                handle.Free();
            }
        } catch (Exception ex) {
            // Marshalling or pinning exceptions are returned as text like native errors, so
            // callers only test for null.
            return ex.Message;
        }
    }

    public static void TryUnregister(string root)
    {
        try {
            CfUnregisterSyncRoot(root);
        } catch {
            // not a sync root, or no Cloud Files API
        }
    }

    /// <summary>
    /// Sequential layout mirrors the native struct field for field; it only exists as the out
    /// target of CfGetPlatformInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CfPlatformInfo
    {
        public uint BuildNumber;
        public uint RevisionNumber;
        public uint IntegrationNumber;
    }

    /// <summary>
    /// The field order must match the native registration struct; Unicode CharSet marshals the two
    /// string fields as wide-character pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CfSyncRegistration
    {
        public uint StructSize;
        public string ProviderName;
        public string ProviderVersion;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    /// <summary>
    /// The four ushort fields pack into the native primary and modifier policy fields; the
    /// remaining flags stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CfSyncPolicies
    {
        public uint StructSize;
        public ushort HydrationPrimary;
        public ushort HydrationModifier;
        public ushort PopulationPrimary;
        public ushort PopulationModifier;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    [DllImport("cldapi.dll")]
    private static extern int CfGetPlatformInfo(out CfPlatformInfo platformVersion);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    private static extern int CfRegisterSyncRoot(string syncRootPath, ref CfSyncRegistration registration, ref CfSyncPolicies policies, uint registerFlags);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    private static extern int CfUnregisterSyncRoot(string syncRootPath);
}
