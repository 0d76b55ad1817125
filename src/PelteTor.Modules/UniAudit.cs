/*
 * Appends one tab-separated line per call: local time, the owning module, the operation and the
 * text. The static lock is shared by every instance, so concurrent writers never interleave lines.
 */
using System;
using System.IO;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// Audit trail: one line per entry in &lt;root&gt;/Log/Audit.log
    /// </summary>
    public class UniAudit
    {
        private static readonly object _lock = new object();
        private readonly AuditModule _module;

        public UniAudit(AuditModule module)
        {
            _module = module;
        }

        public void Log(string text, AuditOperation operation)
        {
            var dir = Common.mConfig.GetRootPath() + "/Log/";
            lock (_lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(dir + "Audit.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{_module}\t{operation}\t{text}{Environment.NewLine}");
            }
        }
    }
}
