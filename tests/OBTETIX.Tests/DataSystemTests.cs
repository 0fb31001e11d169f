/*
 * Integration tests drive DataSystem through staging a file, stocking a vehicle in, the duplicate
 * checks and the HTML error reports against the live database, reading results through DataSystem
 * and through direct SQL with Connection.Execute. File names and vehicle numbers come from new
 * GUIDs, so rows left by earlier runs don't trip the duplicate checks. The assembly attribute
 * turns off parallel runs, so the test classes sharing the database and servers run one at a time.
 */
using System;
using System.Data;
using System.Threading;
using OBTETIX.CoreSIE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBTETIX.Tests
{
    /// <summary>
    /// DataSystem and Connection as the form calls them, against the MariaDB that .ci/services starts
    /// </summary>
    public class DataSystemTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own DataSystem.
        /// </summary>
        private readonly DataSystem data_sys = new DataSystem();
        /// <summary>
        /// Day(-2) is the date two days before today as yyyy-MM-dd text, the form the tests pass in
        /// and expect back.
        /// </summary>
        private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// A vehicle of the dealer D001 (DLR01, B01) and model SIE-A1 of stubs/dms.sql, with prices as the form passes them
        /// </summary>
        public static IF_SIE_TEMP_TR Vehicle(string file_name, int item_no)
        {
            // Six upper-case hex characters of a new GUID make the delivery, VIN, engine, key and
            // tax numbers new on each call. The due date, 28 days ahead, follows the delivery
            // date, two days back, and the total 1070000.00 is net 1000000.00 plus VAT 70000.00.
            string id = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
            return new IF_SIE_TEMP_TR
            {
                FILENAME = file_name, ITEM_NO = item_no, DEALER_ID = "D001", DELIVERY_NO = "INV" + id, DELIVERY_DATE = Day(-2),
                VIN = "MR0SIEA1000" + id, MODEL_CODE = "SIE-A1", COLOR_CODE = "WHT", ENGINE_NO = "A1E" + id, KEY_NO = "K" + id,
                DUEDATE = Day(28), NETPRICE = "1000000.00", VATPRICE = "70000.00", TOTPRICE = "1070000.00", PRICELIST = "1070000.00",
                TAX_NO = "TAX" + id, TAX_DATE = Day(-2), TAX_RECV_DATE = Day(-1), STOCKIN_COMPLETE = "N"
            };
        }

        /// <summary>
        /// Every stock-in here uses the same dealer, branch and further arguments, so the duplicate
        /// checks look under DLR01 and SIE01; finished is not checked.
        /// </summary>
        private bool StockIn(IF_SIE_TEMP_TR tr, out string error)
        {
            bool finished = false;
            return data_sys.ProcessStockIn(tr, "DLR01", "B01", "SIE01", "TEST", 7, out error, ref finished);
        }

        /// <summary>
        /// Each call overwrites error, so only the second check's error is asserted.
        /// </summary>
        private void AssertNothingStocked(IF_SIE_TEMP_TR tr)
        {
            string error;
            Assert.False(data_sys.IsDuplicateVIN("DLR01", tr.VIN, out error));
            Assert.False(data_sys.IsDuplicateInvoice("DLR01", tr.DELIVERY_NO, "SIE01", out error));
            Assert.Equal("", error);
        }

        [Fact]
        public void Import_stages_a_file_and_gives_its_rows_with_the_dealer()
        {
            string file = "STOCKINDATA_" + Guid.NewGuid().ToString("N") + ".txt", error;
            bool finished = false;
            Assert.True(data_sys.Insert_IF_SIE_TEMP_HD(new IF_SIE_TEMP_HD { FILENAME = file, IFDATE = Day(0) }, out error, ref finished), error);
            Assert.True(finished);
            // Before any line is staged the highest item number is 0; after items 1 and 2 it is 2.
            Assert.Equal(0, data_sys.GetMaxItemNoSie_TR(file));
            Assert.True(data_sys.Insert_IF_SIE_TEMP_TR(Vehicle(file, 1), out error, ref finished), error);
            Assert.True(data_sys.Insert_IF_SIE_TEMP_TR(Vehicle(file, 2), out error, ref finished), error);

            Assert.Equal(2, data_sys.GetMaxItemNoSie_TR(file));
            DataTable dt = data_sys.GetSie_TR(file);
            Assert.Equal(2, dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                // The staged lines carry only DEALER_ID D001, yet each row comes back with dealer
                // code DLR01 and branch B01.
                Assert.Equal("DLR01", r["DEALER_CODE"]);
                Assert.Equal("B01", r["BRANCH_CODE"]);
                Assert.Equal(Day(-2), r["DELIVERY_DATE"]);
            }
            // A file with no staged rows gives null, not an empty table.
            Assert.Null(data_sys.GetSie_TR("STOCKINDATA_none.txt"));
        }

        [Fact]
        public void StockIn_of_a_good_vehicle_commits_it_whole()
        {
            string file = "STOCKINDATA_" + Guid.NewGuid().ToString("N") + ".txt", error;
            IF_SIE_TEMP_TR tr = Vehicle(file, 1);
            bool finished = false;
            // Staged first, so the stock-in has a row whose STOCKIN_COMPLETE it sets to Y.
            data_sys.Insert_IF_SIE_TEMP_TR(tr, out error, ref finished);

            Assert.True(StockIn(tr, out error), error);

            DataTable line = new Connection().Execute("SELECT * FROM DLR01$ST_Vehicle_Receive_TR WHERE VIN='" + tr.VIN + "'", out error);
            // Vehicle passes no CC, so the 1500 comes from the database side; the prices arrive as
            // decimals.
            Assert.Equal(1500m, line.Rows[0]["CC"]);
            Assert.Equal(1070000m, line.Rows[0]["TOT_PRICE"]);
            Assert.Equal(70000m, line.Rows[0]["VAT_PRICE"]);
            Assert.Equal("Y", new Connection().Execute("SELECT STOCKIN_COMPLETE FROM IF_SIE_TEMP_TR WHERE FILENAME='" + file + "'", out error).Rows[0][0]);
            Assert.True(data_sys.IsDuplicateVIN("DLR01", tr.VIN, out error));
            Assert.True(data_sys.IsDuplicateInvoice("DLR01", tr.DELIVERY_NO, "SIE01", out error));
            Assert.True(data_sys.IsDuplicateTax("DLR01", tr.TAX_NO, "SIE01", out error));
            Assert.Equal("", error);
        }

        [Fact]
        public void StockIn_refuses_a_bad_vehicle_and_leaves_nothing_stocked()
        {
            string error;
            // These vehicles are never staged and share one file name; each case checks that
            // neither VIN nor invoice got stocked.
            IF_SIE_TEMP_TR early = Vehicle("STOCKINDATA_refused.txt", 1);
            // Due three days back against delivery two days back puts the due date before the
            // delivery date.
            early.DUEDATE = Day(-3);
            Assert.False(StockIn(early, out error));
            Assert.StartsWith("Due date must be greater than or equal delivery date.", error);
            AssertNothingStocked(early);

            IF_SIE_TEMP_TR unknown = Vehicle("STOCKINDATA_refused.txt", 2);
            unknown.MODEL_CODE = "NO-SUCH";
            Assert.False(StockIn(unknown, out error));
            Assert.Equal("Not found MODEL_CODE in CA_VEHICLE_MODEL", error);
            AssertNothingStocked(unknown);

            // the header is made, then the line's engine number is too long for the dealer's table
            IF_SIE_TEMP_TR midway = Vehicle("STOCKINDATA_refused.txt", 3);
            // The 9-character engine number grows to 40 characters.
            midway.ENGINE_NO += "0123456789012345678901234567890";
            Assert.False(StockIn(midway, out error));
            Assert.Contains("ENGINE_NO", error);
            AssertNothingStocked(midway);

            // the header is made, then the price can't be taken: rolled back, so the next vehicle's header goes in at once
            IF_SIE_TEMP_TR no_price = Vehicle("STOCKINDATA_refused.txt", 4);
            no_price.PRICELIST = "n/a";
            Assert.False(StockIn(no_price, out error));
            Assert.StartsWith("Error Exception", error);
            Assert.True(StockIn(Vehicle("STOCKINDATA_refused.txt", 5), out error), error);
        }

        [Fact]
        public void Error_log_feeds_the_html_reports()
        {
            string file = "STOCKINDATA_" + Guid.NewGuid().ToString("N") + ".txt", error;
            bool finished = false;
            var log = new IF_SIE_ERROR_LOG { ERROR_TYPE = "S", VIN = "MR0SIEA1000X", DEALER_ID = "D001", FILENAME = file, ERROR_DESCRIPTION = "Dealer's model isn't known" };
            Assert.True(data_sys.Insert_IF_SIE_ERROR_LOG(log, out error, ref finished), error);

            string html = data_sys.GetErrorData(file);
            Assert.Contains("Dealer's model isn't known", html);
            Assert.Contains("Stock in Error", html);
            Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), html);
            // With no log rows for the file the report is an empty string, not null.
            Assert.Equal("", data_sys.GetErrorData("STOCKINDATA_none.txt"));

            // An old connection error written straight to the table must stay out of the report,
            // while the new one must appear.
            new Connection().ExecuteNonQuery("INSERT INTO IF_SIE_ERROR_LOG (CREATELOG_DT, ERROR_TYPE, ERROR_DESCRIPTION) VALUES ('2020-01-01', 'C', 'old connection error')", out error, ref finished);
            var connect = new IF_SIE_ERROR_LOG { ERROR_TYPE = "C", VIN = "", DEALER_ID = "", FILENAME = "", ERROR_DESCRIPTION = "new connection error " + file };
            data_sys.Insert_IF_SIE_ERROR_LOG(connect, out error, ref finished);
            html = data_sys.GetErrorConnectFtpData();
            Assert.Contains("Connect Ftp Fail", html);
            Assert.Contains("new connection error " + file, html);
            Assert.DoesNotContain("old connection error", html);
        }
    }
}
