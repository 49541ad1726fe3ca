/*
 * Wraps a reported exception and stamps each instance with a fresh Guid, which SameEvent compares
 * to tell whether an ID names this event.
 */
using System;
using System.IO;

namespace com.CydaLix.Taskbar.Image
{
    public class SwivelErrorEventArgs : ErrorEventArgs
    {
        private readonly Guid guid;

        public SwivelErrorEventArgs(Exception e) : base(e)
        {
            guid = Guid.NewGuid();
        }

        public Guid EventID
        {
            get { return guid; }
        }

        public bool SameEvent(Guid id)
        {
            return id.Equals(guid);
        }
    }
}
