// Stand-in for the GC instrument controller (a device this project cannot drive). Start runs the current sequence
// (SeqInterface.CurSeq) item by item on a short timer, acquiring nothing: each item whose RunFlag is set goes RUN_BEGIN,
// makes RunTimes injections (Status.RunIndex counts them), then RUN_SUCCESS. The level runs a real instrument would
// acquire are placed under the items' SavePath by whoever drives it (a test or a try).
using System;
using System.Threading;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class SysCtrl : ISysCtrl
    {
        /// <summary>the time one injection takes here</summary>
        public const int InjectionMs = 100;

        private static SysCtrl _self;
        private Thread _thread;
        private volatile bool _running;

        public SysCtrlStatus Status { get; } = new SysCtrlStatus();

        public static SysCtrl GetInstance()
        {
            return _self ??= new SysCtrl();
        }

        /// <param name="index">the item to start from, 1 for the first</param>
        public void Start(int index, bool single)
        {
            Stop();
            var seq = SeqInterface.GetInstance().CurSeq;
            _running = true;
            _thread = new Thread(() => Run(seq, Math.Max(index - 1, 0))) { Name = "SysCtrl", IsBackground = true };
            _thread.Start();
        }

        private void Run(Sequence seq, int first)
        {
            for (var i = first; i < seq.List.Count && _running; i++)
            {
                var item = seq.List[i];
                if (!item.RunFlag)
                {
                    continue;
                }
                item.RunState = SeqState.RUN_BEGIN;
                for (var n = 1; n <= item.RunTimes && _running; n++)
                {
                    Status.RunIndex = n;
                    Thread.Sleep(InjectionMs);
                }
                if (_running)
                {
                    item.RunState = SeqState.RUN_SUCCESS;
                }
            }
            _running = false;
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
        }

        public RUNState GetState()
        {
            return _running ? RUNState.RUN_BUSY : RUNState.RUN_IDLE;
        }

        public bool IsIdle()
        {
            return !_running;
        }
    }
}
