/*
 * Defines a fixed CSV contract for three entity kinds in a static schema table, and uses that one
 * table for every operation: guessing a kind from a header, generating a template CSV with a
 * markdown readme, parsing rows into ImportEntitySnapshot objects, and writing snapshots back out.
 * Parsing reads the header, rejects it if required columns are absent, skips blank rows, and then
 * turns each row into a metadata dictionary, a set of explicitly cleared columns, a set of present
 * columns and a natural-key fingerprint. Export walks the same schema column order through
 * BuildRow, so template, import and export share one column layout. The class holds no instance
 * state; all methods read the shared static CsvConfig and Schemas.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Default implementation of <see cref="IEntityCsvContractService"/> for gate 1-4 pipeline tasks.
/// </summary>
public class EntityCsvContractService : IEntityCsvContractService
{
    /// <summary>
    /// Used for both reading and writing. PrepareHeaderForMatch lowercases headers so
    /// GetField("Operation") matches "operation" or "OPERATION". With MissingFieldFound set to
    /// null, GetField on a column absent from the header returns null instead of throwing, which
    /// lets the optional Operation, Id and Guid columns be left out. TrimOptions.Trim strips
    /// surrounding spaces from values before any comparison below.
    /// </summary>
    private static readonly CsvConfiguration CsvConfig = new(CultureInfo.InvariantCulture)
    {
        HasHeaderRecord = true,
        MissingFieldFound = null,
        IgnoreBlankLines = true,
        TrimOptions = TrimOptions.Trim,
        PrepareHeaderForMatch = args => args.Header.ToLowerInvariant()
    };

    /// <summary>
    /// Column order here is the order used for template headers, export headers and the readme.
    /// Required drives both kind detection and the header check in ParseCsv, and
    /// SupportsExplicitClear decides where the &lt;CLEAR&gt; sentinel is accepted. The Id sample
    /// value "0" is later read back by TryParseInt as no id.
    /// </summary>
    private static readonly IReadOnlyDictionary<EntityKind, EntityCsvSchemaDefinition> Schemas = new Dictionary<EntityKind, EntityCsvSchemaDefinition>
    {
        [EntityKind.Material] = new()
        {
            Kind = EntityKind.Material,
            FileName = "materials.csv",
            Columns =
            [
                new CsvColumnDefinition { Name = "Operation", Required = false, Description = "Upsert or Delete", SampleValue = "Upsert" },
                new CsvColumnDefinition { Name = "Id", Required = false, Description = "Optional source DB id", SampleValue = "0" },
                new CsvColumnDefinition { Name = "Guid", Required = false, Description = "Optional source GUID", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "LastModifiedUtc", Required = false, Description = "Optional source modification timestamp (UTC, ISO-8601). Leave blank when unknown.", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "CategoryPath", Required = true, Description = "Material category path", SampleValue = "Material/Steel/Mild Steel" },
                new CsvColumnDefinition { Name = "Name", Required = true, Description = "Material name", SampleValue = "A513 Type 5" },
                new CsvColumnDefinition { Name = "Notes", Required = false, SupportsExplicitClear = true, Description = "Optional notes (use <CLEAR> to set empty)", SampleValue = "General purpose mild steel tube" },
            ]
        },
        [EntityKind.MaterialProfile] = new()
        {
            Kind = EntityKind.MaterialProfile,
            FileName = "material_profiles.csv",
            Columns =
            [
                new CsvColumnDefinition { Name = "Operation", Required = false, Description = "Upsert or Delete", SampleValue = "Upsert" },
                new CsvColumnDefinition { Name = "Id", Required = false, Description = "Optional source DB id", SampleValue = "0" },
                new CsvColumnDefinition { Name = "Guid", Required = false, Description = "Optional source GUID", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "LastModifiedUtc", Required = false, Description = "Optional source modification timestamp (UTC, ISO-8601). Leave blank when unknown.", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "CategoryPath", Required = true, Description = "Profile category path", SampleValue = "Profile/Round/SAE" },
                new CsvColumnDefinition { Name = "EncodedProfile", Required = true, Description = "Encoded profile string", SampleValue = "R1.75O0.065W" },
                new CsvColumnDefinition { Name = "Description", Required = false, SupportsExplicitClear = true, Description = "Optional label (use <CLEAR> to set empty)", SampleValue = "1-3/4\" Round Tube" },
                new CsvColumnDefinition { Name = "DimensionDescription", Required = false, SupportsExplicitClear = true, Description = "Optional dimensional summary (use <CLEAR> to set empty)", SampleValue = "1.750OD 0.065W" },
            ]
        },
        [EntityKind.DieSet] = new()
        {
            Kind = EntityKind.DieSet,
            FileName = "die_sets.csv",
            Columns =
            [
                new CsvColumnDefinition { Name = "Operation", Required = false, Description = "Upsert or Delete", SampleValue = "Upsert" },
                new CsvColumnDefinition { Name = "Id", Required = false, Description = "Optional source DB id", SampleValue = "0" },
                new CsvColumnDefinition { Name = "Guid", Required = false, Description = "Optional source GUID", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "LastModifiedUtc", Required = false, Description = "Optional source modification timestamp (UTC, ISO-8601). Leave blank when unknown.", SampleValue = string.Empty },
                new CsvColumnDefinition { Name = "EncodedProfile", Required = true, Description = "Encoded profile string", SampleValue = "R1.75O0.065W" },
                new CsvColumnDefinition { Name = "LengthUnitAbbreviation", Required = true, Description = "Length unit abbreviation", SampleValue = "in" },
                new CsvColumnDefinition { Name = "CenterlineRadius", Required = true, Description = "Centerline radius", SampleValue = "4.500" },
                new CsvColumnDefinition { Name = "Angle", Required = true, Description = "Maximum bend angle", SampleValue = "180" },
                new CsvColumnDefinition { Name = "PartNumber", Required = true, Description = "Die set part number (required; part of natural key)", SampleValue = "DS-175-450-180" },
                new CsvColumnDefinition { Name = "Description", Required = false, SupportsExplicitClear = true, Description = "Optional label (use <CLEAR> to set empty)", SampleValue = "M50 1-3/4\" Round" },
                new CsvColumnDefinition { Name = "DimensionDescription", Required = false, SupportsExplicitClear = true, Description = "Optional dimensional summary (use <CLEAR> to set empty)", SampleValue = "1.750OD 4.5CLR 180DEG" },
            ]
        }
    };

    /// <inheritdoc/>
    public EntityCsvSchemaDefinition GetSchema(EntityKind kind)
    {
        // Every public method except DetectKindFromCsv comes through here, so any kind without an
        // entry fails with NotSupportedException rather than producing output.
        if (!Schemas.TryGetValue(kind, out var schema))
        {
            throw new NotSupportedException($"No CSV schema is defined for entity kind '{kind}'.");
        }

        return schema;
    }

    /// <inheritdoc/>
    public EntityKind? DetectKindFromCsv(string csvContent)
    {
        // Empty or whitespace input yields null, meaning "unknown kind", and not an exception.
        if (string.IsNullOrWhiteSpace(csvContent))
        {
            return null;
        }

        using var reader = new StringReader(csvContent);
        using var csv = new CsvReader(reader, CsvConfig);

        // Read consumes the first record and ReadHeader promotes it to the header. Any failure
        // here is also reported as an unknown kind.
        if (!csv.Read() || !csv.ReadHeader() || csv.HeaderRecord is null)
        {
            return null;
        }

        // Membership is tested case-insensitively, so header casing never affects detection.
        var headers = new HashSet<string>(csv.HeaderRecord, StringComparer.OrdinalIgnoreCase);

        // Walk schemas in a deterministic order (DieSet → MaterialProfile → Material) and
        // return the first kind whose required columns are all present in the header.
        foreach (var candidate in new[] { EntityKind.DieSet, EntityKind.MaterialProfile, EntityKind.Material })
        {
            // Extra columns never block a match; only missing required ones do. Example: header
            // "CategoryPath,Name,Notes" fails DieSet (no EncodedProfile) and MaterialProfile (no
            // EncodedProfile), then matches Material. A header with CategoryPath, Name and
            // EncodedProfile satisfies both MaterialProfile and Material, and MaterialProfile wins
            // because it is checked first.
            var required = Schemas[candidate].Columns.Where(c => c.Required);
            if (required.All(c => headers.Contains(c.Name)))
            {
                return candidate;
            }
        }

        // No schema had all of its required columns present.
        return null;
    }

    /// <inheritdoc/>
    public CsvTemplateArtifact GenerateTemplate(EntityKind kind)
    {
        var schema = GetSchema(kind);
        var csv = BuildTemplateCsv(schema);
        var readme = BuildTemplateReadme(schema);

        // File names are derived from the schema name, for example "materials.csv" becomes
        // "materials_template.csv" and "materials_template_readme.md".
        return new CsvTemplateArtifact
        {
            Kind = kind,
            CsvFileName = schema.FileName.Replace(".csv", "_template.csv", StringComparison.OrdinalIgnoreCase),
            ReadmeFileName = schema.FileName.Replace(".csv", "_template_readme.md", StringComparison.OrdinalIgnoreCase),
            CsvContent = csv,
            ReadmeContent = readme
        };
    }

    /// <inheritdoc/>
    public IReadOnlyList<ImportEntitySnapshot> ParseCsv(EntityKind kind, string csvContent)
    {
        // Checked before GetSchema, so blank content returns an empty list even for a kind that
        // has no schema.
        if (string.IsNullOrWhiteSpace(csvContent))
        {
            return Array.Empty<ImportEntitySnapshot>();
        }

        var schema = GetSchema(kind);

        using var reader = new StringReader(csvContent);
        using var csv = new CsvReader(reader, CsvConfig);

        if (!csv.Read() || !csv.ReadHeader() || csv.HeaderRecord is null)
        {
            // Reported as row 1 with no column, since the header row itself is what is missing.
            throw new CsvParseException(1, null, "CSV content must include a header row.");
        }

        var headerSet = new HashSet<string>(csv.HeaderRecord, StringComparer.OrdinalIgnoreCase);
        // Names are listed in schema order. Example: a die set header lacking Angle and PartNumber
        // fails with "Missing required columns: Angle, PartNumber". Unknown extra columns are not
        // rejected here.
        var missing = schema.Columns.Where(c => c.Required && !headerSet.Contains(c.Name)).Select(c => c.Name).ToList();
        if (missing.Count > 0)
        {
            throw new CsvParseException(1, null, "Missing required columns: " + string.Join(", ", missing));
        }

        var snapshots = new List<ImportEntitySnapshot>();
        while (csv.Read())
        {
            // Skip rows whose schema fields are all blank.
            if (IsBlankDataRow(csv, schema.Columns))
            {
                continue;
            }

            // A CsvParseException from ParseRow stops the whole parse, so the caller never
            // receives a partial list.
            snapshots.Add(ParseRow(kind, schema, csv, headerSet));
        }

        return snapshots;
    }

    /// <inheritdoc/>
    public string ExportCsv(EntityKind kind, IReadOnlyList<ImportEntitySnapshot> entities)
    {
        // Throws before any writing when the kind has no schema.
        var schema = GetSchema(kind);

        using var writer = new StringWriter();
        using var csv = new CsvWriter(writer, CsvConfig);

        // The header row always lists every schema column, even when no entity carries a value for
        // it.
        foreach (var column in schema.Columns)
        {
            csv.WriteField(column.Name);
        }

        csv.NextRecord();

        // An empty entity list produces a header-only CSV.
        foreach (var entity in entities)
        {
            var rowData = BuildRow(schema, entity);
            foreach (var column in schema.Columns)
            {
                // Columns missing from the built row are written as empty fields, keeping every
                // record the same width as the header.
                csv.WriteField(rowData.TryGetValue(column.Name, out var value) ? value : string.Empty);
            }

            csv.NextRecord();
        }

        return writer.ToString();
    }

    /// <summary>
    /// Only schema columns are inspected, so a row with text only in unknown columns still counts
    /// as blank. Absent columns read as null because MissingFieldFound is null.
    /// </summary>
    private static bool IsBlankDataRow(CsvReader csv, IReadOnlyList<CsvColumnDefinition> columns)
    {
        foreach (var column in columns)
        {
            if (!string.IsNullOrWhiteSpace(csv.GetField(column.Name)))
            {
                return false;
            }
        }

        return true;
    }

    private static ImportEntitySnapshot ParseRow(
        EntityKind kind,
        EntityCsvSchemaDefinition schema,
        CsvReader csv,
        ISet<string> headerSet)
    {
        // 1-based row index for diagnostics (header is row 1).
        var rowIndex = csv.Parser.Row;
        // A missing, blank or unrecognised Operation becomes Upsert. It is stored as the enum
        // name, so export writes a normalised value such as "Delete" even if the source said
        // "delete".
        var operation = ParseOperation(csv.GetField("Operation"));
        // Id and Guid go onto the snapshot's own properties and are not copied into metadata.
        var id = TryParseInt(csv.GetField("Id"));
        var guid = TryParseGuid(csv.GetField("Guid"));

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Operation"] = operation.ToString()
        };

        var naturalKeyComponents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var explicitClears = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var presentColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in schema.Columns)
        {
            // These three were already read above and must not leak into metadata or natural-key
            // handling.
            if (column.Name is "Operation" or "Id" or "Guid")
            {
                continue;
            }

            // Skipping absent columns keeps PresentColumns limited to the header, which separates
            // "column not supplied" from "column supplied but blank".
            if (!headerSet.Contains(column.Name))
            {
                continue;
            }

            presentColumns.Add(column.Name);
            // LastModifiedUtc takes this path too and is kept as the raw string, with no date
            // parsing.
            var raw = csv.GetField(column.Name) ?? string.Empty;

            // The match is exact and case-sensitive after trimming, so "<clear>" is kept as a
            // literal value.
            if (string.Equals(raw, "<CLEAR>", StringComparison.Ordinal))
            {
                if (!column.SupportsExplicitClear)
                {
                    // This covers every required column and every other column not flagged
                    // SupportsExplicitClear, such as Name or PartNumber.
                    throw new CsvParseException(rowIndex, column.Name,
                        "Column does not support the <CLEAR> sentinel; only descriptive string fields can be explicitly cleared.");
                }

                // A clear is recorded twice: as an empty metadata value and in ExplicitClears. The
                // clear never contributes to the natural key.
                metadata[column.Name] = string.Empty;
                explicitClears.Add(column.Name);
                continue;
            }

            // A blank cell means "no value given" and adds nothing to metadata, unlike <CLEAR>.
            // The column still counts as present.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            metadata[column.Name] = raw;

            // Only non-blank values become key components, so an empty key field shows up as
            // nothing after its "=" in the key string.
            if (IsNaturalKeyComponent(kind, column.Name))
            {
                naturalKeyComponents[column.Name] = raw;
            }
        }

        var naturalKeyString = BuildNaturalKeyString(kind, naturalKeyComponents);

        return new ImportEntitySnapshot
        {
            Kind = kind,
            Id = id,
            Guid = guid,
            DisplayName = GetDisplayName(kind, metadata),
            Metadata = metadata,
            ExplicitClears = explicitClears,
            PresentColumns = presentColumns,
            NaturalKey = new NaturalKeyFingerprint
            {
                Kind = kind,
                Key = naturalKeyString,
                Components = naturalKeyComponents
            }
        };
    }

    /// <summary>
    /// Operation falls back to Upsert when metadata lacks it, Id is written with invariant digits,
    /// and Guid uses the default hyphenated format. LastModifiedUtc is seeded here and then set to
    /// the same metadata value by the loop when present. An explicit clear is exported as an empty
    /// field, not as "&lt;CLEAR&gt;".
    /// </summary>
    private static Dictionary<string, string> BuildRow(EntityCsvSchemaDefinition schema, ImportEntitySnapshot entity)
    {
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Operation"] = entity.Metadata.TryGetValue("Operation", out var op)
                ? op
                : ImportOperation.Upsert.ToString(),
            ["Id"] = entity.Id?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["Guid"] = entity.Guid?.ToString() ?? string.Empty,
            ["LastModifiedUtc"] = entity.Metadata.TryGetValue("LastModifiedUtc", out var lastModifiedUtc) ? lastModifiedUtc : string.Empty
        };

        foreach (var column in schema.Columns)
        {
            // These three were filled from dedicated sources above and must not be overwritten
            // from metadata.
            if (column.Name is "Operation" or "Id" or "Guid")
            {
                continue;
            }

            if (entity.Metadata.TryGetValue(column.Name, out var value))
            {
                row[column.Name] = value;
            }
        }

        return row;
    }

    private static ImportOperation ParseOperation(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ImportOperation.Upsert;
        }

        // Unrecognised text falls back to Upsert rather than raising a parse error, matching the
        // blank case above.
        return Enum.TryParse<ImportOperation>(raw, ignoreCase: true, out var parsed)
            ? parsed
            : ImportOperation.Upsert;
    }

    private static int? TryParseInt(string? raw)
    {
        // Only positive integers count as ids. Examples: "42" gives 42, while "0", "-5" and "abc"
        // all give null.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;
    }

    private static Guid? TryParseGuid(string? raw)
    {
        // Guid.Empty is treated the same as a missing or malformed GUID.
        return Guid.TryParse(raw, out var value) && value != Guid.Empty
            ? value
            : null;
    }

    /// <summary>
    /// This list must stay in step with the fields read by BuildNaturalKeyString, or key components
    /// and key string will disagree.
    /// </summary>
    private static bool IsNaturalKeyComponent(EntityKind kind, string columnName)
    {
        return kind switch
        {
            EntityKind.Material => columnName is "CategoryPath" or "Name",
            EntityKind.MaterialProfile => columnName is "CategoryPath" or "EncodedProfile",
            EntityKind.DieSet => columnName is "EncodedProfile" or "LengthUnitAbbreviation" or "CenterlineRadius" or "Angle" or "PartNumber",
            _ => false
        };
    }

    /// <summary>
    /// Example: CategoryPath "Material/Steel/Mild Steel" with Name "A513 Type 5" gives
    /// "CATEGORY=MATERIAL/STEEL/MILD STEEL|NAME=A513 TYPE 5". Values are compared as text, so die
    /// set radii "4.500" and "4.5" produce different keys.
    /// </summary>
    private static string BuildNaturalKeyString(EntityKind kind, IDictionary<string, string> components)
    {
        return kind switch
        {
            EntityKind.Material =>
                $"CATEGORY={Get(components, "CategoryPath")}|NAME={Get(components, "Name")}",
            EntityKind.MaterialProfile =>
                $"CATEGORY={Get(components, "CategoryPath")}|PROFILE={Get(components, "EncodedProfile")}",
            EntityKind.DieSet =>
                $"PROFILE={Get(components, "EncodedProfile")}|UNIT={Get(components, "LengthUnitAbbreviation")}|CLR={Get(components, "CenterlineRadius")}|ANGLE={Get(components, "Angle")}|PART={Get(components, "PartNumber")}",
            _ => string.Empty
        };
    }

    private static string Get(IDictionary<string, string> values, string key)
    {
        // Normalising with Trim and ToUpperInvariant makes keys insensitive to case and
        // surrounding spaces.
        return values.TryGetValue(key, out var value)
            ? value.Trim().ToUpperInvariant()
            : string.Empty;
    }

    private static string? GetDisplayName(EntityKind kind, IDictionary<string, string> metadata)
    {
        // MaterialProfile prefers Description over EncodedProfile, and DieSet prefers PartNumber
        // over Description. A key missing from metadata yields null, which lets the ?? fall
        // through to the next field.
        return kind switch
        {
            EntityKind.Material => TryGetString(metadata, "Name"),
            EntityKind.MaterialProfile => TryGetString(metadata, "Description") ?? TryGetString(metadata, "EncodedProfile"),
            EntityKind.DieSet => TryGetString(metadata, "PartNumber") ?? TryGetString(metadata, "Description"),
            _ => null
        };
    }

    private static string? TryGetString(IDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// The output is the header plus exactly one sample row in schema order. An empty sample, such
    /// as Guid, is written as an empty field.
    /// </summary>
    private static string BuildTemplateCsv(EntityCsvSchemaDefinition schema)
    {
        using var writer = new StringWriter();
        using var csv = new CsvWriter(writer, CsvConfig);

        foreach (var column in schema.Columns)
        {
            csv.WriteField(column.Name);
        }

        csv.NextRecord();

        foreach (var column in schema.Columns)
        {
            csv.WriteField(column.SampleValue);
        }

        csv.NextRecord();

        return writer.ToString();
    }

    /// <summary>
    /// Columns appear in schema order, each marked Required or Optional from the schema flag. The
    /// Notes section is the same fixed text for every kind.
    /// </summary>
    private static string BuildTemplateReadme(EntityCsvSchemaDefinition schema)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"# {schema.Kind} CSV Template");
        builder.AppendLine();
        builder.AppendLine("This file was generated from importer schema metadata.");
        builder.AppendLine();
        builder.AppendLine("## Columns");
        builder.AppendLine();

        foreach (var column in schema.Columns)
        {
            var requirement = column.Required ? "Required" : "Optional";
            builder.AppendLine($"- **{column.Name}** ({requirement}) - {column.Description}");
        }

        builder.AppendLine();
        builder.AppendLine("## Notes");
        builder.AppendLine();
        builder.AppendLine("- Operation values: Upsert, Delete");
        builder.AppendLine("- LastModifiedUtc is optional; if supplied, importers may use it as the entity LastModified value.");
        builder.AppendLine("- Leave LastModifiedUtc blank when no trusted source timestamp is available.");
        builder.AppendLine("- Natural-key fields are authoritative during matching.");
        builder.AppendLine("- Unknown columns are ignored with warning.");

        return builder.ToString();
    }
}
