// Stand-in for the GC instrument controller (a device this project cannot drive).
using System;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class SysCtrl : ISysCtrl
    {
        private static SysCtrl _self;

        public SysCtrlStatus Status { get; } = new SysCtrlStatus();

        public static SysCtrl GetInstance()
        {
            return _self ??= new SysCtrl();
        }

        public void Start(int index, bool single)
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            throw new NotImplementedException();
        }

        public RUNState GetState()
        {
            return RUNState.RUN_IDLE;
        }

        public bool IsIdle()
        {
            return true;
        }
    }
}
