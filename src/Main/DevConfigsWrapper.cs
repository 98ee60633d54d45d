/*
 * Owns a native device-config block obtained from Module1.@new(64u) and prepared by
 * DevConfigs_InitSubpartInfo. The derived wrappers build on that block and set its receiver type.
 * GetBrandName turns the block's brand field into a display string. Dispose releases the block
 * through DevConfigs_delete.
 */
using System;
using GNNAV2;
using System.Security;
using System.Runtime.ConstrainedExecution;

namespace Main
{
    public class DevConfigsWrapper : IDisposable
    {
        public unsafe DevConfigs* devConfigs;
        
        public unsafe DevConfigsWrapper()
        {
            DevConfigs* instance = (DevConfigs*)Module1.@new(64u);
            // A null instance also counts as success and leaves devConfigs null. Only an exception
            // from the init call deletes the instance here.
            bool allocSucceeded = false;
            try
            {
                if (instance != null)
                {
                    devConfigs = Module1.DevConfigs_InitSubpartInfo(instance);
                    allocSucceeded = true;
                }
                else
                {
                    devConfigs = null;
                    allocSucceeded = true;
                }
            }
            finally
            {
                if (!allocSucceeded)
                    Module1.delete(instance);
            }
        }
        public unsafe string GetBrandName()
        {
            // Returns null both when there is no native block and when the brand is not HD or
            // VCom.
            if (this.devConfigs == null)
                return null;

            switch (this.devConfigs->rcvrbrand)
            {
                case DevConfigs.ReceiverBrand.HD:
                    return "HD";
                case DevConfigs.ReceiverBrand.VCom:
                    return "V-Com";
            }

            return null;
        }
        unsafe void DisposeInternal()
        {
            if (devConfigs != null)
                Module1.DevConfigs_delete(devConfigs,1);
            // Cleared so a second Dispose does not release the block again.
            devConfigs = null;
        }
        /// <summary>
        /// Dispose(false) does nothing, because the native block is released only on an explicit
        /// Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                DisposeInternal();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }       
    }
}
