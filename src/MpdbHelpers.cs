using System;
using System.Data;

namespace Mpdb
{
  // Information about the results to write into the database.
  // This ensures that the correct type is written into the DB.
  public enum eTestResultType
  {
    /// <summary>
    /// Specifies that the value will be written to the ValueResult filed in the database.
    /// </summary>
    ValueOnly,
    /// <summary>
    /// Specifies that the value will be written to the TextResult filed in the database.
    /// </summary>
    TextOnly,
    /// <summary>
    /// Specifies that the value will be written to the ValueResult and TextResult filed in the database.
    /// </summary>
    ValueAndText,
    /// <summary>
    /// Spceifies that the Text and Pass fields will be set.
    /// </summary>
    TextOnlySetPassFail
  }

  public class Result
  {
    /// <summary>
    /// The parameterless constructor leaves the result type as value and text.
    /// </summary>
    public Result()
    {
    }

    /// <summary>
    /// Only the type is set here. The value stays 0, the text stays "" and the pass flag stays
    /// false.
    /// </summary>
    public Result(eTestResultType resultsType)
    {
      m_resultType = resultsType;
    }

    /// <summary>
    /// This will by default set the result type to numeric only.
    /// </summary>
    /// <param name="dValueResult">Numeric test result as a double.</param>
    public Result(double dValueResult)
    {
      m_resultType = eTestResultType.ValueOnly;
      m_dValueResult = dValueResult;
    }

    /// <summary>
    /// This will by default set the result type to text only.
    /// </summary>
    /// <param name="sTextResult">Test result as a string.</param>
    public Result(string sTextResult)
    {
      m_resultType = eTestResultType.TextOnly;
      m_sTextResult = sTextResult;
    }

    /// <summary>
    /// This will explicitly set the result type to text and value.
    /// </summary>
    /// <param name="dValueResult"></param>
    /// <param name="sTextResult"></param>
    public Result(double dValueResult, string sTextResult)
    {
      m_resultType = eTestResultType.ValueAndText;
      m_dValueResult = dValueResult;
      m_sTextResult = sTextResult;
    }

    /// <summary>
    /// This will explicitly set the result type to text and set pass / fail.
    /// </summary>
    /// <param name="sTextResult"></param>
    /// <param name="bPass"></param>
    public Result(string sTextResult, bool bPass)
    {
      // Neither constructor with a string can carry a numeric value. This one writes the text and
      // the pass flag but leaves ValueResult untouched.
      m_resultType = eTestResultType.TextOnlySetPassFail;
      m_sTextResult = sTextResult;
      m_bPass = bPass;
    }

    public eTestResultType ResultType
    {
      get { return m_resultType; }
    }

    public double ValueResult
    {
      get { return m_dValueResult; }
    }

    public string TextResult
    {
      get { return m_sTextResult; }
    }

    public short PassFail
    {
      // Stored as 1 or 0, matching the Pass == 1 check in HasTestPassed.
      get { return (short)(m_bPass ? 1 : 0); }
    }

    private double m_dValueResult;
    private bool m_bPass;    
    /// <summary>
    /// The parameterless and type-only constructors write whatever is in the fields. With those
    /// constructors the value is 0, the text is "" and the pass flag is 0, never DBNull.
    /// </summary>
    private eTestResultType m_resultType = eTestResultType.ValueAndText;
    private string m_sTextResult = "";
    
  }

  /// <summary>
  /// A class to hold product type numbers.
  /// Type numbers have four digits, this class holds the depth rating,
  /// material, housing type and transducer type.
  /// </summary>
  public class TypeNumber
  {

    /// <summary>
    /// Enumerator holding the depth rating.
    /// </summary>
    public enum eDepthRating
    {
      UNKNOWN = 0,
      OneThousand = 1,
      TwoThousand = 2,
      ThreeThousand = 3,
      FourThousand = 4,
      FiveThousand = 5,
      SixThousand = 6,
      SevenThousand = 7,
      Spare = 8,
      Special = 9
    };

    /// <summary>
    /// Enumerator holding the material.
    /// </summary>
    public enum eMaterial
    {
      UNKNOWN = 0,
      AL6082 = 1,
      AL7075 = 2,
      SDUPLEX = 3,
      AL_BRONZE = 4,
      TI = 5,
      SS = 6,
      COMP = 7,
      GLASS = 8
    };

    public eDepthRating DepthRating { get; set; }
    public eMaterial Material { get; set; }

    public enum eHousing
    {
      UNKNOWN = 0,
		  STD = 1,
		  MAX = 2,
		  MINI = 3,
		  MIDI = 4,
		  DUNKER = 5,
		  REMOTE = 6
    }

    public enum eTransducer
    {
      UNKNOWN = 0,
      MF_OMNI = 1,
      MF_DIR_TYPE_1 = 2,
      MF_DIR_TYPE_2 = 3,
      MF_SUPER_DIR = 4,
      LMF_OMNI = 5,
      LMF_DIR = 6,
      LF_OMNI = 7,
      EHF_OMNI = 8
    }

    public eHousing Housing { get; set; }
    public eTransducer Transducer { get; set; }
    /// <summary>
    /// As a string eg "5844".
    /// </summary>
    public string TypeNoAsString { get; set; }

    public TypeNumber()
    {
      DepthRating = eDepthRating.UNKNOWN;
      Material = eMaterial.UNKNOWN;
      Housing = eHousing.UNKNOWN;
      Transducer = eTransducer.UNKNOWN;
      TypeNoAsString = "1111";
    }

    public TypeNumber(int nTypeNumber)
    {
      // Leading zeros are lost in the conversion, so 0123 becomes "123", which is too short to
      // decode.
      SetTypeEnumerators(nTypeNumber.ToString());
    }

    public TypeNumber(string sDrawingNo)
    {
      string[] sTokens = sDrawingNo.Split(new char[]{'-'});
      // Only a drawing number with exactly three hyphen-separated parts is decoded, and its third
      // part is taken as the type number.
      if (sTokens.Length == 3)
      {
        SetTypeEnumerators(sTokens[2]);
      }
    }

    private void SetTypeEnumerators(string sTypeNumberAsString)
    {
      char[] carrTypeNo = sTypeNumberAsString.ToCharArray();
      // Anything other than exactly four characters decodes nothing. Every field then stays at its
      // default of 0 (UNKNOWN), and TypeNoAsString stays null, unlike the "1111" set by the
      // parameterless constructor.
      if (carrTypeNo.Length == 4)
      {
        ushort value = 0;
        // This is set before any digit is parsed, so it holds all four characters even when some
        // are not digits.
        TypeNoAsString = sTypeNumberAsString;
        for (int i = 0; i < 4; i++)
        {
          // A character that is not a digit is skipped, so its field keeps its earlier value
          // (UNKNOWN). The cast does not check the range: a digit with no matching member, such
          // as 9 for Material, gives an enum value with no name.
          if (ushort.TryParse(carrTypeNo[i].ToString(), out value))
          {
            // Each digit position maps to one field. For example, "5844" gives FiveThousand,
            // GLASS, MIDI and MF_SUPER_DIR.
            switch(i)
            {
              case 0:
                DepthRating = (eDepthRating)value;
                break;
              case 1:
                Material = (eMaterial)value;
                break;
              case 2:
                Housing = (eHousing)value;
                break;
              case 3:
                Transducer = (eTransducer)value;
                break;
            }
          }
        }
      }
    }
  }
  /// <summary>
  /// Utilities for converting DB test reports as a datatable to values and details.
  /// </summary>
  public static class MpdbHelpers
  {
    public static bool GetTestProcThresholds(DataTable yourLocalResultsHolder, string sTestNumber, out double dMinThreshold, out double dMaxThreshold)
    {
      bool bRetStatus = false;
      // A limit that is not set stays at the extreme of the double range, which leaves that side
      // open. The method returns true when either limit is set.
      dMinThreshold = double.MinValue;
      dMaxThreshold = double.MaxValue;
      // A null table returns false, with both limits left open.
      if (yourLocalResultsHolder != null)
      {
        // Only the first row whose TestNo matches is used, here and in every lookup below.
        DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
        if (drResults.Length >= 1)
        {
          DataRow dr = drResults[0];
          if (dr["MaxThreshold"] != System.DBNull.Value)
          {
            dMaxThreshold = Convert.ToDouble(dr["MaxThreshold"]);
            bRetStatus = true;
          }
          if (dr["MinThreshold"] != System.DBNull.Value)
          {
            dMinThreshold = Convert.ToDouble(dr["MinThreshold"]);
            bRetStatus = true;
          }
        }
      }
      return bRetStatus;          
    }

    /// <summary>
    /// Returns a string containing pass / fail thresholds from the local results table. If not set a string of length zero is returned.
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestNumber"></param>
    /// <returns></returns>
    public static string GetTestThresholdsForTooltip(DataTable yourLocalResultsHolder, string sTestNumber)
    {
      string sLimit = string.Empty;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["MaxThreshold"] != System.DBNull.Value && dr["MinThreshold"] != System.DBNull.Value)
        {
          // The numbers are formatted with the current culture, for example "Min: 1.5,Max: 3".
          sLimit += "Min: " + Convert.ToDouble(dr["MinThreshold"]);
          sLimit += ",Max: " + Convert.ToDouble(dr["MaxThreshold"]);
        }
      }
      return sLimit;
    }

    /// <summary>
    /// Get the description for the test , must be called AFTER the test has recorded the result 
    /// in the local results array / table.
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestNumber"></param>
    /// <param name="sDescription"></param>
    /// <returns></returns>
    public static bool GetDescriptionByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out string sDescription)
    {
      bool bRetStatus = false;
      sDescription = "";
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["Description"] != System.DBNull.Value)
        {
          sDescription = dr["Description"] as string;
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    /// <summary>
    /// Get the test UID for the specified test number; returns false (and UID = 0) if not found in the current local 
    /// results table (i.e. the test has not been carried out for this instrument).
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestNumber"></param>
    /// <param name="nTestUid"></param>
    /// <returns></returns>
    public static bool GetTestUidByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out int nTestUid)
    {
      bool bRetStatus = false;     
      nTestUid = 0;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["TestUid"] != System.DBNull.Value)
        {
          nTestUid = Convert.ToInt32(dr["TestUid"]);
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    /// <summary>
    /// Checks a result against the min / max thresholds held in a datatable containing local results. 
    /// Returns false if either threshold is not set.
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestNumber"></param>
    /// <param name="dResult"/>
    /// <returns></returns>
    public static bool IsWithinTestProcLimits(DataTable yourLocalResultsHolder, string sTestNumber, double dResult)
    {
      bool bRetStatus = false;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["MaxThreshold"] != System.DBNull.Value && dr["MinThreshold"] != System.DBNull.Value)
        {
          double dMaxThreshold = Convert.ToDouble(dr["MaxThreshold"]);
          double dMinThreshold = Convert.ToDouble(dr["MinThreshold"]);
          // Both limits are inclusive, so a result equal to a limit passes.
          if (dResult >= dMinThreshold && dResult <= dMaxThreshold)
          {
            bRetStatus = true;
          }
        }
      }
      return bRetStatus;
    }
    
    public static int GetTestUID(DataTable yourLocalResultsHolder, string sTestNumber)
    {
      // -1 means not found here, whereas GetTestUidByTestNumber reports 0.
      int nTestUID = -1;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        // DataTable column names are matched without regard to case when only one column matches,
        // so "TestUID" reads the same column as "TestUid" above.
        if (dr["TestUID"] != System.DBNull.Value)
        {
          nTestUID = Convert.ToInt32(dr["TestUID"]);
        }
      }
      return nTestUID;
    }

    /// <summary>
    /// Get the measurement units from a DataTable holding results. Use this after the test's result has been written
    /// into the local result holder.
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestNumber"></param>
    /// <returns>The units as a string.</returns>
    public static string GetTestUnits(DataTable yourLocalResultsHolder, string sTestNumber)
    {
      string sUnits = string.Empty;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["Units"] != System.DBNull.Value)
        {
          sUnits = dr["Units"].ToString();
        }
      }
      return sUnits;
    }

    public static bool GetTextResultByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out string sResult)
    {
      bool bRetStatus = false;
      sResult = string.Empty;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["TextResult"] != System.DBNull.Value)
        {
          sResult = dr["TextResult"] as string;
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    public static bool HasTestPassed(DataTable yourLocalResultsHolder, string sTestNumber)
    {
      bool bRetStatus = false;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        // Only a stored value of exactly 1 counts as a pass. DBNull and any other value count as
        // not passed.
        if (dr["Pass"] != System.DBNull.Value && Convert.ToInt16(dr["Pass"]) == 1)
        {
           bRetStatus = true;
        }
      }
      return bRetStatus;
    }

    public static bool GetValueResultByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out double dResult)
    {
      bool bRetStatus = false;
      // double.MinValue is left in the result when no value is recorded.
      dResult = double.MinValue;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["ValueResult"] != System.DBNull.Value)
        {
          dResult = Convert.ToDouble(dr["ValueResult"]);
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    public static bool GetUserByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out string sUser)
    {
      bool bRetStatus = false;
      sUser = string.Empty;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["Who"] != System.DBNull.Value)
        {
          sUser = dr["Who"] as string;
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    public static bool GetLogDateTimeByTestNumber(DataTable yourLocalResultsHolder, string sTestNumber, out string sLogDateTime)
    {
      bool bRetStatus = false;
      sLogDateTime = string.Empty;
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        if (dr["Updated"] != System.DBNull.Value)
        {
          // A date is converted to text using the current culture.
          sLogDateTime = Convert.ToString(dr["Updated"]);
          bRetStatus = true;
        }

      }
      return bRetStatus;
    }

    /// <summary>
    /// The test report contains the name of the test procedure.
    /// </summary>
    /// <param name="yourLocalResultsHolder"></param>
    /// <param name="sTestProcName"></param>
    /// <returns></returns>
    public static bool GetTestProcedureName(DataTable yourLocalResultsHolder, out string sTestProcName)
    {
      sTestProcName = string.Empty;
      bool bRetStatus = false;
      // The procedure details are taken from whichever row comes first, and no test number is
      // involved.
      if (yourLocalResultsHolder.Rows.Count > 0)
      {
        bRetStatus = true;
        sTestProcName = yourLocalResultsHolder.Rows[0]["DocName"] as string;
      }
      return bRetStatus;
    }

    public static bool GetTestProcedureDescription(DataTable yourLocalResultsHolder, out string sTestProcDescription)
    {
      sTestProcDescription = string.Empty;
      bool bRetStatus = false;
      if (yourLocalResultsHolder.Rows.Count > 0)
      {
        bRetStatus = true;
        sTestProcDescription = yourLocalResultsHolder.Rows[0]["DocTitle"] as string;
      }
      return bRetStatus;
    }

    public static bool GetTestProcedureRevisionAndIssue(DataTable yourLocalResultsHolder, out string sRevision, out string sIssue)
    {
      sRevision = string.Empty;
      sIssue = string.Empty;
      bool bRetStatus = false;
      if (yourLocalResultsHolder.Rows.Count > 0)
      {
        bRetStatus = true;
        sRevision = yourLocalResultsHolder.Rows[0]["Revision"] as string;
        sIssue = yourLocalResultsHolder.Rows[0]["Issue"] as string;
      }
      return bRetStatus;
    }

    public static void SetLocalResults(DataTable yourLocalResultsHolder, string sTestNumber, Result result)
    {
      DataRow[] drResults = yourLocalResultsHolder.Select(@"TestNo = '" + sTestNumber + @"'");
      // When no row matches, nothing is written and no error is raised. Columns that the result
      // type does not cover are left unchanged.
      if (drResults.Length >= 1)
      {
        DataRow dr = drResults[0];
        switch (result.ResultType)
        {
          case eTestResultType.ValueAndText:
            dr["ValueResult"] = result.ValueResult;
            dr["TextResult"] = result.TextResult;
            break;
          case eTestResultType.TextOnly:
            dr["TextResult"] = result.TextResult;
            break;
          case eTestResultType.ValueOnly:
            dr["ValueResult"] = result.ValueResult;
            break;
          case eTestResultType.TextOnlySetPassFail:
            dr["TextResult"] = result.TextResult;
            dr["Pass"] = result.PassFail;
            break;
        }
      }
    }



    /// <summary>
    /// A drawing number has three hyphenated parts: Series, Company Code, Type Number.
    /// The test procedure is made up by prefixing the parts with TP-; the Company Code
    /// is left out when it is 000.
    /// </summary>
    /// <param name="sDrawingNo"></param>
    /// <param name="sTestProc"></param>
    /// <returns></returns>
    public static bool DeriveTestProcedureFromDrawingNumber(string sDrawingNo, out string sTestProc)
    {
      bool bRetStatus = false;
      sTestProc = "";
      string[] sTokens = sDrawingNo.Split(new char[]{'-'});
      // Any other number of hyphen-separated parts returns false with an empty name.
      if (sTokens.Length == 3)
      {
        bRetStatus = true;
        // Only the exact text "000" is dropped. For example, "100-000-5844" gives "TP-100-5844"
        // and "100-123-5844" gives "TP-100-123-5844".
        if (sTokens[1] == "000")
        {
          sTestProc = "TP-" + sTokens[0] + @"-" + sTokens[2];
        }
        else
        {
          sTestProc = "TP-" + sTokens[0] + @"-" + sTokens[1] + @"-" + sTokens[2];
        }
      }
      return bRetStatus;
    }

    /// <summary>
    /// A drawing number has three hyphenated parts: Series, Company Code, Type Number.
    /// The calibration procedure is made up by prefixing the Series and Company Code with CP- and
    /// dropping the last component corresponding to the Type Number.
    /// </summary>
    /// <param name="sDrawingNo"></param>
    /// <param name="sTestProc"></param>
    /// <returns></returns>
    public static bool DeriveCalibrationProcedureFromDrawingNumber(string sDrawingNo, out string sTestProc)
    {
      bool bRetStatus = false;
      sTestProc = "";
      string[] sTokens = sDrawingNo.Split(new char[] { '-' });
      if (sTokens.Length == 3)
      {
        bRetStatus = true;
        // The Company Code is always kept here, even when it is 000, so "100-000-5844" gives
        // "CP-100-000".
        sTestProc = "CP-" + sTokens[0] + @"-" + sTokens[1];
      }
      return bRetStatus;
    }

    public static float AverageWithSDOutlierRejection(int nNumberOfSDs, float []da_Results)
    {
      float fResult = 0.0f;
      float fMean = 0.0f;     
      float fVariance = 0.0f;
      float fSD = 0.0f;
      int nResults = da_Results.Length;
      int nWithinSDs = 0;
      // Mean
      for (int i = 0; i < nResults; i++)
      {
        fMean += da_Results[i];
      }
      fMean /= nResults;
      // Variance
      for (int i = 0; i < nResults; i++)
      {
        fVariance += ((da_Results[i] - fMean) * (da_Results[i] - fMean));
      }
      // Divides by the number of readings, not by one less, so this is the population variance.
      fVariance /= nResults;
      // SD
      fSD = (float)Math.Sqrt(fVariance);
      for (int i = 0; i < nResults; i++)
      {
        // A reading is kept when its distance from the mean is at most nNumberOfSDs standard
        // deviations, limits included. For example, readings 1, 2, 3, 10 give mean 4, variance
        // 12.5 and SD about 3.54; with nNumberOfSDs = 1 the readings 1, 2 and 3 are kept, 10 is
        // rejected, and the result is 2.
        if (Math.Abs(da_Results[i] - fMean) <= (fSD * nNumberOfSDs))
        {
          fResult += da_Results[i];
          nWithinSDs++;
        }
      }
      if (nWithinSDs > 0)
      {
        fResult /= nWithinSDs;
      }
      else
      {
        // Reached only when no reading lies inside the band, for example when nNumberOfSDs is zero
        // or negative and the readings differ. The plain mean of all readings is returned instead.
        fResult = fMean;
      }
      return fResult;

    }
  }
}
