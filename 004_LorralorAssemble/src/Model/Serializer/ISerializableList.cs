/*
 * A list that a serializer can allocate by count and expose as an Array.
 */
using System;

namespace Lorralor.Assemble.Model.Serializer
{
    public interface ISerializableList
    {
        void Create(int iCount);

        Array Array { get; }
    }
}
