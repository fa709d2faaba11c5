/*
 * Keeps Utf8StringConverter objects in an untyped list and disposes every entry on Dispose or
 * finalization.
 */
using System;
using System.Collections;

namespace Dalrotia.Managed.Sdk.Types
{
    public class NativeStringList : IDisposable
    {
        public ArrayList List { get; } = new ArrayList();

        ~NativeStringList()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (Utf8StringConverter o in List)
                o.Dispose();
        }
    }
}
