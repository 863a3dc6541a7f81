/*
 * Gives WaveStream readers a one-slot carry-over buffer. When a block is larger than the caller's
 * request, the unconsumed tail is kept as an array plus an offset and handed out first on the next
 * read. All access goes through _overflowLock, and Monitor locks are reentrant, so the helpers can
 * call the core method while already holding the lock.
 */
using NAudio.Wave;
using System;

namespace PureAudioPlayer.Base
{
    public abstract class OverflowReader : WaveStream
    {
        protected Int32 WriteWithOverflow(Byte[] source, Int32 sourceOffset, Byte[] output, Int32 offset, Int32 count, Boolean clear)
        {
            lock (_overflowLock)
            {
                Int32 sizeCopied = 0;

                if (source != null && source.Length > 0)
                {
                    // Copies the smaller of count and the bytes left after sourceOffset. For a
                    // 10-byte source with offset 0 and count 4, four bytes go out and _overflow
                    // keeps the array with _overflowOffset 4.
                    sizeCopied = count < source.Length - sourceOffset ? count : source.Length - sourceOffset;

                    Array.Copy(source, sourceOffset, output, offset, sizeCopied);

                    if (source.Length - sourceOffset - sizeCopied > 0)
                    {
                        _overflow = source;
                        _overflowOffset = sourceOffset + sizeCopied;
                    }
                    else if (clear)
                    {
                        _overflow = null;
                        _overflowOffset = 0;
                    }
                }

                return sizeCopied;
            }
        }

        public override Boolean HasData(Int32 count)
        {
            // Leftover bytes count as available data even when the base WaveStream check fails.
            return base.HasData(count) || HasOverflow;
        }

        protected Boolean HasOverflow
        {
            get
            {
                lock (_overflowLock)
                {
                    return _overflow != null && _overflow.Length > 0;
                }
            }
        }

        protected Int32 WriteFromOverflow(Byte[] output, Int32 offset, Int32 count)
        {
            lock (_overflowLock)
            {
                return WriteWithOverflow(_overflow, _overflowOffset, output, offset, count, true);
            }
        }

        protected Int32 WriteWithOverflow(Byte[] source, Byte[] output, Int32 offset, Int32 count)
        {
            lock (_overflowLock)
            {
                // Refuses new data while a tail is pending, so that tail cannot be overwritten.
                if (_overflow != null && _overflow.Length > 0)
                    throw new ArgumentException("Overflow buffer isn't empty. Call 'WriteFromOverflow' first.");

                return WriteWithOverflow(source, 0, output, offset, count, false);
            }
        }

        protected virtual void ClearOverflow()
        {
            lock (_overflowLock)
            {
                // Leaves _overflowOffset unchanged, because every later assignment of _overflow
                // also sets the offset.
                _overflow = null;
            }
        }

        protected Byte[] _overflow;
        protected Int32 _overflowOffset;

        protected Object _overflowLock = new Object();
    }
}
