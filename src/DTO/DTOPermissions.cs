/*
 * Typed data set with one table, DIM_PERMISSION, of one string column SID, which the permissions
 * adapter fills; its rows come out as DIM_PERMISSIONRow so SID can be read typed.
 */
using System;
using System.Data;

namespace MinoTia.WMI_UserGroup.DTO
{
    /// <summary>
    /// Typed data set of the permitted security identifiers.
    /// </summary>
    public class DTOPermissions : DataSet
    {
        private DIM_PERMISSIONDataTable tableDIM_PERMISSION;

        public DTOPermissions()
        {
            DataSetName = "DTOPermissions";
            tableDIM_PERMISSION = new DIM_PERMISSIONDataTable();
            Tables.Add(tableDIM_PERMISSION);
        }

        public DIM_PERMISSIONDataTable DIM_PERMISSION
        {
            get
            {
                return tableDIM_PERMISSION;
            }
        }

        public class DIM_PERMISSIONDataTable : TypedTableBase<DIM_PERMISSIONRow>
        {
            public DIM_PERMISSIONDataTable()
            {
                TableName = "DIM_PERMISSION";
                Columns.Add("SID", typeof(string));
            }

            /// <summary>
            /// Fill and NewRow build rows through this, so every row of the table is a
            /// DIM_PERMISSIONRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new DIM_PERMISSIONRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(DIM_PERMISSIONRow);
            }
        }

        public class DIM_PERMISSIONRow : DataRow
        {
            internal DIM_PERMISSIONRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string SID
            {
                get
                {
                    // A null SID (DBNull) makes this cast throw InvalidCastException.
                    return (string)this["SID"];
                }
            }
        }
    }
}
