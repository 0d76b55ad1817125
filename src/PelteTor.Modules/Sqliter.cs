/*
 * Stores chromatography peak results, service serial numbers and unit factors in one SQLite file
 * under the configured root folder, reached through a lazily created shared instance. Each public
 * call opens its own connection through Open, which also creates the folder and any missing
 * tables, and disposes it before returning. A static lock wraps every database call, so callers
 * never overlap on the file. Run times are rewritten into one text format before they are stored
 * or matched, which makes text equality and range queries on Time agree with time order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// The results database: &lt;root&gt;/DB/Chroma.db, its schema created on first use
    /// </summary>
    public class Sqliter
    {
        /// <summary>
        /// Fixed-width and largest unit first, so text order equals time order, which GetRecord's
        /// BETWEEN depends on.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Results (Id INTEGER PRIMARY KEY AUTOINCREMENT, Time TEXT, RawPath TEXT, Sample TEXT, Channel TEXT, PeakIndex INTEGER,
    Compound TEXT, Unit TEXT, RT REAL, Area REAL, Height REAL, RawCon REAL, ConFactor REAL, NormalCon REAL);
CREATE INDEX IF NOT EXISTS ResultsTime ON Results (Time);
CREATE TABLE IF NOT EXISTS ServiceData (Name TEXT PRIMARY KEY, SN TEXT);
CREATE TABLE IF NOT EXISTS UnitFactors (Compound TEXT, Unit TEXT, Factor REAL, PRIMARY KEY (Compound, Unit));";

        private static Sqliter _self;
        private static readonly object _lock = new object();

        public static Sqliter GetInstance()
        {
            return _self ??= new Sqliter();
        }

        /// <summary>
        /// Reformats any parsable time to TimeFormat so that saves, lookups and removals of one run
        /// match the same text. Unparsable input is used unchanged and matches only identical
        /// stored text.
        /// </summary>
        private static string DbTime(string time)
        {
            return DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString(TimeFormat) : time;
        }

        /// <summary>
        /// Runs the schema on every open; the IF NOT EXISTS clauses make this a no-op once the
        /// tables exist. The caller owns and disposes the connection.
        /// </summary>
        private SqliteConnection Open()
        {
            var dir = mConfig.GetRootPath() + "/DB/";
            Directory.CreateDirectory(dir);
            var conn = new SqliteConnection("Data Source=" + dir + "Chroma.db");
            conn.Open();
            Execute(conn, Schema);
            return conn;
        }

        /// <summary>
        /// Placeholders are positional: the SQL must name them $p0, $p1 and so on in argument
        /// order. Null arguments are bound as SQL NULL.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection conn, string sql, params object[] args)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("$p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        private static int Execute(SqliteConnection conn, string sql, params object[] args)
        {
            using (var cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives null when the query finds no row; the getters below turn that into their defaults.
        /// </summary>
        private object Scalar(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (var conn = Open())
                using (var cmd = Command(conn, sql, args))
                {
                    return cmd.ExecuteScalar();
                }
            }
        }

        public ServiceData GetServiceData(string name)
        {
            var sn = Scalar("SELECT SN FROM ServiceData WHERE Name = $p0", name);
            // The as-cast yields null for both a missing row and a NULL SN, so either gives an
            // empty string.
            return new ServiceData { Name = name, SN = sn as string ?? "" };
        }

        /// <summary>
        /// 0 when none is stored
        /// </summary>
        public double GetUnitFactor(string compound, string unit)
        {
            var factor = Scalar("SELECT Factor FROM UnitFactors WHERE Compound = $p0 AND Unit = $p1", compound, unit);
            return factor == null ? 0 : Convert.ToDouble(factor);
        }

        public string GetRawPathFromResultDate(string date)
        {
            // Empty string when no row has that time.
            return Scalar("SELECT RawPath FROM Results WHERE Time = $p0 LIMIT 1", DbTime(date)) as string ?? "";
        }

        /// <summary>
        /// one row per peak of that run and channel, in place of the rows saved before
        /// </summary>
        public bool SaveRecord(DataInfo info, ChannelInfo chan, List<PeakStruct> peaks)
        {
            lock (_lock)
            {
                using (var conn = Open())
                using (var tran = conn.BeginTransaction())
                {
                    // Normalized once so the delete and every insert use the same key.
                    var time = DbTime(info.Time);
                    // Removing the old rows of this run and channel first makes repeated saves
                    // replace rather than duplicate.
                    Execute(conn, "DELETE FROM Results WHERE Time = $p0 AND Channel = $p1", time, chan.Name);
                    for (var i = 0; i < peaks.Count; i++)
                    {
                        var p = peaks[i];
                        Execute(conn, "INSERT INTO Results (Time, RawPath, Sample, Channel, PeakIndex, Compound, Unit, RT, Area, Height, RawCon, ConFactor, NormalCon) " +
                            "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, $p12)",
                            time, info.RawPath, info.Sample, chan.Name, i, p.name, p.unit, p.apexTime, p.area, p.height, p.rawCon, p.conFactor,
                            string.IsNullOrEmpty(p.name) ? -1 : p.normalCon);
                    }
                    // Without this commit, disposing the transaction undoes the delete and all
                    // inserts together.
                    tran.Commit();
                }
            }
            // Reaches here only when nothing threw.
            return true;
        }

        /// <summary>
        /// the rows of a run; an empty channel removes every channel of the run
        /// </summary>
        public void RemoveRecord(string time, string channel)
        {
            lock (_lock)
            {
                using (var conn = Open())
                {
                    // A null channel is bound as empty, so it too removes every channel of the
                    // run.
                    Execute(conn, "DELETE FROM Results WHERE Time = $p0 AND ($p1 = '' OR Channel = $p1)", DbTime(time), channel ?? "");
                }
            }
        }

        public DataTable GetRecord(DateTime from, DateTime to)
        {
            var table = new DataTable();
            lock (_lock)
            {
                using (var conn = Open())
                using (var cmd = Command(conn, "SELECT * FROM Results WHERE Time BETWEEN $p0 AND $p1 ORDER BY Time, Channel, PeakIndex",
                    from.ToString(TimeFormat), to.ToString(TimeFormat)))
                using (var reader = cmd.ExecuteReader())
                {
                    table.Load(reader);
                }
            }
            return table;
        }
    }
}
