/*
 * Extends a COM order item with discount handling and a count of pending order quantities, and
 * exposes this to COM through IOrderItemExtension. SetOrderItem must run first. It casts the given
 * object to the general, material and service item interfaces, and once per process it converts
 * the DataSrteam column in the order tables to TEXT. The discount members keep extra values as
 * attributes on the root of an XML string in the item's DataSrteam field, next to the item's own
 * DscountPoso, DiscountPerc and DiscPercXtra. GetPendingOrdersAmount queries the orderserver
 * database through a connection taken from a shared pool.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Xml.Linq;

namespace CommerceEx
{
    [ComVisible(true)]
    [Guid("5DBE8369-1F75-4E70-8065-919117FB6DBC")]
    public interface IOrderItemExtension
    {
        void SetOrderItem(Object orderItem);

        /// <summary>
        /// Index 0 maps to DiscountPerc and index 1 to DiscPercXtra on the item. Index 2 maps to
        /// the DiscPerc2 attribute in the XML stream.
        /// </summary>
        double GetDiscountPerc(int index);
        void SetDiscountPerc(int index, double discPerc);

        double DiscAmount { get; set; }

        double GetPendingOrdersAmount(object saleProduct);
    }

    [ComVisible(true)]
    [Guid("81063EDB-C0E7-49FE-BCED-59A1D055E17E")]
    public class OrderItemExtension : IOrderItemExtension
    {
        /// <summary>
        /// Each field is set by an as-cast in SetOrderItem, so a field is null when the object
        /// lacks that interface. The discount members need OrderItem to be non-null.
        /// </summary>
        ORDERSERVERLib.IOrderItem OrderItem;
        ServiceProductLib.IServiceOrderItem ServiceOrderItem;
        ORDERSERVERLib.IMaterialOrderItem MaterialOrderItem;

        string DataSrteam
        {
            // The material item is read first, then the service item. An empty string comes back
            // when neither is set, and the discount members then treat it as an empty root.
            get
            {
                if (MaterialOrderItem != null)
                    return MaterialOrderItem.DataSrteam;
                else if (ServiceOrderItem != null)
                    return ServiceOrderItem.DataSrteam;
                else
                    return "";
            }
            // The value is written to whichever of the two items is set, or to both.
            set
            {
                if (MaterialOrderItem != null)
                    MaterialOrderItem.DataSrteam = value;
                if (ServiceOrderItem != null)
                    ServiceOrderItem.DataSrteam = value;
            }
        }

        /// <summary>
        /// This is static, so the schema check runs once per process across all instances. It only
        /// turns true after an orderserver connection was found, so the check is retried until
        /// then.
        /// </summary>
        static bool alreadyChecked = false;

        /// <summary>
        /// This is the flat discount kept in the DiscPoso attribute. The item's DscountPoso can be
        /// larger, because it also carries the amount derived from percentage index 2.
        /// </summary>
        public double DiscAmount
        {
            get
            {
                XDocument doc = null;
                string extensions = DataSrteam;
                if (string.IsNullOrWhiteSpace(extensions))
                    extensions = "<Main/>";
                // An empty stream becomes a bare <Main/> root, so the attribute lookups always
                // have a root to work on.
                doc = XDocument.Parse(extensions);
                if (doc.Root.Attribute("DiscPoso") != null)
                    return double.Parse(doc.Root.Attribute("DiscPoso").Value, new System.Globalization.CultureInfo(1033));
                else
                    return OrderItem.DscountPoso;
            }
            set
            {
                XDocument doc = null;
                string extensions = DataSrteam;
                if (string.IsNullOrWhiteSpace(extensions))
                    extensions = "<Main/>";
                doc = XDocument.Parse(extensions);
                // When no attribute exists yet, it is seeded from the current DscountPoso, so the
                // whole current amount counts as flat discount.
                if (doc.Root.Attribute("DiscPoso") == null)
                    doc.Root.SetAttributeValue("DiscPoso", OrderItem.DscountPoso.ToString(new System.Globalization.CultureInfo(1033)));

                double oldDisc = double.Parse(doc.Root.Attribute("DiscPoso").Value, new System.Globalization.CultureInfo(1033));
                // oldAmount is the part of DscountPoso that does not come from DiscPoso. For
                // example, DscountPoso 15 with DiscPoso 10 gives 5, and setting 12 then leaves
                // DiscPoso at 12 and DscountPoso at 17.
                double oldAmount = OrderItem.DscountPoso - oldDisc;

                doc.Root.SetAttributeValue("DiscPoso", value);

                OrderItem.DscountPoso = value + oldAmount;

                DataSrteam = doc.ToString();
            }
        }

        public double GetDiscountPerc(int index)
        {
            if (index == 0)
            {
                return OrderItem.DiscountPerc;
            }
            else if (index == 1)
            {
                return OrderItem.DiscPercXtra;
            }
            else
            {
                string extensions = DataSrteam;
                XDocument doc = null;
                if (string.IsNullOrWhiteSpace(extensions))
                    extensions = "<Main/>";
                doc = XDocument.Parse(extensions);
                // Only index 2 is stored in the stream. Indices above 2 always return 0.
                if (index == 2 && doc.Root.Attribute("DiscPerc2") != null)
                    return double.Parse(doc.Root.Attribute("DiscPerc2").Value, new System.Globalization.CultureInfo(1033));
                else
                    return 0;
            }
        }

        public void SetDiscountPerc(int index, double discPerc)
        {
            XDocument doc = null;

            // The sign is dropped, so -5 is stored as 5.
            if (discPerc < 0)
                discPerc = -discPerc;

            string extensions = DataSrteam;
            if (string.IsNullOrWhiteSpace(extensions))
                extensions = "<Main/>";
            doc = XDocument.Parse(extensions);
            // DiscPoso is seeded before DscountPoso is touched, so the flat part survives the
            // zeroing in the index 2 branch.
            if (doc.Root.Attribute("DiscPoso") == null)
                doc.Root.SetAttributeValue("DiscPoso", OrderItem.DscountPoso.ToString(new System.Globalization.CultureInfo(1033)));

            if (index == 0)
            {
                OrderItem.DiscountPerc = discPerc;
            }
            if (index == 1)
            {
                OrderItem.DiscPercXtra = discPerc;
            }
            if (index == 2)
            {
                // A positive percentage is applied directly. A zero is only processed when a
                // DiscPerc2 was stored before, and then the amount is 0 and DscountPoso falls back
                // to DiscPoso.
                if (discPerc > 0)
                {
                    // DscountPoso is zeroed first, so the CalcTotal/CalcDisc difference is taken
                    // with no flat amount set.
                    OrderItem.DscountPoso = 0;
                    double oldDiscPos2 = OrderItem.CalcTotal(0) - OrderItem.CalcDisc(0);
                    // For example, a difference of 180 at 10 percent gives 18, and with DiscPoso 5
                    // the item's DscountPoso becomes 23.
                    double amount = oldDiscPos2 * discPerc / 100;

                    doc.Root.SetAttributeValue("DiscPerc2", discPerc);
                    OrderItem.DscountPoso = double.Parse(doc.Root.Attribute("DiscPoso").Value, new System.Globalization.CultureInfo(1033)) + amount;
                }
                else if (doc.Root.Attribute("DiscPerc2") != null)
                {
                    OrderItem.DscountPoso = 0;
                    double oldDiscPos2 = OrderItem.CalcTotal(0) - OrderItem.CalcDisc(0);
                    double amount = oldDiscPos2 * discPerc / 100;

                    doc.Root.SetAttributeValue("DiscPerc2", discPerc);
                    OrderItem.DscountPoso = double.Parse(doc.Root.Attribute("DiscPoso").Value, new System.Globalization.CultureInfo(1033)) + amount;
                }
            }
            else
            {
                // Changing index 0 or 1 changes the base that the index 2 amount is figured from.
                // A stored DiscPerc2 is therefore reapplied by calling this method again with
                // index 2.
                if (doc.Root.Attribute("DiscPerc2") != null)
                    SetDiscountPerc(2, double.Parse(doc.Root.Attribute("DiscPerc2").Value, new System.Globalization.CultureInfo(1033)));
            }
            DataSrteam = doc.ToString();
        }
        public void SetOrderItem(Object orderItem)
        {
            ServiceOrderItem = orderItem as ServiceProductLib.IServiceOrderItem;
            MaterialOrderItem = orderItem as  ORDERSERVERLib.IMaterialOrderItem;
            OrderItem = orderItem as ORDERSERVERLib.IOrderItem;

            ExtendDataSrteam();
        }

        public Double GetPendingOrdersAmount(Object saleProduct)
        {
            // This takes the first pooled connection whose database name is orderserver, ignoring
            // case.
            SqlConnection orderServerConnection = IDGenerator.UniqueIDGenerator.ConnectionsPool.Values
                    .Where(connection => connection.Database.ToLower() == "orderserver")
                    .FirstOrDefault();

            if(orderServerConnection!=null)
            {
                SqlCommand cmd = orderServerConnection.CreateCommand();
                var product = OrderItem.GetSaleProduct();

                if (product != null)
                {
                    // The query sums Amount over other items of the same product whose order is
                    // not invoiced and whose DateIn differs from the literal, skipping canceled
                    // items.
                    cmd.CommandText =
                   @"SELECT SUM(MaterialOrderItem.Amount) AS count
                    FROM            MaterialOrder INNER JOIN
                    MaterialOrderItem ON MaterialOrder.IntOID = MaterialOrderItem.SecondIntID
                    WHERE(MaterialOrderItem.FirstIntID = @productId) AND 
                        (MaterialOrderItem.IntOID <> @itemId) AND 
                        (MaterialOrder.Invoiced = 0) AND 
                        (MaterialOrderItem.Canceled = 0) AND 
                        (MaterialOrder.DateIn <> '19001230 00:00:00.000')";
                    // The product is matched by its IntOID through ISharePersistObj. This item is
                    // excluded by its own IntOID, so only other orders count.
                    cmd.Parameters.AddWithValue("@productId", (product as PRESISTENTCOMLib.ISharePersistObj).IntOID);
                    cmd.Parameters.AddWithValue("@itemId", OrderItem.IntOID);

                    var ret = cmd.ExecuteScalar();

                    // SUM over no matching rows yields NULL, which is returned as 0.
                    if (ret == DBNull.Value)
                        return 0;
                    else
                        return Convert.ToDouble(ret);
                }
            }

            // -1 marks "no answer" when there is no orderserver connection or the item has no sale
            // product, which keeps it apart from a real 0.
            return -1;
        }

        private static void ExtendDataSrteam()
        {
            if (alreadyChecked)
                return;

            SqlConnection orderServerConnection = IDGenerator.UniqueIDGenerator.ConnectionsPool.Values
                    .Where(connection => connection.Database.ToLower() == "orderserver")
                    .FirstOrDefault();

            if(orderServerConnection!=null)
            {
                UpdateTable(orderServerConnection, "MaterialOrderItem");
                UpdateTable(orderServerConnection, "RMaterialOrderItem");
                // The flag is set only after both tables have been processed.
                alreadyChecked = true;
            }
        }

        /// <summary>
        /// A missing table or a missing DataSrteam column leaves the schema unchanged. A column of
        /// any type other than text is converted through VARCHAR(MAX) and then to TEXT.
        /// </summary>
        private static void UpdateTable(SqlConnection orderServerConnection, string tableName)
        {
            SqlCommand cmd = orderServerConnection.CreateCommand();

            //check if the table exists
            string SQL = @"SELECT count(*) 
                                FROM INFORMATION_SCHEMA.TABLES 
                                WHERE 
                                TABLE_NAME = @tableName ";

            cmd.CommandText = SQL;
            cmd.Parameters.AddWithValue("@tableName", tableName);

            int recordCount = Convert.ToInt32(cmd.ExecuteScalar());

            if (recordCount > 0)
            {
                cmd = orderServerConnection.CreateCommand();
                string checkIfTextExists = @"SELECT DATA_TYPE 
                                FROM INFORMATION_SCHEMA.COLUMNS
                                WHERE TABLE_NAME = @tableName AND 
                                COLUMN_NAME = 'DataSrteam'";
                cmd.CommandText = checkIfTextExists;
                cmd.Parameters.AddWithValue("@tableName", tableName);

                System.Data.DataTable columnData = new System.Data.DataTable();
                // The reader is loaded into a DataTable and closed before the ALTER commands run
                // on the same connection.
                var reader = cmd.ExecuteReader();
                columnData.Load(reader);
                reader.Close();

                if (columnData.Rows.Count > 0 && columnData.Rows[0][0].ToString().ToLower()!="text")
                {

                    cmd = orderServerConnection.CreateCommand();
                    cmd.CommandText = string.Format("ALTER TABLE [dbo].[{0}] ALTER COLUMN [DataSrteam] VARCHAR(MAX)", tableName);
                    cmd.ExecuteNonQuery();

                    cmd = orderServerConnection.CreateCommand();
                    cmd.CommandText = string.Format("ALTER TABLE [dbo].[{0}] ALTER COLUMN [DataSrteam] TEXT", tableName);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
