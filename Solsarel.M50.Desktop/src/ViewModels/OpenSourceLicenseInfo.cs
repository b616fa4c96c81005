/*
 * Shows package licence metadata as read-only UI entries. OpenSourceLicenseInfo holds seven plain
 * strings. OpenSourceLicenseInfoVm wraps each one in a centered, read-only TitledTextBoxEntryVm
 * with a fixed display title. Values are copied once in the constructor, so later assignments to
 * the info object's properties do not reach the entries.
 */
using Solsarel.Gui.Avalonia.Controls;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// Properties have no initializers, so any that are never set stay null and appear as the entry
/// value unchanged.
/// </summary>
public class OpenSourceLicenseInfo
{
    public string PackageId { get; set; }
    public string PackageVersion { get; set; }
    public string PackageProjectUrl { get; set; }
    public string Copyright { get; set; }
    public string Authors { get; set; }
    public string License { get; set; }
    public string LicenseUrl { get; set; }
}

public class OpenSourceLicenseInfoVm
{
    public TitledTextBoxEntryVm PackageIdVm { get; }
    public TitledTextBoxEntryVm PackageVersionVm { get; }
    public TitledTextBoxEntryVm PackageProjectUrlVm { get; }
    public TitledTextBoxEntryVm CopyrightVm { get; set; }
    public TitledTextBoxEntryVm AuthorsVm { get; set; }
    public TitledTextBoxEntryVm LicenseVm { get; set; }
    public TitledTextBoxEntryVm LicenseUrlVm { get; }

    /// <summary>
    /// licenseInfo is dereferenced at once, so passing null throws before any entry is built.
    /// </summary>
    public OpenSourceLicenseInfoVm(OpenSourceLicenseInfo licenseInfo)
    {
        PackageIdVm = new TitledTextBoxEntryVm
        {
            Title = "Package",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.PackageId,
        };
        
        PackageVersionVm = new TitledTextBoxEntryVm
        {
            Title = "Version",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.PackageVersion,
        };
        
        PackageProjectUrlVm = new TitledTextBoxEntryVm
        {
            Title = "Project Url",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.PackageProjectUrl,
        };
        
        CopyrightVm = new TitledTextBoxEntryVm
        {
            Title = "Copyright",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.Copyright,
        };
        
        AuthorsVm = new TitledTextBoxEntryVm
        {
            Title = "Authors",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.Authors,
        };
        
        LicenseVm = new TitledTextBoxEntryVm
        {
            Title = "License",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.License,
        };
        
        LicenseUrlVm = new TitledTextBoxEntryVm
        {
            Title = "License Url",
            CenterContent = true,
            IsReadOnly = true,
            Value = licenseInfo.LicenseUrl,
        };
    }
}
