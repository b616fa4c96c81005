/*
 * Supplies a fixed compliance label for the view. The product name and test report number sit in
 * two read-only, centred entry fields, and the compliance statement is a constant text.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Industrial.Bus;

namespace Solsarel.M50.Desktop.ViewModels;

public class FccComplianceLabelVm : ViewModelBase
{
    public TitledTextBoxEntryVm ProductTitleVm { get; set; }
    public TitledTextBoxEntryVm TestReportVm { get; set; }
    /// <summary>
    /// The text is rebuilt on each read, and each pair of Environment.NewLine calls puts a blank
    /// line between paragraphs using the platform's line ending.
    /// </summary>
    public string ComplianceStatement => "Contains FCC ID: 2ABCB-RPIRM0 §2.1074 Identification." +
        Environment.NewLine + Environment.NewLine + "This device complies with part 15 of the FCC Rules. Operation is subject to the following two conditions:" +
        Environment.NewLine + Environment.NewLine + "(1) This device may not cause harmful interference, and" +
        Environment.NewLine + Environment.NewLine + "(2) This device must accept any interference received, including interference that may cause undesired operation.";
    public FccComplianceLabelVm() : base()
    {
       // Both entries are created read-only with fixed values, so the label shows the same product
       // and report number every time.
       ProductTitleVm = new TitledTextBoxEntryVm() { Title = "Product / Model:",  Value = "M54 Tube Bender", IsReadOnly = true, IsPassword = false, CenterContent = true}; 
       TestReportVm = new TitledTextBoxEntryVm() { Title = "Test Report No.:", Value = "F2X35785-01E", IsReadOnly = true, IsPassword = false, CenterContent = true };       
    }

}
