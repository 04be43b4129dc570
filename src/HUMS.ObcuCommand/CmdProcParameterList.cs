/*
 * Defines a parameter record (name, TypeCode, object value) and a list that keeps such records
 * ordered by integer key.
 */
using System;
using System.Collections.Generic;

namespace HUMS.ObcuCommand
{
    public class CmdProcParameterItem
    {
        public string name;
        public TypeCode paramType;
        public object paramValue;

        public CmdProcParameterItem(string n, TypeCode pt, object pv)
        {
            name = n;
            paramType = pt;
            paramValue = pv;
        }
    }

    /// <summary>
    /// Keys must be unique, since SortedList throws on a duplicate Add.
    /// </summary>
    public class CmdProcParameterList : SortedList<int, CmdProcParameterItem>
    {
        public CmdProcParameterList()
        {
        }
    };
}
