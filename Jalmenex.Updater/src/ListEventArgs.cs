/*
 * Event arguments that carry a list; the loader uses them to pass its updated entries to
 * completion handlers.
 */
using System;
using System.Collections.Generic;

namespace Jalmenex.Updater
{
    public class ListEventArgs<T> : EventArgs
    {
        IList<T> list;
        public IList<T> List
        {
            get { return list; }
        }
        public ListEventArgs(IList<T> list)
        {
            this.list = list;
        }
    }
}
