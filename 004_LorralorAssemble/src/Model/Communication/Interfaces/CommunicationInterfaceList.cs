/*
 * Keeps a schema's communication interfaces in a plain array that is replaced by a new, resized
 * copy on every Add and Remove, so Values never holds spare slots and Count is its length. Add
 * takes new IDs from the shared schema counter NextInterfaceId and advances it, unless the caller
 * asks to keep an existing ID. Lookups scan the array in order. Clear, Dispose and Create swap in
 * a fresh array rather than shrinking the current one.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Interfaces;

public class CommunicationInterfaceList : ISerializableList
{
    /// <summary>
    /// Supplies new interface IDs through NextInterfaceId, and is handed to every interface built
    /// by Create(int).
    /// </summary>
    private SchemaMfc schema;

    public CommunicationInterface[] Values;

    public CommunicationInterfaceList(SchemaMfc schema)
    {
        this.schema = schema;
        Values = new CommunicationInterface[0];
    }

    /// <summary>
    /// Returns the live Values array itself for serialization, not a copy.
    /// </summary>
    public Array Array
    {
        get
        {
            return Values;
        }
    }

    public int Count
    {
        get
        {
            return Values.Length;
        }
    }

    public void SetSerializeCompatiblity(SerializeVersion version)
    {
        for (int i = 0; i < Count; i++)
        {
            CommunicationInterface commuinterface = Values[i];
            if (null != commuinterface)
            {
                commuinterface.SetSerializeCompatiblity(version);
            }
        }
    }

    public bool Add(CommunicationInterface cominterface)
    {
        return this.Add(cominterface, false);
    }

    /// <summary>
    /// With noNewID false, the interface gets the next schema ID and is put at the front: adding X
    /// to [A, B] copies B to tmp[2] and A to tmp[1], then puts X in tmp[0]. With noNewID true, it
    /// keeps its own ID and is appended at the end without any duplicate check.
    /// </summary>
    public bool Add(CommunicationInterface cominterface, bool noNewID)
    {
        if (!noNewID)
        {
            cominterface.ID = this.schema.NextInterfaceId;
            this.schema.NextInterfaceId++;

            int v, e;
            CommunicationInterface[] tmp = new CommunicationInterface[this.Values.Length + 1];

            // Copies entries from the back while looking for one that already carries the new ID;
            // v stops at that entry, or at -1 if none has it.
            for (v = this.Values.Length - 1, e = tmp.Length - 1;
                     (v >= 0) && (this.Values[v].ID != cominterface.ID);
                     v--, e--)
            {
                tmp[e] = this.Values[v];
            }

            // When an entry already has the new ID, Values is left untouched and failure is
            // reported.
            if (v >= 0)
            {
                //cominterfaces er malum id. array list fele dewa thikse na.
                tmp = null;
                return false;
            }
            else
            {
                tmp[e] = cominterface;
                e--;

                for (; v >= 0; v--, e--)
                {
                    tmp[e] = this.Values[v];
                }

                this.Values = tmp;
            }

        }
        else
        {
            int i;
            CommunicationInterface[] ifs = new CommunicationInterface[this.Values.Length + 1];

            for (i = 0; i < this.Values.Length; i++)
            {
                ifs[i] = this.Values[i];
            }

            ifs[this.Values.Length] = cominterface;
            this.Values = ifs;
        }

        return true;
    }

    /// <summary>
    /// Matches by ID rather than by reference and removes only the match nearest the end. Returns
    /// false when the list is empty or no ID matches, leaving Values as it was. Example: removing B
    /// from [A, B, C] copies C to tmp[1], stops at B, then copies A to tmp[0].
    /// </summary>
    public bool Remove(CommunicationInterface cominterface)
    {
        if (this.Values.Length < 1)
        {
            return false;
        }
        CommunicationInterface[] tmp = new CommunicationInterface[this.Values.Length - 1];

        int v, e;
        // The scan stops at index 0 without testing it, so the check below also covers the first
        // entry.
        for (v = this.Values.Length - 1, e = tmp.Length - 1;
             v > 0 && this.Values[v].ID != cominterface.ID;
             v--, e--)
        {
            tmp[e] = this.Values[v];
        }

        if (this.Values[v].ID == cominterface.ID)
        {
            v--;
        }
        else
        {
            return false;
        }
        for (; v >= 0; v--, e--)
        {
            tmp[e] = this.Values[v];
        }

        this.Values = tmp;

        return true;
    }

    /// <summary>
    /// Returns the first entry in array order with that ID, or null when none has it.
    /// </summary>
    public CommunicationInterface FindID(ushort id)
    {
        int count = this.Values.Length;
        for (int i = 0; i < count; i++)
        {
            if (this.Values[i].ID == id)
            {
                return this.Values[i];
            }
        }

        return null;
    }

    public CommunicationInterface FindType(CommunicationInterfaceTypes type)
    {
        int count = this.Values.Length;
        for (int i = 0; i < count; i++)
        {
            if (this.Values[i].Type == type)
            {
                return this.Values[i];
            }
        }

        return null;
    }


    /// <summary>
    /// Nulls each slot before swapping in an empty array; an already empty list is left as it is.
    /// </summary>
    public void Dispose()
    {
        if (this.Values.Length > 0)
        {
            int count = this.Values.Length;
            for (int i = 0; i < count; i++)
            {
                this.Values[i] = null;
            }
            Create();
        }
    }

    public void Clear()
    {
        if (this.Values != null)
        {
            int count = this.Values.Length;
            for (int i = 0; i < count; i++)
            {
                if (this.Values[i] != null)
                {
                    this.Values[i] = null;
                }
            }
            Create();
        }
    }

    public void Create()
    {
        this.Values = new CommunicationInterface[0];
    }

    /// <summary>
    /// Replaces the contents with iCount new interfaces built on this schema; unlike Add, no IDs
    /// are drawn from the schema counter.
    /// </summary>
    public void Create(int iCount)
    {
        this.Values = new CommunicationInterface[iCount];
        for (int i = 0; i < iCount; i++)
        {
            this.Values[i] = new CommunicationInterface(schema);
        }
    }
}
