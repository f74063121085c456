/*
 * Wraps a single unsigned id, exposed read-only as Device after construction.
 */
using System.Windows;
using Ixtelin.Emily.Common;

namespace Ixtelin.Emily.UI
{
    class TrayMenuTag
    {
        public TrayMenuTag(uint pid)
        {
            this.Device = pid;
        }
        public uint Device { get; private set; }
    }
}
