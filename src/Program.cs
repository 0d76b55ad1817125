using System.IO;
using System.Threading;
using PelteTor.Chroma;
using PelteTor.Common;

// The start: the root folder is the first argument (default: the current folder)
mConfig.SetRootPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
UniChroma.GetInstance().Init();
Thread.Sleep(Timeout.Infinite);
