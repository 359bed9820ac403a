/*
 * Checks AddressAssignment.AssignNewAddress against a throwaway register file in the temp folder,
 * whose last line holds the previous assignment. Each case seeds that line and calls
 * AssignNewAddress through a wrapper that fixes the drawing number. It then checks the returned
 * flag, status, address and the file's lines.
 */
using System.IO;
using Xunit;

namespace Mpdb.Tests
{
    public class AddressAssignmentTests
    {
        /// <summary>
        /// Writes one register line with a trailing newline under a random temp name, so each test
        /// starts from a known last address.
        /// </summary>
        private static string RegisterFile(string sLastLine)
        {
            string sRegisterFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(sRegisterFileName, sLastLine + "\n");
            return sRegisterFileName;
        }

        private static bool Assign(string sRegisterFileName, string sUid, eAddressSetStatus setStatus, out eAddressSetStatus statusOut, out ushort nAddress, string sSerialNumber = "123456-001")
        {
            return AddressAssignment.AssignNewAddress(sRegisterFileName, sSerialNumber, sUid, "1234-567-89", setStatus, out statusOut, out nAddress);
        }

        [Fact]
        public void AssignNewAddress_AppendsWarnsAndForces()
        {
            string sRegisterFileName = RegisterFile("AD2005,U1A2B,SN,123456-001,DWG1234-567-89,today");
            eAddressSetStatus status;
            ushort nAddress;

            // From AD2005 the next address is 2006, appended as a new line with the UID behind a U
            // and the drawing number behind DWG; StartsWith ignores the last field.
            Assert.True(Assign(sRegisterFileName, "ABCD", eAddressSetStatus.None, out status, out nAddress));
            Assert.Equal((eAddressSetStatus.None, (ushort)2006), (status, nAddress));
            Assert.StartsWith("AD2006,UABCD,SN,123456-001,DWG1234-567-89,", File.ReadAllLines(sRegisterFileName)[1]);

            // UID 1A2B already sits at AD2005, so with no status flag the call refuses with
            // OverwriteWarning and appends nothing. SameAddressAsPrevious gives back 2005 without
            // writing, while ForceAddressSet appends the next address, 2007, after 2006.
            Assert.False(Assign(sRegisterFileName, "1A2B", eAddressSetStatus.None, out status, out nAddress));
            Assert.Equal(eAddressSetStatus.OverwriteWarning, status);
            Assert.Equal(2, File.ReadAllLines(sRegisterFileName).Length);
            Assert.True(Assign(sRegisterFileName, "1A2B", eAddressSetStatus.SameAddressAsPrevious, out status, out nAddress));
            Assert.Equal(2005, nAddress);
            Assert.Equal(2, File.ReadAllLines(sRegisterFileName).Length);
            Assert.True(Assign(sRegisterFileName, "1A2B", eAddressSetStatus.ForceAddressSet, out status, out nAddress));
            Assert.Equal(2007, nAddress);
            Assert.Equal(3, File.ReadAllLines(sRegisterFileName).Length);

            // A serial number not in the 123456-001 shape and a missing register file each fail
            // with their own status.
            Assert.False(Assign(sRegisterFileName, "ABCE", eAddressSetStatus.None, out status, out nAddress, "12-3"));
            Assert.Equal(eAddressSetStatus.ArgumentFormatWarning, status);
            Assert.False(Assign(sRegisterFileName + ".missing", "ABCE", eAddressSetStatus.None, out status, out nAddress));
            Assert.Equal(eAddressSetStatus.FileNotFound, status);
            File.Delete(sRegisterFileName);
        }

        /// <summary>
        /// AD2014 rolls into the next hundred at 2101, and AD3014 wraps to the start of the range
        /// at 2001.
        /// </summary>
        [Theory]
        [InlineData("AD2014", 2101)]
        [InlineData("AD3014", 2001)]
        public void AssignNewAddress_RollsOverAtEndOfGroupAndRange(string sLastAddress, int nExpected)
        {
            string sRegisterFileName = RegisterFile(sLastAddress + ",U1,SN,123456-001,DWG1234-567-89,today");
            eAddressSetStatus status;
            ushort nAddress;

            Assert.True(Assign(sRegisterFileName, "2", eAddressSetStatus.None, out status, out nAddress));
            Assert.Equal(nExpected, nAddress);
            File.Delete(sRegisterFileName);
        }
    }
}
