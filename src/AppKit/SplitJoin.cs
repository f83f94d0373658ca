using System;
using System.Collections.Generic;

namespace TELTATRO.AppKit
{
    public delegate void SplitEventHandler(object sender, SplitEventArgs e);

    public delegate void JoinEventHandler(object sender, JoinEventArgs e);

    public class SplitEventArgs : EventArgs
    {
        public ISplittable FirstHalf { get; set; }
        public ISplittable SecondHalf { get; set; }
    }

    public class JoinEventArgs : EventArgs
    {
        public IEnumerable<IJoinable> Joinables { get; set; }
    }

    /// <summary>Something that splits in two at a position, and says so with SplitEvent.</summary>
    public interface ISplittable
    {
        ISplittable Split(int index);
        event SplitEventHandler SplitEvent;
    }

    public interface ISplittable<T> : ISplittable
    {
        new T Split(int index);
    }

    /// <summary>Something that takes others into itself, and says so with JoinEvent.</summary>
    public interface IJoinable
    {
        void Join(IEnumerable<IJoinable> others);
        event JoinEventHandler JoinEvent;
    }

    public interface IJoinable<T> : IJoinable
    {
        void Join(IEnumerable<T> others);
    }
}
