/*
 * Adds a native log-config block to the base device-config block and marks the receiver type as
 * Log. The constructor releases the base block if any later step throws. Dispose releases the log
 * block before the base block, and the base block is still released when the first release throws.
 * The lifetime pattern is the same as in the COM and USB config wrappers.
 */
using System.Runtime.ExceptionServices;
using GNNAV2;

namespace Main
{
    public class LogConfigsWrapper : DevConfigsWrapper
    {

        public unsafe LogConfigs* logConfigs;
        public unsafe LogConfigsWrapper()
            : base()
        {
            // If anything after base() throws, this flag stays false and the outer finally frees
            // the base devConfigs block.
            bool constructed = false;
            try
            {
                LogConfigs* instance = (LogConfigs*)Module1.@new(88u);
                // A null instance is treated as success with logConfigs left null. Only a throw
                // from LogConfigs_InitSubpartInfo deletes the instance.
                bool allocSucceeded = false;
                try
                {
                    if (instance != null)
                    {
                        logConfigs = Module1.LogConfigs_InitSubpartInfo(instance);
                        allocSucceeded = true;
                    }
                    else
                    {
                        logConfigs = null;
                        allocSucceeded = true;
                    }
                }
                finally
                {
                    if (!allocSucceeded)
                        Module1.delete(instance);
                }
                // This requires the base block created by base() to be present.
                this.devConfigs->rcvrType = DevConfigs.ReceiverType.Log;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    base.Dispose(true);
            }
        }
        unsafe void DisposeInternal()
        {
            if (logConfigs != null)
            {
                // Calls Module1.LogConfigs_LogConfig and then Module1.delete. Clearing the field
                // makes a repeated Dispose skip both calls.
                Module1.LogConfigs_LogConfig(logConfigs);
                Module1.delete(logConfigs);
                logConfigs = null;
            }
        }
        /// <summary>
        /// The attribute lets the finally run even when the native release raises a corrupted-state
        /// exception, so the base block is still released.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeInternal();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
            
        }
    }
}
