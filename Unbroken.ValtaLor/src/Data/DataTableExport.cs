using System;

namespace Unbroken.ValtaLor.Data
{
    /// <summary>
    /// An attribute to mark a property as exportable into a .NET DataTable. If not specified,
    /// properties will be ignored for exporting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataTableExport : Attribute
    {
        /// <summary>
        /// Constructs the <see cref="DataTableExport" /> instance.
        /// </summary>
        public DataTableExport()
        {
        }

        /// <summary>
        /// Constructs the <see cref="DataTableExport" /> instance.
        /// </summary>
        /// <param name="columnName">The name of the data table column</param>
        public DataTableExport(string columnName)
        {
            // Stores the name as given. The parameterless constructor never sets ColumnName, so a
            // property marked without a name has a null ColumnName here.
            ColumnName = columnName;
        }

        /// <summary>
        /// Gets or sets the data table column name
        /// </summary>
        public string ColumnName { get; set; }
    }
}
