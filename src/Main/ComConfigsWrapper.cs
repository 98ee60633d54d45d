/*
 * Combines the base device-config block with a second native block for COM settings, and marks the
 * receiver type as Com. The constructor releases the base block if any later step throws. Dispose
 * releases the COM block first, then the base block, and the base release happens even if the
 * first release fails. Baudlist and BaudlistDefaultIndex hold the selectable baud rates.
 */
using GNNAV2;
using System.Runtime.ExceptionServices;

namespace Main
{
    public class ComConfigsWrapper : DevConfigsWrapper
    {

        public unsafe ComConfigs* comConfigs;
        public unsafe ComConfigsWrapper()
            : base()
        {
            // Stays false if anything after base() throws, so the outer finally releases the
            // devConfigs block that the base constructor created.
            bool constructed = false;
            try
            {
                ComConfigs* instance = (ComConfigs*)Module1.@new(132u);
                // A null instance still counts as success. Only an exception from
                // ComConfigs_InitSubpartInfo causes the instance to be deleted here.
                bool allocSucceeded = false;
                try
                {
                    if (instance != null)
                    {
                        comConfigs = Module1.ComConfigs_InitSubpartInfo(instance);
                        allocSucceeded = true;
                    }
                    else
                    {
                        comConfigs = null;
                        allocSucceeded = true;
                    }
                }
                finally
                {
                    if (!allocSucceeded)
                        Module1.delete(instance);
                }
                // This marks the shared base block so code that reads rcvrType sees a COM
                // receiver.
                this.devConfigs->rcvrType = DevConfigs.ReceiverType.Com;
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
            if (comConfigs != null)
            {
                // Calls Module1.ComConfigs_ComConfig before Module1.delete, and then clears the
                // field so a second Dispose does nothing.
                Module1.ComConfigs_ComConfig(comConfigs);
                Module1.delete(comConfigs);
                comConfigs = null;
            }
        }
        /// <summary>
        /// The attribute lets the finally below run, releasing the base block, even when the native
        /// release raises a corrupted-state exception.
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
        public static int[] Baudlist = { 1200, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800 };
        public static int BaudlistDefaultIndex = 6; //115200
    }
}
