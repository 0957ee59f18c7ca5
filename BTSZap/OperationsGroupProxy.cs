using System;
using System.Linq;

namespace BTSZap
{
    /// <summary>
    /// Proxy class to avoid Visual Studio from complaining about Missing assembly
    /// Microsoft.BizTalk.Operations
    /// Now only our application will complain
    /// </summary>
    class OperationsGroupProxy:IDisposable
    {
        object instance;
        public OperationsGroupProxy(string ManagementDBServer,string ManagementDBName)
        {
            // The type is looked up by name at run time; if the assembly cannot be loaded, typ is
            // null and CreateInstance throws.
            Type typ=Type.GetType("Microsoft.BizTalk.Operations.OperationsGroup,Microsoft.BizTalk.Operations, Version=3.0.1.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            instance = typ.CreateInstance(ManagementDBServer, ManagementDBName);
        }

        public void TerminateApplicationInstances(string application)
        {
            // InstanceFilter is taken from the assembly of the loaded OperationsGroup, so both
            // types come from the same version.
            Type filterType=instance.GetType().Assembly.GetType("Microsoft.BizTalk.Operations.InstanceFilter");
                
            Object filter = filterType.CreateInstance();
            // Application is an object whose Value holds the application name, so only that
            // application's instances match the filter.
            object prop=filter.GetProperty("Application");
            prop.SetProperty("Value", application);
            instance.VoidCall("TerminateInstances", filter);
        }
        #region IDisposable Members
        public void Dispose()
        {
            // get rid of managed resources
            Dispose(true);
            // get rid of unmanaged resources
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// if true we have already disposed
        /// </summary>
        bool disposed = false;
        /// <summary>
        /// Internal dispose implementation. Call real Dispose() method of encapsulated operations group object
        /// </summary>
        /// <param name="disposing"></param>
        void Dispose(bool disposing)
        {
            // A second Dispose does nothing, so the wrapped object is disposed at most once.
            if (!this.disposed)
            {
                if (disposing)
                {
                    instance.VoidCall("Dispose");
                }
            }
            disposed = true;
        }




        #endregion
    }
}
