/*
 * Stages vehicle-delivery file rows in IF_SIE_TEMP_HD and IF_SIE_TEMP_TR, checks for duplicates in
 * tables named with a dealer-code prefix, and posts each staged row as a vehicle stock receipt.
 * Every query and stored-procedure call goes through the one Connection made in the constructor.
 * Text values are placed inside quoted SQL literals after EscapeSql doubles their single quotes.
 * ProcessStockIn first checks dates and looks up model data outside any transaction. It then runs
 * five stored procedures in one transaction and commits only when each leaves the error string
 * empty. Error-log rows can be read back per file, or for the latest connection failure, and
 * rendered as an HTML table.
 */
using System;
using System.Linq;
using System.Data;

namespace OBTETIX.CoreSIE
{
    public class DataSystem
    {
        /// <summary>
        /// The one connection used by every method of this instance; ProcessStockIn starts a
        /// transaction and builds commands on it, so calls on the same instance share its state.
        /// </summary>
        private Connection con;

        public DataSystem() 
        {
            this.con = new Connection();
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' literal, e.g. O'Neil
        /// becomes O''Neil; null stays null, and string concatenation turns it into an empty
        /// literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the highest ITEM_NO staged for the file. ISNULL gives 0 when the file has no
        /// rows, and a null or empty result also gives 0, so the next row of a new file can be
        /// numbered 1.
        /// </summary>
        public int GetMaxItemNoSie_TR(string file_name)
        {
            string sql = "SELECT ISNULL(MAX(ITEM_NO),0) ITEM_NO FROM dbo.IF_SIE_TEMP_TR WITH (NOLOCK) WHERE FILENAME ='" + EscapeSql(file_name) + "'";
            string error = "";
            // The error text from Execute is not inspected here, so a failed query reads the same
            // as an empty file and yields 0.
            DataTable result = con.Execute(sql, out error);

            if (!IsEmptyDataTable(result))
            {
                return Convert.ToInt32(result.Rows[0]["ITEM_NO"]);
            }
            else
            { return 0; }
        }

        /// <summary>
        /// True when a receive line with this VIN exists and has no DELETE_DT. The table name is
        /// dealer_code followed by $ST_Vehicle_Receive_TR, so dealer_code forms part of the
        /// identifier rather than a quoted value.
        /// </summary>
        public bool IsDuplicateVIN(string dealer_code, string vin, out string error)
        {
            error = "";
            string sql = "SELECT * FROM " + dealer_code + "$ST_Vehicle_Receive_TR WITH (NOLOCK) WHERE VIN='" + EscapeSql(vin) + "' AND DELETE_DT IS NULL";
            DataTable result = con.Execute(sql, out error);

            // A null table also gives false, so only a non-empty error tells a failed query apart
            // from "no duplicate".
            return !IsEmptyDataTable(result);
        }
        
        /// <summary>
        /// Same pattern as IsDuplicateVIN, against the dealer's $TX_TAXINPUT table, matching tax
        /// number and vendor code together on rows not marked deleted.
        /// </summary>
        public bool IsDuplicateTax(string dealer_code,string taxno,string ap_code, out string error)
        {
            error = "";
            string sql = "SELECT * FROM " + dealer_code + "$TX_TAXINPUT WITH (NOLOCK) WHERE TAXNO='" + EscapeSql(taxno) + "' AND AP_CODE='" + EscapeSql(ap_code) + "' AND DELETE_DT IS NULL";
            DataTable result = con.Execute(sql, out error);

            return !IsEmptyDataTable(result);
        }

        /// <summary>
        /// Same pattern against the dealer's $ST_Vehicle_Receive_hd header table, matching invoice
        /// number and VENDOR_CODE, which is filled from the ap_code argument.
        /// </summary>
        public bool IsDuplicateInvoice(string dealer_code, string invoice_no, string ap_code, out string error)
        {
            error = "";
            string sql = "SELECT * FROM " + dealer_code + "$ST_Vehicle_Receive_hd WITH (NOLOCK) WHERE INVOICE_NO='" + EscapeSql(invoice_no) + "' AND VENDOR_CODE='" + EscapeSql(ap_code) + "' AND DELETE_DT IS NULL";
            DataTable result = con.Execute(sql, out error);

            return !IsEmptyDataTable(result);
        }

        /// <summary>
        /// Returns every staged row of the file with text columns trimmed on both sides, plus
        /// DEALER_CODE and BRANCH_CODE from CA_DEALER_BRANCH. The inner join drops rows whose
        /// DEALER_ID has no branch entry. Returns null, not an empty table, when nothing matches.
        /// </summary>
        public DataTable GetSie_TR(string file_name)
        {
            string error = "";
            string commandText = @"
            SELECT 
            LTRIM(RTRIM(A.FILENAME)) FILENAME,
            LTRIM(RTRIM(A.ITEM_NO)) ITEM_NO,
            LTRIM(RTRIM(A.DEALER_ID)) DEALER_ID,
            LTRIM(RTRIM(A.DELIVERY_NO)) DELIVERY_NO,
            LTRIM(RTRIM(A.DELIVERY_DATE)) DELIVERY_DATE,
            LTRIM(RTRIM(A.VIN)) VIN,
            LTRIM(RTRIM(A.MODEL_CODE)) MODEL_CODE,
            LTRIM(RTRIM(A.COLOR_CODE)) COLOR_CODE,
            LTRIM(RTRIM(A.ENGINE_NO)) ENGINE_NO,
            LTRIM(RTRIM(A.KEY_NO)) KEY_NO,
            LTRIM(RTRIM(A.DUEDATE)) DUEDATE,
            LTRIM(RTRIM(A.NETPRICE)) NETPRICE,
            LTRIM(RTRIM(A.VATPRICE)) VATPRICE,
            LTRIM(RTRIM(A.TOTPRICE)) TOTPRICE,
            LTRIM(RTRIM(A.PRICELIST)) PRICELIST,
            LTRIM(RTRIM(A.TAX_NO)) TAX_NO,
            LTRIM(RTRIM(A.TAX_DATE)) TAX_DATE,
            LTRIM(RTRIM(A.TAX_RECV_DATE)) TAX_RECV_DATE,
            B.DEALER_CODE,
            B.BRANCH_CODE
            FROM IF_SIE_TEMP_TR A WITH (NOLOCK)
            JOIN CA_DEALER_BRANCH B ON A.DEALER_ID = B.DEALER_ID
            WHERE FILENAME ='" + EscapeSql(file_name) + "'";
            DataTable result = con.Execute(commandText, out error);

            if (!IsEmptyDataTable(result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one error-log row stamped with the server's GetDate(). ERROR_DESCRIPTION is
        /// quote-doubled in place, which changes the caller's object, and is therefore inserted
        /// without a second EscapeSql. It must not be null, because Replace is called on it
        /// directly.
        /// </summary>
        public bool Insert_IF_SIE_ERROR_LOG(IF_SIE_ERROR_LOG sie_error_log, out string error, ref bool finished)
        {
            sie_error_log.ERROR_DESCRIPTION = sie_error_log.ERROR_DESCRIPTION.Replace("'","''");
            string commandText = @"INSERT INTO dbo.IF_SIE_ERROR_LOG
        ( CREATELOG_DT ,
          ERROR_TYPE ,
          VIN ,
          DEALER_ID ,
          FILENAME ,
          ERROR_DESCRIPTION
        )
VALUES  (GetDate(),
         '" + EscapeSql(sie_error_log.ERROR_TYPE) + @"',
         '" + EscapeSql(sie_error_log.VIN) + @"',
         '" + EscapeSql(sie_error_log.DEALER_ID) + @"',
         '" + EscapeSql(sie_error_log.FILENAME) + @"',
         '" + sie_error_log.ERROR_DESCRIPTION + @"'
)";

            // Connection.ExecuteNonQuery supplies the bool result and the error text; finished is
            // passed through by ref.
            return con.ExecuteNonQuery(commandText, out error, ref finished);
        }

        /// <summary>
        /// Insert IF_SIE_TEMP_HD
        /// </summary>
        public bool Insert_IF_SIE_TEMP_HD(IF_SIE_TEMP_HD sie_hd, out string error, ref bool finished)
        {
            // FILENAME and IFDATE are quoted, while TOTAL_VIN and STOCKIN_COMPLETE are written
            // bare through ToString, so they must render as SQL numeric literals.
            error = "";
            string commandText = @"INSERT INTO dbo.IF_SIE_TEMP_HD
        ( FILENAME ,
          IFDATE ,
          TOTAL_VIN ,
          STOCKIN_COMPLETE ,
          INSERT_DT
        )
VALUES  (
           '" + EscapeSql(sie_hd.FILENAME) + @"',
           '" + EscapeSql(sie_hd.IFDATE) + @"',
           " + sie_hd.TOTAL_VIN.ToString() + @",
           " + sie_hd.STOCKIN_COMPLETE.ToString() + @",
           GetDate()
);";

            return con.ExecuteNonQuery(commandText, out error, ref finished);
        }

        /// <summary>
        /// Insert IF_SIE_TEMP_TR
        /// </summary>
        public bool Insert_IF_SIE_TEMP_TR(IF_SIE_TEMP_TR sie_tr, out string error, ref bool finished)
        {
            error = "";
            // Prices and dates are stored as quoted text, exactly as read from the file.
            // ProcessStockIn later splits DELIVERY_DATE, DUEDATE, TAX_DATE and TAX_RECV_DATE on
            // '-' as year-month-day, so they must be staged in that form.
            string commandText = @"INSERT INTO dbo.IF_SIE_TEMP_TR
        ( FILENAME ,
          ITEM_NO ,
          DEALER_ID ,
          DELIVERY_NO ,
          DELIVERY_DATE ,
          VIN ,
          MODEL_CODE ,
          COLOR_CODE ,
          ENGINE_NO ,
          KEY_NO ,
          DUEDATE ,
          NETPRICE ,
          VATPRICE ,
          TOTPRICE ,
          PRICELIST ,
          TAX_NO ,
          TAX_DATE ,
          TAX_RECV_DATE ,
          STOCKIN_COMPLETE ,
          INSERT_DT
        )
VALUES  (
           '" + EscapeSql(sie_tr.FILENAME) + @"',
           " + sie_tr.ITEM_NO.ToString() + @",
           '" + EscapeSql(sie_tr.DEALER_ID) + @"',
           '" + EscapeSql(sie_tr.DELIVERY_NO) + @"',
           '" + EscapeSql(sie_tr.DELIVERY_DATE) + @"',
           '" + EscapeSql(sie_tr.VIN) + @"',
           '" + EscapeSql(sie_tr.MODEL_CODE) + @"',
           '" + EscapeSql(sie_tr.COLOR_CODE) + @"',
           '" + EscapeSql(sie_tr.ENGINE_NO) + @"',
           '" + EscapeSql(sie_tr.KEY_NO) + @"',
           '" + EscapeSql(sie_tr.DUEDATE) + @"',
           '" + EscapeSql(sie_tr.NETPRICE) + @"',
           '" + EscapeSql(sie_tr.VATPRICE) + @"',
           '" + EscapeSql(sie_tr.TOTPRICE) + @"',
           '" + EscapeSql(sie_tr.PRICELIST) + @"',
           '" + EscapeSql(sie_tr.TAX_NO) + @"',
           '" + EscapeSql(sie_tr.TAX_DATE) + @"',
           '" + EscapeSql(sie_tr.TAX_RECV_DATE) + @"',
           '" + sie_tr.STOCKIN_COMPLETE + @"',
           GetDate()
)";

            return con.ExecuteNonQuery(commandText, out error, ref finished);
        }

        /// <summary>
        /// Treats a null table and a table with zero rows alike. This lets callers test a failed
        /// query and a query with no match in a single check.
        /// </summary>
        public bool IsEmptyDataTable(DataTable dt)
        {
            return (dt==null || dt.Rows.Count<=0?true:false);
        }

        /// <summary>
        /// Posts one staged row as a receipt. On a date or lookup failure it returns false with
        /// error set and finished still false, before any transaction starts. After the
        /// stored-procedure chain, finished is true whether or not it committed. An exception
        /// returns false and leaves finished false. Fields of sie_tr are read as strings, and
        /// MODEL_CODE may be overwritten.
        /// </summary>
        public bool ProcessStockIn(IF_SIE_TEMP_TR sie_tr, string dealer_code, string branch_code, string vendor_code, string insert_id, decimal vat_rate, out string error, ref bool finished)
        {
            // The en-us provider fixes the digits and separators of document_date, which is used
            // as both the document date and the receive date.
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-us");
            finished = false;
            error = "";

            //StockIn data
            string docno = "";
            string cc = "";
            string basemodel_code = "";
            string make_code = "";
            string extra_charge_price = "";

            string document_date = DateTime.Now.Date.ToString("yyyy-MM-dd",provider);
            
            // Changes the calling thread's culture to en-US and does not restore it. This makes
            // Convert.ToDecimal and decimal ToString below use '.' as the decimal point, and it
            // also affects any later code on that thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            try
            {
                // Each date must split into at least three numeric parts. Missing parts throw
                // IndexOutOfRangeException, non-numeric parts throw FormatException, and an
                // impossible day throws ArgumentOutOfRangeException. All of these land in the
                // catch block as "Error Exception : ...".
                string[] splitDelDate = sie_tr.DELIVERY_DATE.Split(new Char[]{'-' });
                string[] splitDueDate = sie_tr.DUEDATE.Split(new Char[] { '-' });
                string[] splitTaxDate = sie_tr.TAX_DATE.Split(new Char[] { '-' });
                string[] splitTaxRecvDate = sie_tr.TAX_RECV_DATE.Split(new Char[] { '-' });
                DateTime deliveryDate = new DateTime(Convert.ToInt16(splitDelDate[0]),Convert.ToInt16(splitDelDate[1]), Convert.ToInt16(splitDelDate[2]));
                DateTime dueDate = new DateTime(Convert.ToInt16(splitDueDate[0]), Convert.ToInt16(splitDueDate[1]), Convert.ToInt16(splitDueDate[2]));
                DateTime taxDate = new DateTime(Convert.ToInt16(splitTaxDate[0]), Convert.ToInt16(splitTaxDate[1]), Convert.ToInt16(splitTaxDate[2]));
                DateTime taxRecvDate = new DateTime(Convert.ToInt16(splitTaxRecvDate[0]), Convert.ToInt16(splitTaxRecvDate[1]), Convert.ToInt16(splitTaxRecvDate[2]));

                // Four checks run in order and stop at the first failure: today not before
                // delivery, due not before delivery, today not before tax date, tax receive not
                // before tax date. For example, a delivery date of tomorrow fails the first check.
                if (DateTime.Now.Date < deliveryDate.Date)
                {
                    error = "Received date must be greater than or equal delivery date. RECEIVED DATE : " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - DELIVERY DATE : " + deliveryDate.ToString("dd/MM/yyyy");
                    return false;
                }

                if (dueDate < deliveryDate.Date)
                {
                    error = "Due date must be greater than or equal delivery date. DUE DATE : " + dueDate.ToString("dd/MM/yyyy") + " - DELIVERY DATE : " + deliveryDate.ToString("dd/MM/yyyy"); ;
                    return false;
                }

                if (DateTime.Now.Date < taxDate.Date)
                {
                    error = "Received date must be greater than or equal tax date. RECEIVED DATE : " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - TAX DATE : " + taxDate.ToString("dd/MM/yyyy");
                    return false;
                }

                if (taxRecvDate < taxDate.Date)
                {
                    error = "Received tax date must be greater than or equal tax date. RECEIVED TAX DATE : " + taxRecvDate.ToString("dd/MM/yyyy") + " - TAX DATE : " + taxDate.ToString("dd/MM/yyyy");
                    return false;
                }

                //CHECK SO TO GET MODEL_CODE
                string sql = @"SELECT TOP 1 VIN,MODEL_CODE,ORIGINAL_MODEL_CODE 
FROM DMS_WHOLE_SALES_ORDER_LIST_TR 
WHERE DEALER_CODE ='" + EscapeSql(dealer_code) + @"'
AND VIN = '" + EscapeSql(sie_tr.VIN) + @"'
AND ORIGINAL_MODEL_CODE = '" + EscapeSql(sie_tr.MODEL_CODE) + @"'
AND DELETE_DT IS NULL
ORDER BY ORDER_LIST_DATE DESC";

                // No matching order keeps the file's model code. Any error text from this query is
                // overwritten by the next Execute.
                DataTable dt = con.Execute(sql, out error);
                if (!IsEmptyDataTable(dt) && Convert.ToString(dt.Rows[0]["MODEL_CODE"]) != "")
                {
                    sie_tr.MODEL_CODE = Convert.ToString(dt.Rows[0]["MODEL_CODE"]);
                }
                
                

                //GET DATA FROM MODEL
                sql = "SELECT BASEMODEL_CODE,MAKE_CODE FROM CA_VEHICLE_MODEL WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "'";
                // The (possibly replaced) model must exist in CA_VEHICLE_MODEL. Its base model and
                // make are carried into the line insert.
                dt = con.Execute(sql, out error);
                if (IsEmptyDataTable(dt))
                {
                    // If the query itself reported an error, that message is kept; otherwise a
                    // not-found message is set. Each lookup below follows the same pattern.
                    if (error == "")
                    {
                        error = "Not found MODEL_CODE in CA_VEHICLE_MODEL";
                    }
                    return false;
                }
                basemodel_code = Convert.ToString(dt.Rows[0]["BASEMODEL_CODE"]);
                make_code = Convert.ToString(dt.Rows[0]["MAKE_CODE"]);

                //GET DATA FROM CC
                sql = "SELECT CC FROM CA_VEHICLE_CC WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "'";
                // The CC value is read as text and later passed as a decimal parameter, so it must
                // convert under en-US.
                dt = con.Execute(sql, out error);
                if (IsEmptyDataTable(dt))
                {
                    if (error == "")
                    {
                        error = "Not found CC in CA_VEHICLE_CC";
                    }
                    return false;
                }
                cc = Convert.ToString(dt.Rows[0]["CC"]);

                //GET EXTRA CHARGE
                sql = "SELECT ISNULL(EXTRA_CHARGE_PRICE,0)EXTRA_CHARGE_PRICE FROM CA_MODEL_COLOR WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "' AND EXTERNAL_COLOR_CODE='" + EscapeSql(sie_tr.COLOR_CODE) + "' AND INTERIOR_COLOR_CODE='Na'";
                // Looks up the row by model and exterior colour with interior fixed to 'Na', the
                // same interior code the line insert sends. ISNULL turns a missing price into 0,
                // but a missing row still fails.
                dt = con.Execute(sql, out error);
                if (IsEmptyDataTable(dt))
                {
                    if (error == "")
                    {
                        error = "Not found EXTERNAL_COLOR_CODE in CA_MODEL_COLOR";
                    }
                    return false;
                }
                extra_charge_price = Convert.ToString(dt.Rows[0]["EXTRA_CHARGE_PRICE"]);

                //Check ENGINE_NO
                sql = "SELECT PRE_ENG FROM CA_VEHICLE_MODEL WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "' AND PRE_ENG =SUBSTRING('" + EscapeSql(sie_tr.ENGINE_NO) + "',1,(SELECT LEN(PRE_ENG) FROM CA_VEHICLE_MODEL WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "'))";
                // The engine number must begin with the model's PRE_ENG. SUBSTRING takes the first
                // LEN(PRE_ENG) characters, so PRE_ENG 'ABC' and engine 'ABC12345' compare 'ABC'
                // with 'ABC' and match.
                dt = con.Execute(sql, out error);
                if (IsEmptyDataTable(dt))
                {
                    if (error == "")
                    {
                        error = "Not found ENGINE_NO in CA_VEHICLE_MODEL";
                    }
                    return false;
                }

                //Check VIN
                sql = "SELECT PRE_VIN FROM CA_VEHICLE_MODEL WITH (NOLOCK) WHERE MODEL_CODE='" + EscapeSql(sie_tr.MODEL_CODE) + "' AND PRE_VIN =SUBSTRING('" + EscapeSql(sie_tr.VIN) + "',1,11)";
                // The first 11 characters of the VIN must equal PRE_VIN exactly. If the VIN is
                // shorter, the whole VIN is compared.
                dt = con.Execute(sql, out error);
                if (IsEmptyDataTable(dt))
                {
                    if (error == "")
                    {
                        error = "Not found VIN in CA_VEHICLE_MODEL";
                    }
                    return false;
                }

                // Everything from here to Commit runs in one transaction; the lookups above ran
                // outside it.
                con.StartTransaction();

                // Each stored-procedure call begins with NewCommand and then adds its own
                // parameters; the last argument is true only for @output.
                con.NewCommand();
                con.AddParmetersVarChar("@DEALER_CODE", dealer_code, false);
                con.AddParmetersVarChar("@BRANCH_CODE", branch_code, false);
                con.AddParmetersDateTime("@DOCUMENT_DATE", document_date, false);
                con.AddParmetersVarChar("@DOCUMENT_CODE", "RV_ST_VEHICLE", false);
                con.AddParmetersVarChar("@VENDOR_CODE", vendor_code, false);
                con.AddParmetersVarChar("@INVOICE_NO", sie_tr.DELIVERY_NO, false);
                con.AddParmetersDateTime("@INVOICE_DATE", sie_tr.DELIVERY_DATE, false);
                con.AddParmetersVarChar("@STAFF_CODE", insert_id, false);
                con.AddParmetersVarChar("@INSERT_ID", insert_id, false);
                con.AddParmetersVarChar("@DOCUMENT_TYPE", "01", false);
                con.AddParmetersVarChar("@output", "", true);

                // The header procedure must return a row with DOCUMENT_NO. That number ties
                // together the line insert, the receive update and the document.
                dt = con.ExecuteStored("SIE_ST_Vehicle_Receive_hd_Ins", out error);

                if (!IsEmptyDataTable(dt) && error=="")
                {
                    docno = Convert.ToString(dt.Rows[0]["DOCUMENT_NO"]);

                    //Cal vat
                    string strVat = vat_rate.ToString();
                    // Takes VAT out of the VAT-inclusive price list as price × rate / (100 +
                    // rate). For example, 107000 at rate 7 gives 7000 as "7000.00". The "#.#0"
                    // format rounds to two decimals and drops a leading zero, so 0.5 becomes
                    // ".50".
                    string vatprice = ((Convert.ToDecimal(sie_tr.PRICELIST) * vat_rate) / (100 + vat_rate)).ToString("#.#0");
                    string totprice = sie_tr.PRICELIST;
                    // Net is the total minus the already-rounded VAT, so net plus VAT equals the
                    // price list exactly: 107000 − 7000.00 = 100000.00.
                    string netprice = (Convert.ToDecimal(totprice)- Convert.ToDecimal(vatprice)).ToString("#.#0");

                    con.NewCommand();
                    con.AddParmetersVarChar("@DEALER_CODE", dealer_code, false);
                    con.AddParmetersVarChar("@BRANCH_CODE", branch_code, false);
                    con.AddParmetersDateTime("@DOCUMENT_DATE", document_date, false);
                    con.AddParmetersVarChar("@DOCUMENT_NO", docno, false);
                    con.AddParmetersVarChar("@VIN", sie_tr.VIN, false);
                    con.AddParmetersVarChar("@MODEL_CODE", sie_tr.MODEL_CODE, false);
                    con.AddParmetersVarChar("@BASEMODEL_CODE", basemodel_code, false);
                    con.AddParmetersVarChar("@MAKE_CODE", make_code, false);
                    con.AddParmetersVarChar("@EXTERNAL_COLOR_CODE", sie_tr.COLOR_CODE, false);
                    con.AddParmetersVarChar("@INTERIOR_COLOR_CODE", "Na", false);
                    con.AddParmetersDecimal("@CC", cc, false);
                    con.AddParmetersVarChar("@ENGINE_NO", sie_tr.ENGINE_NO, false);
                    con.AddParmetersVarChar("@KEY_NO", sie_tr.KEY_NO, false);
                    con.AddParmetersInt("@MILEAGE", "0", false);
                    con.AddParmetersVarChar("@INSERT_ID", insert_id, false);
                    con.AddParmetersVarChar("@FLAG", "0", false);
                    con.AddParmetersVarChar("@CHECK", "2", false);
                    con.AddParmetersVarChar("@DOCUMENT_TYPE", "01", false);
                    // The file's NETPRICE, VATPRICE and TOTPRICE go in as cost, while the figures
                    // computed from PRICELIST go in as selling price.
                    con.AddParmetersDecimal("@NET_COST", sie_tr.NETPRICE, false);
                    con.AddParmetersDecimal("@VAT_COST", sie_tr.VATPRICE, false);
                    con.AddParmetersDecimal("@TOT_COST", sie_tr.TOTPRICE, false);
                    con.AddParmetersDecimal("@VAT_RATE", strVat, false);
                    con.AddParmetersDecimal("@NET_PRICE", netprice, false);
                    con.AddParmetersDecimal("@VAT_PRICE", vatprice, false);
                    con.AddParmetersDecimal("@TOT_PRICE", totprice, false);
                    con.AddParmetersDecimal("@EXTRA_CHARGE_PRICE", extra_charge_price, false);
                    con.AddParmetersVarChar("@Vehicle_STATUS", "N", false);
                    con.AddParmetersVarChar("@output", "", true);

                    dt = con.ExecuteStored("SIE_ST_Vehicle_Receive_TR_Ins", out error);
                }
                else if (error == "")
                {
                    // This branch covers a header call that reported no error but returned no row.
                    // It sets a message and rolls back. Every later step is then skipped because
                    // error is no longer empty.
                    error = "Not found DOCUMENT_NO from SIE_ST_Vehicle_Receive_hd_Ins";
                    con.Rollback();
                }

                if (error == "")
                {
                    string payType = "";
                    string crdTerm = "";
                    // Credit terms come from whole days between delivery and due date. Delivery on
                    // the 1st and due on the 31st of the same month gives 30, pay type "1" and
                    // term "30". The same day gives pay type "0" and term "0"; a negative gap
                    // cannot reach here because of the date checks above.
                    TimeSpan cal = dueDate - deliveryDate;
                    if (cal.Days > 0) 
                    {
                        payType = "1";
                        crdTerm = Convert.ToString(cal.Days);
                    }
                    else
                    {
                        payType = "0";
                        crdTerm = "0";
                    }

                    con.NewCommand();
                    con.AddParmetersVarChar("@DEALER_CODE", dealer_code, false);
                    con.AddParmetersVarChar("@BRANCH_CODE", branch_code, false);
                    con.AddParmetersVarChar("@DOCUMENT_NO", docno, false);
                    con.AddParmetersVarChar("@INVOICE_NO", sie_tr.DELIVERY_NO, false);
                    con.AddParmetersDateTime("@INVOICE_DATE", sie_tr.DELIVERY_DATE, false);
                    con.AddParmetersVarChar("@VENDOR_CODE", vendor_code, false);
                    con.AddParmetersVarChar("@VENDOR_TXCODE", vendor_code, false);
                    con.AddParmetersDateTime("@RECEIVE_DATE", document_date, false);
                    con.AddParmetersDateTime("@RECEIVE_TAX_DATE", sie_tr.TAX_RECV_DATE, false);
                    con.AddParmetersVarChar("@PAY_TYPE", payType, false);
                    con.AddParmetersInt("@CREDIT_TERM", crdTerm, false);
                    con.AddParmetersDateTime("@DUE_DATE", sie_tr.DUEDATE, false);
                    con.AddParmetersVarChar("@UPDATE_ID", insert_id, false);             
                    // ITEMNO is always 1, since each call creates its own header document holding
                    // this single vehicle.
                    con.AddParmetersInt("@ITEMNO", "1", false);                          
                    con.AddParmetersVarChar("@VIN", sie_tr.VIN, false);                  
                    con.AddParmetersDecimal("@VAT_RATE", Convert.ToString(vat_rate), false);
                    con.AddParmetersDecimal("@NET_COST", sie_tr.NETPRICE, false);        
                    con.AddParmetersDecimal("@VAT_COST", sie_tr.VATPRICE, false);        
                    con.AddParmetersDecimal("@TOT_COST", sie_tr.TOTPRICE, false);        
                    // TOT_PRICE here is the raw PRICELIST string, not the formatted totprice
                    // computed above.
                    con.AddParmetersDecimal("@TOT_PRICE", sie_tr.PRICELIST, false);      
                    con.AddParmetersVarChar("@TAX_NO", sie_tr.TAX_NO, false);            
                    con.AddParmetersDateTime("@TAX_DATE", sie_tr.TAX_DATE, false);
                    con.AddParmetersVarChar("@REF_ADVANC_NO", "", false);                
                    con.AddParmetersDecimal("@NET_ADVAN_PAY", "0", false);               
                    con.AddParmetersDecimal("@VAT_ADVAN_PAY", "0", false);               
                    con.AddParmetersDecimal("@TOT_ADVAN_PAY", "0", false);
                    con.AddParmetersVarChar("@output", "", true);

                    dt = con.ExecuteStored("SIE_ST_Vehicle_Receive_Upd", out error);
                }

                // Updates the staged row identified by file, dealer, VIN and item number through
                // SIE_IF_SIE_TEMP_Upd. Only the error text of this call is checked.
                if (error == "")
                {
                    con.NewCommand();
                    con.AddParmetersVarChar("@FILENAME", sie_tr.FILENAME, false);
                    con.AddParmetersVarChar("@DEALER_ID", sie_tr.DEALER_ID, false);
                    con.AddParmetersVarChar("@VIN", sie_tr.VIN, false);
                    con.AddParmetersInt("@ITEM_NO", Convert.ToString(sie_tr.ITEM_NO), false);

                    con.ExecuteStored("SIE_IF_SIE_TEMP_Upd", out error);
                }

                if (error == "")
                {
                    con.NewCommand();
                    // The dealer code is sent as both @DEALER_CODE and @CUSTOMER_CODE.
                    con.AddParmetersVarChar("@DEALER_CODE", dealer_code, false);
                    con.AddParmetersVarChar("@CUSTOMER_CODE", dealer_code, false);
                    con.AddParmetersVarChar("@VIN", sie_tr.VIN, false);
                    con.AddParmetersVarChar("@INSERT_ID", insert_id, false);
                    con.AddParmetersVarChar("@output", "", true);

                    con.ExecuteStored("SIE_SV_VEHICLE_INFO_Ins", out error);
                }

                // Commits only when every step of the chain left error empty.
                if (error == "")
                {
                    con.Commit();
                    finished = true;
                    return true;
                }
                else
                {
                    // finished true tells the caller the chain ran to its end even though a step
                    // failed; error holds that step's message.
                    finished = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Rollback runs for every exception, including date-parse failures thrown before
                // StartTransaction was reached.
                con.Rollback();
                error = "Error Exception : " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads all log rows for one file and maps ERROR_TYPE C, S and T to labels, with any other
        /// code shown blank. CONVERT style 120 renders the timestamp as 19 characters of
        /// year-month-day hour:minute:second. Returns an HTML table, or an empty string when the
        /// file has no log rows.
        /// </summary>
        public string GetErrorData(string file_name)
        {
            string error = "";
            string sql = @"SELECT FILENAME,
DEALER_ID,
VIN,
CASE 
WHEN ERROR_TYPE='C' THEN 'Connection Error' 
WHEN ERROR_TYPE='S' THEN 'Stock in Error'
WHEN ERROR_TYPE='T' THEN 'Data Text File Error' 
ELSE '' END AS ERROR_TYPE,
CONVERT(CHAR(19), CREATELOG_DT,120) AS LOG_INSERT,
ERROR_DESCRIPTION
FROM IF_SIE_ERROR_LOG WITH (NOLOCK)
WHERE FILENAME = '" + EscapeSql(file_name) + "'";
            DataTable result = con.Execute(sql, out error);

            if (!IsEmptyDataTable(result))
            {
                return GenHtmlTableError(result, file_name);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns only connection errors ('C') whose CREATELOG_DT equals the latest among
        /// connection errors. Every row sharing that exact timestamp is included, under the heading
        /// "Connect Ftp Fail".
        /// </summary>
        public string GetErrorConnectFtpData()
        {
            string error = "";
            string sql = @"SELECT FILENAME,
DEALER_ID,
VIN,
CASE 
WHEN ERROR_TYPE='C' THEN 'Connection Error' 
WHEN ERROR_TYPE='S' THEN 'Stock in Error'
WHEN ERROR_TYPE='T' THEN 'Data Text File Error' 
ELSE '' END AS ERROR_TYPE,
CONVERT(CHAR(19), CREATELOG_DT,120) AS LOG_INSERT,
ERROR_DESCRIPTION
FROM IF_SIE_ERROR_LOG WITH (NOLOCK)
WHERE ERROR_TYPE='C'
AND CREATELOG_DT =(SELECT MAX(CREATELOG_DT) FROM IF_SIE_ERROR_LOG WITH (NOLOCK) WHERE ERROR_TYPE='C')";
            DataTable result = con.Execute(sql, out error);

            if (!IsEmptyDataTable(result))
            {
                return GenHtmlTableError(result, "Connect Ftp Fail");
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a div holding file_name as a heading, then a table with a header row of six
        /// columns and one row per DataRow. Column values are inserted as they are. An empty or
        /// null table gives an empty string.
        /// </summary>
        private string GenHtmlTableError(DataTable dt, string file_name)
        {

            if (!IsEmptyDataTable(dt))
            {
                string table_start = @"<div>
    " + file_name + @"
    </div>
    <div>
        <table style='border-width: thin; border-style: solid; border-color: #000000;'>
            <tr>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    FILENAME
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    DEALER_ID
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    VIN
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    ERROR_TYPE
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    LOG_INSERT
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000; background-color: #00CCFF;'>
                    ERROR_DESCRIPTION
                </td>
            </tr>
";

                // Each row is appended by string concatenation, so the column names read here must
                // match the aliases in the two queries above.
                foreach (DataRow dr in dt.Rows)
                {
                    table_start += @"<tr>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                    " + Convert.ToString(dr["FILENAME"]) + @"
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                   " + Convert.ToString(dr["DEALER_ID"]) + @"
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                   " + Convert.ToString(dr["VIN"]) + @"
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                   " + Convert.ToString(dr["ERROR_TYPE"]) + @"
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                   " + Convert.ToString(dr["LOG_INSERT"]) + @"
                </td>
                <td style='border-style: solid; border-width: thin; border-top-color: #000000;'>
                   " + Convert.ToString(dr["ERROR_DESCRIPTION"]) + @"
                </td>
            </tr>
";

                }

                table_start += @"</table>
    </div>
    </br>

";
                
                return table_start;
            }
            else
            {
                return "";
            }
        }
    }
}
