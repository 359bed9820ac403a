using System;
using Mpdb.Client;
using Mpdb.MpdbTableAdapters;
using MySqlConnector;
using Xunit;

namespace Mpdb.Tests
{
    /// <summary>
    /// Writes each test's own rows into the MPDB stand-in and reads them back, through the
    /// connection string of the test host's config file.
    /// </summary>
    internal static class MpdbTestData
    {
        private static readonly Random s_random = new Random();

        /// <summary>
        /// A client on which EstablishMPDBConnection has succeeded.
        /// </summary>
        public static MpdbClient ConnectedClient()
        {
            MpdbClient client = new MpdbClient();
            Assert.True(client.EstablishMPDBConnection());
            return client;
        }

        /// <summary>
        /// A name that no other test or run uses, such as a serial number or a procedure name.
        /// </summary>
        public static string UniqueName(string sPrefix)
        {
            return sPrefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A UID far above the block that FindNextUid searches.
        /// </summary>
        public static int UniqueUid()
        {
            lock (s_random)
            {
                return s_random.Next(1000000, int.MaxValue);
            }
        }

        /// <summary>
        /// Runs a statement with its values as positional parameters and returns the
        /// AUTO_INCREMENT value that it made, if any.
        /// </summary>
        public static int Execute(string sSql, params object[] values)
        {
            return Run(sSql, values, command => { command.ExecuteNonQuery(); return (int)command.LastInsertedId; });
        }

        public static long Count(string sTable, string sWhere, params object[] values)
        {
            return Run("SELECT COUNT(*) FROM " + sTable + " WHERE " + sWhere, values, command => Convert.ToInt64(command.ExecuteScalar()));
        }

        private static T Run<T>(string sSql, object[] values, Func<MySqlCommand, T> run)
        {
            using (MySqlConnection connection = new MySqlConnection(global::Mpdb.Properties.Settings.Default.ManfProdRegConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sSql, connection);
                foreach (object value in values)
                {
                    command.Parameters.Add(new MySqlParameter(null, value));
                }
                return run(command);
            }
        }

        public static int AddAssembly(string sSerialNumber, string sDrawingNumber = "1000-000-5844", string sRevision = "A")
        {
            return Execute("INSERT INTO Assembly (SerialNo, DrawingNo, Revision) VALUES (?, ?, ?)", sSerialNumber, sDrawingNumber, sRevision);
        }

        public static int AddTestProc(string sDocName, string sRevision = "A")
        {
            return Execute("INSERT INTO TestProc (DocName, DocTitle, Revision, Issue) VALUES (?, ?, ?, ?)", sDocName, "Title of " + sDocName, sRevision, "1");
        }

        public static int AddTestDefinition(int nTestProcUid, string sSeqNumber, string sTestNo, double? dMinThreshold = null, double? dMaxThreshold = null)
        {
            return Execute("INSERT INTO TestDefinition (TestProcUID, SeqNumber, TestNo, Description, Units, MinThreshold, MaxThreshold) VALUES (?, ?, ?, ?, ?, ?, ?)",
                nTestProcUid, sSeqNumber, sTestNo, "Description of " + sTestNo, "dB", dMinThreshold, dMaxThreshold);
        }

        public static void AddTestRecord(int nAssemblyUid, int nTestUid, DateTime updated, double dValueResult, string sWho = "tester")
        {
            new TestRecordTableAdapter().InsertTestRecord(updated, sWho, nAssemblyUid, nTestUid, 1, dValueResult, "");
        }
    }
}
