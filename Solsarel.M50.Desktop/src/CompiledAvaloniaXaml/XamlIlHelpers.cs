/*
 * Supplies cached property descriptors that let bindings read, and where allowed write, properties
 * on the dialog view models through typed delegates rather than by looking names up at run time.
 * Each public Build method checks its own private static field. On the first call it creates a
 * ClrPropertyInfo holding the property name, a getter that casts the source object to one specific
 * view model type, an optional setter, and the declared property type, then stores it so later
 * calls return the same instance. A null setter makes the property read-only to bindings. A single
 * private getter at the end returns a raw value instead of a descriptor.
 */
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Automation;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Wizards.AddTestMaterialWizard;
using Solsarel.M50.Desktop.ViewModels.Wizards;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Avalonia.Views.Wizards.AddSampleWizard.AddTestSampleWizardSteps;
using ScottPlot;
using Avalonia.Threading;
using ScottPlot.Avalonia;
using System.Diagnostics.CodeAnalysis;
#nullable disable
namespace CompiledAvaloniaXaml
{
    internal static partial class XamlIlHelpers
    {
        /// <summary>
        /// Returns the descriptor for ApplicationUpdateDialogVm.NotNowCommand, building it on first
        /// use. The getter casts its argument, so reading through this descriptor with any other
        /// object type throws InvalidCastException, and with a null source throws
        /// NullReferenceException.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_NotNowCommand0()
        {
            // The null check makes the field a lazy cache. The first call falls through and builds
            // the descriptor; every later call finds the stored reference and returns it, so
            // bindings share one descriptor per property.
            if (s_Avalonia_Build_NotNowCommand0 != null)
                return s_Avalonia_Build_NotNowCommand0;
            // The constructor arguments are, in order: the name reported to bindings, the getter,
            // the setter (null here, so no binding can write NotNowCommand), and IRelayCommand as
            // the declared value type.
            s_Avalonia_Build_NotNowCommand0 = new ClrPropertyInfo(
                "NotNowCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).NotNowCommand,
                null,
                typeof(IRelayCommand));
            // Returns the field after assignment, so this first call hands back the same cached
            // object that later calls will get.
            return s_Avalonia_Build_NotNowCommand0;
        }

        /// <summary>
        /// Read-only descriptor for InstallCommand on the update dialog view model. It is declared
        /// as IAsyncRelayCommand, which in CommunityToolkit.Mvvm also implements IRelayCommand and
        /// ICommand, so a button's Command can bind to it directly.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_InstallCommand1()
        {
            if (s_Avalonia_Build_InstallCommand1 != null)
                return s_Avalonia_Build_InstallCommand1;
            s_Avalonia_Build_InstallCommand1 = new ClrPropertyInfo(
                "InstallCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).InstallCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_InstallCommand1;
        }
        
        /// <summary>
        /// Builds a writable descriptor for ShowFailureButtons on ApplicationUpdateDialogVm, with
        /// both getter and setter and bool as the declared type.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ShowFailureButtons2()
        {
            if (s_Avalonia_Build_ShowFailureButtons2 != null)
                return s_Avalonia_Build_ShowFailureButtons2;
            // The setter unboxes with (bool)value. Writing boxed false stores false. Writing null
            // throws NullReferenceException, and writing a boxed int such as 1 throws
            // InvalidCastException, because unboxing needs the exact type.
            s_Avalonia_Build_ShowFailureButtons2 = new ClrPropertyInfo(
                "ShowFailureButtons",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).ShowFailureButtons,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).ShowFailureButtons = (bool)value,
                typeof(bool));
            return s_Avalonia_Build_ShowFailureButtons2;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for RetryCommand. It casts to the same
        /// ApplicationUpdateDialogVm type as the failure flag above, so one source object serves
        /// both.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_RetryCommand3()
        {
            if (s_Avalonia_Build_RetryCommand3 != null)
                return s_Avalonia_Build_RetryCommand3;
            s_Avalonia_Build_RetryCommand3 = new ClrPropertyInfo(
                "RetryCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).RetryCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_RetryCommand3;
        }
        
        /// <summary>
        /// Descriptor for CloseCommand on ApplicationUpdateDialogVm. A later descriptor has the
        /// same name for BackupManagementVm. The two cannot be swapped: each getter casts to its
        /// own type and throws InvalidCastException on the other.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CloseCommand4()
        {
            if (s_Avalonia_Build_CloseCommand4 != null)
                return s_Avalonia_Build_CloseCommand4;
            s_Avalonia_Build_CloseCommand4 = new ClrPropertyInfo(
                "CloseCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).CloseCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CloseCommand4;
        }
        
        /// <summary>
        /// Writable bool descriptor shaped like the ShowFailureButtons one. The getter reads
        /// ShowSuccessButtons and the setter unboxes into it, so a binding that pushes a value
        /// changes the view model's state directly.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ShowSuccessButtons5()
        {
            if (s_Avalonia_Build_ShowSuccessButtons5 != null)
                return s_Avalonia_Build_ShowSuccessButtons5;
            s_Avalonia_Build_ShowSuccessButtons5 = new ClrPropertyInfo(
                "ShowSuccessButtons",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).ShowSuccessButtons,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).ShowSuccessButtons = (bool)value,
                typeof(bool));
            return s_Avalonia_Build_ShowSuccessButtons5;
        }
        
        /// <summary>
        /// Read-only IRelayCommand descriptor for RestartCommand, the last
        /// ApplicationUpdateDialogVm property here. The descriptors after it cast to
        /// BackupManagementVm or BackupRowVm instead.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_RestartCommand6()
        {
            if (s_Avalonia_Build_RestartCommand6 != null)
                return s_Avalonia_Build_RestartCommand6;
            s_Avalonia_Build_RestartCommand6 = new ClrPropertyInfo(
                "RestartCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ApplicationUpdateDialogVm)obj).RestartCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_RestartCommand6;
        }

        /// <summary>
        /// Writable bool descriptor for BackupManagementVm.IsEmpty. Like the other bool setters, it
        /// rejects null and any boxed type other than bool.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_IsEmpty7()
        {
            if (s_Avalonia_Build_IsEmpty7 != null)
                return s_Avalonia_Build_IsEmpty7;
            s_Avalonia_Build_IsEmpty7 = new ClrPropertyInfo(
                "IsEmpty",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).IsEmpty,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).IsEmpty = (bool)value,
                typeof(bool));
            return s_Avalonia_Build_IsEmpty7;
        }
        
        /// <summary>
        /// Read-only descriptor for Rows, declared as ObservableCollection&lt;BackupRowVm&gt;. With
        /// no setter a binding cannot replace the collection. Additions and removals reach the view
        /// through the collection's own CollectionChanged event, and each element is read through
        /// the BackupRowVm descriptors below.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_Rows8()
        {
            if (s_Avalonia_Build_Rows8 != null)
                return s_Avalonia_Build_Rows8;
            s_Avalonia_Build_Rows8 = new ClrPropertyInfo(
                "Rows",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).Rows,
                null,
                typeof(ObservableCollection<BackupRowVm>));
            return s_Avalonia_Build_Rows8;
        }

        /// <summary>
        /// Writable bool descriptor on BackupRowVm, so it is used against each element of Rows, not
        /// against BackupManagementVm. For example, reading a row whose IsSelected is true yields
        /// boxed true, and writing boxed false clears it on that row only.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_IsSelected9()
        {
            if (s_Avalonia_Build_IsSelected9 != null)
                return s_Avalonia_Build_IsSelected9;
            s_Avalonia_Build_IsSelected9 = new ClrPropertyInfo(
                "IsSelected",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).IsSelected,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).IsSelected = (bool)value,
                typeof(bool));
            return s_Avalonia_Build_IsSelected9;
        }

        /// <summary>
        /// Read-only string descriptor for BackupRowVm.FileName. The getter checks only the cast of
        /// the row, not the value, so a null FileName reaches the binding as null.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_FileName10()
        {
            if (s_Avalonia_Build_FileName10 != null)
                return s_Avalonia_Build_FileName10;
            s_Avalonia_Build_FileName10 = new ClrPropertyInfo(
                "FileName",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).FileName,
                null,
                typeof(string));
            return s_Avalonia_Build_FileName10;
        }

        /// <summary>
        /// Read-only string descriptor for the row's TypeLabel. The string descriptors from
        /// FileName through SourceLabel share this shape and differ only in name and getter.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_TypeLabel11()
        {
            if (s_Avalonia_Build_TypeLabel11 != null)
                return s_Avalonia_Build_TypeLabel11;
            s_Avalonia_Build_TypeLabel11 = new ClrPropertyInfo(
                "TypeLabel",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).TypeLabel,
                null,
                typeof(string));
            return s_Avalonia_Build_TypeLabel11;
        }

        /// <summary>
        /// Read-only string descriptor for CreatedDisplay on BackupRowVm. The declared type is
        /// string, and no conversion happens here, so the binding receives the row's text
        /// unchanged.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CreatedDisplay12()
        {
            if (s_Avalonia_Build_CreatedDisplay12 != null)
                return s_Avalonia_Build_CreatedDisplay12;
            s_Avalonia_Build_CreatedDisplay12 = new ClrPropertyInfo(
                "CreatedDisplay",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).CreatedDisplay,
                null,
                typeof(string));
            return s_Avalonia_Build_CreatedDisplay12;
        }

        /// <summary>
        /// Read-only string descriptor for BackupRowVm.AppVersion. If the source is the
        /// BackupManagementVm instead of a row, the getter throws InvalidCastException.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_AppVersion13()
        {
            if (s_Avalonia_Build_AppVersion13 != null)
                return s_Avalonia_Build_AppVersion13;
            s_Avalonia_Build_AppVersion13 = new ClrPropertyInfo(
                "AppVersion",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).AppVersion,
                null,
                typeof(string));
            return s_Avalonia_Build_AppVersion13;
        }
        
        /// <summary>
        /// Read-only string descriptor for SourceLabel, the last BackupRowVm property here. The
        /// command descriptors after it cast back to BackupManagementVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_SourceLabel14()
        {
            if (s_Avalonia_Build_SourceLabel14 != null)
                return s_Avalonia_Build_SourceLabel14;
            s_Avalonia_Build_SourceLabel14 = new ClrPropertyInfo(
                "SourceLabel",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupRowVm)obj).SourceLabel,
                null,
                typeof(string));
            return s_Avalonia_Build_SourceLabel14;
        }

        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for BackupManagementVm.RefreshCommand. The
        /// getter returns the command object itself, so execution and can-execute state stay with
        /// that command, not with this descriptor.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_RefreshCommand15()
        {
            if (s_Avalonia_Build_RefreshCommand15 != null)
                return s_Avalonia_Build_RefreshCommand15;
            s_Avalonia_Build_RefreshCommand15 = new ClrPropertyInfo(
                "RefreshCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).RefreshCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_RefreshCommand15;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for BackupNowCommand. It casts to
        /// BackupManagementVm, so it must be read against the manager, not against a BackupRowVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_BackupNowCommand16()
        {
            if (s_Avalonia_Build_BackupNowCommand16 != null)
                return s_Avalonia_Build_BackupNowCommand16;
            s_Avalonia_Build_BackupNowCommand16 = new ClrPropertyInfo(
                "BackupNowCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).BackupNowCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_BackupNowCommand16;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for RestoreCommand on BackupManagementVm. Like
        /// its neighbours it exposes the command without a setter, so a binding cannot replace it.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_RestoreCommand17()
        {
            if (s_Avalonia_Build_RestoreCommand17 != null)
                return s_Avalonia_Build_RestoreCommand17;
            s_Avalonia_Build_RestoreCommand17 = new ClrPropertyInfo(
                "RestoreCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).RestoreCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_RestoreCommand17;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for CopyToUsbCommand on BackupManagementVm,
        /// built and cached the same way as the other command descriptors.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CopyToUsbCommand18()
        {
            if (s_Avalonia_Build_CopyToUsbCommand18 != null)
                return s_Avalonia_Build_CopyToUsbCommand18;
            s_Avalonia_Build_CopyToUsbCommand18 = new ClrPropertyInfo(
                "CopyToUsbCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).CopyToUsbCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_CopyToUsbCommand18;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for BackupManagementVm.DeleteCommand. It is a
        /// separate descriptor from DeleteCategoryCommand further down, which reads
        /// CategorySelectionDialogVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_DeleteCommand19()
        {
            if (s_Avalonia_Build_DeleteCommand19 != null)
                return s_Avalonia_Build_DeleteCommand19;
            s_Avalonia_Build_DeleteCommand19 = new ClrPropertyInfo(
                "DeleteCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).DeleteCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_DeleteCommand19;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for EjectDriveCommand, the last async command of
        /// the backup management group.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_EjectDriveCommand20()
        {
            if (s_Avalonia_Build_EjectDriveCommand20 != null)
                return s_Avalonia_Build_EjectDriveCommand20;
            s_Avalonia_Build_EjectDriveCommand20 = new ClrPropertyInfo(
                "EjectDriveCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).EjectDriveCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_EjectDriveCommand20;
        }
        
        /// <summary>
        /// CloseCommand for BackupManagementVm, declared as IRelayCommand unlike the async commands
        /// around it. It has its own cache field, separate from the update dialog's CloseCommand
        /// descriptor.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CloseCommand21()
        {
            if (s_Avalonia_Build_CloseCommand21 != null)
                return s_Avalonia_Build_CloseCommand21;
            s_Avalonia_Build_CloseCommand21 = new ClrPropertyInfo(
                "CloseCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.BackupManagementVm)obj).CloseCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CloseCommand21;
        }
        
        /// <summary>
        /// Writable descriptor whose value is a nested CategorySelectionVm on CategoryEditDialogVm.
        /// The setter uses a reference cast, so null is stored as null, while an object of another
        /// type throws InvalidCastException.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ParentCategorySelectionVm22()
        {
            if (s_Avalonia_Build_ParentCategorySelectionVm22 != null)
                return s_Avalonia_Build_ParentCategorySelectionVm22;
            s_Avalonia_Build_ParentCategorySelectionVm22 = new ClrPropertyInfo(
                "ParentCategorySelectionVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).ParentCategorySelectionVm,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).ParentCategorySelectionVm = (global::Solsarel.M50.Desktop.ViewModels.CategorySelectionVm)value,
                typeof(global::Solsarel.M50.Desktop.ViewModels.CategorySelectionVm));
            return s_Avalonia_Build_ParentCategorySelectionVm22;
        }
        
        /// <summary>
        /// Read-only descriptor for NameVm, a nested TitledTextBoxEntryVm. Bindings read the nested
        /// object and reach its members through further paths; without a setter they cannot swap
        /// the instance.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_NameVm23()
        {
            if (s_Avalonia_Build_NameVm23 != null)
                return s_Avalonia_Build_NameVm23;
            s_Avalonia_Build_NameVm23 = new ClrPropertyInfo(
                "NameVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).NameVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_NameVm23;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for PathVm on CategoryEditDialogVm. It has the
        /// same shape as NameVm, but its getter reads a different property of the same dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_PathVm24()
        {
            if (s_Avalonia_Build_PathVm24 != null)
                return s_Avalonia_Build_PathVm24;
            s_Avalonia_Build_PathVm24 = new ClrPropertyInfo(
                "PathVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).PathVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_PathVm24;
        }
        
        /// <summary>
        /// OkaySelectedCommand for CategoryEditDialogVm. This class builds four descriptors with
        /// this name, for four dialog types, each with its own field and its own cast.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_OkaySelectedCommand25()
        {
            if (s_Avalonia_Build_OkaySelectedCommand25 != null)
                return s_Avalonia_Build_OkaySelectedCommand25;
            s_Avalonia_Build_OkaySelectedCommand25 = new ClrPropertyInfo(
                "OkaySelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).OkaySelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_OkaySelectedCommand25;
        }
        
        /// <summary>
        /// Read-only IRelayCommand descriptor for CancelSelectedCommand on CategoryEditDialogVm. It
        /// is the counterpart of the OkaySelectedCommand descriptor just above and is cached
        /// separately from the other dialogs' Cancel descriptors.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CancelSelectedCommand26()
        {
            if (s_Avalonia_Build_CancelSelectedCommand26 != null)
                return s_Avalonia_Build_CancelSelectedCommand26;
            s_Avalonia_Build_CancelSelectedCommand26 = new ClrPropertyInfo(
                "CancelSelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategoryEditDialogVm)obj).CancelSelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CancelSelectedCommand26;
        }

        /// <summary>
        /// Read-only CategorySelectionVm descriptor on CategorySelectionDialogVm. It returns the
        /// same view model type that ParentCategorySelectionVm holds on the edit dialog, but this
        /// one has no setter.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CategorySelectionVm27()
        {
            if (s_Avalonia_Build_CategorySelectionVm27 != null)
                return s_Avalonia_Build_CategorySelectionVm27;
            s_Avalonia_Build_CategorySelectionVm27 = new ClrPropertyInfo(
                "CategorySelectionVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).CategorySelectionVm,
                null,
                typeof(CategorySelectionVm));
            return s_Avalonia_Build_CategorySelectionVm27;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for NewCategoryCommand. Its getter casts to
        /// CategorySelectionDialogVm, not to the edit dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_NewCategoryCommand28()
        {
            if (s_Avalonia_Build_NewCategoryCommand28 != null)
                return s_Avalonia_Build_NewCategoryCommand28;
            s_Avalonia_Build_NewCategoryCommand28 = new ClrPropertyInfo(
                "NewCategoryCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).NewCategoryCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_NewCategoryCommand28;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for EditCategoryCommand on
        /// CategorySelectionDialogVm, cached in its own field like every Build method here.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_EditCategoryCommand29()
        {
            if (s_Avalonia_Build_EditCategoryCommand29 != null)
                return s_Avalonia_Build_EditCategoryCommand29;
            s_Avalonia_Build_EditCategoryCommand29 = new ClrPropertyInfo(
                "EditCategoryCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).EditCategoryCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_EditCategoryCommand29;
        }
        
        /// <summary>
        /// Read-only IAsyncRelayCommand descriptor for DeleteCategoryCommand. It differs from the
        /// backup DeleteCommand both in name and in the type its getter casts to.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_DeleteCategoryCommand30()
        {
            if (s_Avalonia_Build_DeleteCategoryCommand30 != null)
                return s_Avalonia_Build_DeleteCategoryCommand30;
            s_Avalonia_Build_DeleteCategoryCommand30 = new ClrPropertyInfo(
                "DeleteCategoryCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).DeleteCategoryCommand,
                null,
                typeof(IAsyncRelayCommand));
            return s_Avalonia_Build_DeleteCategoryCommand30;
        }
        
        /// <summary>
        /// OkaySelectedCommand for CategorySelectionDialogVm. It reports the same name as the
        /// descriptor built for CategoryEditDialogVm, but the getter only accepts the selection
        /// dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_OkaySelectedCommand31()
        {
            if (s_Avalonia_Build_OkaySelectedCommand31 != null)
                return s_Avalonia_Build_OkaySelectedCommand31;
            s_Avalonia_Build_OkaySelectedCommand31 = new ClrPropertyInfo(
                "OkaySelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).OkaySelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_OkaySelectedCommand31;
        }
        
        /// <summary>
        /// CancelSelectedCommand for CategorySelectionDialogVm, declared as IRelayCommand, closing
        /// the category selection group.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CancelSelectedCommand32()
        {
            if (s_Avalonia_Build_CancelSelectedCommand32 != null)
                return s_Avalonia_Build_CancelSelectedCommand32;
            s_Avalonia_Build_CancelSelectedCommand32 = new ClrPropertyInfo(
                "CancelSelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.CategorySelectionDialogVm)obj).CancelSelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CancelSelectedCommand32;
        }

        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for FullDescriptionVm. It starts the
        /// DieSetEditDialogVm group, whose text entries all use this shape.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_FullDescriptionVm33()
        {
            if (s_Avalonia_Build_FullDescriptionVm33 != null)
                return s_Avalonia_Build_FullDescriptionVm33;
            s_Avalonia_Build_FullDescriptionVm33 = new ClrPropertyInfo(
                "FullDescriptionVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).FullDescriptionVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_FullDescriptionVm33;
        }
        
        /// <summary>
        /// Writable bool descriptor for IsFavorite on DieSetEditDialogVm. It is the only writable
        /// bool in the die set group, and its setter unboxes exactly like the others, so null or
        /// non-bool input throws.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_IsFavorite34()
        {
            if (s_Avalonia_Build_IsFavorite34 != null)
                return s_Avalonia_Build_IsFavorite34;
            s_Avalonia_Build_IsFavorite34 = new ClrPropertyInfo(
                "IsFavorite",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).IsFavorite,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).IsFavorite = (bool)value,
                typeof(bool));
            return s_Avalonia_Build_IsFavorite34;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for PartNumberVm on DieSetEditDialogVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_PartNumberVm35()
        {
            if (s_Avalonia_Build_PartNumberVm35 != null)
                return s_Avalonia_Build_PartNumberVm35;
            s_Avalonia_Build_PartNumberVm35 = new ClrPropertyInfo(
                "PartNumberVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).PartNumberVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_PartNumberVm35;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for NominalSizeVm. The nested entry object is
        /// returned as is, and any value formatting belongs to that object, not to this descriptor.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_NominalSizeVm36()
        {
            if (s_Avalonia_Build_NominalSizeVm36 != null)
                return s_Avalonia_Build_NominalSizeVm36;
            s_Avalonia_Build_NominalSizeVm36 = new ClrPropertyInfo(
                "NominalSizeVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).NominalSizeVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_NominalSizeVm36;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for ClrVm on DieSetEditDialogVm. The name
        /// string passed to the constructor matches the property the getter reads.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ClrVm37()
        {
            if (s_Avalonia_Build_ClrVm37 != null)
                return s_Avalonia_Build_ClrVm37;
            s_Avalonia_Build_ClrVm37 = new ClrPropertyInfo(
                "ClrVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).ClrVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_ClrVm37;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for AngleVm on DieSetEditDialogVm. It is a
        /// different property from LoadAngleVm, which belongs to the stock parameters dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_AngleVm38()
        {
            if (s_Avalonia_Build_AngleVm38 != null)
                return s_Avalonia_Build_AngleVm38;
            s_Avalonia_Build_AngleVm38 = new ClrPropertyInfo(
                "AngleVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).AngleVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_AngleVm38;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for ScrewPositionVm on DieSetEditDialogVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ScrewPositionVm39()
        {
            if (s_Avalonia_Build_ScrewPositionVm39 != null)
                return s_Avalonia_Build_ScrewPositionVm39;
            s_Avalonia_Build_ScrewPositionVm39 = new ClrPropertyInfo(
                "ScrewPositionVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).ScrewPositionVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_ScrewPositionVm39;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for ScrewNutPositionVm, the last text entry of
        /// the die set edit group.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ScrewNutPositionVm40()
        {
            if (s_Avalonia_Build_ScrewNutPositionVm40 != null)
                return s_Avalonia_Build_ScrewNutPositionVm40;
            s_Avalonia_Build_ScrewNutPositionVm40 = new ClrPropertyInfo(
                "ScrewNutPositionVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).ScrewNutPositionVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_ScrewNutPositionVm40;
        }
        
        /// <summary>
        /// Writable descriptor for a nested ProfileEditVm. As with ParentCategorySelectionVm, the
        /// setter's reference cast passes null through and throws InvalidCastException for any
        /// object that is not a ProfileEditVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ProfileEditVm41()
        {
            if (s_Avalonia_Build_ProfileEditVm41 != null)
                return s_Avalonia_Build_ProfileEditVm41;
            s_Avalonia_Build_ProfileEditVm41 = new ClrPropertyInfo(
                "ProfileEditVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).ProfileEditVm,
                (obj, value) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).ProfileEditVm = (global::Solsarel.M50.Desktop.ViewModels.ProfileEditVm)value,
                typeof(global::Solsarel.M50.Desktop.ViewModels.ProfileEditVm));
            return s_Avalonia_Build_ProfileEditVm41;
        }
        
        /// <summary>
        /// OkaySelectedCommand for DieSetEditDialogVm, the third descriptor with this name. It is
        /// cached in its own field, so the cast inside it never mixes with the category dialogs.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_OkaySelectedCommand42()
        {
            if (s_Avalonia_Build_OkaySelectedCommand42 != null)
                return s_Avalonia_Build_OkaySelectedCommand42;
            s_Avalonia_Build_OkaySelectedCommand42 = new ClrPropertyInfo(
                "OkaySelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).OkaySelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_OkaySelectedCommand42;
        }
        
        /// <summary>
        /// CancelSelectedCommand for DieSetEditDialogVm, declared as IRelayCommand with no setter.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CancelSelectedCommand43()
        {
            if (s_Avalonia_Build_CancelSelectedCommand43 != null)
                return s_Avalonia_Build_CancelSelectedCommand43;
            s_Avalonia_Build_CancelSelectedCommand43 = new ClrPropertyInfo(
                "CancelSelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetEditDialogVm)obj).CancelSelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CancelSelectedCommand43;
        }

        /// <summary>
        /// Read-only descriptor for DieSetSelectionFilterVm on DieSetSelectionDialogVm. Its
        /// declared type is the nested filter view model, so filter state is reached through that
        /// object rather than through fields of the dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_DieSetSelectionFilterVm44()
        {
            if (s_Avalonia_Build_DieSetSelectionFilterVm44 != null)
                return s_Avalonia_Build_DieSetSelectionFilterVm44;
            s_Avalonia_Build_DieSetSelectionFilterVm44 = new ClrPropertyInfo(
                "DieSetSelectionFilterVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetSelectionDialogVm)obj).DieSetSelectionFilterVm,
                null,
                typeof(DieSetSelectionFilterVm));
            return s_Avalonia_Build_DieSetSelectionFilterVm44;
        }
        
        /// <summary>
        /// Read-only IRelayCommand descriptor for ClearAllFiltersCommand. It reads the selection
        /// dialog, not the filter view model returned by the descriptor above.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_ClearAllFiltersCommand45()
        {
            if (s_Avalonia_Build_ClearAllFiltersCommand45 != null)
                return s_Avalonia_Build_ClearAllFiltersCommand45;
            s_Avalonia_Build_ClearAllFiltersCommand45 = new ClrPropertyInfo(
                "ClearAllFiltersCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetSelectionDialogVm)obj).ClearAllFiltersCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_ClearAllFiltersCommand45;
        }
        
        /// <summary>
        /// OkaySelectedCommand for DieSetSelectionDialogVm, the fourth and last descriptor with
        /// this name, each bound to a different cast.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_OkaySelectedCommand46()
        {
            if (s_Avalonia_Build_OkaySelectedCommand46 != null)
                return s_Avalonia_Build_OkaySelectedCommand46;
            s_Avalonia_Build_OkaySelectedCommand46 = new ClrPropertyInfo(
                "OkaySelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetSelectionDialogVm)obj).OkaySelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_OkaySelectedCommand46;
        }
        
        /// <summary>
        /// CancelSelectedCommand for DieSetSelectionDialogVm, declared as IRelayCommand and
        /// read-only, like every command descriptor here.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_CancelSelectedCommand47()
        {
            if (s_Avalonia_Build_CancelSelectedCommand47 != null)
                return s_Avalonia_Build_CancelSelectedCommand47;
            s_Avalonia_Build_CancelSelectedCommand47 = new ClrPropertyInfo(
                "CancelSelectedCommand",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetSelectionDialogVm)obj).CancelSelectedCommand,
                null,
                typeof(IRelayCommand));
            return s_Avalonia_Build_CancelSelectedCommand47;
        }

        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for MaterialSelectionSummaryVm. It starts the
        /// DieSetStockParametersEditDialogVm group, whose descriptors all cast to that dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_MaterialSelectionSummaryVm48()
        {
            if (s_Avalonia_Build_MaterialSelectionSummaryVm48 != null)
                return s_Avalonia_Build_MaterialSelectionSummaryVm48;
            s_Avalonia_Build_MaterialSelectionSummaryVm48 = new ClrPropertyInfo(
                "MaterialSelectionSummaryVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).MaterialSelectionSummaryVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_MaterialSelectionSummaryVm48;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for MaterialProfileSelectionSummaryVm on the
        /// stock parameters dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_MaterialProfileSelectionSummaryVm49()
        {
            if (s_Avalonia_Build_MaterialProfileSelectionSummaryVm49 != null)
                return s_Avalonia_Build_MaterialProfileSelectionSummaryVm49;
            s_Avalonia_Build_MaterialProfileSelectionSummaryVm49 = new ClrPropertyInfo(
                "MaterialProfileSelectionSummaryVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).MaterialProfileSelectionSummaryVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_MaterialProfileSelectionSummaryVm49;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for DieSetSelectionSummaryVm. The declared
        /// type is the entry view model, not DieSetSelectionDialogVm, so bindings read a summary
        /// entry rather than the selection dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_DieSetSelectionSummaryVm50()
        {
            if (s_Avalonia_Build_DieSetSelectionSummaryVm50 != null)
                return s_Avalonia_Build_DieSetSelectionSummaryVm50;
            s_Avalonia_Build_DieSetSelectionSummaryVm50 = new ClrPropertyInfo(
                "DieSetSelectionSummaryVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).DieSetSelectionSummaryVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_DieSetSelectionSummaryVm50;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for KFactorVm on
        /// DieSetStockParametersEditDialogVm.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_KFactorVm51()
        {
            if (s_Avalonia_Build_KFactorVm51 != null)
                return s_Avalonia_Build_KFactorVm51;
            s_Avalonia_Build_KFactorVm51 = new ClrPropertyInfo(
                "KFactorVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).KFactorVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_KFactorVm51;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for RadiusVm on the stock parameters dialog.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_RadiusVm52()
        {
            if (s_Avalonia_Build_RadiusVm52 != null)
                return s_Avalonia_Build_RadiusVm52;
            s_Avalonia_Build_RadiusVm52 = new ClrPropertyInfo(
                "RadiusVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).RadiusVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_RadiusVm52;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for LoadAngleVm. It casts to
        /// DieSetStockParametersEditDialogVm, so it cannot be used against the die set edit
        /// dialog's AngleVm source.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_LoadAngleVm53()
        {
            if (s_Avalonia_Build_LoadAngleVm53 != null)
                return s_Avalonia_Build_LoadAngleVm53;
            s_Avalonia_Build_LoadAngleVm53 = new ClrPropertyInfo(
                "LoadAngleVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).LoadAngleVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_LoadAngleVm53;
        }
        
        /// <summary>
        /// Read-only TitledTextBoxEntryVm descriptor for LeadInLengthVm, the last cached descriptor
        /// in this class.
        /// </summary>
        public static IPropertyInfo Avalonia_Build_LeadInLengthVm54()
        {
            if (s_Avalonia_Build_LeadInLengthVm54 != null)
                return s_Avalonia_Build_LeadInLengthVm54;
            s_Avalonia_Build_LeadInLengthVm54 = new ClrPropertyInfo(
                "LeadInLengthVm",
                obj => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).LeadInLengthVm,
                null,
                typeof(TitledTextBoxEntryVm));
            return s_Avalonia_Build_LeadInLengthVm54;
        }

        /// <summary>
        /// Returns SpringBackGridSource from a DieSetStockParametersEditDialogVm as a plain object.
        /// It caches and wraps nothing: each call casts the argument and reads the property again,
        /// so a wrong type throws InvalidCastException and null throws NullReferenceException.
        /// </summary>
        private static object Avalonia_Get_SpringBackGridSource55(object obj)
        {
            return ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.DieSetStockParametersEditDialogVm)obj).SpringBackGridSource;
        }

        /// <summary>
        /// Cache fields for the Build methods, one per descriptor, each named after the method that
        /// fills it. Each starts null and is filled by the first call to its method, which returns
        /// the stored instance on every later call.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_NotNowCommand0;
        private static IPropertyInfo s_Avalonia_Build_InstallCommand1;
        private static IPropertyInfo s_Avalonia_Build_ShowFailureButtons2;
        private static IPropertyInfo s_Avalonia_Build_RetryCommand3;
        private static IPropertyInfo s_Avalonia_Build_CloseCommand4;
        private static IPropertyInfo s_Avalonia_Build_ShowSuccessButtons5;
        private static IPropertyInfo s_Avalonia_Build_RestartCommand6;
        /// <summary>
        /// Holds the IsEmpty descriptor. Being static, it is shared by every BackupManagementVm the
        /// descriptor is applied to; the target object is supplied per call, not stored here.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_IsEmpty7;
        private static IPropertyInfo s_Avalonia_Build_Rows8;
        private static IPropertyInfo s_Avalonia_Build_IsSelected9;
        private static IPropertyInfo s_Avalonia_Build_FileName10;
        private static IPropertyInfo s_Avalonia_Build_TypeLabel11;
        private static IPropertyInfo s_Avalonia_Build_CreatedDisplay12;
        private static IPropertyInfo s_Avalonia_Build_AppVersion13;
        private static IPropertyInfo s_Avalonia_Build_SourceLabel14;
        private static IPropertyInfo s_Avalonia_Build_RefreshCommand15;
        private static IPropertyInfo s_Avalonia_Build_BackupNowCommand16;
        private static IPropertyInfo s_Avalonia_Build_RestoreCommand17;
        private static IPropertyInfo s_Avalonia_Build_CopyToUsbCommand18;
        private static IPropertyInfo s_Avalonia_Build_DeleteCommand19;
        private static IPropertyInfo s_Avalonia_Build_EjectDriveCommand20;
        /// <summary>
        /// Kept apart from s_Avalonia_Build_CloseCommand4 even though both descriptors report the
        /// name CloseCommand, because their getters cast to different view model types.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_CloseCommand21;
        private static IPropertyInfo s_Avalonia_Build_ParentCategorySelectionVm22;
        private static IPropertyInfo s_Avalonia_Build_NameVm23;
        private static IPropertyInfo s_Avalonia_Build_PathVm24;
        private static IPropertyInfo s_Avalonia_Build_OkaySelectedCommand25;
        private static IPropertyInfo s_Avalonia_Build_CancelSelectedCommand26;
        private static IPropertyInfo s_Avalonia_Build_CategorySelectionVm27;
        private static IPropertyInfo s_Avalonia_Build_NewCategoryCommand28;
        private static IPropertyInfo s_Avalonia_Build_EditCategoryCommand29;
        private static IPropertyInfo s_Avalonia_Build_DeleteCategoryCommand30;
        /// <summary>
        /// One of four separate OkaySelectedCommand and CancelSelectedCommand field pairs. Sharing
        /// a field between dialogs would hand one dialog a getter that casts to another dialog's
        /// type.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_OkaySelectedCommand31;
        private static IPropertyInfo s_Avalonia_Build_CancelSelectedCommand32;
        private static IPropertyInfo s_Avalonia_Build_FullDescriptionVm33;
        private static IPropertyInfo s_Avalonia_Build_IsFavorite34;
        private static IPropertyInfo s_Avalonia_Build_PartNumberVm35;
        private static IPropertyInfo s_Avalonia_Build_NominalSizeVm36;
        private static IPropertyInfo s_Avalonia_Build_ClrVm37;
        private static IPropertyInfo s_Avalonia_Build_AngleVm38;
        private static IPropertyInfo s_Avalonia_Build_ScrewPositionVm39;
        private static IPropertyInfo s_Avalonia_Build_ScrewNutPositionVm40;
        /// <summary>
        /// Holds the ProfileEditVm descriptor. Its setter is kept inside the cached object, so
        /// every binding that writes this property goes through the same cast.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_ProfileEditVm41;
        private static IPropertyInfo s_Avalonia_Build_OkaySelectedCommand42;
        private static IPropertyInfo s_Avalonia_Build_CancelSelectedCommand43;
        private static IPropertyInfo s_Avalonia_Build_DieSetSelectionFilterVm44;
        private static IPropertyInfo s_Avalonia_Build_ClearAllFiltersCommand45;
        private static IPropertyInfo s_Avalonia_Build_OkaySelectedCommand46;
        private static IPropertyInfo s_Avalonia_Build_CancelSelectedCommand47;
        private static IPropertyInfo s_Avalonia_Build_MaterialSelectionSummaryVm48;
        private static IPropertyInfo s_Avalonia_Build_MaterialProfileSelectionSummaryVm49;
        private static IPropertyInfo s_Avalonia_Build_DieSetSelectionSummaryVm50;
        private static IPropertyInfo s_Avalonia_Build_KFactorVm51;
        private static IPropertyInfo s_Avalonia_Build_RadiusVm52;
        private static IPropertyInfo s_Avalonia_Build_LoadAngleVm53;
        /// <summary>
        /// Last cache field. SpringBackGridSource has no field here because its getter method
        /// returns values directly and builds no descriptor.
        /// </summary>
        private static IPropertyInfo s_Avalonia_Build_LeadInLengthVm54;
    }
}
