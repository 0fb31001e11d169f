/*
 * Tests TextSystem.GetTextData, which reads a comma-separated data file as laid out by a format
 * file: good lines become rows and bad lines are named in the error text.
 */
using System;
using System.IO;
using OBTETIX.CoreSIE;
using Xunit;

namespace OBTETIX.Tests
{
    public class TextSystemTests
    {
        [Fact]
        public void GetTextData_reads_the_good_lines_and_names_the_short_one()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string data = Path.Combine(folder, "STOCKINDATA_2026121001.txt");
            File.WriteAllLines(data, new[]
            {
                "D001,INV1,2026-12-01,MR0SIEA1000000001,WHT,107000000,100000000,7000000,107000000,TAX1,2026-12-01,2026-12-02,SIE-A1,2026-12-31,K1,A1E000001",
                "",
                "D001,INV2,2026-12-01,MR0SIEA1000000002,WHT,107000000,100000000,7000000,107000000,TAX2,2026-12-01,2026-12-02,SIE-A1,2026-12-31,A1E000002",
                "D001,INV3,2026-12-01,MR0SIEA1000000003,WHT,107000000,100000000,7000000,107000000,TAX3,2026-12-01,2026-12-02,SIE-A1,2026-12-31,K3,A1E000003",
            });

            string error;
            var dt = new TextSystem().GetTextData(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "STOCKINDATA_FORMAT.txt"), data, out error);

            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal("MR0SIEA1000000003", dt.Rows[1]["VIN"]);
            Assert.Equal("A1E000001", dt.Rows[0]["ENGINE_NO"]);
            Assert.Contains("STOCKINDATA_2026121001.txt line 3", error);
        }

        [Fact]
        public void GetTextData_of_a_missing_file_gives_null_and_the_message()
        {
            string error;
            // With missing files the result is null and the error names the format file.
            Assert.Null(new TextSystem().GetTextData("no_format.txt", "no_data.txt", out error));
            Assert.Contains("no_format.txt", error);
        }
    }
}
