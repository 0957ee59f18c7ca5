/*
 * Removes one assembly from the .NET global assembly cache, given its name as the sole
 * command-line argument. Main checks the argument count, calls GAC.UnInstallAssembly, prints the
 * boolean result and exits with 1 for a wrong argument count, 2 for failure, 0 otherwise.
 * UnInstallAssembly gets the Fusion IAssemblyCache COM object, asks it to uninstall, then releases
 * it.
 */
namespace UG
{
    using System.Runtime.InteropServices;

    class Program
    {
        static void Main(string[] args)
        {
            
            // Zero or several arguments end the process with code 1 before the cache is touched.
            if (args.Length != 1) System.Environment.Exit(1);

            var result = GAC.UnInstallAssembly(args[0]);

            System.Console.WriteLine(result);

            if (!result) System.Environment.Exit(2);
        }
    }

    public static class GAC
    {

        [DllImport("Fusion.dll", CharSet = CharSet.Auto)]
        internal static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, uint dwReserved);

        public static bool UnInstallAssembly(string assemblyFullName)
        {
            IAssemblyCache assemblyCache;

            // Zero is S_OK; any other HRESULT skips the try block and returns false.
            int result = CreateAssemblyCache(out assemblyCache, 0);

            if (result == 0)
            {
                try
                {
                    uint nDisp;
                    assemblyCache.UninstallAssembly(0, assemblyFullName, System.IntPtr.Zero, out nDisp);
                    // Only a disposition of 1 counts as success, so other dispositions give false
                    // even though the call did not throw.
                    return nDisp == 1;
                }
                catch
                {
                    // A failing HRESULT from the COM call surfaces as an exception, turned here
                    // into false.
                    return false;
                }
                finally
                {
                    // Runs on each return path of the try, so the COM reference is released once.
                    Marshal.ReleaseComObject(assemblyCache);
                }
            }

            return false;
        }

        #region GAC IAssemblyCache interface, and friends

        /// <summary>
        /// COM calls go by vtable slot, so these methods must keep this order.
        /// </summary>
        [ComImport, Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IAssemblyCache
        {
            void UninstallAssembly(
                uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                System.IntPtr pvReserved,
                out uint pulDisposition);

            void QueryAssemblyInfo(
                uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName,
                System.IntPtr pAsmInfo);

            void CreateAssemblyCacheItem(
                uint dwFlags,
                System.IntPtr pvReserved,
                out System.IntPtr ppAsmItem,
                [MarshalAs(UnmanagedType.LPWStr)] string pszAssemblyName);

            void CreateAssemblyScavenger(
                out object ppAsmScavenger);

            void InstallAssembly(
                uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)] string pszManifestFilePath,
                System.IntPtr pvReserved);
        }

        #endregion
    }
}
