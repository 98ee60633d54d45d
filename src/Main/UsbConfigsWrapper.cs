/*
 * Extends the base device-config wrapper with a native USB-config block, obtained by passing 112u
 * to Module1.@new, and sets rcvrType to Usb. The base block is released if the constructor fails
 * after base() has run. On Dispose the USB block is released first, and a finally block then
 * releases the base block whether or not that first step throws.
 */
using System.Runtime.ExceptionServices;

using GNNAV2;

namespace Main
{
    public class UsbConfigsWrapper : DevConfigsWrapper
    {

        public unsafe UsbConfigs* usbConfigs;
        public unsafe UsbConfigsWrapper()
            : base()
        {
            // Remains false if any step below throws, and in that case the outer finally disposes
            // the base devConfigs block.
            bool constructed = false;
            try
            {
                UsbConfigs* instance = (UsbConfigs*)Module1.@new(112u);
                // Both branches set the flag, so the instance is deleted only when
                // UsbConfigs_InitSubpartInfo throws.
                bool allocSucceeded = false;
                try
                {
                    if (instance != null)
                    {
                        usbConfigs = Module1.UsbConfigs_InitSubpartInfo(instance);
                        allocSucceeded = true;
                    }
                    else
                    {
                        usbConfigs = null;
                        allocSucceeded = true;
                    }
                }
                finally
                {
                    if (!allocSucceeded)
                        Module1.delete(instance);
                }
                // This writes into the base block, which must already exist by the time this line
                // runs.
                this.devConfigs->rcvrType = DevConfigs.ReceiverType.Usb;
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
            if (usbConfigs != null)
            {
                // Module1.UsbConfigs_UsbConfig runs before Module1.delete. The field is then
                // cleared so Dispose can be called again without effect.
                Module1.UsbConfigs_UsbConfig(usbConfigs);
                Module1.delete(usbConfigs);
                usbConfigs = null;
            }
        }
        /// <summary>
        /// The attribute allows the finally to run during a corrupted-state exception from the
        /// native release, so the base block is still released.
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
