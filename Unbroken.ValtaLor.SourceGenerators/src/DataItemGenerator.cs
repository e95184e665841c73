/*
 * An incremental Roslyn source generator that adds a DataItem attribute to the compilation and,
 * for each class marked with it, writes a partial class with XML loading, DataRow loading, cloning
 * and DataTable export members. Initialize adds the attribute source, picks out the marked class
 * declarations, pairs the collected batch with the compilation and hands it to Execute. Execute
 * resolves each declaration to a symbol and calls GeneratePartial. GeneratePartial gathers
 * DataTableExport properties across the class and its base types and wraps the generated members
 * in the namespace and any containing types. The Generate helpers each append one member to a
 * shared StringBuilder, and all of them derive column names and type handling from the same
 * per-property rules so the members agree. A property type that no switch covers gets a line of
 * plain text rather than C#, so the generated file fails to compile and the message names the
 * type.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace Unbroken.ValtaLor.SourceGenerators
{
    /// <summary>
    /// Holds no state: Initialize wires the pipeline and every other member is a static
    /// text-building step.
    /// </summary>
    [Generator]
    public class DataItemGenerator : IIncrementalGenerator
    {
        /// <summary>
        /// The attribute is internal, so each assembly that uses the generator gets its own copy in
        /// its compilation rather than sharing one type.
        /// </summary>
        private const string dataItemAttribute = "namespace Unbroken.ValtaLor.SourceGenerators\r\n" +
            "{\r\n" +
            "    [System.AttributeUsage(System.AttributeTargets.Class)]\r\n" +
            "    internal class DataItemAttribute : System.Attribute\r\n" +
            "    {\r\n" +
            "    }\r\n" +
            "}";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            // Post-initialization sources are added before the syntax providers run, so the
            // attribute type exists when ForAttributeWithMetadataName looks it up by its full
            // name.
            context.RegisterPostInitializationOutput(ctx => ctx.AddSource(
                "DataItemAttribute.g.cs", dataItemAttribute));

            // Matching is by full metadata name, and the transform casts the attribute's target
            // node to a class declaration.
            var classDeclarations = context.SyntaxProvider.ForAttributeWithMetadataName(
                "Unbroken.ValtaLor.SourceGenerators.DataItemAttribute",
                predicate: (_, _) => true,
                transform: (ctx, _) => (ClassDeclarationSyntax)ctx.TargetNode)
                // Can't fail (well, you could get your hands on IIncrementalValueProviderExtensions
                // and make your own Where() but why bother)
                .Where(m => m is not null);

            // Collect turns the per-class values into one array, and Combine pairs it with the
            // compilation, so Execute sees every marked class together with a compilation to build
            // semantic models from.
            var compilationAndClasses
                = context.CompilationProvider.Combine(classDeclarations.Collect());

            context.RegisterSourceOutput(compilationAndClasses,
                (spc, source) => Execute(source.Item1, source.Item2, spc));
        }

        /// <summary>
        /// Turns each marked class declaration into one generated source file.
        /// </summary>
        private static void Execute(Compilation compilation, ImmutableArray<ClassDeclarationSyntax> classes,
            SourceProductionContext context)
        {
            foreach (var classDeclarationSyntax in classes)
            {
                var model = compilation.GetSemanticModel(classDeclarationSyntax.SyntaxTree);
                // A declaration that yields no named type symbol is skipped, and no file is
                // written for it.
                if (model.GetDeclaredSymbol(classDeclarationSyntax) is not INamedTypeSymbol classType)
                {
                    continue;
                }

                var partialSource = GeneratePartial(classType);
                // The hint name uses the full class name, so marked classes of one name in different
                // namespaces or types each get their own file.
                context.AddSource("DataItemGenerator." + classType.ToDisplayString() + ".g.cs", partialSource);
            }
        }

        /// <summary>
        /// Builds the whole generated file as one string: the property list comes first, because
        /// every member helper below reads it.
        /// </summary>
        private static string GeneratePartial(INamedTypeSymbol classType)
        {
            var className = classType.Name;
            var namespaceName = classType.ContainingNamespace.ToDisplayString();

            var properties = new List<IPropertySymbol>();
            var serializableType = classType;
            var source = new StringBuilder();

            // Walks from the class up through each base type until BaseType is null, adding that
            // level's exported properties.
            while (serializableType is not null)
            {
                // The snapshot holds only the levels already visited, so the filter never
                // enumerates the list it is adding to. A name seen at a more derived level wins.
                // Example: Derived has Name and Size, Base has Name and Id, so the list becomes
                // Derived.Name, Size, Id.
                var existingProperties = properties.ToArray();
                // A property counts only when one of its attributes has the full display name
                // Unbroken.ValtaLor.Data.DataTableExport.
                properties.AddRange(serializableType.GetMembers()
                    .OfType<IPropertySymbol>()
                    .Where(prop => prop.GetAttributes()
                        .Any(a => a.AttributeClass.ToDisplayString() ==
                            "Unbroken.ValtaLor.Data.DataTableExport"))
                    .Where(prop => existingProperties.All(ep => ep.Name != prop.Name)));
                serializableType = serializableType.BaseType;
            } // for inheritance -- get all the attributes from base types

            source.AppendLine("using Unbroken;");
            source.AppendLine();

            source.AppendLine($"namespace {namespaceName}");
            source.AppendLine("{");

            // A nested class is declared inside its containing types, outermost first. No
            // accessibility is given, so each part takes the one its class is declared with.
            var containingTypes = new Stack<INamedTypeSymbol>();
            // Walking ContainingType goes from the innermost type outward, and the stack reverses
            // that order for the loop below.
            for (var containingType = classType.ContainingType; containingType is not null; containingType = containingType.ContainingType)
            {
                containingTypes.Push(containingType);
            }
            foreach (var containingType in containingTypes)
            {
                // Struct containing types are emitted as partial struct, and every other kind as
                // partial class.
                source.AppendLine($"    partial {(containingType.TypeKind is TypeKind.Struct ? "struct" : "class")} {containingType.Name}");
                source.AppendLine("    {");
            }

            source.AppendLine($"    partial class {className}");
            source.AppendLine("    {");

            // The member helpers each end without a trailing blank line, so the caller adds the
            // blank line between members.
            GenerateLoadFromReader(source, properties);
            source.AppendLine();

            GenerateCloneMethod(classType, source, className, properties);
            source.AppendLine();

            GenerateLoadFromDataRow(source, properties);
            source.AppendLine();

            GenerateAddChangedToTable(source, className, properties);
            source.AppendLine();

            GenerateAddToTable(source, properties);
            source.AppendLine();

            // HasDataItemAncestor starts at the base type, so the class's own attribute does not
            // count. When some ancestor is also marked, that ancestor gets its own static
            // CreateTable, which this one hides.
            GenerateCreateTable(source, className, properties, HasDataItemAncestor(classType.BaseType));

            source.AppendLine("    }");
            // Closes one brace for each containing type opened above, so the braces balance
            // however deep the nesting is.
            foreach (var _ in containingTypes)
            {
                source.AppendLine("    }");
            }
            source.AppendLine("}");

            return source.ToString();
        }

        /// <summary>
        /// Emits an override that fills settable properties from the child elements of the element
        /// the reader is positioned on.
        /// </summary>
        private static void GenerateLoadFromReader(StringBuilder sb, List<IPropertySymbol> properties)
        {
            var setProperties = properties.Where(prop => prop.SetMethod is not null);
            // When there is at least one non-nullable string property, the emitted method also
            // records which names it set, so the names it did not set can be cleared afterwards.
            bool unsetStringsIfMissing
                = setProperties.Any(p => p.Type.ToString() is "string");
            sb.AppendLine("        public override void LoadFromReader(System.Xml.XmlReader reader)");
            sb.AppendLine("        {");
            if (setProperties.Any())
            {
                // The emitted guard returns without reading unless the reader is on an element
                // with a non-blank name.
                sb.AppendLine("            if (reader?.NodeType != System.Xml.XmlNodeType.Element || " +
                    "string.IsNullOrWhiteSpace(reader.Name))");
                sb.AppendLine("            {");
                sb.AppendLine("                return;");
                sb.AppendLine("            };");
                sb.AppendLine();

                if (unsetStringsIfMissing)
                {
                    // The leading empty entry lets each name be appended with a leading comma.
                    // Example: string properties Title and Notes exported as "title" give { "",
                    // "title", "Notes" }. The later switch has no case for the empty entry, so it
                    // is never acted on.
                    sb.Append("            string[] stringPropertyNames = new string[] { \"\"");
                    foreach (var prop in setProperties.Where(p => p.Type.ToString() is "string").ToArray())
                    {
                        var exportAttribute = prop.GetAttributes().Single(attr =>
                            attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                        var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                            ? exportAttribute.ConstructorArguments[0].Value.ToString()
                            : prop.Name;
                        sb.Append($", \"{outputName}\"");
                    }
                    sb.AppendLine(" };");
                    sb.AppendLine("            System.Collections.Generic.HashSet<string> setProperties = new System.Collections.Generic.HashSet<string>();");
                }

                // The starting element's name is kept so the loop stops at the matching end
                // element and does not read past it.
                sb.AppendLine("            string startElement = reader.Name;");
                // ReadElementContentAsString leaves the reader on the node after the element, which
                // the next pass must look at before reading on.
                sb.AppendLine("            bool atNextNode = false;");
                sb.AppendLine("            while (atNextNode || reader.Read())");
                sb.AppendLine("            {");
                // Reset so the next pass calls Read again unless this pass consumes element
                // content and leaves the reader on the following node.
                sb.AppendLine("                atNextNode = false;");
                sb.AppendLine("                if (reader.NodeType == System.Xml.XmlNodeType.EndElement " +
                    "&& reader.Name == startElement)");
                sb.AppendLine("                {");
                sb.AppendLine("                    break;");
                sb.AppendLine("                }");
                sb.AppendLine();
                // Text, whitespace, comments and end tags of child elements are all passed over
                // here.
                sb.AppendLine("                if (reader.NodeType != System.Xml.XmlNodeType.Element)");
                sb.AppendLine("                {");
                sb.AppendLine("                    continue;");
                sb.AppendLine("                }");
                sb.AppendLine();
                sb.AppendLine("                string propName = reader.Name;");
                sb.AppendLine();
                sb.AppendLine("                // Replace needed to display multi-line strings correctly in WinForm text boxes");
                // The content is trimmed, its line endings are normalized, and it is decoded
                // before any parsing happens.
                sb.AppendLine("                string contents = reader.ReadElementContentAsString()?" +
                    ".Trim().ReplaceLineEndings().XmlDecode() ?? string.Empty;");
                sb.AppendLine("                atNextNode = true;");
                sb.AppendLine();
                // Blank content leaves the property unchanged and unrecorded. For a non-nullable
                // string property, that means the cleanup pass after the loop empties it.
                sb.AppendLine("                if (string.IsNullOrWhiteSpace(contents))");
                sb.AppendLine("                {");
                sb.AppendLine("                    continue;");
                sb.AppendLine("                }");
                sb.AppendLine();
                sb.AppendLine("                switch(propName)");
                sb.AppendLine("                {");
                // Each settable property becomes one case keyed by its output name, so output
                // names must be distinct to form valid case labels.
                foreach (var prop in setProperties)
                {
                    var exportAttribute = prop.GetAttributes().Single(attr =>
                        attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                    var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                        ? exportAttribute.ConstructorArguments[0].Value.ToString()
                        : prop.Name;
                    string parseString;
                    // ReleaseDate is matched by property name whatever its declared type, parsed
                    // with the invariant culture and cut to its date part. The other helpers emit
                    // HasValue for it, so the property is expected to be a nullable DateTime.
                    if (prop.Name == "ReleaseDate")
                    {
                        parseString
                            = $"System.DateTime.Parse(contents, System.Globalization.CultureInfo.InvariantCulture).Date";
                    }
                    else if (prop.Type.TypeKind is TypeKind.Enum)
                    {
                        // Enums are parsed from text with Enum.Parse, which reads the name text
                        // that AddToTable writes with ToString.
                        parseString = $"({prop.Type.ToDisplayString()})System.Enum.Parse(" +
                            $"typeof({prop.Type.ToDisplayString()}), contents)";
                    }
                    else
                    {
                        // Types are matched on the symbol's display text, which is a keyword for
                        // built-in types, the full name for others, and ends in "?" for nullable
                        // forms. Color is read as an ARGB integer, Font through FontConverter's
                        // invariant form, and char as the first character.
                        parseString = prop.Type.ToString() switch
                        {
                            "bool" or "bool?" => "bool.Parse(contents)",
                            "char" => "contents.ToString()[0]",
                            "double" => "double.Parse(contents, System.Globalization.CultureInfo.InvariantCulture)",
                            "int" or "int?" => "int.Parse(contents, System.Globalization.CultureInfo.InvariantCulture)",
                            "float" or "float?" => "float.Parse(contents, System.Globalization.CultureInfo.InvariantCulture)",
                            "string" => "contents.ToString()",
                            "string?" => "contents?.ToString()",
                            "System.DateTime" or "System.DateTime?"
                                => "System.DateTime.Parse(contents, System.Globalization.CultureInfo.InvariantCulture)",
                            "System.Drawing.Color" or "System.Drawing.Color?"
                                => "System.Drawing.Color.FromArgb(" +
                                "int.Parse(contents, System.Globalization.CultureInfo.InvariantCulture))",
                            "System.Drawing.Font" => "(System.Drawing.Font)new System.Drawing.FontConverter()" +
                                ".ConvertFromInvariantString(contents)",
                            "System.Guid" => "System.Guid.Parse(contents)",
                            "uint" => "uint.Parse(contents, System.Globalization.CultureInfo.InvariantCulture)",
                            _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                        };
                    }

                    // Each case assigns the parsed value and, when clearing is enabled, records
                    // the output name as set.
                    sb.AppendLine($"                    case \"{outputName}\":");
                    sb.AppendLine($"                        this.{prop.Name} = {parseString};");
                    if (unsetStringsIfMissing)
                    {
                        sb.AppendLine($"                        setProperties.Add(\"{outputName}\");");
                    }
                    sb.AppendLine($"                        break;");
                }
                sb.AppendLine("                }");
                sb.AppendLine("            }");
                if (unsetStringsIfMissing)
                {
                    sb.AppendLine();
                    // Except leaves the string names that were never set. Example: properties
                    // Title and Notes, and XML holding only <Title>A</Title>, leave "" and
                    // "Notes", so Notes becomes string.Empty. Properties typed string? are not in
                    // this list and keep their value.
                    sb.AppendLine("            foreach(string missingProperty in System.Linq.Enumerable.Except(stringPropertyNames, setProperties))");
                    sb.AppendLine("            {");
                    sb.AppendLine("                switch(missingProperty)");
                    sb.AppendLine("                {");
                    var stringProperties = setProperties.Where(p => p.Type.ToString() is "string").ToArray();
                    foreach (var prop in stringProperties)
                    {
                        var exportAttribute = prop.GetAttributes().Single(attr =>
                            attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                        var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                            ? exportAttribute.ConstructorArguments[0].Value.ToString()
                            : prop.Name;
                        sb.AppendLine($"                    case \"{outputName}\":");
                        sb.AppendLine($"                        this.{prop.Name} = string.Empty;");
                        sb.AppendLine($"                        break;");
                    }
                    sb.AppendLine("                }");
                    sb.AppendLine("            }");
                }
            }
            else // no settable properties, there can be no properties that need setting
            {
                sb.AppendLine("            // no settable properties, do nothing");
            }
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Emits a Clone override that copies the exported settable properties onto a new instance.
        /// </summary>
        private static void GenerateCloneMethod(INamedTypeSymbol classType, StringBuilder sb,
            string className, List<IPropertySymbol> properties)
        {
            sb.AppendLine("        public override Unbroken.ValtaLor.Data.DataItem Clone()");
            sb.AppendLine("        {");
            // Cloning needs a parameterless constructor on a class that can be created. Other
            // classes, such as abstract ones, get a method that throws at run time.
            if (classType.Constructors.Any(c => c.Parameters.Length == 0) && !classType.IsStatic && !classType.IsAbstract)
            {
                sb.AppendLine($"            var result = new {className}();");
                // PreClone runs before any property is copied and PostClone after all of them, so
                // hooks can rely on that order. The copy is shallow: reference values such as Font
                // are shared, not duplicated. Get-only properties can't be set and are left out.
                sb.AppendLine($"            result.PreClone();");
                // Only properties in the DataTableExport list are copied. Any other state of the
                // result is whatever the constructor and the two hooks give it.
                foreach (var prop in properties.Where(prop => prop.SetMethod is not null))
                {
                    sb.AppendLine($"            result.{prop.Name} = this.{prop.Name};");
                }
                sb.AppendLine($"            result.PostClone();");
                sb.AppendLine($"            return result;");
            }
            else
            {
                sb.AppendLine("            // source generator not smart enough for constructors with arguments, " +
                    "but neither was the old one so assume this can break because it won't get called");
                sb.AppendLine($"            throw new System.NotImplementedException();");
            }
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Emits an override that sets each settable exported property from the matching column of
        /// a DataRow.
        /// </summary>
        private static void GenerateLoadFromDataRow(StringBuilder sb, List<IPropertySymbol> properties)
        {
            var setProperties = properties.Where(prop => prop.SetMethod is not null).ToArray();

            sb.AppendLine("        public override void LoadFromDataRow(System.Data.DataRow row)");
            sb.AppendLine("        {");
            if (setProperties.Length > 0)
            {
                sb.AppendLine("            var table = row.Table;");
                sb.AppendLine("            var columns = table.Columns;");
                foreach (var prop in setProperties)
                {
                    var exportAttribute = prop.GetAttributes().Single(attr =>
                        attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                    var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                        ? exportAttribute.ConstructorArguments[0].Value.ToString()
                        : prop.Name;
                    string parseString;
                    if (prop.Name == "ReleaseDate")
                    {
                        // ReleaseDate is stored as text in a string column, and Convert.ToDateTime
                        // parses it back with the invariant culture before the time part is
                        // dropped.
                        parseString = $"System.Convert.ToDateTime(row[\"{outputName}\"], " +
                            "System.Globalization.CultureInfo.InvariantCulture).Date";
                    }
                    else if (prop.Type.TypeKind is TypeKind.Enum)
                    {
                        // Enum cells hold the name text written by AddToTable, and Enum.Parse
                        // turns that text back into the value.
                        parseString = $"({prop.Type.ToDisplayString()})System.Enum.Parse(" +
                            $"typeof({prop.Type.ToDisplayString()}), row[\"{outputName}\"].ToString())";
                    }
                    else
                    {
                        // The Convert calls accept either a typed cell value or text, parsing text
                        // with the invariant culture. Color is read from the ARGB integer that
                        // AddToTable stores.
                        parseString = prop.Type.ToString() switch
                        {
                            "bool" or "bool?" => $"bool.Parse(row[\"{outputName}\"].ToString())",
                            "char" => $"row[\"{outputName}\"].ToString()[0]",
                            "double" => $"System.Convert.ToDouble(row[\"{outputName}\"]," +
                                $" System.Globalization.CultureInfo.InvariantCulture)",
                            "int" or "int?" => $"System.Convert.ToInt32(row[\"{outputName}\"]" +
                                $", System.Globalization.CultureInfo.InvariantCulture)",
                            "float" or "float?" => $"System.Convert.ToSingle(row[\"{outputName}\"]" +
                                $", System.Globalization.CultureInfo.InvariantCulture)",
                            "string" => $"row[\"{outputName}\"].ToString()",
                            "string?" => $"row.IsNull(\"{outputName}\") ? null : row[\"{outputName}\"].ToString()",
                            "System.DateTime" or "System.DateTime?" => $"System.Convert" +
                                $".ToDateTime(row[\"{outputName}\"]" +
                                $", System.Globalization.CultureInfo.InvariantCulture)",
                            "System.Drawing.Color" or "System.Drawing.Color?"
                                => $"System.Drawing.Color.FromArgb(System.Convert" +
                                $".ToInt32(row[\"{outputName}\"]" +
                                $", System.Globalization.CultureInfo.InvariantCulture))",
                            "System.Drawing.Font" => $"(System.Drawing.Font)new System.Drawing.FontConverter()" +
                                $".ConvertFromInvariantString(row[\"{outputName}\"].ToString())",
                            "System.Guid" => $"System.Guid.Parse(row[\"{outputName}\"].ToString())",
                            "uint" => $"uint.Parse(row[\"{outputName}\"].ToString(), System.Globalization.CultureInfo.InvariantCulture)",
                            _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                        };
                    }

                    sb.AppendLine();
                    // A column missing from the row's table, or a DBNull cell, leaves the property
                    // at its current value instead of throwing.
                    sb.AppendLine($"            if (columns.Contains(\"{outputName}\") " +
                        $"&& !row.IsNull(\"{outputName}\"))");
                    sb.AppendLine("            {");
                    sb.AppendLine($"                this.{prop.Name} = {parseString};");
                    sb.AppendLine("            }");
                }
            }
            else // no settable properties, there can be no properties that need setting
            {
                sb.AppendLine("            // no settable properties, do nothing");
            }
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Emits an override that adds one row holding only the values that differ from the given
        /// original. Columns for unchanged values are left at their defaults.
        /// </summary>
        private static void GenerateAddChangedToTable(StringBuilder sb, string className, List<IPropertySymbol> properties)
        {
            sb.AppendLine("        public override void AddChangedToTable(System.Data.DataTable table, Unbroken.ValtaLor.Data.DataItem original)");
            sb.AppendLine("        {");
            sb.AppendLine("            var row = table.NewRow();");
            // The original is cast to this class, so passing an item of another type throws
            // InvalidCastException at run time.
            sb.AppendLine($"            var originalTyped = ({className})original;");
            foreach (var prop in properties)
            {
                var exportAttribute = prop.GetAttributes().Single(attr =>
                    attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                    ? exportAttribute.ConstructorArguments[0].Value.ToString()
                    : prop.Name;
                string comparisonString;
                string valueString;
                if (prop.Name == "ReleaseDate")
                {
                    // Written as AddToTable writes it, "yyyy-MM-dd" text for its string column.
                    comparisonString = "value1 != value2";
                    valueString = "value1.HasValue ? (object)value1.Value.ToString(\"yyyy-MM-dd\", " +
                        "System.Globalization.CultureInfo.InvariantCulture) : System.DBNull.Value";
                }
                else if (prop.Type.TypeKind is TypeKind.Enum)
                {
                    // The enum value itself is stored in the row.
                    comparisonString = "value1 != value2";
                    valueString = "value1";
                }
                else
                {
                    // Font is compared with object.Equals, which goes through the type's Equals
                    // method and accepts null on either side. The other listed types use the !=
                    // operator.
                    comparisonString = prop.Type.ToString() switch
                    {
                        "bool" or "bool?" or "char" or "double" or "float" or "float?" or "int" or "int?"
                            or "string" or "string?"
                            or "System.DateTime" or "System.DateTime?"
                            or "System.Drawing.Color" or "System.Drawing.Color?"
                            or "System.Guid" or "uint" => "value1 != value2",
                        "System.Drawing.Font" => "!object.Equals(value1, value2)",
                        _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                    };
                    // Nullable values with no value become DBNull, Color becomes its ARGB integer,
                    // and Guid becomes its string form, matching the column types CreateTable
                    // declares for them.
                    valueString = prop.Type.ToString() switch
                    {
                        "bool" or "char" or "double" or "float" or "int" or "string"
                            or "System.DateTime"
                            or "uint" => "value1",
                        "bool?" or "float?" or "int?" or "System.DateTime?" => "value1.HasValue ? (object)value1.Value : System.DBNull.Value",
                        "string?" => "value1 != null ? (object)value1 : System.DBNull.Value",
                        "System.Drawing.Color" => "value1.ToArgb()",
                        "System.Drawing.Color?" => "value1.HasValue ? (object)value1.Value.ToArgb() : System.DBNull.Value",
                        "System.Drawing.Font" => "value1",
                        "System.Guid" => "value1.ToString()",
                        _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                    };
                }
                sb.AppendLine();
                // Each property's code sits in its own block, so the value1 and value2 locals can
                // be declared again for the next property.
                sb.AppendLine("            {");
                sb.AppendLine($"                var value1 = this.{prop.Name};");
                sb.AppendLine($"                var value2 = originalTyped.{prop.Name};");
                sb.AppendLine();
                sb.AppendLine($"                if ({comparisonString})");
                sb.AppendLine("                {");
                sb.AppendLine($"                    row[\"{outputName}\"] = {valueString};");
                sb.AppendLine("                }");
                sb.AppendLine("            }");
            }
            sb.AppendLine();
            // The row is added even when no property differs from the original.
            sb.AppendLine("            table.Rows.Add(row);");
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Emits an override that adds one row holding every exported property, including get-only
        /// ones.
        /// </summary>
        private static void GenerateAddToTable(StringBuilder sb, List<IPropertySymbol> properties)
        {
            sb.AppendLine("        public override void AddToTable(System.Data.DataTable table)");
            sb.AppendLine("        {");
            sb.AppendLine("            var row = table.NewRow();");
            foreach (var prop in properties)
            {
                var exportAttribute = prop.GetAttributes().Single(attr =>
                    attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                    ? exportAttribute.ConstructorArguments[0].Value.ToString()
                    : prop.Name;
                string valueString;
                if (prop.Name == "ReleaseDate")
                {
                    // ReleaseDate is written as "yyyy-MM-dd" text with the invariant culture, or
                    // as DBNull when it has no value. That matches the string column CreateTable
                    // makes for it.
                    valueString = $"this.{prop.Name}.HasValue ? (object)" +
                        $"{prop.Name}.Value.ToString(\"yyyy-MM-dd\", " +
                        $"System.Globalization.CultureInfo.InvariantCulture) : System.DBNull.Value";
                }
                else if (prop.Type.TypeKind is TypeKind.Enum)
                {
                    // Enums are stored as their name text, which LoadFromDataRow and
                    // LoadFromReader parse back with Enum.Parse.
                    valueString = $"this.{prop.Name}.ToString()";
                }
                else
                {
                    // Each value form here must fit the column type chosen in GenerateCreateTable.
                    // For example, Color becomes an int through ToArgb, and Font becomes
                    // FontConverter's invariant string, or DBNull when it is null.
                    valueString = prop.Type.ToString() switch
                    {
                        "bool?" or "int?" or "float?" or "System.DateTime?"
                            => $"this.{prop.Name}.HasValue ? (object)" +
                                $"{prop.Name}.Value : System.DBNull.Value",
                        "string?" => $"this.{prop.Name} != null ? (object)" +
                                $"{prop.Name}" + " : System.DBNull.Value",
                        "System.Drawing.Color" => $"this.{prop.Name}.ToArgb()",
                        "System.Drawing.Color?" => $"this.{prop.Name}.HasValue ? (object)" +
                            $"{prop.Name}.Value.ToArgb() : System.DBNull.Value",
                        "System.Drawing.Font" => $"this.{prop.Name} is null ? System.DBNull.Value : " +
                            $"(object)new System.Drawing.FontConverter().ConvertToInvariantString(" +
                            $"this.{prop.Name})",
                        "System.Guid" => $"this.{prop.Name}.ToString()",
                        "bool" or "char" or "double" or "float" or "int" or "string"
                            or "System.DateTime"
                            or "uint" => $"this.{prop.Name}",
                        _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                    };
                }
                sb.AppendLine();
                // The block scope lets each property declare its own local named value.
                sb.AppendLine("            {");
                sb.AppendLine($"                var value = {valueString};");
                sb.AppendLine($"                row[\"{outputName}\"] = value;");
                sb.AppendLine("            }");
            }
            sb.AppendLine();
            sb.AppendLine("            table.Rows.Add(row);");
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Emits a static factory for an empty table with one column per exported property, in the
        /// same order as the property list.
        /// </summary>
        private static void GenerateCreateTable(StringBuilder sb, string className,
            List<IPropertySymbol> properties, bool hidesBaseCreateTable)
        {
            if (hidesBaseCreateTable)
            {
                // The new modifier is emitted only when an ancestor is also marked and therefore
                // has a generated CreateTable of the same signature.
                sb.AppendLine("        public new static System.Data.DataTable CreateTable()");
            }
            else
            {
                sb.AppendLine("        public static System.Data.DataTable CreateTable()");
            }
            sb.AppendLine("        {");
            // The table is named after the class's simple name, without its namespace or
            // containing types.
            sb.AppendLine($"            var table = new System.Data.DataTable(\"{className}\")");
            sb.AppendLine("            {");
            // Locale is set to the current culture of the process that calls CreateTable.
            sb.AppendLine("                Locale = System.Globalization.CultureInfo.CurrentCulture");
            sb.AppendLine("            };");
            sb.AppendLine();
            foreach (var prop in properties)
            {
                var exportAttribute = prop.GetAttributes().Single(attr =>
                    attr.AttributeClass.ToDisplayString() == "Unbroken.ValtaLor.Data.DataTableExport");
                var outputName = (exportAttribute.ConstructorArguments.Length > 0)
                    ? exportAttribute.ConstructorArguments[0].Value.ToString()
                    : prop.Name;
                // ReleaseDate, enums, char, Font and Guid get string columns, and Color gets an
                // int column. These choices match what AddToTable writes and what LoadFromDataRow
                // reads back.
                var type = prop.Name == "ReleaseDate"
                    ? "string"
                    : prop.Type.TypeKind is TypeKind.Enum
                        ? "string"
                        : prop.Type.ToString() switch
                        {
                            "bool" or "bool?" => "bool",
                            "char" or "System.Drawing.Font" or "System.Guid" => "string",
                            "double" => "double",
                            "float" or "float?" => "float",
                            "int" or "int?" or "System.Drawing.Color" or "System.Drawing.Color?" => "int",
                            "string" or "string?" => "string",
                            "System.DateTime" or "System.DateTime?" => "System.DateTime",
                            "uint" => "uint",
                            _ => $"Bad code on purpose - need to update source generator to handle this type {prop.Type}"
                        };
                sb.AppendLine($"            table.Columns.Add(\"{outputName}\", typeof({type}));");
            }
            sb.AppendLine();
            sb.AppendLine("            return table;");
            sb.AppendLine("        }");
        }

        /// <summary>
        /// Reports whether the given type, or any type above it in the base chain, carries the
        /// DataItem attribute. It returns false for null.
        /// </summary>
        private static bool HasDataItemAncestor(INamedTypeSymbol? type)
        {
            while (type is not null)
            {
                // AttributeClass can be null for an attribute that does not resolve, so the
                // null-conditional makes such an attribute simply not match.
                if (type.GetAttributes().Any(a => a.AttributeClass?.ToDisplayString()
                    == "Unbroken.ValtaLor.SourceGenerators.DataItemAttribute"))
                {
                    return true;
                }
                type = type.BaseType;
            }
            return false;
        }
    }
}
