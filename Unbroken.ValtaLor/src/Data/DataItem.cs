/*
 * Maps records to DataTable rows and XML elements by reflecting over their properties marked
 * DataTableExport. GetPropertyDetails builds each type's set of those properties once, with a
 * getter and setter delegate for each, and every other member walks that set. Each of those
 * members names a property's column by the attribute's ColumnName, or else by the property name.
 * CreateTable gives the schema that AddToTable and AddChangedToTable fill, and LoadFromDataRow and
 * LoadFromReader read values back, so the conversions pair up: enums and Guids as text, Color as
 * its ARGB int. Clone copies a record through the same set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

using Environment = System.Environment;

namespace Unbroken.ValtaLor.Data;

public abstract class DataItem
{
    /// <summary>
    /// Serialises the building of the cache, so one type's property set is built and stored by only
    /// one thread at a time.
    /// </summary>
    static object locker = new object();

    /// <summary>
    /// Cache of exported-property sets, keyed by a type's short Name without its namespace. It is
    /// created on first use inside the lock.
    /// </summary>
    static ConcurrentDictionary<string, HashSet<PropertyDetails>> typePropertyDetails;

    /// <summary>
    /// On the first request for a type name, this scans the type's public properties and keeps
    /// those carrying DataTableExport. Each kept property is stored with delegates from
    /// DelegateForGetPropertyValue and DelegateForSetPropertyValue. Later calls for that name
    /// return the same set, so every member shares one reflection pass per type.
    /// </summary>
    private static HashSet<PropertyDetails> GetPropertyDetails(Type dataObjectType)
    {
        locker = locker ?? new object();
        lock (locker)
        {
            typePropertyDetails = typePropertyDetails ?? new ConcurrentDictionary<string, HashSet<PropertyDetails>>();
            if (!typePropertyDetails.TryGetValue(dataObjectType.Name, out var propertyDetails))
            {
                propertyDetails = new HashSet<PropertyDetails>();
                foreach (PropertyInfo propertyInfo in dataObjectType.GetProperties())
                {
                    DataTableExport customAttribute = propertyInfo.GetCustomAttribute<DataTableExport>();
                    if (customAttribute != null)
                    {
                        propertyDetails.Add(new PropertyDetails
                        {
                            PropertyInfo = propertyInfo,
                            DataTableExport = customAttribute,
                            GetterDelegate = propertyInfo.DelegateForGetPropertyValue(),
                            SetterDelegate = propertyInfo.DelegateForSetPropertyValue(),
                        });
                    }
                }

                // This runs inside the lock, so no other thread can have added this key between
                // the failed lookup and this call.
                typePropertyDetails.TryAdd(dataObjectType.Name, propertyDetails);
            }

            return propertyDetails;
        }
    }

    /// <summary>
    /// Activator.CreateInstance needs a public parameterless constructor and throws
    /// MissingMethodException without one. The new instance's own setters then run for every
    /// exported property, so their side effects happen on the copy. Values are assigned as they
    /// are, so a reference-typed property ends up pointing at the same object in both records.
    /// Properties without DataTableExport keep whatever the constructor gave them.
    /// </summary>
    public virtual DataItem Clone()
    {
        DataItem dataItem = (DataItem)Activator.CreateInstance(GetType());
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(GetType());
        foreach (PropertyDetails detail in propertyDetails)
        {
            detail.SetterDelegate(dataItem, detail.GetterDelegate(this));
        }

        return dataItem;
    }

    /// <summary>
    /// A column that is missing or holds DBNull leaves its property unchanged. Typed number and date
    /// cells are taken as they are; other values are parsed from the cell's text, so unparsable text
    /// throws.
    /// </summary>
    public virtual void LoadFromDataRow(DataRow row)
    {
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(GetType());
        foreach (PropertyDetails item in propertyDetails)
        {
            string columnName = item.DataTableExport.ColumnName ?? item.PropertyInfo.Name;
            // IsNull covers DBNull cells, so a null cell never reaches the parsers below.
            if (!row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
            {
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(bool) || item.PropertyInfo.PropertyType == typeof(bool?))
            {
                // bool.Parse takes "True" or "False" in any case, which is what a bool cell's
                // ToString gives. Text such as "1" throws FormatException.
                item.SetterDelegate(this, bool.Parse(row[columnName].ToString()));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(int) || item.PropertyInfo.PropertyType == typeof(int?))
            {
                // A string cell is parsed with the invariant culture. A double cell is rounded to
                // the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4.
                item.SetterDelegate(this, Convert.ToInt32(row[columnName], CultureInfo.InvariantCulture));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(float) || item.PropertyInfo.PropertyType == typeof(float?))
            {
                item.SetterDelegate(this, Convert.ToSingle(row[columnName], CultureInfo.InvariantCulture));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(double) || item.PropertyInfo.PropertyType == typeof(double?))
            {
                item.SetterDelegate(this, Convert.ToDouble(row[columnName], CultureInfo.InvariantCulture));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(uint) || item.PropertyInfo.PropertyType == typeof(uint?))
            {
                // A negative value throws OverflowException, because uint has no room for it.
                item.SetterDelegate(this, Convert.ToUInt32(row[columnName], CultureInfo.InvariantCulture));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(char))
            {
                // Only the first character of the text is kept. An empty cell's text has no first
                // character and throws IndexOutOfRangeException.
                item.SetterDelegate(this, row[columnName].ToString().ToCharArray()[0]);
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(DateTime) || item.PropertyInfo.PropertyType == typeof(DateTime?))
            {
                item.SetterDelegate(this, Convert.ToDateTime(row[columnName], CultureInfo.InvariantCulture));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(System.Drawing.Color) || item.PropertyInfo.PropertyType == typeof(System.Drawing.Color?))
            {
                // The cell holds the ARGB int that AddToTable writes with ToArgb. For example,
                // -16777216 gives opaque black.
                item.SetterDelegate(this, System.Drawing.Color.FromArgb(Convert.ToInt32(row[columnName], CultureInfo.InvariantCulture)));
                continue;
            }

            if (item.PropertyInfo.PropertyType == typeof(Guid))
            {
                item.SetterDelegate(this, new Guid(row[columnName].ToString()));
                continue;
            }

            if (item.PropertyInfo.PropertyType.IsEnum)
            {
                // This is the reverse of AddToTable, which stores the enum's name. Enum.Parse also
                // accepts numeric text, and it is case-sensitive.
                item.SetterDelegate(this, Enum.Parse(item.PropertyInfo.PropertyType, row[columnName].ToString()));
                continue;
            }

            // Every other property type receives the cell's text. For example, a string property
            // gets "42" from an int cell.
            item.SetterDelegate(this, row[columnName]?.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// The reader must sit on the record's start element, or the method returns without changing
    /// anything. It reads forward to the end element with the same name and loads any element, at
    /// any depth, whose name matches an exported column. At the end, string properties that got no
    /// value are set to empty; other types keep their previous values.
    /// </summary>
    public virtual void LoadFromReader(XmlReader reader)
    {
        if (reader is null || reader.NodeType != XmlNodeType.Element || string.IsNullOrWhiteSpace(reader.Name))
        {
            return;
        }

        // Dictionary.Add throws ArgumentException if two exported properties resolve to the same
        // column name.
        Dictionary<string, PropertyDetails> exports = new Dictionary<string, PropertyDetails>();
        // Holds only the names of elements that actually set a value. Blank elements are not
        // added, so the final pass still treats them as missing.
        HashSet<string> elementsLoaded = new HashSet<string>();
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(GetType());
        foreach (PropertyDetails property in propertyDetails)
        {
            exports.Add(property.DataTableExport.ColumnName ?? property.PropertyInfo.Name, property);
        }

        // A nested end element with any other name does not stop the loop. Only the record's own
        // closing tag does.
        string endElementName = reader.Name;
        // ReadElementContentAsString leaves the reader on the node after the element, which the
        // next pass must look at before reading on.
        bool atNextNode = false;
        while (atNextNode || reader.Read())
        {
            atNextNode = false;
            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == endElementName)
            {
                break;
            }

            // Text, comments and elements that match no export are stepped over with a plain Read.
            if (!(reader.NodeType == XmlNodeType.Element && exports.TryGetValue(reader.Name, out PropertyDetails property)))
            {
                continue;
            }

            string elementName = reader.Name;
            // ReadElementContentAsString throws XmlException if the element has child elements.
            // Line endings are unified to Environment.NewLine, so "a\r\nb" stays as it is on
            // Windows and becomes "a\nb" on Linux.
            string content = (reader.ReadElementContentAsString()?.Trim().Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine)) ?? string.Empty;
            atNextNode = true;
            // Blank content leaves the property as it was. A string property is still cleared by
            // the final pass.
            if (string.IsNullOrWhiteSpace(content))
            {
                continue;
            }

            if (property.PropertyInfo.PropertyType == typeof(bool) || property.PropertyInfo.PropertyType == typeof(bool?))
            {
                property.SetterDelegate(this, bool.Parse(content));
            }
            else if (property.PropertyInfo.PropertyType == typeof(int) || property.PropertyInfo.PropertyType == typeof(int?))
            {
                // Uses integer style only, so "1,000" throws FormatException, while " 12 " has
                // already been trimmed to "12".
                property.SetterDelegate(this, int.Parse(content, CultureInfo.InvariantCulture));
            }
            else if (property.PropertyInfo.PropertyType == typeof(uint) || property.PropertyInfo.PropertyType == typeof(uint?))
            {
                property.SetterDelegate(this, uint.Parse(content, CultureInfo.InvariantCulture));
            }
            else if (property.PropertyInfo.PropertyType == typeof(float) || property.PropertyInfo.PropertyType == typeof(float?))
            {
                property.SetterDelegate(this, float.Parse(content, CultureInfo.InvariantCulture));
            }
            else if (property.PropertyInfo.PropertyType == typeof(double) || property.PropertyInfo.PropertyType == typeof(double?))
            {
                property.SetterDelegate(this, double.Parse(content, CultureInfo.InvariantCulture));
            }
            else if (property.PropertyInfo.PropertyType == typeof(char))
            {
                property.SetterDelegate(this, content.ToCharArray()[0]);
            }
            else if (property.PropertyInfo.PropertyType == typeof(DateTime) || property.PropertyInfo.PropertyType == typeof(DateTime?))
            {
                property.SetterDelegate(this, DateTime.Parse(content, CultureInfo.InvariantCulture));
            }
            else if (property.PropertyInfo.PropertyType == typeof(System.Drawing.Color) || property.PropertyInfo.PropertyType == typeof(System.Drawing.Color?))
            {
                // Expects the signed ARGB int written by AddToTable, not a hex or colour-name
                // string.
                property.SetterDelegate(this, System.Drawing.Color.FromArgb(int.Parse(content, CultureInfo.InvariantCulture)));
            }
            else if (property.PropertyInfo.PropertyType == typeof(Guid))
            {
                property.SetterDelegate(this, new Guid(content));
            }
            else if (property.PropertyInfo.PropertyType.IsEnum)
            {
                property.SetterDelegate(this, Enum.Parse(property.PropertyInfo.PropertyType, content));
            }
            else
            {
                // Strings and any type not listed above receive the trimmed, newline-normalised
                // text.
                property.SetterDelegate(this, content);
            }

            elementsLoaded.Add(elementName);
        }

        // Example: a record with no Region element, or with <Region></Region>, ends with Region
        // equal to "" and not null. A non-string property in the same case keeps its value.
        foreach (KeyValuePair<string, PropertyDetails> export in exports)
        {
            if (!elementsLoaded.Contains(export.Key) && export.Value.PropertyInfo.PropertyType == typeof(string))
            {
                export.Value.SetterDelegate(this, string.Empty);
            }
        }
    }

    /// <summary>
    /// Writes one new row holding only the columns whose value differs from original. Unchanged
    /// columns keep the table's default, which is DBNull unless a DefaultValue is set. The row is
    /// added even when nothing differs. Unlike AddToTable, this does not check Contains, so an
    /// exported column missing from the table throws ArgumentException at the indexer.
    /// </summary>
    public virtual void AddChangedToTable(DataTable table, DataItem original)
    {
        DataRow row = table.NewRow();
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(GetType());
        foreach (PropertyDetails detail in propertyDetails)
        {
            string columnName = detail.DataTableExport.ColumnName ?? detail.PropertyInfo.Name;
            if (detail.PropertyInfo.PropertyType == typeof(int?))
            {
                int? value = detail.GetterDelegate(this) as int?;
                int? valueOriginal = detail.GetterDelegate(original) as int?;
                // Lifted comparison: null against null counts as equal, and a change to null
                // writes DBNull.
                if (value != valueOriginal)
                {
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(bool?))
            {
                bool? value = detail.GetterDelegate(this) as bool?;
                bool? valueOriginal = detail.GetterDelegate(original) as bool?;
                if (value != valueOriginal)
                {
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(float?))
            {
                float? value = detail.GetterDelegate(this) as float?;
                float? valueOriginal = detail.GetterDelegate(original) as float?;
                if (value != valueOriginal)
                {
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(DateTime?))
            {
                DateTime? value = detail.GetterDelegate(this) as DateTime?;
                DateTime? valueOriginal = detail.GetterDelegate(original) as DateTime?;
                if (value != valueOriginal)
                {
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color))
            {
                System.Drawing.Color value = (System.Drawing.Color)detail.GetterDelegate(this);
                System.Drawing.Color valueOriginal = (System.Drawing.Color)detail.GetterDelegate(original);
                // Color equality also compares the known-colour identity and name. So Color.Red
                // against Color.FromArgb(255, 0, 0) counts as changed, even though both write the
                // same int.
                if (value != valueOriginal)
                {
                    row[columnName] = value.ToArgb();
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color?))
            {
                System.Drawing.Color? value = detail.GetterDelegate(this) as System.Drawing.Color?;
                System.Drawing.Color? valueOriginal = detail.GetterDelegate(original) as System.Drawing.Color?;
                if (value != valueOriginal)
                {
                    row[columnName] = value.HasValue ? value.Value.ToArgb() : DBNull.Value;
                }
            }
            else if (detail.PropertyInfo.PropertyType == typeof(Guid))
            {
                Guid value = (Guid)detail.GetterDelegate(this);
                Guid valueOriginal = (Guid)detail.GetterDelegate(original);
                if (value != valueOriginal)
                {
                    row[columnName] = value.ToString();
                }
            }
            else if (detail.PropertyInfo.PropertyType.IsEnum)
            {
                // Enum values are compared by their name text, the same form that is written to
                // the column.
                string value = detail.GetterDelegate(this).ToString();
                string valueOriginal = detail.GetterDelegate(original).ToString();

                if (value != valueOriginal)
                {
                    row[columnName] = value;
                }
            }
            else
            {
                object value = detail.GetterDelegate(this);
                object valueOriginal = detail.GetterDelegate(original);
                // object.Equals compares boxed values by value. So an int 5 against 5 is
                // unchanged, and null against null is unchanged.
                if (!object.Equals(value, valueOriginal))
                {
                    row[columnName] = value;
                }
            }
        }

        table.Rows.Add(row);
    }

    /// <summary>
    /// Writes every exported property into one new row, in the forms CreateTable's column types
    /// expect. A property whose column is absent from the table is skipped, so a partial table is
    /// accepted.
    /// </summary>
    public virtual void AddToTable(DataTable table)
    {
        DataRow row = table.NewRow();
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(GetType());
        foreach (PropertyDetails detail in propertyDetails)
        {
            string columnName = detail.DataTableExport.ColumnName ?? detail.PropertyInfo.Name;
            if (table.Columns.Contains(columnName))
            {
                if (detail.PropertyInfo.PropertyType == typeof(int?))
                {
                    int? value = detail.GetterDelegate(this) as int?;
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
                else if (detail.PropertyInfo.PropertyType == typeof(bool?))
                {
                    bool? value = detail.GetterDelegate(this) as bool?;
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
                else if (detail.PropertyInfo.PropertyType == typeof(float?))
                {
                    float? value = detail.GetterDelegate(this) as float?;
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
                else if (detail.PropertyInfo.PropertyType == typeof(DateTime?))
                {
                    DateTime? value = detail.GetterDelegate(this) as DateTime?;
                    row[columnName] = value.HasValue ? value.Value : DBNull.Value;
                }
                else if (detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color))
                {
                    System.Drawing.Color value = (System.Drawing.Color)detail.GetterDelegate(this);
                    row[columnName] = value.ToArgb();
                }
                else if (detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color?))
                {
                    System.Drawing.Color? value = detail.GetterDelegate(this) as System.Drawing.Color?;
                    row[columnName] = value.HasValue ? value.Value.ToArgb() : DBNull.Value;
                }
                else if (detail.PropertyInfo.PropertyType == typeof(Guid))
                {
                    Guid value = (Guid)detail.GetterDelegate(this);
                    // A Guid is stored as text, which LoadFromDataRow turns back into a Guid with
                    // new Guid(string).
                    row[columnName] = value.ToString();
                }
                else if (detail.PropertyInfo.PropertyType.IsEnum)
                {
                    row[columnName] = detail.GetterDelegate(this).ToString();
                }
                else
                {
                    // Non-nullable numbers, strings and other types go into the column unchanged.
                    row[columnName] = detail.GetterDelegate(this);
                }
            }
        }

        table.Rows.Add(row);
    }

    /// <summary>
    /// The table is named after the type's short name and uses the current culture as its locale.
    /// Enum, char, Font and Guid properties become string columns, Color becomes int, and nullable
    /// int, bool, float and DateTime become their underlying types. DataColumn does not accept
    /// Nullable&lt;T&gt; types, which is why nulls are kept as DBNull in an underlying-type column.
    /// </summary>
    public static DataTable CreateTable(Type type)
    {
        DataTable dataTable = new DataTable(type.Name)
        {
            Locale = CultureInfo.CurrentCulture
        };
        HashSet<PropertyDetails> propertyDetails = GetPropertyDetails(type);
        foreach (PropertyDetails detail in propertyDetails)
        {
            string columnName = detail.DataTableExport.ColumnName ?? detail.PropertyInfo.Name;
            if (detail.PropertyInfo.PropertyType.IsEnum)
            {
                dataTable.Columns.Add(columnName, typeof(string));
                continue;
            }

            if (detail.PropertyInfo.PropertyType == typeof(char) ||
                detail.PropertyInfo.PropertyType == typeof(System.Drawing.Font) ||
                detail.PropertyInfo.PropertyType == typeof(Guid)
                )
            {
                dataTable.Columns.Add(columnName, typeof(string));
                continue;
            }

            // Color and Color? share one int column holding ToArgb, with DBNull standing for a
            // null Color?.
            if (detail.PropertyInfo.PropertyType == typeof(int?) ||
                detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color) ||
                detail.PropertyInfo.PropertyType == typeof(System.Drawing.Color?))
            {
                dataTable.Columns.Add(columnName, typeof(int));
                continue;
            }

            if (detail.PropertyInfo.PropertyType == typeof(bool?))
            {
                dataTable.Columns.Add(columnName, typeof(bool));
                continue;
            }

            if (detail.PropertyInfo.PropertyType == typeof(float?))
            {
                dataTable.Columns.Add(columnName, typeof(float));
                continue;
            }

            if (detail.PropertyInfo.PropertyType == typeof(DateTime?))
            {
                dataTable.Columns.Add(columnName, typeof(DateTime));
                continue;
            }

            // Any other type is used as the column type directly, for example string, int or bool.
            dataTable.Columns.Add(columnName, detail.PropertyInfo.PropertyType);
        }

        return dataTable;
    }

    /// <summary>
    /// Hooks of the generated Clone: PreClone runs on the new copy before any property is copied,
    /// PostClone after the last. A record overrides them to prepare or finish its copy.
    /// </summary>
    protected virtual void PreClone()
    {
    }

    /// <summary>
    /// Both hooks are empty here, so an override does not need to call the base.
    /// </summary>
    protected virtual void PostClone()
    {
    }
}
