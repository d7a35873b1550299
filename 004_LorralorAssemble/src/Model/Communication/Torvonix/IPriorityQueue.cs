/*
 * Priority queue contract layered on IList, with Push, Pop, Peek and an Update taking an int.
 */
using System;
using System.Collections;

namespace Lorralor.Assemble.Model.Communication.Torvonix
{
    public interface IPriorityQueue : ICollection, IEnumerable, ICloneable, IList
    {
        int Push(object O);
        object Pop();
        object Peek();
        void Update(int i);
    }
}
