/*
 * Signals framing protocol errors. The second constructor keeps the underlying cause as the inner
 * exception.
 */
using System;

namespace Norretro.Bridge.Core.Framing
{
    public sealed class FrameProtocolException : Exception
    {
        public FrameProtocolException(string message)
            : base(message)
        {
        }

        public FrameProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
