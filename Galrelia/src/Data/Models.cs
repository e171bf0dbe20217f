/*
 * Typed DataSet with two tables: Modelli with a Nome column, and Retailers with a byte ID and a
 * Nome. Each table overrides GetRowType and NewRowFromBuilder, so the rows it creates, by NewRow
 * or by loading, are ModelliRow or RetailersRow. Those row classes read and write the columns by
 * name.
 */
using System;
using System.Data;

namespace Galrelia.Data
{
    /// <summary>
    /// Archivio dei modelli di strumento e dei rivenditori (file Models.xml accanto al programma)
    /// </summary>
    public class Models : DataSet
    {
        public ModelliDataTable Modelli { get; private set; }
        public RetailersDataTable Retailers { get; private set; }

        public Models()
        {
            // DataSetName is the root element name when the set is written to or read from XML.
            DataSetName = "Models";
            Modelli = new ModelliDataTable();
            Retailers = new RetailersDataTable();
            // The tables must be in Tables so the DataSet reads and writes them together, by their
            // names Modelli and Retailers.
            Tables.Add(Modelli);
            Tables.Add(Retailers);
        }

        public class ModelliDataTable : DataTable
        {
            public ModelliDataTable() : base("Modelli")
            {
                Columns.Add("Nome", typeof(string));
            }

            /// <summary>
            /// GetRowType and NewRowFromBuilder must name the same class, or rows built by the
            /// table would not cast to ModelliRow.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ModelliRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ModelliRow(builder);
            }
        }

        public class RetailersDataTable : DataTable
        {
            public RetailersDataTable() : base("Retailers")
            {
                Columns.Add("ID", typeof(byte));
                Columns.Add("Nome", typeof(string));
            }

            protected override Type GetRowType()
            {
                return typeof(RetailersRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new RetailersRow(builder);
            }
        }

        public class ModelliRow : DataRow
        {
            internal ModelliRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Nome
            {
                // A DBNull value, as on a new row, is not a string, so it reads as an empty string
                // and callers never get null.
                get { return this["Nome"] as string ?? ""; }
                set { this["Nome"] = value; }
            }
        }

        public class RetailersRow : DataRow
        {
            internal RetailersRow(DataRowBuilder builder) : base(builder)
            {
            }

            public byte ID
            {
                // Any value that is not a byte, such as DBNull on a new row, reads as 0.
                get { return this["ID"] is byte ? (byte)this["ID"] : (byte)0; }
                set { this["ID"] = value; }
            }

            public string Nome
            {
                get { return this["Nome"] as string ?? ""; }
                set { this["Nome"] = value; }
            }
        }
    }
}
