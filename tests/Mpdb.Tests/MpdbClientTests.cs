/*
 * Tests MpdbClient and MpdbHelpers against the MySQL database reached through MpdbTestData. Each
 * test inserts its own assemblies, procedures, definitions and records under fresh names and UIDs,
 * so rows left by other tests or runs don't change the expected results. Most tests take a
 * connected client and call a lookup or save method. They then check its bool result and out
 * values, or count the rows it wrote with Count.
 */
using System;
using System.Data;
using Mpdb.Client;
using Xunit;
using static Mpdb.Tests.MpdbTestData;

namespace Mpdb.Tests
{
    /// <summary>
    /// MpdbClient against the MPDB stand-in; each test makes its own rows.
    /// </summary>
    public class MpdbClientTests
    {
        [Fact]
        public void Connect_QueriesAnswerOnlyOnceConnected()
        {
            string sSerialNumber = UniqueName("SN");
            AddAssembly(sSerialNumber);
            MpdbClient client = new MpdbClient();
            string sDrawingNumber;

            // Before EstablishMPDBConnection, a lookup returns false instead of finding the row
            // added above.
            Assert.False(client.IsConnectedToDataBase());
            Assert.False(client.FindAssembly(sSerialNumber, out sDrawingNumber));
            Assert.True(client.EstablishMPDBConnection());
            Assert.True(client.IsConnectedToDataBase());
            Assert.True(client.FindAssembly(sSerialNumber, out sDrawingNumber));
        }

        [Fact]
        public void FindAssembly_GivesDrawingNumberAndRevisionOfEachSerialNumber()
        {
            MpdbClient client = ConnectedClient();
            string sFirst = UniqueName("SN");
            string sSecond = UniqueName("SN");
            AddAssembly(sFirst, "1000-000-5844", "B");
            AddAssembly(sSecond, "2000-123-1111", "C");
            string sDrawingNumber;
            string sRevision;

            // Asking for the second serial's drawing number and the first serial's revision shows
            // that each lookup keys on the serial number, not on the latest insert; an unknown
            // serial makes both return false.
            Assert.True(client.FindAssembly(sSecond, out sDrawingNumber));
            Assert.Equal("2000-123-1111", sDrawingNumber);
            Assert.True(client.FindAssemblyRevision(sFirst, out sRevision));
            Assert.Equal("B", sRevision);
            Assert.False(client.FindAssembly(UniqueName("SN"), out sDrawingNumber));
            Assert.False(client.FindAssemblyRevision(UniqueName("SN"), out sRevision));
        }

        [Fact]
        public void FindUidAndFindDsn_GiveBackWhatWasProgrammed()
        {
            MpdbClient client = ConnectedClient();
            string sSerialNumber = UniqueName("SN");
            AddAssembly(sSerialNumber, "1000-000-5844");
            int nUid = UniqueUid();
            int nKey = client.GenerateUnusedPrivateKey();
            // UpdateForProgrammedDongle stores the UID and key that FindUid and FindDsn must
            // return; FindUid gives the key back as its DSN out value.
            Assert.True(client.UpdateForProgrammedDongle(sSerialNumber, "1000-000-5844", nUid, nKey, "1.0", "tester"));
            int nFoundUid;
            int nFoundDsn;
            int nDsnOfUid;

            Assert.True(client.FindUid(sSerialNumber, out nFoundUid, out nFoundDsn));
            Assert.Equal(nUid, nFoundUid);
            Assert.Equal(nKey, nFoundDsn);
            // FindDsn maps a UID back to the same key, and a UID that was never programmed gives
            // false.
            Assert.True(client.FindDsn(nUid, out nDsnOfUid));
            Assert.Equal(nKey, nDsnOfUid);
            Assert.False(client.FindDsn(UniqueUid(), out nDsnOfUid));
        }

        [Fact]
        public void FindNextUid_GivesFirstFreeUidAboveUsedBlock()
        {
            // Fills the DSN values 1 to 300 that are still free: seq_1_to_300 supplies the numbers
            // and NOT IN skips values already present, so a rerun adds no duplicates. UniqueUid
            // draws from 1000000 upward, which keeps the UIDs other tests program clear of 301, so
            // the first free value above the block must be 301.
            Execute("INSERT INTO FirmwareVersion (AssemblyUID, DSN) SELECT 0, seq FROM seq_1_to_300 WHERE seq NOT IN (SELECT DSN FROM FirmwareVersion)");

            Assert.Equal(301, ConnectedClient().FindNextUid());
        }

        [Fact]
        public void GenerateUnusedPrivateKey_GivesKeyThatNoDongleHolds()
        {
            int nKey = ConnectedClient().GenerateUnusedPrivateKey();

            // The key must fall inside the asserted inclusive range and match no DUSN in Dongle.
            Assert.InRange(nKey, 0, 16777214);
            Assert.Equal(0, Count("Dongle", "DUSN = ?", nKey));
        }

        [Fact]
        public void UpdateForProgrammedDongle_WritesRowsAndRefusesClashes()
        {
            MpdbClient client = ConnectedClient();
            string sSerialNumber = UniqueName("SN");
            int nAssemblyUid = AddAssembly(sSerialNumber, "1000-000-5844");
            string sOther = UniqueName("SN");
            int nOtherUid = AddAssembly(sOther, "1000-000-5844");
            int nUid = UniqueUid();
            int nKey = client.GenerateUnusedPrivateKey();

            // The drawing number differs from the assembly's, so the call must fail without
            // writing a FirmwareVersion row.
            Assert.False(client.UpdateForProgrammedDongle(sSerialNumber, "1000-000-9999", nUid, nKey, "1.0", "tester"));
            Assert.Equal(0, Count("FirmwareVersion", "AssemblyUID = ?", nAssemblyUid));
            // A valid call writes three rows: FirmwareVersion holding the UID in its DSN column
            // along with version and user, Dongle holding the key as DUSN, and DongleData with the
            // user.
            Assert.True(client.UpdateForProgrammedDongle(sSerialNumber, "1000-000-5844", nUid, nKey, "1.0", "tester"));
            Assert.Equal(1, Count("FirmwareVersion", "AssemblyUID = ? AND DSN = ? AND Version = '1.0' AND Who = 'tester'", nAssemblyUid, nUid));
            Assert.Equal(1, Count("Dongle", "AssemblyUID = ? AND DUSN = ?", nAssemblyUid, nKey));
            Assert.Equal(1, Count("DongleData", "AssemblyUID = ? AND Who = 'tester'", nAssemblyUid));

            // Reusing either the UID or the key on another assembly must be refused, and the
            // counts below check that neither refusal left a row in any of the three tables.
            Assert.False(client.UpdateForProgrammedDongle(sOther, "1000-000-5844", nUid, client.GenerateUnusedPrivateKey(), "1.0", "tester"));
            Assert.False(client.UpdateForProgrammedDongle(sOther, "1000-000-5844", UniqueUid(), nKey, "1.0", "tester"));
            Assert.Equal(0, Count("FirmwareVersion", "AssemblyUID = ?", nOtherUid));
            Assert.Equal(0, Count("Dongle", "AssemblyUID = ?", nOtherUid));
            Assert.Equal(0, Count("DongleData", "AssemblyUID = ?", nOtherUid));
        }

        [Fact]
        public void TestProcedure_LatestRevisionAndItsDetails()
        {
            MpdbClient client = ConnectedClient();
            string sProcedure = UniqueName("TP");
            // Revision A is added first and B last; the lookup must pick B.
            AddTestProc(sProcedure, "A");
            int nLatest = AddTestProc(sProcedure, "B");
            AddTestDefinition(nLatest, "1.1", "T1");
            int nTestProcUid;
            DataTable procedure;
            string sName, sDescription, sRevision, sIssue;
            Mpdb.TestDefinitionDataTable definitions;

            Assert.True(client.GetTestProcUidOfLatestTestProcedure(sProcedure, out nTestProcUid));
            Assert.Equal(nLatest, nTestProcUid);
            Assert.True(client.GetTestProcDataTableFromTestProcUid(nTestProcUid, out procedure));
            Assert.True(MpdbHelpers.GetTestProcedureName(procedure, out sName));
            Assert.True(MpdbHelpers.GetTestProcedureDescription(procedure, out sDescription));
            Assert.True(MpdbHelpers.GetTestProcedureRevisionAndIssue(procedure, out sRevision, out sIssue));
            // Name, description, revision and issue come from the values AddTestProc wrote: the
            // DocName, "Title of" plus the name, B and 1.
            Assert.Equal(new[] { sProcedure, "Title of " + sProcedure, "B", "1" }, new[] { sName, sDescription, sRevision, sIssue });
            Assert.True(client.GetTestDefinitionTableFromTestProcUid(nTestProcUid, out definitions));
            Assert.Equal("T1", Assert.Single(definitions).TestNo);
            // An unknown procedure name makes the lookup return false.
            Assert.False(client.GetTestProcUidOfLatestTestProcedure(UniqueName("TP"), out nTestProcUid));
        }

        [Fact]
        public void LocalResults_SetAndLookedUpByTestNumber()
        {
            int nTestProcUid = AddTestProc(UniqueName("TP"));
            // Only T1 gets limits, 1 to 3; T2 to T4 have none, which the threshold and limit
            // checks below rely on.
            int nValueTest = AddTestDefinition(nTestProcUid, "1.1", "T1", 1, 3);
            AddTestDefinition(nTestProcUid, "1.2", "T2");
            AddTestDefinition(nTestProcUid, "1.3", "T3");
            AddTestDefinition(nTestProcUid, "1.4", "T4");
            DataTable results;
            // The local table holds one row per test definition of the procedure, four here,
            // before any result is set.
            Assert.True(ConnectedClient().GetLocalResultsDataTable(nTestProcUid, out results));
            Assert.Equal(4, results.Rows.Count);

            // The four Result forms set a value only, text only, both a value and text, and text
            // with a pass flag.
            MpdbHelpers.SetLocalResults(results, "T1", new Result(2.5));
            MpdbHelpers.SetLocalResults(results, "T2", new Result("text"));
            MpdbHelpers.SetLocalResults(results, "T3", new Result(7, "both"));
            MpdbHelpers.SetLocalResults(results, "T4", new Result("checked", true));
            double dMin, dMax, dValue;
            string sText, sDescription;
            int nTestUid;

            Assert.True(MpdbHelpers.GetTestProcThresholds(results, "T1", out dMin, out dMax));
            Assert.Equal((1.0, 3.0), (dMin, dMax));
            // A test without limits gives false here and from IsWithinTestProcLimits further down.
            Assert.False(MpdbHelpers.GetTestProcThresholds(results, "T2", out dMin, out dMax));
            Assert.Equal("Min: 1,Max: 3", MpdbHelpers.GetTestThresholdsForTooltip(results, "T1"));
            Assert.True(MpdbHelpers.GetDescriptionByTestNumber(results, "T1", out sDescription));
            Assert.Equal("Description of T1", sDescription);
            Assert.True(MpdbHelpers.GetTestUidByTestNumber(results, "T1", out nTestUid));
            Assert.Equal(nValueTest, nTestUid);
            Assert.Equal(nValueTest, MpdbHelpers.GetTestUID(results, "T1"));
            // GetTestUID returns -1 for a test number missing from the table.
            Assert.Equal(-1, MpdbHelpers.GetTestUID(results, "T9"));
            Assert.Equal("dB", MpdbHelpers.GetTestUnits(results, "T1"));
            Assert.True(MpdbHelpers.GetValueResultByTestNumber(results, "T1", out dValue));
            Assert.Equal(2.5, dValue);
            // T2 was set with text only, so no value result is found.
            Assert.False(MpdbHelpers.GetValueResultByTestNumber(results, "T2", out dValue));
            Assert.True(MpdbHelpers.GetTextResultByTestNumber(results, "T2", out sText));
            Assert.Equal("text", sText);
            Assert.True(MpdbHelpers.GetValueResultByTestNumber(results, "T3", out dValue));
            Assert.True(MpdbHelpers.GetTextResultByTestNumber(results, "T3", out sText));
            Assert.Equal((7.0, "both"), (dValue, sText));
            // Both limits count as within, so 1 and 3 pass while 3.5 fails.
            Assert.True(MpdbHelpers.IsWithinTestProcLimits(results, "T1", 1));
            Assert.True(MpdbHelpers.IsWithinTestProcLimits(results, "T1", 3));
            Assert.False(MpdbHelpers.IsWithinTestProcLimits(results, "T1", 3.5));
            Assert.False(MpdbHelpers.IsWithinTestProcLimits(results, "T2", 0));
            // HasTestPassed follows the pass flag rather than the limits: T4, set with true,
            // passes, while T1, set by value alone, reports false even though 2.5 lies between 1
            // and 3.
            Assert.True(MpdbHelpers.HasTestPassed(results, "T4"));
            Assert.False(MpdbHelpers.HasTestPassed(results, "T1"));
        }

        [Fact]
        public void SaveResults_StoresOneRecordPerRowAndSingleResults()
        {
            MpdbClient client = ConnectedClient();
            string sSerialNumber = UniqueName("SN");
            int nAssemblyUid = AddAssembly(sSerialNumber);
            int nTestProcUid = AddTestProc(UniqueName("TP"));
            // T1 and T2 share the limits 1 to 3; T3 has none, so its pass comes from the flag
            // given with its text.
            int nInside = AddTestDefinition(nTestProcUid, "1.1", "T1", 1, 3);
            int nOutside = AddTestDefinition(nTestProcUid, "1.2", "T2", 1, 3);
            int nNoValue = AddTestDefinition(nTestProcUid, "1.3", "T3");
            DataTable results;
            Assert.True(client.GetLocalResultsDataTable(nTestProcUid, out results));
            MpdbHelpers.SetLocalResults(results, "T1", new Result(3));
            MpdbHelpers.SetLocalResults(results, "T2", new Result(4));
            MpdbHelpers.SetLocalResults(results, "T3", new Result("seen", true));

            // Saving writes one TestRecord per row. 3 at the upper limit is stored as a pass and 4
            // above it as a fail. T3's record has no value, but keeps its text and a pass.
            Assert.True(client.SaveResultsDatasetToMpdb(sSerialNumber, results, "tester"));
            Assert.Equal(1, Count("TestRecord", "AssemblyUID = ? AND TestUID = ? AND Pass = 1 AND ValueResult = 3 AND Who = 'tester'", nAssemblyUid, nInside));
            Assert.Equal(1, Count("TestRecord", "AssemblyUID = ? AND TestUID = ? AND Pass = 0 AND ValueResult = 4", nAssemblyUid, nOutside));
            Assert.Equal(1, Count("TestRecord", "AssemblyUID = ? AND TestUID = ? AND Pass = 1 AND ValueResult IS NULL AND TextResult = 'seen'", nAssemblyUid, nNoValue));

            // A single save stores the given pass flag, value and text as a further record for the
            // same test; both save methods return false for an unknown serial number.
            Assert.True(client.SaveSingleResultToMpdb(sSerialNumber, nNoValue, false, 5, "single", "tester"));
            Assert.Equal(1, Count("TestRecord", "AssemblyUID = ? AND TestUID = ? AND Pass = 0 AND ValueResult = 5 AND TextResult = 'single'", nAssemblyUid, nNoValue));
            Assert.False(client.SaveSingleResultToMpdb(UniqueName("SN"), nNoValue, true));
            Assert.False(client.SaveResultsDatasetToMpdb(UniqueName("SN"), results));
        }

        [Fact]
        public void ProductResults_AllAndLatestOfOneUnit()
        {
            MpdbClient client = ConnectedClient();
            string sSerialNumber = UniqueName("SN");
            int nAssemblyUid = AddAssembly(sSerialNumber);
            string sProcedure = UniqueName("TP");
            // Records go only to revision A, while the later revision B gets a definition but no
            // records; the results lookup must return A, the revision this unit was tested under.
            int nTestedRevision = AddTestProc(sProcedure, "A");
            AddTestDefinition(AddTestProc(sProcedure, "B"), "1.1", "T1");
            int nRepeated = AddTestDefinition(nTestedRevision, "1.1", "T1");
            int nOnce = AddTestDefinition(nTestedRevision, "1.2", "T2");
            DateTime later = new DateTime(2026, 3, 2, 10, 0, 0);
            // The later record is inserted before the older one, so the latest set must choose by
            // date. It keeps value 2 and user "second" for T1, giving one row per test out of
            // three records.
            AddTestRecord(nAssemblyUid, nRepeated, later, 2, "second");
            AddTestRecord(nAssemblyUid, nRepeated, later.AddDays(-1), 1, "first");
            AddTestRecord(nAssemblyUid, nOnce, later, 9);
            int nTestProcUid;
            Mpdb.TestRecordDataTable all, latest;
            Mpdb.TestRecordRow row;
            string sUser, sLogDateTime;

            Assert.True(client.GetTestProcUidOfLatestResults(sSerialNumber, sProcedure, out nTestProcUid));
            Assert.Equal(nTestedRevision, nTestProcUid);
            Assert.True(client.GetProductResults_All(sSerialNumber, nTestProcUid, out all));
            Assert.Equal(3, all.Count);
            Assert.True(client.GetProductResults_Latest(sSerialNumber, nTestProcUid, out latest));
            Assert.Equal(2, latest.Count);
            Assert.True(client.GetTestRecordRowFromTestRecordDataTable(latest, "T1", out row));
            Assert.Equal(2, row.ValueResult);
            Assert.False(client.GetTestRecordRowFromTestRecordDataTable(latest, "T9", out row));
            Assert.True(MpdbHelpers.GetUserByTestNumber(latest, "T1", out sUser));
            Assert.Equal("second", sUser);
            Assert.True(MpdbHelpers.GetLogDateTimeByTestNumber(latest, "T1", out sLogDateTime));
            // The expected log time is the DateTime converted with Convert.ToString in the current
            // culture, so the helper must format it the same way.
            Assert.Equal(Convert.ToString(later), sLogDateTime);
        }

        [Fact]
        public void ProductResults_AllUnitsOfProcedure()
        {
            MpdbClient client = ConnectedClient();
            string sFirst = UniqueName("SN");
            int nFirstUid = AddAssembly(sFirst);
            int nSecondUid = AddAssembly(UniqueName("SN"));
            int nTestProcUid = AddTestProc(UniqueName("TP"));
            int nTestUid = AddTestDefinition(nTestProcUid, "1.1", "T1");
            DateTime later = new DateTime(2026, 3, 2, 10, 0, 0);
            // The first unit has two records for T1 and the second unit has one. The all set keeps
            // all three, and the latest set keeps one row per unit, with the first unit's later
            // value 2.
            AddTestRecord(nFirstUid, nTestUid, later, 2);
            AddTestRecord(nFirstUid, nTestUid, later.AddDays(-1), 1);
            AddTestRecord(nSecondUid, nTestUid, later, 5);
            DataTable all, latest;

            Assert.True(client.GetAllProductResultsByTestProcUid(nTestProcUid, out all));
            Assert.Equal(3, all.Rows.Count);
            Assert.True(client.GetAllLatestProductResultsByTestProcUid(nTestProcUid, out latest));
            Assert.Equal(2, latest.Rows.Count);
            // Select filters the latest rows on the SerialNo column to find the first unit's row.
            Assert.Equal(2.0, Assert.Single(latest.Select("SerialNo = '" + sFirst + "'"))["ValueResult"]);
            // A fresh procedure without records gives false.
            Assert.False(client.GetAllProductResultsByTestProcUid(AddTestProc(UniqueName("TP")), out all));
        }

        [Fact]
        public void ListCalibratedTDCRs_ListsUnitsCalibratedUnderProcedure()
        {
            string sSerialNumber = UniqueName("TDCR");
            // The procedure name and test number are fixed rather than unique, because they are
            // what this test expects HF_ProjectorCal to cover. Contains is used because other runs
            // leave more units under the same name.
            int nTestProcUid = AddTestProc("HF Projector Calibration");
            AddTestRecord(AddAssembly(sSerialNumber), AddTestDefinition(nTestProcUid, "1.1", "Tx 040kHz"), DateTime.Now, -190);

            Assert.Contains(sSerialNumber, ConnectedClient().ListCalibratedTDCRs(MpdbClient.eTDCRType.HF_ProjectorCal));
        }

        [Fact]
        public void CheckTDCRCal_GivesValueOfRecentCalibrationOnly()
        {
            MpdbClient client = ConnectedClient();
            string sRecent = UniqueName("TDCR");
            string sOld = UniqueName("TDCR");
            int nTestProcUid = AddTestProc("Hydrophone Rx Calibration");
            // The test number names the frequency that the check below asks for as 26.
            int nTestUid = AddTestDefinition(nTestProcUid, "1.1", "Rx 026kHz");
            // A record 30 days old counts as a current calibration and returns its value. One 400
            // days old gives false, so the age limit falls between the two.
            AddTestRecord(AddAssembly(sRecent), nTestUid, DateTime.Now.AddDays(-30), -190.5);
            AddTestRecord(AddAssembly(sOld), nTestUid, DateTime.Now.AddDays(-400), -191);
            double dCalValue;

            Assert.True(client.CheckTDCRCal(sRecent, MpdbClient.eTDCRType.Hydrophone_RxCal, 26, out dCalValue));
            Assert.Equal(-190.5, dCalValue);
            Assert.False(client.CheckTDCRCal(sOld, MpdbClient.eTDCRType.Hydrophone_RxCal, 26, out dCalValue));
        }
    }
}
