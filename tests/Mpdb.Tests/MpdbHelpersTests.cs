/*
 * Tests MpdbHelpers functions that derive procedure names from drawing numbers and average with
 * outlier rejection. It also checks that TypeNumber decodes the same fields from a number and from
 * a drawing number.
 */
using Xunit;

namespace Mpdb.Tests
{
    public class MpdbHelpersTests
    {
        [Fact]
        public void DeriveProcedures_FromDrawingNumber()
        {
            string sProcedure;

            // A 000 middle group is dropped from the test procedure name, while another middle
            // group is kept. The calibration name keeps the first two groups, and a two-group
            // drawing number fails both.
            Assert.True(MpdbHelpers.DeriveTestProcedureFromDrawingNumber("100-000-5844", out sProcedure));
            Assert.Equal("TP-100-5844", sProcedure);
            Assert.True(MpdbHelpers.DeriveTestProcedureFromDrawingNumber("100-123-5844", out sProcedure));
            Assert.Equal("TP-100-123-5844", sProcedure);
            Assert.True(MpdbHelpers.DeriveCalibrationProcedureFromDrawingNumber("100-000-5844", out sProcedure));
            Assert.Equal("CP-100-000", sProcedure);
            Assert.False(MpdbHelpers.DeriveTestProcedureFromDrawingNumber("100-5844", out sProcedure));
            Assert.False(MpdbHelpers.DeriveCalibrationProcedureFromDrawingNumber("100-5844", out sProcedure));
        }

        [Fact]
        public void AverageWithSDOutlierRejection_LeavesOutOutlier()
        {
            // The mean of 1, 2, 3, 10 is 4, with a standard deviation of about 3.5; only 10 lies
            // more than one deviation away, and the mean of the rest is 2.
            Assert.Equal(2.0f, MpdbHelpers.AverageWithSDOutlierRejection(1, new float[] { 1, 2, 3, 10 }));
        }

        [Fact]
        public void TypeNumber_DecodesFromIntAndDrawingNumber()
        {
            // The last group of the drawing number must give the same fields as the bare number.
            foreach (TypeNumber typeNumber in new[] { new TypeNumber(5844), new TypeNumber("1000-000-5844") })
            {
                Assert.Equal("5844", typeNumber.TypeNoAsString);
                Assert.Equal(TypeNumber.eDepthRating.FiveThousand, typeNumber.DepthRating);
                Assert.Equal(TypeNumber.eMaterial.GLASS, typeNumber.Material);
                Assert.Equal(TypeNumber.eHousing.MIDI, typeNumber.Housing);
                Assert.Equal(TypeNumber.eTransducer.MF_SUPER_DIR, typeNumber.Transducer);
            }
        }
    }
}
