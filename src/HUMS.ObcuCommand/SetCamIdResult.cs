/*
 * Acts on a successful set-ID response by looking up the device id sent in parameter byte 1 in the
 * configured device list. The list position of each device with that id is passed to the assigned
 * SelectedDeviceHandler, so that handler must be set before a response arrives.
 */
using HUMS.Configuration;
using System.Collections.Generic;
using System;

namespace HUMS.ObcuCommand
{
    public class SetCamIdResult : IResponseProcessor
    {
        private CommandProgressReporter _progress;
        private SelectedDeviceHandler _AutoSetIDHandler;

        public override CommandProgressReporter Progress
        {
            get
            {
                return _progress;
            }

            set
            {
                _progress = value;
            }
        }

        public override SelectedDeviceHandler AutoSetIDHandler
        {
            get
            {
                return _AutoSetIDHandler;
            }

            set
            {
                _AutoSetIDHandler = value;
            }
        }


        public override void ProcessResponse(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
            if (cmd.status == Command.ResponseStatus.Success)
            {
                // Only the single byte at index 1 is read as the id, so ids above 255 cannot match
                // through this path.
                int deviceId = cmd.cmdParam[1];
                List<OBCU_Device> devices = ObcuDeviceConfiguration.GetDevices();
                // Every device with a matching id triggers UpdateId with its own index, so
                // duplicates cause several calls and no match causes none.
                for (int i=0;i<devices.Count;i++)
                {
                    if(devices[i].id==deviceId)
                    {
                        _AutoSetIDHandler.UpdateId(i);
                    }
                }

            }
        }

        public override void Cleanup(ref CommandThreadState cts, ref CmdProcCommand cmd)
        {
        }
    }
}
