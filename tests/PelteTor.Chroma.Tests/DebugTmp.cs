using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
namespace PelteTor.Chroma.Tests
{
    public class DebugTmp
    {
        private readonly ITestOutputHelper _out;
        public DebugTmp(ITestOutputHelper o) { _out = o; }
        [Fact]
        public void Dbg()
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, "Run1", [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05), (8.0, 50.0, 0.08)], [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            var data = UniChroma.GetDataParamsFromPath(path);
            foreach (var p in data.Channels[0].Results.List) _out.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(p));
            _out.WriteLine(data.Channels[0].Results.BaseNoise + " " + data.Channels[0].Results.BaseDrift);
        }
    }
}
