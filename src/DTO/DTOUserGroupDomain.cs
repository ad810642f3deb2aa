/*
 * Typed data set of four tables of string columns, added in the order the user-group adapters
 * write them: the table whose rows trigger the delete, then users, groups and group-user mappings.
 * Its Add…Row methods put in Added rows, which the insert-only adapters write. The column names
 * must match the source columns of those inserts' parameters.
 */
using System.Data;

namespace MinoTia.WMI_UserGroup.DTO
{
    /// <summary>
    /// Typed data set of the users, groups and user-group mappings that an import stores; its first
    /// table holds the one row whose insert empties what an earlier import stored.
    /// </summary>
    public class DTOUserGroupDomain : DataSet
    {
        private DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYDataTable tableDELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY = new DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYDataTable();
        private DIM_DOMAIN_USERDataTable tableDIM_DOMAIN_USER = new DIM_DOMAIN_USERDataTable();
        private DIM_DOMAIN_GROUPDataTable tableDIM_DOMAIN_GROUP = new DIM_DOMAIN_GROUPDataTable();
        private DOMAIN_USER_GROUPDataTable tableDOMAIN_USER_GROUP = new DOMAIN_USER_GROUPDataTable();

        public DTOUserGroupDomain()
        {
            DataSetName = "DTOUserGroupDomain";
            Tables.Add(tableDELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY);
            Tables.Add(tableDIM_DOMAIN_USER);
            Tables.Add(tableDIM_DOMAIN_GROUP);
            Tables.Add(tableDOMAIN_USER_GROUP);
        }

        public DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYDataTable DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY
        {
            get
            {
                return tableDELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY;
            }
        }

        public DIM_DOMAIN_USERDataTable DIM_DOMAIN_USER
        {
            get
            {
                return tableDIM_DOMAIN_USER;
            }
        }

        public DIM_DOMAIN_GROUPDataTable DIM_DOMAIN_GROUP
        {
            get
            {
                return tableDIM_DOMAIN_GROUP;
            }
        }

        public DOMAIN_USER_GROUPDataTable DOMAIN_USER_GROUP
        {
            get
            {
                return tableDOMAIN_USER_GROUP;
            }
        }

        /// <summary>
        /// A table of string columns, named as given.
        /// </summary>
        public abstract class StringDataTable : DataTable
        {
            /// <summary>
            /// Columns are added in the order given, which is the order Rows.Add fills from its
            /// arguments; for example, DIM_DOMAIN_USER takes name, sid, domain.
            /// </summary>
            protected StringDataTable(string tableName, params string[] columnNames) : base(tableName)
            {
                foreach (string columnName in columnNames)
                    Columns.Add(columnName, typeof(string));
            }
        }

        public class DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYDataTable : StringDataTable
        {
            public DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYDataTable() : base("DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY", "VALUE")
            {
            }

            /// <summary>
            /// One row runs the adapter's deletes once and two rows run them twice; the value
            /// itself is never read by that command.
            /// </summary>
            public DataRow AddDELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYRow(string value)
            {
                // Rows.Add builds the row from the values by column position and marks it Added;
                // more values than columns throws ArgumentException.
                return Rows.Add(value);
            }
        }

        public class DIM_DOMAIN_USERDataTable : StringDataTable
        {
            public DIM_DOMAIN_USERDataTable() : base("DIM_DOMAIN_USER", "NAME", "SID", "DOMAIN")
            {
            }

            public DataRow AddDIM_DOMAIN_USERRow(string name, string sid, string domain)
            {
                return Rows.Add(name, sid, domain);
            }
        }

        public class DIM_DOMAIN_GROUPDataTable : StringDataTable
        {
            public DIM_DOMAIN_GROUPDataTable() : base("DIM_DOMAIN_GROUP", "NAME", "SID", "DOMAIN")
            {
            }

            public DataRow AddDIM_DOMAIN_GROUPRow(string name, string sid, string domain)
            {
                return Rows.Add(name, sid, domain);
            }
        }

        public class DOMAIN_USER_GROUPDataTable : StringDataTable
        {
            public DOMAIN_USER_GROUPDataTable() : base("DOMAIN_USER_GROUP", "GROUP_NAME", "GROUP_DOMAIN", "USER_NAME", "USER_DOMAIN")
            {
            }

            /// <summary>
            /// Group first, then user, in the table's column order.
            /// </summary>
            public DataRow AddDOMAIN_USER_GROUPRow(string groupName, string groupDomain, string userName, string userDomain)
            {
                return Rows.Add(groupName, groupDomain, userName, userDomain);
            }
        }
    }
}
