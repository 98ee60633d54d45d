/*
 * Wraps a native USB interface, keeping in dllHandle the pointer returned by the one-argument
 * Module1.Init_USB. Each method forwards to the matching Module1 function with dllHandle cast to
 * CUsb_Interface*, and most also take a device handle such as hUsb. Dispose passes dllHandle to
 * Module1.delete and then clears it.
 */
using System;
using GNNAV2;
using System.Security;
using System.Runtime.ConstrainedExecution;


public class Usb_Port : IDisposable
{
    public unsafe void* dllHandle;
    
    public unsafe Usb_Port()
    {
        CUsb_Interface* instance = (CUsb_Interface*)Module1.@new(1u);
        // Both branches count as success, so the instance is deleted only when Init_USB throws.
        bool allocSucceeded = false;
        try
        {
            if (instance != null)
            {
                // dllHandle holds what Init_USB returns, not the instance pointer itself.
                dllHandle = Module1.Init_USB(instance);
                allocSucceeded = true;
            }
            else
            {
                dllHandle = null;
                allocSucceeded = true;
            }
        }
        finally
        {
            if (!allocSucceeded)
                Module1.delete(instance);
        }
    }
    unsafe void DisposeInternal()
    {
        if (dllHandle != null)
            Module1.delete(dllHandle);
        dllHandle = null;
    }


    public unsafe void* Init_USB(sbyte* name)
    {
        // This calls the two-argument Module1.Init_USB with a name, unlike the constructor, and
        // returns its result unchanged without storing it.
        return Module1.Init_USB((CUsb_Interface*)dllHandle ,name);
    }

    public unsafe void Close_Usb(void * hal)
    {
        Module1.Close_Usb((CUsb_Interface*)dllHandle ,hal);
    }

    public unsafe bool Check_Device(sbyte* conName)
    {        
        return Module1.Check_Device((CUsb_Interface*)dllHandle, conName);
        
    }

    public unsafe bool Write_Usb(void* hUsb, sbyte* Outbuff, int len)
    {
        return Module1.Write_Usb((CUsb_Interface*)dllHandle, hUsb, Outbuff, len);

    }

    public unsafe usb_info* Get_USBInfo(usb_info* info)
    {
        Module1.Get_USBInfo((CUsb_Interface*)dllHandle, info);
        // Returns the same info pointer it was given, after Module1.Get_USBInfo has been called
        // with it.
        return (info);
    }

    public unsafe void Cancel_Packet(void* hUsb)
    {
        Module1.Cancel_Packet((CUsb_Interface*)dllHandle, hUsb);
    }
    protected virtual void Dispose(bool disposing)
    {
        // Nothing is released on Dispose(false). Only an explicit Dispose frees dllHandle.
        if (disposing)
            DisposeInternal();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }       
}
