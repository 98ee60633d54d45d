/*
 * Wraps a native COM-port object held in dllHandle, which the constructor gets from
 * Module1.@new(1u). Each method forwards to the matching Module1 function with dllHandle cast to
 * CCom_Interface*. The hCom value returned by Open_Com is what the caller passes to Close_Com,
 * Set_Com, GetTest_Com and SetTest_Com. Dispose hands dllHandle to Module1.delete and then clears
 * it.
 */
using System;
using GNNAV2;
using System.Security;
using System.Runtime.ConstrainedExecution;

public class Com_Port : IDisposable
{
    public unsafe void* dllHandle;
    
    public unsafe Com_Port()
    {
        dllHandle = Module1.@new(1u);
    }

    unsafe void DisposeInternal()
    {
        if (dllHandle != null)
            Module1.delete(dllHandle);
        // Clearing the field makes a second Dispose skip the delete call.
        dllHandle = null;
    }

    public unsafe void* Open_Com(sbyte* name, int baud)
    {
        return Module1.Open_Com((CCom_Interface*)dllHandle, name, baud);
    }

    public unsafe void Close_Com(void* hCom)
    {
        Module1.Close_Com((CCom_Interface*)dllHandle, hCom);
    }

    public unsafe void Set_Com(void* hCom, int BaudRate)
    {
        // Only the baud rate comes from the caller; the other three arguments are fixed at 8, 0
        // and 1 on every call.
        Module1.Set_Com((CCom_Interface*)dllHandle, hCom, BaudRate, 8, 0, 1);
    }

    public unsafe test_info* GetTest_Com(test_info* test, void* hCom)
    {
        Module1.GetTest_Com((CCom_Interface*)dllHandle, test, hCom);
        // Returns the same pointer it was given, after Module1.GetTest_Com has been called with
        // it.
        return (test);
    }

    public unsafe void SetTest_Com(void* hCom, bool Dtr, bool Rts)
    {
        Module1.SetTest_Com((CCom_Interface*)dllHandle, hCom, Dtr, Rts);
    }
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
