using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Mpdb
{
    public static class AddressAssignment
    {
        //Used to perform Regex search from a single manipulated UID read off ESD device.
        static RegexOptions s__RegexOptions = RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled | RegexOptions.CultureInvariant;
        static Regex s__AddressParser = new Regex(@"AD(?<ADDRESS>\d+)", s__RegexOptions);
        static Regex s__UidParser = new Regex(@"U(?<UID>[0-9a-fA-F]+)", s__RegexOptions);
        //Used to check if Serial number and Drawing numbers are of valid format.
        static Regex s__SerialNoFormat = new Regex(@"^[0-9]{6}[-][0-9]{3}$", s__RegexOptions);
        static Regex s__DrawingNoFormat = new Regex(@"^[0-9]{4}[-][0-9]{3}[-][0-9]{2}$", s__RegexOptions);
        static Regex s__UidFormat = new Regex(@"(?<UID>[0-9a-fA-F]+)", s__RegexOptions);
        //Device Address range ranges from 2001 to 3014 only for ESD device. 
        

        public static bool AssignNewAddress(string sRegisterFileName,
                                     string sSerialNumber,
                                     string sUID,
                                     string sDrawingNumber,
                                     eAddressSetStatus SetStatus,
                                     out eAddressSetStatus statusOut,
                                     out UInt16 AddressSet)
        {
            statusOut = eAddressSetStatus.None;
            bool bOut = false;
            bool bProceed = true;
            int iUidFoundCountInRegFile = 0;
            UInt32 u32_UIDReceived = 0;
            AddressSet = 0;

            //Check if Format of Serial number and DrawingNo is as expected. If not send error warning.
            bProceed = s__SerialNoFormat.IsMatch(sSerialNumber);
            bProceed = bProceed && s__DrawingNoFormat.IsMatch(sDrawingNumber);
            bProceed = bProceed && s__UidFormat.IsMatch(sUID);
            // The UID is read as hex into 32 bits; a value longer than that is a format warning.
            bProceed = bProceed && UInt32.TryParse(s__UidFormat.Match(sUID).Groups["UID"].Value, System.Globalization.NumberStyles.AllowHexSpecifier, null, out u32_UIDReceived);
            if (!bProceed)
            {
                //Format of arguments passed is not correct. Warning.
                statusOut = eAddressSetStatus.ArgumentFormatWarning;
            }

            if (bProceed)
            {
                try
                {
                    if (File.Exists(sRegisterFileName))
                    {
                        // This check opens and closes the file, and the main open follows later,
                        // so another process can still take the file in between; that failure
                        // lands in the catch below as FileAccessFailure.
                        if (!IsFileLocked(new FileInfo(sRegisterFileName)))
                        {
                            string sLastLine = string.Empty;
                            UInt32 u32_IndividualUID = 0;                            
                            UInt16 u16_FoundAdd=0;
                            List<UInt32> listOfUids = new List<UInt32>();

                            using (
                                FileStream fileStream = new FileStream(
                                    sRegisterFileName,
                                    FileMode.Open,
                                    FileAccess.ReadWrite,
                                    FileShare.None,
                                    10000)
                                )
                            {
                                using (StreamReader streamReader = new StreamReader(fileStream))
                                {
                                    string sLine;
                                    while ((sLine = streamReader.ReadLine()) != null)
                                    {
                                        ///1. Match UID strings to check if the device UID has already been assigned address or not.
                                        if (s__UidParser.IsMatch(sLine))
                                        {
                                            // Any line with "U" followed by hex digits is taken as
                                            // a UID, including the first such match on the line,
                                            // and a value over 32 bits throws into the catch
                                            // below.
                                            u32_IndividualUID = UInt32.Parse(s__UidParser.Match(sLine).Groups["UID"].Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            if (u32_IndividualUID == u32_UIDReceived)
                                            {
                                                ///Keep counting duplicate found occurance of the same UID.
                                                iUidFoundCountInRegFile++;
                                            }

                                            if (!listOfUids.Contains(u32_IndividualUID))
                                            {
                                                listOfUids.Add(u32_IndividualUID);
                                            }

                                            ///Fetch Address for the Given UID from record being found... 
                                            if (SetStatus == eAddressSetStatus.SameAddressAsPrevious)
                                            {
                                                if (u32_IndividualUID == u32_UIDReceived)
                                                {
                                                    // A matching UID line without an AD field sets
                                                    // nothing here, and the OverwriteWarning check below
                                                    // then applies because the UID was counted.
                                                    if (s__AddressParser.IsMatch(sLine))
                                                    {
                                                        // When the UID occurs on several lines, the loop
                                                        // keeps going, so the address from the last matching
                                                        // line wins.
                                                        AddressSet = UInt16.Parse(s__AddressParser.Match(sLine).Groups["ADDRESS"].Value);
                                                        bProceed = false;
                                                        bOut = true; ///Success, Reached till here so must be OK.
                                                    }
                                                }
                                            }
                                        }
                                        if (s__AddressParser.IsMatch(sLine))
                                        {
                                            sLastLine = sLine;
                                        }
                                    }

                                    // Without ForceAddressSet, any earlier record of this UID
                                    // stops a new address being written. With
                                    // SameAddressAsPrevious, bProceed is already false and the
                                    // address read above is returned, but statusOut becomes
                                    // OverwriteWarning. Only ForceAddressSet appends a second
                                    // record for the same UID.
                                    if (SetStatus != eAddressSetStatus.ForceAddressSet)
                                    {
                                        if (iUidFoundCountInRegFile > 0)
                                        {
                                            bProceed = false;
                                            statusOut = eAddressSetStatus.OverwriteWarning;
                                        }
                                    }

                                    ///2. Since UID is not found in file
                                    if (bProceed)
                                    {
                                        // With no address in the file, the default 2001 is
                                        // passed through GetNextAvailableAddress, so the first
                                        // address written is 2002, not 2001.
                                        string sAddressLastFound = "2001";
                                        // The next address comes from the last line that holds an
                                        // AD field, not from the highest address in the file.
                                        if (s__AddressParser.IsMatch(sLastLine))
                                        {
                                            ///Since UID match is not found, fetch last address from end of lastline of records in register file for ESD.
                                            sAddressLastFound = s__AddressParser.Match(sLastLine).Groups["ADDRESS"].Value;
                                        }

                                        if (UInt16.TryParse(sAddressLastFound, out u16_FoundAdd))
                                        {
                                            // The result is always between 2001 and 3014, so the
                                            // conversion to UInt16 cannot overflow.
                                            UInt16 u16_AddrNew = Convert.ToUInt16(GetNextAvailableAddress(u16_FoundAdd));

                                            // Writing through the same stream keeps the exclusive
                                            // FileShare.None handle, so no other process can
                                            // change the file between reading the last line and
                                            // appending. The reader has reached end of file, so
                                            // the new record goes at the end, on a line of its own.
                                            using (StreamWriter fsWriter = new StreamWriter(fileStream)) ///Note. Used same filestream as workaround to keep fileShare be none.
                                            {
                                                if (fileStream.Length > 0)
                                                {
                                                    fileStream.Seek(-1, SeekOrigin.End);
                                                    if (fileStream.ReadByte() != '\n')
                                                    {
                                                        fsWriter.WriteLine();
                                                    }
                                                }
                                                fsWriter.WriteLine((
                                                                        "AD" + u16_AddrNew
                                                                        + "," + "U" + u32_UIDReceived.ToString("X")
                                                                        + ",SN," + sSerialNumber
                                                                        + ",DWG" + sDrawingNumber
                                                                        + "," + DateTime.Now.ToString()
                                                                        ));
                                                AddressSet = u16_AddrNew;
                                                bOut = true;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        else
                        {
                            ///File In Use. Warning.
                            statusOut = (eAddressSetStatus.FileInUse);
                        }
                    }
                    else
                    {
                        ///File Missing. Error.
                        statusOut = eAddressSetStatus.FileNotFound;
                    }
                }
                catch (Exception)
                {
                    // Any exception, including a parse failure on a malformed register line, ends
                    // here with no address and bOut false; AddressSet may already hold a value
                    // read before the failure.
                    statusOut = eAddressSetStatus.FileAccessFailure;
                    bOut = false;
                }
            }

            return bOut;
        }

        private static int GetNextAvailableAddress(UInt16 u16_LastAddress)
        {
            int iOut = 0;

            int iDeviceIdNext = u16_LastAddress % 100;
            int iLineNext = u16_LastAddress / 100;

            // Device numbers run 1 to 14 within each group of 100; anything at 14 or above rolls
            // to device 1 of the next group. Example: 2014 becomes 2101, 2005 becomes 2006.
            if (iDeviceIdNext >= 14)
            {
                iDeviceIdNext = 1;
                iLineNext++;
            }
            else
            {
                iDeviceIdNext++;
            }

            // Group numbers are kept between 20 and 30; one above 30 wraps back to 20, so after
            // 3014 the next address is 2001 and addresses already listed can be handed out again.
            if (iLineNext > 30 || iLineNext < 20)
            {
               iLineNext = 20;
            }

            iOut = (iLineNext * 100) + iDeviceIdNext;

            return iOut;
        }

        /// <summary>
        /// Returns true only on IOException; other exceptions, such as a denied access, pass to the
        /// caller.
        /// </summary>
        private static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }  
    }
}
