/*
 * Wraps the typed MPDB table adapters behind one client that looks up assemblies by serial number,
 * assigns and checks UID and DSN values when a dongle is programmed, reads test procedures and
 * their results, writes new results, and checks transducer calibration records. Every query method
 * is gated on one shared flag that only EstablishMPDBConnection sets, so callers must run that
 * method first; until then each method returns its default (false, 0, null, an empty table or an
 * empty array) without touching the database. Each method builds its own adapters, so the flag is
 * the only state kept between calls. Some methods call others: ListCalibratedTDCRs uses
 * GetTestProcUidOfLatestTestProcedure, CheckTDCRCal uses GetTestProcUidOfLatestResults, and
 * GetAllLatestProductResultsByTestProcUid filters the output of GetAllProductResultsByTestProcUid.
 * GetLocalResultsDataTable builds the table shape that SaveResultsDatasetToMpdb reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mpdb.MpdbTableAdapters;
using System.Data;
using Mpdb;
using System.Net.NetworkInformation;

namespace Mpdb.Client
{
    /// <summary>
    /// Provides an interface between the outside application and the MPDB.
    /// Makes it possible to perform a wide range of MPDB Database commands. This list is not
    /// exhaustive but provides a good base to start from.
    /// </summary>
    public class MpdbClient
    {
        #region Private Variables

        /// <summary>
        /// Gate checked at the top of every query and save method. It starts false, becomes true
        /// only when a ping to the MPDB host succeeds, and is set back to false by any later failed
        /// EstablishMPDBConnection call. It records host reachability at that moment, not an open
        /// database connection.
        /// </summary>
        private bool m_bConnectionToMPDBEstablished = false;

        #endregion
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public MpdbClient()
        {           
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Looks up the assembly by serial number and reports its drawing number. When several rows
        /// match, only the first row is used. Because of the "as string" cast, a DBNull DrawingNo
        /// comes back as null while the method still returns true.
        /// </summary>
        public bool FindAssembly(string serialNumber, out string drawingNumber)
        {
            bool bResult = false;
            // Set before the connection check so the out value is an empty string on every false
            // path.
            drawingNumber = "";

            if (m_bConnectionToMPDBEstablished)
            {
                // find assembly record
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = adapterAssembly.FindAssembly(serialNumber);
                if (tableAssembly.Rows.Count > 0)
                {
                    drawingNumber = tableAssembly.Rows[0]["DrawingNo"] as string;
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Same lookup as FindAssembly, but reads the Revision column of the first matching row. A
        /// DBNull revision comes back as null with a true result.
        /// </summary>
        public bool FindAssemblyRevision(string serialNumber, out string revision)
        {
            bool bResult = false;
            revision = "";

            if (m_bConnectionToMPDBEstablished)
            {
                // find assembly record
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = adapterAssembly.FindAssembly(serialNumber);
                if (tableAssembly.Rows.Count > 0)
                {
                    revision = tableAssembly.Rows[0]["Revision"] as string;
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Determines the UID and DUSN to associate with the given serial number.
        /// Returns true if the serial number is valid.
        /// </summary>
        /// <param name="serialNumber">The serial number of the entity the user wants
        /// to know about.</param>
        /// <param name="uid">The UID of the given serial number</param>
        /// <param name="dsn">The DUSN of the given serial number</param>
        /// <returns>Returns true if the serial number is valid, false otherwise.</returns>
        public bool FindUid(string serialNumber, out int uid, out int dsn)
        {
            // The lookup walks three tables in turn: assembly by serial number, then dongle and
            // firmware records by that assembly's AssemblyUID. All three must return rows,
            // otherwise both outputs stay 0 and the result is false.
            bool bResult = false;
            uid = 0;
            dsn = 0;

            if (m_bConnectionToMPDBEstablished)
            {
                // Find Assembly id
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = adapterAssembly.FindAssembly(serialNumber);
                if (tableAssembly.Rows.Count > 0)
                {
                    DongleTableAdapter adapterDongle = new DongleTableAdapter();
                    // The (System.Int32) unboxing requires AssemblyUID to hold an Int32; any other
                    // boxed type throws InvalidCastException.
                    Mpdb.DongleDataTable tableDongle = adapterDongle.GetDataByAssembly((System.Int32)tableAssembly.Rows[0]["AssemblyUID"]);
                    if (tableDongle.Rows.Count > 0)
                    {
                        FirmwareVersionTableAdapter adapterFirmware = new FirmwareVersionTableAdapter();
                        Mpdb.FirmwareVersionDataTable tableFirmware = adapterFirmware.GetDataByAssembly((System.Int32)tableAssembly.Rows[0]["AssemblyUID"]);
                        if (tableFirmware.Rows.Count > 0)
                        {
                            // The uid output comes from the firmware table's DSN column, while dsn
                            // comes from the dongle table's DUSN column. Only the first row of
                            // each table is read.
                            uid = (int)tableFirmware.Rows[0]["DSN"];
                            dsn = (int)tableDongle.Rows[0]["DUSN"];
                            bResult = true;
                        }
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Determines the DUSN to associate with the given UID.
        /// Returns true if the UID is valid.
        /// </summary>
        /// <param name="uid">UID of the entity the user wants to know about.</param>
        /// <param name="dsn">The DUSN of the associated UID.</param>
        /// <returns>Returns true if the UID is already assigned to an entity, false otherwise.</returns>
        public bool FindDsn(int uid, out int dsn)
        {
            // This is the reverse of FindUid: the firmware table is searched by UID, and the
            // AssemblyUID of the first firmware row is then used to fetch the dongle row.
            bool bResult = false;
            dsn = 0;

            if (m_bConnectionToMPDBEstablished)
            {
                // See if UID is valid
                FirmwareVersionTableAdapter adapterFirmware = new FirmwareVersionTableAdapter();
                // No rows here means the UID is not assigned to any assembly, so the method
                // returns false with dsn left at 0.
                Mpdb.FirmwareVersionDataTable tableFirmware = adapterFirmware.FindUid(uid);
                if (tableFirmware.Rows.Count > 0)
                {
                    // UID is assigned to an entity, so find the entity's DUSN
                    DongleTableAdapter adapterDongle = new DongleTableAdapter();
                    Mpdb.DongleDataTable tableDongle = adapterDongle.GetDataByAssembly((System.Int32)tableFirmware.Rows[0]["AssemblyUID"]);
                    if (tableDongle.Rows.Count > 0)
                    {
                        dsn = (int)tableDongle.Rows[0]["DUSN"];
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Finds the next available (unused) UID
        /// </summary>
        /// <returns>Returns the next available UID if 0 is returned then a free UID could not be found.</returns>
        public int FindNextUid()
        {
            // Without a connection the loop is skipped and 1 is returned without any query.
            int nNextUid = 1;

            if (m_bConnectionToMPDBEstablished)
            {
                // Binary search the DSN range attempting to find the next available UID
                int nUidBottom = 1;
                // nUidTop stays 0 throughout, so the upper clamp below needs nUidTop > nUidBottom
                // and is never taken with these values.
                int nUidTop = 0;
                // The search steps up in jumps of 10000 while UIDs are in use, then halves the gap
                // between the last used value and the first free one until the step is 1. Example
                // with UIDs 1..14999 in use: it probes 10001 (used), then 20001 (free, step
                // becomes 5000), then 15001 (free, step 2500), then 12501 (used). It keeps
                // narrowing until 15000 is used and 15001 is free at step 1. The search treats
                // used UIDs as one contiguous block from 1; if there are gaps, it can return a
                // free value inside a gap.
                int nInterval = 10000;
                bool bDone = false;

                // Prepare a firmware adapter
                FirmwareVersionTableAdapter adapterFirmware = new FirmwareVersionTableAdapter();

                while (!bDone)
                {
                    // Each probe is nUidBottom plus the current interval, because a free probe
                    // resets nNextUid to nUidBottom before the next addition.
                    nNextUid += nInterval;
                    if ((nUidTop > nUidBottom)
                        && (nNextUid > nUidTop))
                    {
                        nNextUid = nUidTop;
                    }

                    // One database query is made per probe, so the number of queries grows with
                    // the distance to the first free UID divided by 10000, plus about log2(10000)
                    // narrowing steps.
                    if (adapterFirmware.FindUid(nNextUid).Rows.Count == 0)
                    {
                        // A free probe one above the last used value ends the search, and that
                        // probe is the value returned.
                        if (nInterval == 1)
                        {
                            bDone = true;
                        }
                        else
                        {
                            // Halves the gap between the last used value and the free probe.
                            // Example: with bottom 12500 and a free probe at 12502,
                            // (12502-12500)/2 gives 1. When the gap is 1, the integer division
                            // gives 0, which the next lines raise back to 1.
                            nInterval = (nNextUid - nUidBottom) / 2;
                            if (nInterval < 1)
                            {
                                nInterval = 1;
                            }
                            nNextUid = nUidBottom;
                        }
                    }
                    else
                    {
                        // A used probe becomes the new lower bound, and the interval is kept, so
                        // the next probe jumps the same distance above it.
                        nUidBottom = nNextUid;
                    }
                }
            }
            return nNextUid;
        }

        /// <summary>
        /// Gets an unused Private DSN suitable for embedding in the 
        /// .NET or Browser apps
        /// </summary>
        /// <returns>An unused private key.</returns>
        public int GenerateUnusedPrivateKey()
        {
            // random number generator
            Random rand = new Random();

            // Without a connection the method returns 0 without a query. Note that 0 is also a
            // value Random.Next can produce.
            int nKey = 0;
            if (m_bConnectionToMPDBEstablished)
            {
                // Find a matching dongle record
                DongleTableAdapter adapterDongle = new DongleTableAdapter();
                Mpdb.DongleDataTable tableDongle;
                // Draws random keys until FindPrivateDSN returns no rows, making one query per
                // attempt. Random.Next(16777215) excludes its upper bound, so keys fall in
                // 0..16777214. The loop has no attempt limit.
                do
                {
                    // generate the next random number
                    nKey = rand.Next(16777215);

                    // see if that number is unused
                    tableDongle = adapterDongle.FindPrivateDSN(nKey);

                    // if the number is already taken, try again
                } while (tableDongle.Rows.Count > 0);
            }


            return nKey;
        }

        /// <summary>
        /// Records a newly programmed dongle. It inserts rows only if the serial number's first
        /// assembly row has exactly this drawing number (ordinal, case-sensitive string equality),
        /// the UID is not yet in the firmware table, and the DSN is not yet used as a private DSN
        /// in the dongle table. These are the same checks FindNextUid and GenerateUnusedPrivateKey
        /// use to pick their values.
        /// </summary>
        public bool UpdateForProgrammedDongle(string serialNumber, string drawingNumber, int uid, int dsn, string version, string who)
        {
            bool bResult = false;


            if (m_bConnectionToMPDBEstablished)
            {
                // Find a matching assembly record
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = adapterAssembly.FindAssembly(serialNumber);

                // if the assemblies match
                if ((tableAssembly.Rows.Count > 0)
                    && ((tableAssembly.Rows[0]["DrawingNo"] as string) == drawingNumber))
                {
                    // The unboxing cast needs AssemblyUID to be a non-null Int32. The value links
                    // all three inserted rows to the assembly.
                    int nAssemblyUID = (int)tableAssembly.Rows[0]["AssemblyUID"];

                    // See if the UID is already used in the Firmware table
                    FirmwareVersionTableAdapter adapterFirmware = new FirmwareVersionTableAdapter();
                    if (adapterFirmware.FindUid(uid).Rows.Count == 0)
                    {
                        // See if the DSN is already used in the Dongle table
                        DongleTableAdapter adapterDongle = new DongleTableAdapter();
                        if (adapterDongle.FindPrivateDSN(dsn).Rows.Count == 0)
                        {
                            // The three inserts below run in order: firmware, then dongle, then
                            // dongle data. They are separate adapter calls, so if a later one
                            // throws, the earlier rows stay written and the method does not
                            // return.
                            DongleDataTableAdapter adapterDongleData = new DongleDataTableAdapter();
                            
                            // update SoftwareTable 
                            adapterFirmware.InsertFirmwareRecord(nAssemblyUID, uid, version, who);
                            // Add new record to Dongle table
                            adapterDongle.InsertDongleRecord(nAssemblyUID, dsn);
                            // Add new record in DongleData
                            adapterDongleData.InsertDongleDataRecord(nAssemblyUID, who);

                            bResult = true;
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Fills the table with every revision of the named procedure and returns the largest
        /// TestProcUID. Example: revisions with UIDs 12, 31 and 27 give 31. It returns true
        /// whenever any revision exists.
        /// </summary>
        public bool GetTestProcUidOfLatestTestProcedure(string sTestProcedure, out int nTestProcUid)
        {
            bool bResult = false;
            nTestProcUid = 0;

            if (m_bConnectionToMPDBEstablished)
            {
                Mpdb.TestProcDataTable dataTable = new Mpdb.TestProcDataTable();
                TestProcTableAdapter adapter = new TestProcTableAdapter();
                // The procedure name is passed as the adapter's fill parameter, so the match rules
                // (exact or partial) are those of the adapter's query.
                adapter.Fill(dataTable, sTestProcedure);
                if (dataTable.Count > 0)
                {
                    bResult = true;
                    // Keeps the highest TestProcUID of all the procedure's revisions.
                    for (int nCtr = 0; nCtr < (dataTable.Count); nCtr++)
                    {
                        int nCurrentTestProcUid = dataTable[nCtr].TestProcUID;
                        if (nCurrentTestProcUid > nTestProcUid)
                        {
                            nTestProcUid = nCurrentTestProcUid;
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Copies the single procedure row set for this UID into a plain DataTable. On false, dt is
        /// an empty table rather than null.
        /// </summary>
        public bool GetTestProcDataTableFromTestProcUid(int nTestProcUid, out DataTable dt)
        {
            bool bSuccess = false;
            dt = new DataTable();
            if (m_bConnectionToMPDBEstablished)
            {
                TestProcTableAdapter testProcTableAdapter = new TestProcTableAdapter();
                Mpdb.TestProcDataTable testProcDataTable = testProcTableAdapter.GetDataByTestProcUid(nTestProcUid);
                if (testProcDataTable.Count > 0)
                {
                    bSuccess = true;
                    // Merge adds the typed table's columns to the empty plain table and then
                    // copies its rows, so callers get the same column names without the typed row
                    // class.
                    dt.Merge(testProcDataTable);
                }
            }
            return bSuccess;
        }


        /// <summary>
        /// Finds the highest revision of the procedure under which this serial number has at least
        /// one recorded result. Example: revisions 12 and 31 exist, and the serial was tested only
        /// under 12, so the output is 12. True is returned as soon as the procedure has any
        /// revision, even if the serial has no results under any of them. In that case nTestProcUid
        /// stays 0.
        /// </summary>
        public bool GetTestProcUidOfLatestResults(string sSerialNumber, string sTestProcedure, out int nTestProcUid)
        {
            bool bResult = false;
            nTestProcUid = 0;
            Mpdb.TestProcDataTable dataTable = new Mpdb.TestProcDataTable();

            if (m_bConnectionToMPDBEstablished)
            {
                TestProcTableAdapter adapter = new TestProcTableAdapter();

                adapter.Fill(dataTable, sTestProcedure);
                if (dataTable.Count > 0)
                {
                    bResult = true;

                    for (int nCtr = 0; nCtr < (dataTable.Count); nCtr++)
                    {
                        Mpdb.TestProcRow testProcRow = dataTable[nCtr];

                        // get TestDataTable from TestProcUID
                        TestDefinitionTableAdapter testDefTableAdapter = new TestDefinitionTableAdapter();
                        // New adapters are created on every pass of the loop, so each revision
                        // costs two queries: one for its definitions and one for records.
                        Mpdb.TestDefinitionDataTable testDefDataTable = testDefTableAdapter.GetDataByTestProcUid(testProcRow.TestProcUID);

                        if (testDefDataTable.Count > 0)
                        {
                            // A revision with no test definitions is skipped. For the rest, only
                            // the first definition is used as a probe, so the serial counts as
                            // tested under the revision if it has a record for that one test.
                            int nTestUid = testDefDataTable[0].TestUID;   // just want one test Uid to find max TestProcUid

                            // search TestRecord for serial number and TestDef
                            TestRecordTableAdapter recordTableAdapter = new TestRecordTableAdapter();
                            Mpdb.TestRecordDataTable recordDataTable = recordTableAdapter.GetDataBySerialNo_TestUid(sSerialNumber, testProcRow.TestProcUID, nTestUid);
                            if (recordDataTable.Count > 0)
                            {
                               if (testProcRow.TestProcUID > nTestProcUid)
                               {
                                    nTestProcUid = testProcRow.TestProcUID;
                               }
                            }
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Get Product Results 
        /// </summary>
        /// <param name="nTestProcUid"></param>
        /// <param name="dt_LatestOnly"></param>
        /// <returns></returns>
        public bool GetAllLatestProductResultsByTestProcUid(int nTestProcUid, out DataTable dt_LatestOnly)
        {
            bool bResult = false;
            dt_LatestOnly = new DataTable();   // blank table
            
            if (m_bConnectionToMPDBEstablished)
            {
                // Create placeholder 
                DataTable dt_unfiltered = new DataTable();  // to be filtered
                // Two-level map: serial number, then SeqNumber, then the row currently held as
                // latest for that pair. Keying by double means sequence values that convert to the
                // same double are merged.
                Dictionary<string, Dictionary<double, DataRow>> dict_filter = new Dictionary<string, Dictionary<double, DataRow>>();
                

                // load all product results into unfiltered table
                if (GetAllProductResultsByTestProcUid(nTestProcUid, out dt_unfiltered))
                {
                    bResult = true;
                    // strip out all but latest within same Test and Serial number Ex: 3.2.2 Music tones 

                    // loop all results
                    foreach (DataRow row in dt_unfiltered.Rows)
                    {
                        string sSerialNumber = row["SerialNo"].ToString();
                        // The first row for a serial number creates its inner map. Later rows
                        // either add a new SeqNumber entry or compete with the stored row by
                        // timestamp.
                        if (dict_filter.ContainsKey(sSerialNumber) == false)       // new record...insert
                        {
                            double dSeq = Convert.ToDouble(row["SeqNumber"]);
                            Dictionary<double, DataRow> dict = new Dictionary<double, DataRow>();
                            dict.Add(dSeq, row);
                            dict_filter.Add(sSerialNumber, dict);
                        }
                        else
                        {
                            // sort through seqNumbers
                            double dSeq = Convert.ToDouble(row["SeqNumber"]);
                            if (dict_filter[sSerialNumber].ContainsKey(dSeq) == false)
                            {
                                dict_filter[sSerialNumber].Add(dSeq, row);
                            }
                            else
                            {
                                DateTime dtLast = Convert.ToDateTime(dict_filter[sSerialNumber][dSeq]["Updated"]);
                                DateTime dtCurr = Convert.ToDateTime(row["Updated"]);
                                if (dtLast < dtCurr)   // insert the latest row of the result
                                {
                                    dict_filter[sSerialNumber][dSeq] = row;  // replace old row with current
                                }
                            }
                        }
                    }
                }
                // Clone copies only the column schema, so the output has the same columns as the
                // unfiltered table but starts empty. When the inner call returned false, the map
                // is empty and the result is an empty table with that schema.
                dt_LatestOnly = dt_unfiltered.Clone();
                dt_LatestOnly.Clear();
                foreach(string sSerialNum in dict_filter.Keys)   // loop through serial numbers
                {
                    foreach(double dSeq in dict_filter[sSerialNum].Keys)
                    {
                        // ImportRow copies the row's values into the new table, so the returned
                        // rows belong to dt_LatestOnly and not to the unfiltered table.
                        dt_LatestOnly.ImportRow(dict_filter[sSerialNum][dSeq]);
                    }
                }
            }
            return bResult;
        }
        /// <summary>
        /// Gathers every test record for every test definition of the procedure, across all serial
        /// numbers, into one typed table. Rows are grouped in test definition order, with each
        /// group in the adapter's record order. Returns true when the procedure has any records at
        /// all.
        /// </summary>
        public bool GetAllProductResultsByTestProcUid(int nTestProcUid, out DataTable DataTableOut)
        {
            bool bResult = false;
            DataTableOut = new DataTable();

            if (m_bConnectionToMPDBEstablished)
            {
                int nTestUid;
                TestDefinitionTableAdapter adapterTestDef = new TestDefinitionTableAdapter();
                TestRecordTableAdapter tableRecordAdapter = new TestRecordTableAdapter();
                Mpdb.TestRecordDataTable testRecordDataMergedTable = new Mpdb.TestRecordDataTable();

                // Retrieve the TestDefDataTable And make sure of relationship
                // between table type and string name
                // No need to check existence of retrieval b/c control how called.
                Mpdb.TestDefinitionDataTable testDefDataTable = adapterTestDef.GetDataByTestProcUid(nTestProcUid);

                // This query runs only as an existence check. Its rows are discarded, and the
                // records are fetched again per test definition below.
                if (tableRecordAdapter.GetAllMpdbDataByTestProcUid(nTestProcUid).Count > 0)  // check MPDB for data with this string
                {
                    bResult = true;
                    foreach (Mpdb.TestDefinitionRow testDefinitionRow in testDefDataTable)
                    // Have a testDef for this TestProc; now find all matching test records
                    {
                        nTestUid = (int)testDefinitionRow["TestUID"];
                        Mpdb.TestRecordDataTable recordDataTable = tableRecordAdapter.GetDataByTestProcUid_TestUid(nTestProcUid, nTestUid);  // using overloaded						
                        if (recordDataTable.Rows.Count > 0)
                        {
                            // Create a new testRecordRow to be used in merging
                            // then loop through the records to make new rows to add to the merged table
                            foreach (Mpdb.TestRecordRow testRecordRow in recordDataTable.Rows)
                            {
                                // Each record is copied field by field into a row of the merged
                                // table, so that rows from several query results can live in one
                                // table.
                                Mpdb.TestRecordRow newTestRecordRow = testRecordDataMergedTable.NewTestRecordRow();
                                newTestRecordRow.Description = testRecordRow.Description;
                                newTestRecordRow.TextResult = testRecordRow.TextResult;
                                newTestRecordRow.TestUID = testRecordRow.TestUID;
                                newTestRecordRow.TestNo = testRecordRow.TestNo;
                                newTestRecordRow.SeqNumber = testRecordRow.SeqNumber;
                                newTestRecordRow.Units = testRecordRow.Units;
                                newTestRecordRow.Pass = testRecordRow.Pass;
                                newTestRecordRow.Updated = testRecordRow.Updated;
                                newTestRecordRow.Who = testRecordRow.Who;
                                newTestRecordRow.SerialNo = testRecordRow.SerialNo;
                                // Threshold and value columns are copied only when set. Reading a
                                // DBNull cell through a typed DataSet property throws, so unset
                                // cells stay DBNull in the new row.
                                if (testRecordRow["MinThreshold"] != DBNull.Value) { newTestRecordRow.MinThreshold = testRecordRow.MinThreshold; }
                                if (testRecordRow["MaxThreshold"] != DBNull.Value) { newTestRecordRow.MaxThreshold = testRecordRow.MaxThreshold; }
                                if (testRecordRow["ValueResult"] != DBNull.Value) { newTestRecordRow.ValueResult = testRecordRow.ValueResult; }
                                testRecordDataMergedTable.AddTestRecordRow(newTestRecordRow);
                            }
                        }
                    }
                }
                // The merge runs even when no records were found. The output then carries the
                // TestRecord schema with no rows.
                DataTableOut.Merge(testRecordDataMergedTable);
            }
            return bResult;
        }

        /// <summary>
        /// Returns all records for one serial number under one procedure revision. The table is
        /// returned even when empty (with false); it is null only when there is no connection.
        /// </summary>
        public bool GetProductResults_All(string sSerialNumber, int nTestProcUid, out Mpdb.TestRecordDataTable testRecordDataTableOut)
        {
            bool bSuccess = false;
            testRecordDataTableOut = null;

            if (m_bConnectionToMPDBEstablished)
            {
                TestRecordTableAdapter testRecordTableAdapter = new TestRecordTableAdapter();
                Mpdb.TestRecordDataTable testRecordDataTable = testRecordTableAdapter.GetDataBySerialNumber_TestProcUid(sSerialNumber, nTestProcUid);
                if (testRecordDataTable.Count > 0)
                {
                    bSuccess = true;
                }
                testRecordDataTableOut = testRecordDataTable;
            }
            return bSuccess;
        }

        /// <summary>
        /// Get Product Results 
        /// 
        /// Final submission reports must contain all tests in the most current Test Procedure.   Results gathered
        /// from the TestRecord table will have duplicate rows.  Only the rows with the last entry time will be 
        /// taken for any given test.  
        ///  
        /// </summary>
        /// <param name="sSerialNumber"></param>
        /// <param name="nTestProcUid"></param>
        /// <param name="testRecordDataTblOut"></param>
        /// <returns></returns>
        public bool GetProductResults_Latest(string sSerialNumber, int nTestProcUid, out Mpdb.TestRecordDataTable testRecordDataTblOut)
        {
            bool bResult = false;
            testRecordDataTblOut = null;

            if (m_bConnectionToMPDBEstablished)
            {
                // Declarations
                int nTestUid;
                TestDefinitionTableAdapter adapterTestDef = new TestDefinitionTableAdapter();
                TestRecordTableAdapter tableRecordAdapter = new TestRecordTableAdapter();
                Mpdb.TestRecordDataTable testRecordDataMergedTable = new Mpdb.TestRecordDataTable();

                if (sSerialNumber != null)
                {
                    // Retrieve the TestDefDataTable And make sure of relationship
                    // between table type and string name
                    // No need to check existence of retrieval b/c control how called.
                    Mpdb.TestDefinitionDataTable testDefDataTable = adapterTestDef.GetDataByTestProcUid(nTestProcUid); // Retrieving from TestDef

                    // Have TestDef for this TestProc; now find all matching test records
                    if (tableRecordAdapter.GetDataBySerialNumber_TestProcUid(sSerialNumber, nTestProcUid).Count > 0)  // check MPDB for data with this string
                    {
                        bResult = true;
                        foreach (Mpdb.TestDefinitionRow testDefinitionRow in testDefDataTable)
                        {
                            nTestUid = (int)testDefinitionRow["TestUID"];
                            Mpdb.TestRecordDataTable recordDataTable = tableRecordAdapter.GetDataBySerialNo_TestUid(sSerialNumber, nTestProcUid, nTestUid);  // using overloaded
                            if (recordDataTable.Rows.Count > 0)
                            {
                                // Assumes the adapter returns this test's records in ascending
                                // entry order, so the last row is the newest.
                                Mpdb.TestRecordRow testRecordRow = recordDataTable.Rows[recordDataTable.Rows.Count - 1] as Mpdb.TestRecordRow;  // Take latest so "[count-1]"

                                // Create a new testRecordRow to be used in merging
                                // then add this new row to the merged table
                                Mpdb.TestRecordRow newTestRecordRow = testRecordDataMergedTable.NewTestRecordRow();

                                newTestRecordRow.Description = testRecordRow.Description;
                                newTestRecordRow.TextResult = testRecordRow.TextResult;
                                newTestRecordRow.TestUID = testRecordRow.TestUID;
                                newTestRecordRow.TestNo = testRecordRow.TestNo;
                                newTestRecordRow.SeqNumber = testRecordRow.SeqNumber;
                                newTestRecordRow.Units = testRecordRow.Units;
                                newTestRecordRow.Pass = testRecordRow.Pass;
                                newTestRecordRow.Updated = testRecordRow.Updated;
                                newTestRecordRow.Who = testRecordRow.Who;
                                newTestRecordRow.SerialNo = testRecordRow.SerialNo;
                                if (testRecordRow["MinThreshold"] != DBNull.Value) { newTestRecordRow.MinThreshold = testRecordRow.MinThreshold; }
                                if (testRecordRow["MaxThreshold"] != DBNull.Value) { newTestRecordRow.MaxThreshold = testRecordRow.MaxThreshold; }
                                if (testRecordRow["ValueResult"] != DBNull.Value) { newTestRecordRow.ValueResult = testRecordRow.ValueResult;}
                                testRecordDataMergedTable.AddTestRecordRow(newTestRecordRow);
                            }
                        }
                    }
                }
                testRecordDataTblOut = testRecordDataMergedTable;
            }
            return bResult;
        }

        /// <summary>
        /// Searches an in-memory table only, yet is still gated on the connection flag. On no match
        /// it returns false with a new detached row rather than null. With no connection, the
        /// output is null.
        /// </summary>
        public bool GetTestRecordRowFromTestRecordDataTable(Mpdb.TestRecordDataTable testRecordDataTable, string sTestNo, out Mpdb.TestRecordRow testRecordRowOut)
        {
            bool bResult = false;
            testRecordRowOut = null;

            if (m_bConnectionToMPDBEstablished)
            {
                Mpdb.TestRecordRow testRecordRow = testRecordDataTable.NewTestRecordRow();

                // Single quotes are doubled so the value stays inside the filter literal, and a
                // null test number is searched as an empty string. Example: A'1 becomes the filter
                // TestNo = 'A''1'. Only the first match is returned.
                DataRow[] foundRows = testRecordDataTable.Select("TestNo = '" + (sTestNo ?? "").Replace("'", "''") + "'");
                if (foundRows.Length != 0)
                {
                    bResult = true;
                    testRecordRow = foundRows[0] as Mpdb.TestRecordRow;
                }
                testRecordRowOut = testRecordRow;
            }
            return bResult;
        }

        /// <summary>
        /// Returns the adapter's table even when it is empty (with false). The output is null only
        /// without a connection.
        /// </summary>
        public bool GetTestDefinitionTableFromTestProcUid(int nTestProcUid, out Mpdb.TestDefinitionDataTable retrievedDataTable)
        {
            bool bSuccess = false;
            retrievedDataTable = null;
            if (m_bConnectionToMPDBEstablished)
            {
                TestDefinitionTableAdapter testDefinitionTableAdapter = new TestDefinitionTableAdapter();
                Mpdb.TestDefinitionDataTable testDefinitionDataTable = testDefinitionTableAdapter.GetDataByTestProcUid(nTestProcUid);
                if (testDefinitionDataTable.Count > 0)
                {
                    bSuccess = true;
                }
                retrievedDataTable = testDefinitionDataTable;
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns true when the record was inserted. Nothing is written, and false is returned,
        /// without a connection or when the serial number has no assembly.
        /// </summary>
        public bool SaveSingleResultToMpdb(string serialNumber, int nTestUid, bool bPass, double dValueResult = 0, string sTextResult = "", string sUser = "")
        {
            bool bResult = false;
            // Pass is stored as a short: 1 for a pass, 0 for a fail.
            short nPass = 0;
            if (m_bConnectionToMPDBEstablished)
            {
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = new Mpdb.AssemblyDataTable();
                TestRecordTableAdapter adapterTestRecord = new TestRecordTableAdapter();

                // Find a matching assembly record
                if (bPass)
                {
                    nPass = 1;
                }
                // Only the first assembly row for the serial number is used. The record is stamped
                // with local time from DateTime.Now.
                adapterAssembly.Fill(tableAssembly, serialNumber);

                // if there are records in the assembly that match
                if (tableAssembly.Count > 0)
                {
                    int nAssemblyUid = (int)tableAssembly[0]["AssemblyUID"];

                    // insert record into MPDB
                    adapterTestRecord.InsertTestRecord(System.DateTime.Now, sUser, nAssemblyUid, nTestUid, nPass, dValueResult, sTextResult);
                    bResult = true;
                }
            }
            return bResult;
        }


        /// <summary>
        /// Writes one test record per row of a table shaped like GetLocalResultsDataTable's output,
        /// read through its Pass, TextResult, ValueResult, MinThreshold, MaxThreshold and TestUid
        /// columns. Returns true once the serial number has an assembly, even if the table has no
        /// rows.
        /// </summary>
        public bool SaveResultsDatasetToMpdb(string serialNumber, DataTable localDataTable, string sUser = "")
        {
            bool bResult = false;

            if (m_bConnectionToMPDBEstablished)
            {
                AssemblyTableAdapter adapterAssembly = new AssemblyTableAdapter();
                Mpdb.AssemblyDataTable tableAssembly = new Mpdb.AssemblyDataTable();
                TestRecordTableAdapter adapterTestRecord = new TestRecordTableAdapter();

                // Find a matching assembly record
                adapterAssembly.Fill(tableAssembly, serialNumber);

                // if there are records in the assembly that match
                if (tableAssembly.Count > 0)
                {
                    // The result is set before the loop. If an insert throws partway, rows before
                    // it stay written and the exception leaves the method.
                    bResult = true;
                    int nAssemblyUid = (int)tableAssembly[0]["AssemblyUID"];


                    foreach (DataRow row in localDataTable.Rows)
                    {
                        // these are placeholders if DB values are null
                        short nPass = 0;

                        string sTextResult = "";
                        double dValueResult = 0;

                        // 1. Determine the Pass value
                        if (row["Pass"] != DBNull.Value)
                        {
                            // In the table built by GetLocalResultsDataTable, Pass is a string
                            // column, so this parses text. Example: "1" gives 1, while text that
                            // is not an integer makes Convert throw.
                            nPass = System.Convert.ToInt16(row["Pass"]);
                        }
                        
                        // 2. Determine the TextResult value
                        if (row["TextResult"] != DBNull.Value)
                        {
                            sTextResult = row["TextResult"] as string;
                        }

                        // 3. Determine the ValueResult value
                        if (row["ValueResult"] != DBNull.Value)
                        {
                            // determine value result
                            dValueResult = System.Convert.ToDouble(row["ValueResult"]);

                            // determine pass/fail

                            if (row["MaxThreshold"] != DBNull.Value && row["MinThreshold"] != DBNull.Value)
                            {
                                double dMinThreshold = System.Convert.ToDouble(row["MinThreshold"]);
                                double dMaxThreshold = System.Convert.ToDouble(row["MaxThreshold"]);
                                // The range is inclusive at both ends. Example: min 10 and max 20
                                // pass the values 10 and 20, but not 20.5. An out-of-range value
                                // does not clear a Pass of 1 that was already supplied, and
                                // without both thresholds the supplied Pass is used as it is.
                                if (dValueResult >= dMinThreshold && dValueResult <= dMaxThreshold)
                                {
                                    nPass = 1;
                                }
                            }

                            // 4. Insert TextResult and ValueResult into database
                            adapterTestRecord.InsertTestRecord(System.DateTime.Now, sUser, nAssemblyUid, System.Convert.ToInt32(row["TestUid"]), nPass, dValueResult, sTextResult);

                        }
                        else
                        {
                            // 5. If no ValueResult - insert TextResult into database with no ValueResult
                            adapterTestRecord.InsertTestRecordNoValue(System.DateTime.Now, sUser, nAssemblyUid, System.Convert.ToInt32(row["TestUid"]), nPass, sTextResult);
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Retrieves a local DataTable to collect results
        /// </summary>
        /// <param name="nTestProcUid"></param>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        public bool GetLocalResultsDataTable(int nTestProcUid, out DataTable dataTable)
        {
            bool bResult = false;
            DataTable localDataTable = new DataTable();
            if (m_bConnectionToMPDBEstablished)
            {

                //****************************************************
                // Get TestDefinitionTable associated with a TestProcUid

                TestDefinitionTableAdapter testDefinitionTableAdapter = new TestDefinitionTableAdapter();
                Mpdb.TestDefinitionDataTable testdefinitionDataTable = testDefinitionTableAdapter.GetDataByTestProcUid(nTestProcUid);

                if (testdefinitionDataTable.Count > 0)
                {
                    bResult = true;
                    // Merge copies each test definition row with its columns (Description,
                    // thresholds, SeqNumber, TestNo, TestUID, Units), giving one row per
                    // definition to fill in.
                    localDataTable.Merge(testdefinitionDataTable);
                    // DataColumn(name) creates string-typed columns, so values put in these three
                    // columns are kept as text until SaveResultsDatasetToMpdb converts them. They
                    // start as DBNull in every row.
                    localDataTable.Columns.Add(new DataColumn("TextResult"));
                    localDataTable.Columns.Add(new DataColumn("ValueResult"));
                    localDataTable.Columns.Add(new DataColumn("Pass"));

                    foreach (Mpdb.TestDefinitionRow row in testdefinitionDataTable)
                    {
                        DataRow newRow = localDataTable.NewRow();

                        newRow["Description"] = row.Description;

                        if (row["MaxThreshold"] != DBNull.Value && row["MinThreshold"] != DBNull.Value)
                        {
                            newRow["MaxThreshold"] = row.MaxThreshold;
                            newRow["MinThreshold"] = row.MinThreshold;
                        }
                        newRow["SeqNumber"] = row.SeqNumber;
                        newRow["TestNo"] = row.TestNo;
                        newRow["TestUID"] = row.TestUID;
                        newRow["Units"] = row.Units;

                    }
                }
            }
            dataTable = localDataTable;
            return bResult;
        }

        /// <summary>
        /// Lists the serial numbers recorded as calibrated for the chosen transducer type, in the
        /// adapter's row order. The array is empty without a connection or when no revision of the
        /// matching procedure exists.
        /// </summary>
        public string[] ListCalibratedTDCRs(eTDCRType eType)
        {
            string[] szTDCR = new string[0];

            if (m_bConnectionToMPDBEstablished)
            {
                string szTestProcedure = "";
                switch (eType)
                {
                    case eTDCRType.LF_ProjectorCal:
                         szTestProcedure = "LF Projector Calibration";
                        break;
                    case eTDCRType.LMF_ProjectorCal:
                        szTestProcedure = "LMF Projector Calibration";
                        break;
                    case eTDCRType.MF_ProjectorCal:
                         szTestProcedure = "MF Projector Calibration";
                        break;
                    case eTDCRType.HF_ProjectorCal:
                         szTestProcedure = "HF Projector Calibration";
                        break;
                    case eTDCRType.Hydrophone_RxCal:
                    // Hydrophone_RxCal and any enum value not listed map to the hydrophone
                    // procedure.
                    default:
                        szTestProcedure = "Hydrophone Rx Calibration";
                        break;
                }

                int nTestProcUid;
                
                // This only checks that the procedure exists; the UID it finds is not passed to
                // the query below, which filters by procedure name.
                if (GetTestProcUidOfLatestTestProcedure(szTestProcedure, out nTestProcUid))
                {
                    TdcrRecordTableAdapter adapterTDCRRecord = new TdcrRecordTableAdapter();
                    Mpdb.TdcrRecordDataTable tableTDCRecord = adapterTDCRRecord.GetData(szTestProcedure);

                    szTDCR = new string[tableTDCRecord.Count];
                    int n = 0;

                    foreach (Mpdb.TdcrRecordRow row in tableTDCRecord)
                    {
                        szTDCR[n++] = row.SerialNo;
                    }
                }
            }

            return szTDCR; 
        }

        /// <summary>
        /// Returns true when the serial number has a result less than 366 days old for the chosen
        /// procedure and frequency label. calvalue is filled only when freq is nonzero, so a freq
        /// of 0 gives only a yes/no answer for the type's default frequency, with calvalue 0.
        /// </summary>
        public bool CheckTDCRCal(string szName, eTDCRType eType, double freq, out double calvalue)
        {
            calvalue = 0;
            if (m_bConnectionToMPDBEstablished)
            {
                // Starts from the hydrophone defaults, so an enum value not listed keeps the
                // hydrophone procedure and the "Rx 026kHz" label.
                string szTestProcedure = "Hydrophone Rx Calibration";
                string szFreq = "Rx 026kHz";
                calvalue = 0;

                switch (eType)
                {
                    case eTDCRType.LF_ProjectorCal:
                        szTestProcedure = "LF Projector Calibration";
                        if (freq != 0)
                        {
                            // The "000" format rounds to a whole number and pads it to three
                            // digits. Example: 30 gives "Tx 030kHz", 7.6 gives "Tx 008kHz", and
                            // 120 gives "Tx 120kHz". The label must match the record's TestNo
                            // exactly.
                            szFreq = "Tx " + freq.ToString("000") + "kHz";
                        }
                        else
                        {
                            // A freq of 0 selects a default label for each type: 015 kHz for LF
                            // and LMF, 026 kHz for MF and hydrophone, and 040 kHz for HF.
                            szFreq = "Tx 015kHz";
                        }
                        break;
                    case eTDCRType.LMF_ProjectorCal:
                        szTestProcedure = "LMF Projector Calibration";
                        if (freq != 0)
                        {
                            szFreq = "Tx " + freq.ToString("000") + "kHz";
                        }
                        else
                        {
                            szFreq = "Tx 015kHz";
                        }
                        break;
                    case eTDCRType.MF_ProjectorCal:
                        szTestProcedure = "MF Projector Calibration";
                        if (freq != 0)
                        {
                            szFreq = "Tx " + freq.ToString("000") + "kHz";
                        }
                        else
                        {
                            szFreq = "Tx 026kHz";
                        }
                        break;
                    case eTDCRType.HF_ProjectorCal:
                        szTestProcedure = "HF Projector Calibration";
                        if (freq != 0)
                        {
                            szFreq = "Tx " + freq.ToString("000") + "kHz";
                        }
                        else
                        {
                            szFreq = "Tx 040kHz";
                        }
                        break;
                    case eTDCRType.Hydrophone_RxCal:
                        if (freq != 0)
                        {
                            szFreq = "Rx " + freq.ToString("000") + "kHz";
                        }
                        else
                        {
                            szFreq = "Rx 026kHz";
                        }
                        break;
                    default:
                        break;
                }

                int nTestProcUid;
                
                // Uses the highest revision under which this serial has results. If the procedure
                // exists but the serial has none, the UID is 0 and the query below finds no rows.
                if (GetTestProcUidOfLatestResults(szName, szTestProcedure, out nTestProcUid))
                {
                    // get relevant TestDef for this TDCR  (26kHz, 40kHz, Tx 30kHz, etc.)
                    // use this Uid to find matching test record
                    TestRecordTableAdapter testRecordAdapter = new TestRecordTableAdapter();
                    Mpdb.TestRecordDataTable testRecordDataTable = testRecordAdapter.GetDataBySerialNumber_TestProcUid(szName, nTestProcUid);

                    foreach (Mpdb.TestRecordRow row in testRecordDataTable)
                    {
                        // Rows are checked in adapter order. A matching but stale row does not
                        // stop the search, and the first fresh match returns.
                        if (row.TestNo == szFreq)
                        {
                            DateTime dtUpdated = row.Updated;
                            TimeSpan tsAge = DateTime.Now - dtUpdated;
                            // TimeSpan.Days counts whole days only, so an age of 365 days and 23
                            // hours still passes, while 366 days fails.
                            if(tsAge.Days < 366)
                            {
                                if (freq != 0)
                                {
                                    calvalue = row.ValueResult;
                                }
                                
                                return true;
                            }
                        }
                    }                    
                }
            }

            return false; 
        }

        /// <summary>
        /// Checks reachability by sending one ICMP echo to the host name "mpdb", with a 100 ms
        /// timeout. It does not log in to the database. The flag ends true only on an echo reply; a
        /// timeout, another status, or any exception (such as a name that cannot be resolved)
        /// leaves it false. The method can be called again to refresh the flag.
        /// </summary>
        public bool EstablishMPDBConnection()
        {
            Ping ping = new Ping();
            // Send 1 packet over the network...if response is good then continue
            try
            {
                PingReply reply = ping.Send("mpdb", 100);
                if (reply.Status == IPStatus.Success)
                {
                    m_bConnectionToMPDBEstablished = true;
                    return true;
                }
            }
            catch
            {
                // failed to reach the MPDB host
            }
            finally
            {
                // The finally block runs on every path, including the return inside try, so the
                // Ping is always disposed.
                ping.Dispose();
            }
            m_bConnectionToMPDBEstablished = false;
            return false;
        }
        /// <summary>
        /// Reports the flag from the last EstablishMPDBConnection call without checking the network
        /// again.
        /// </summary>
        public bool IsConnectedToDataBase()
        {
            return m_bConnectionToMPDBEstablished;
        }

        /// <summary>
        /// Selects the procedure name in ListCalibratedTDCRs, and in CheckTDCRCal also the Tx or Rx
        /// label prefix and the default frequency. It is nested, so callers name it as
        /// MpdbClient.eTDCRType.
        /// </summary>
        public enum eTDCRType
        {
           LF_ProjectorCal,
           LMF_ProjectorCal,
           MF_ProjectorCal,
           HF_ProjectorCal,
           Hydrophone_RxCal,
        }
        #endregion //Public Methods
    }
           
}
