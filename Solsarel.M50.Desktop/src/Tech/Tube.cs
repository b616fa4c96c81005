/*
 * Holds one tube definition: its name, description, unit, bends and control points. It also holds
 * Id, Guid and fingerprint references to a material, a material profile and a default die set.
 * GetDeepCopy builds a separate copy for editing. ValueEquals compares two tubes by content,
 * matching bends and control points by number and index rather than by list position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Solsarel.M50.Desktop.Tech;

public class Tube
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Not written to or read from JSON, so a deserialized tube has no file until one is assigned.
    /// </summary>
    [JsonIgnore]
    public FileInfo? FileInfo { get; set; }
    public int SchemaVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
    public string Description { get; set; } = string.Empty;
    public string UnitAbbreviation { get; set; } = string.Empty;
    public List<TubeBend> Bends { get; set; } = new();

    public int MaterialId { get; set; }
    public Guid MaterialGuid { get; set; }
    public MaterialFingerprint? MaterialFingerprint { get; set; }
    public int MaterialProfileId { get; set; }
    public Guid MaterialProfileGuid { get; set; }
    public MaterialProfileFingerprint? MaterialProfileFingerprint { get; set; }
    public int DefaultDieSetId { get; set; }
    public Guid DefaultDieSetGuid { get; set; }
    public DieSetFingerprint? DefaultDieSetFingerprint { get; set; }
    
    public List<TubeControlPoint> ControlPoints { get; set; } = new();
    
    public Tube GetDeepCopy()
    {
        // The copy gets its own FileInfo built from the same full path, and each fingerprint goes
        // through its Copy method, with null staying null.
        var newTube = new Tube
        {
            SchemaVersion = this.SchemaVersion,
            Name = this.Name,
            LastModified = this.LastModified,
            Description = this.Description,
            MaterialId = this.MaterialId,
            MaterialGuid = this.MaterialGuid,
            MaterialFingerprint = this.MaterialFingerprint?.Copy(),
            MaterialProfileId = this.MaterialProfileId,
            MaterialProfileGuid = this.MaterialProfileGuid,
            MaterialProfileFingerprint = this.MaterialProfileFingerprint?.Copy(),
            DefaultDieSetId = this.DefaultDieSetId,
            DefaultDieSetGuid = this.DefaultDieSetGuid,
            DefaultDieSetFingerprint = this.DefaultDieSetFingerprint?.Copy(),
            UnitAbbreviation = this.UnitAbbreviation,
            FileInfo = this.FileInfo != null ? new FileInfo(this.FileInfo.FullName) : null,
        };
        foreach (var bend in Bends)
        {
            newTube.Bends.Add(bend.GetDeepCopy());
        }

        // Each control point is added to the new list as it is, while bends go through their own
        // GetDeepCopy.
        foreach (var cp in ControlPoints)
        {
            newTube.ControlPoints.Add(cp);
        }
        return newTube;
    }

    /// <summary>
    /// Name is compared ignoring case, while Description and UnitAbbreviation must match exactly.
    /// SchemaVersion, LastModified, FileInfo and the three fingerprints take no part in the
    /// comparison.
    /// </summary>
    public bool ValueEquals(Tube other)
    {
        if (!Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) ||
            !Description.Equals(other.Description, StringComparison.Ordinal) ||
            !UnitAbbreviation.Equals(other.UnitAbbreviation, StringComparison.Ordinal) ||
            MaterialId != other.MaterialId ||
            MaterialGuid != other.MaterialGuid ||
            MaterialProfileId != other.MaterialProfileId ||
            MaterialProfileGuid != other.MaterialProfileGuid ||
            DefaultDieSetId != other.DefaultDieSetId ||
            DefaultDieSetGuid != other.DefaultDieSetGuid)
        {
            return false;
        }

        if (Bends.Count != other.Bends.Count)
        {
            return false;
        }
        // Bends are paired by BendNumber, not list position, so bends numbered 1 then 2 equal
        // bends numbered 2 then 1 when each pair's values match. A number missing from the other
        // tube makes the result false.
        foreach (var bend in Bends)
        {
            var otherBend = other.Bends.FirstOrDefault(x => x.BendNumber == bend.BendNumber);
            if (otherBend == null)
            {
                return false;
            }
            if (!bend.ValueEquals(otherBend))
            {
                return false;
            }
        }

        if (ControlPoints.Count != other.ControlPoints.Count)
        {
            return false;
        }
        // Control points are paired the same way by Index and then compared with Equals.
        foreach (var controlPoint in ControlPoints)
        {
            var otherControlPoint = other.ControlPoints.FirstOrDefault(x => x.Index == controlPoint.Index);
            if (otherControlPoint == null)
            {
                return false;
            }
            if (!controlPoint.Equals(otherControlPoint))
            {
                return false;
            }
        }
        
        return true;
    }
}
