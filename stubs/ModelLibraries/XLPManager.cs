// Stand-in for the outside managed XLP library: it only holds a block of native memory for the
// generated matrix, as the real object holds its native counterpart.
using System;
using System.Runtime.InteropServices;

namespace Belnelia.SupplyChain.PIMS.ManagedXLP
{
    public class XLPManager
    {
        public XLPManager(string modelName)
        {
            this.Ptr = Marshal.AllocHGlobal(IntPtr.Size);
        }

        public IntPtr Ptr { get; private set; }

        public void DestroyXLP()
        {
            if (this.Ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.Ptr);
                this.Ptr = IntPtr.Zero;
            }
        }
    }
}
