/*
 * Describes commands and their parameters for display. Each CommandDisplayItem holds a command
 * code, name, description and a parameter list keyed by int. Each parameter wraps a
 * CmdProcParameterItem whose type and value it exposes through properties.
 */
using System;
using System.Collections.Generic;

using HUMS.ObcuCommand;

namespace HUMS.ObcuDisplayModel
{
    public class CommandDisplayParameterItem
    {
        public string parameterName;
        public string parameterDescription;
        public Boolean parameterReadOnly;
        public CommandDisplayParameterFieldCode fieldCode;
        public CmdProcParameterItem data;
        public Object parameterControl;

        public CommandDisplayParameterItem(string pn, string pd, Boolean pro, CommandDisplayParameterFieldCode fc, TypeCode pt, Object pv)
        {
            parameterName = pn;
            parameterDescription = pd;
            parameterReadOnly = pro;
            fieldCode = fc;
            // The type and value live only in data, so ParameterType and ParameterValue read and
            // write it directly.
            data = new CmdProcParameterItem(pn, pt, pv);
            parameterControl = null;
        }

        public TypeCode ParameterType
        {
            set { this.data.paramType = value; }
            get { return this.data.paramType; }
        }

        public Object ParameterValue
        {
            set { this.data.paramValue = value; }
            get { return this.data.paramValue; }
        }
    }

    /// <summary>
    /// SortedList keeps parameters in key order, and Add throws on a duplicate key.
    /// </summary>
    public class CommandDisplayParameterList : SortedList<int, CommandDisplayParameterItem>
    {
        public CommandDisplayParameterList() : base()
        {
        }
    }

    public class CommandDisplayItem
    {
        public MetaCommandCode commandCode;
        public String commandName;
        public String commandDescription;
        /// <summary>
        /// Starts null, because nothing here creates the list.
        /// </summary>
        public CommandDisplayParameterList parameterList;
    }

    public class CommandDisplayList : List<CommandDisplayItem>
    {
        public CommandDisplayList() : base()
        {
        }
    }
}
