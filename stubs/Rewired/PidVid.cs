// Stand-in for the input library's core: a device's USB product and vendor ids.
using System;

namespace Rewired
{
    /// <summary>USB product and vendor id of a device (product first).</summary>
    public struct PidVid
    {
        public ushort productId;
        public ushort vendorId;

        public PidVid(ushort productId, ushort vendorId)
        {
            this.productId = productId;
            this.vendorId = vendorId;
        }

        /// <summary>A GUID naming the product: vendor id in bytes 0-1, product id in bytes 2-3, the rest zero.</summary>
        public Guid ToProductGuid()
        {
            var b = new byte[16];
            b[0] = (byte)vendorId;
            b[1] = (byte)(vendorId >> 8);
            b[2] = (byte)productId;
            b[3] = (byte)(productId >> 8);
            return new Guid(b);
        }

        /// <summary>"vvvv:pppp" in lowercase hex.</summary>
        public override string ToString() => vendorId.ToString("x4") + ":" + productId.ToString("x4");
    }
}
