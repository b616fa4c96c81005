/*
 * Each accessor describes one view-model property to Avalonia's data binding as an IPropertyInfo,
 * built from a ClrPropertyInfo that pairs the property's name and declared type with static getter
 * and setter delegates. Every getter takes the target as object, casts it to the owning view-model
 * type and returns the property boxed as object. Setters, where present, cast the incoming object
 * back to the declared type before assigning it. Each public AccessorN_M method builds its
 * ClrPropertyInfo on first call and keeps it in a matching static s_accessor field, so later calls
 * return the stored instance. Members with the same leading number cast to the same owner type.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        #region Binding Accessors (Getter/Setter)
        /// <summary>
        /// Casts the bound source to ImportReviewVm and returns its CancelSelectedCommand, so a
        /// source of any other type throws InvalidCastException rather than yielding null.
        /// </summary>
        private static object get_32_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.ImportReviewVm) a).CancelSelectedCommand;
        /// <summary>
        /// Builds the property info once per process and then reuses it. It checks the static
        /// field, and only when that field is still null does it create a ClrPropertyInfo from the
        /// name, the getter above and the declared type, store it, and return it.
        /// </summary>
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor32_0()
        {
            // Returns the cached instance, so repeated binding setup for CancelSelectedCommand
            // does not allocate a new ClrPropertyInfo on each call.
            if (s_accessor32_0 != null) return s_accessor32_0;
            // The declared type is the IRelayCommand interface, so binding sees the property by
            // that interface type whatever concrete command object the getter returns.
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            // A null setter leaves the info with no way to write the property, so a binding can
            // read the command but cannot assign one.
            s_accessor32_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_32_0, null, ___type);
            return s_accessor32_0;
        }

        /// <summary>
        /// Reads StatusMessage from a MaintenanceWaitDialogVm; the string comes back as object
        /// without any conversion.
        /// </summary>
        private static object get_33_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaintenanceWaitDialogVm) a).StatusMessage;
        /// <summary>
        /// Casting to string passes a null value straight through, so clearing the bound text
        /// assigns null to StatusMessage rather than throwing.
        /// </summary>
        private static void set_33_0(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaintenanceWaitDialogVm) a).StatusMessage = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor33_0()
        {
            if (s_accessor33_0 != null) return s_accessor33_0;
            var ___type = typeof(string);
            // Because both getter and setter are supplied, this info supports two-way binding on
            // StatusMessage.
            s_accessor33_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("StatusMessage", get_33_0, set_33_0, ___type);
            return s_accessor33_0;
        }

        /// <summary>
        /// Returns the nested CategorySelectionVm, so the view can bind into that child model's own
        /// properties through this step.
        /// </summary>
        private static object get_41_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).ParentCategorySelectionVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_0()
        {
            if (s_accessor41_0 != null) return s_accessor41_0;
            // The declared type is CategorySelectionVm, which tells the binding which type's
            // members lie under ParentCategorySelectionVm.
            var ___type = typeof(global::Solsarel.M50.Desktop.ViewModels.CategorySelectionVm);
            s_accessor41_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("ParentCategorySelectionVm", get_41_0, null, ___type);
            return s_accessor41_0;
        }

        /// <summary>
        /// NameVm and NotesVm share the declared type TitledTextBoxEntryVm but have separate
        /// getters, so each binding reaches its own instance on the dialog.
        /// </summary>
        private static object get_41_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).NameVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_1()
        {
            if (s_accessor41_1 != null) return s_accessor41_1;
            // The null setter below keeps NameVm read-only for binding; the view can edit fields
            // inside the entry model but cannot replace it.
            var ___type = typeof(global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm);
            s_accessor41_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("NameVm", get_41_1, null, ___type);
            return s_accessor41_1;
        }

        private static object get_41_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).NotesVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_2()
        {
            if (s_accessor41_2 != null) return s_accessor41_2;
            var ___type = typeof(global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm);
            s_accessor41_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("NotesVm", get_41_2, null, ___type);
            return s_accessor41_2;
        }

        /// <summary>
        /// Returns IsFavorite boxed as an object, for example true becomes a boxed Boolean the
        /// binding unboxes again.
        /// </summary>
        private static object get_41_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).IsFavorite;
        /// <summary>
        /// The (bool) cast unboxes the value, so a null or a boxed non-bool such as a string throws
        /// instead of assigning; only a boxed Boolean reaches IsFavorite.
        /// </summary>
        private static void set_41_3(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).IsFavorite = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_3()
        {
            if (s_accessor41_3 != null) return s_accessor41_3;
            // Declaring bool lets the binding convert values to bool before the setter's unboxing
            // cast runs.
            var ___type = typeof(bool);
            s_accessor41_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsFavorite", get_41_3, set_41_3, ___type);
            return s_accessor41_3;
        }

        /// <summary>
        /// NewCategoryCommand is declared as IAsyncRelayCommand, unlike the IRelayCommand used for
        /// the okay and cancel commands.
        /// </summary>
        private static object get_41_4(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).NewCategoryCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_4()
        {
            if (s_accessor41_4 != null) return s_accessor41_4;
            // IAsyncRelayCommand is the asynchronous command interface of the CommunityToolkit
            // library, so the bound command object exposes that interface's members to the
            // binding.
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor41_4 = new global::Avalonia.Data.Core.ClrPropertyInfo("NewCategoryCommand", get_41_4, null, ___type);
            return s_accessor41_4;
        }

        /// <summary>
        /// Returns DeleteCategoryCommand from the same dialog model; like the other command
        /// accessors it is read-only.
        /// </summary>
        private static object get_41_5(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).DeleteCategoryCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_5()
        {
            if (s_accessor41_5 != null) return s_accessor41_5;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor41_5 = new global::Avalonia.Data.Core.ClrPropertyInfo("DeleteCategoryCommand", get_41_5, null, ___type);
            return s_accessor41_5;
        }

        /// <summary>
        /// OkaySelectedCommand and CancelSelectedCommand of MaterialEditDialogVm are reached
        /// through separate getters even though their declared types match.
        /// </summary>
        private static object get_41_6(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).OkaySelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_6()
        {
            if (s_accessor41_6 != null) return s_accessor41_6;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor41_6 = new global::Avalonia.Data.Core.ClrPropertyInfo("OkaySelectedCommand", get_41_6, null, ___type);
            return s_accessor41_6;
        }

        /// <summary>
        /// Getters of this kind can coincide in name with ones on other owners; the cast type, not
        /// the name, decides which class is read.
        /// </summary>
        private static object get_41_7(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialEditDialogVm) a).CancelSelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor41_7()
        {
            if (s_accessor41_7 != null) return s_accessor41_7;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor41_7 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_41_7, null, ___type);
            return s_accessor41_7;
        }

        /// <summary>
        /// Reads CategorySummary from a MaterialProfileEditDialogVm as object.
        /// </summary>
        private static object get_56_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).CategorySummary;
        /// <summary>
        /// Assigns CategorySummary from the binding; a null string is allowed through the cast.
        /// </summary>
        private static void set_56_0(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).CategorySummary = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_0()
        {
            if (s_accessor56_0 != null) return s_accessor56_0;
            var ___type = typeof(string);
            s_accessor56_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("CategorySummary", get_56_0, set_56_0, ___type);
            return s_accessor56_0;
        }

        /// <summary>
        /// FullDescriptionVm and NominalSizeVm are both TitledTextBoxEntryVm children exposed
        /// without setters.
        /// </summary>
        private static object get_56_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).FullDescriptionVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_1()
        {
            if (s_accessor56_1 != null) return s_accessor56_1;
            var ___type = typeof(global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm);
            s_accessor56_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("FullDescriptionVm", get_56_1, null, ___type);
            return s_accessor56_1;
        }

        /// <summary>
        /// Returns NominalSizeVm so the view can bind to its inner entry properties.
        /// </summary>
        private static object get_56_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).NominalSizeVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_2()
        {
            if (s_accessor56_2 != null) return s_accessor56_2;
            var ___type = typeof(global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm);
            s_accessor56_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("NominalSizeVm", get_56_2, null, ___type);
            return s_accessor56_2;
        }

        /// <summary>
        /// Same unboxing rule as the other bool setters: anything but a boxed Boolean throws on
        /// write.
        /// </summary>
        private static object get_56_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).IsFavorite;
        private static void set_56_3(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).IsFavorite = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_3()
        {
            if (s_accessor56_3 != null) return s_accessor56_3;
            var ___type = typeof(bool);
            s_accessor56_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsFavorite", get_56_3, set_56_3, ___type);
            return s_accessor56_3;
        }

        /// <summary>
        /// Returns the ProfileEditVm child; unlike the TitledTextBoxEntryVm children this one also
        /// has a setter.
        /// </summary>
        private static object get_56_4(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).ProfileEditVm;
        /// <summary>
        /// The reference cast accepts null and any ProfileEditVm or subclass instance; an object of
        /// an unrelated type throws InvalidCastException before the property changes.
        /// </summary>
        private static void set_56_4(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).ProfileEditVm = (global::Solsarel.M50.Desktop.ViewModels.ProfileEditVm) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_4()
        {
            if (s_accessor56_4 != null) return s_accessor56_4;
            // Declaring ProfileEditVm lets the binding resolve member paths below this property on
            // that type.
            var ___type = typeof(global::Solsarel.M50.Desktop.ViewModels.ProfileEditVm);
            s_accessor56_4 = new global::Avalonia.Data.Core.ClrPropertyInfo("ProfileEditVm", get_56_4, set_56_4, ___type);
            return s_accessor56_4;
        }

        /// <summary>
        /// Command exposed read-only so the dialog's okay button binding can invoke it.
        /// </summary>
        private static object get_56_5(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).OkaySelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_5()
        {
            if (s_accessor56_5 != null) return s_accessor56_5;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor56_5 = new global::Avalonia.Data.Core.ClrPropertyInfo("OkaySelectedCommand", get_56_5, null, ___type);
            return s_accessor56_5;
        }

        /// <summary>
        /// Cancel command of the profile edit dialog; read-only like the okay command.
        /// </summary>
        private static object get_56_6(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileEditDialogVm) a).CancelSelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor56_6()
        {
            if (s_accessor56_6 != null) return s_accessor56_6;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor56_6 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_56_6, null, ___type);
            return s_accessor56_6;
        }

        /// <summary>
        /// Returns the filter model of the profile selection dialog, giving bindings a path into
        /// its filter properties.
        /// </summary>
        private static object get_69_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm) a).MaterialProfileSelectionFilterVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor69_0()
        {
            if (s_accessor69_0 != null) return s_accessor69_0;
            // The declared type names MaterialProfileSelectionFilterVm, which tells binding the
            // members under this step.
            var ___type = typeof(global::Solsarel.M50.Desktop.ViewModels.MaterialProfileSelectionFilterVm);
            s_accessor69_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("MaterialProfileSelectionFilterVm", get_69_0, null, ___type);
            return s_accessor69_0;
        }

        /// <summary>
        /// ClearAllFiltersCommand is a plain IRelayCommand here; the same name appears again on
        /// DieSetManagementVm with its own accessor.
        /// </summary>
        private static object get_69_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm) a).ClearAllFiltersCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor69_1()
        {
            if (s_accessor69_1 != null) return s_accessor69_1;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor69_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("ClearAllFiltersCommand", get_69_1, null, ___type);
            return s_accessor69_1;
        }

        /// <summary>
        /// Okay and cancel commands of the selection dialog follow the same read-only pattern.
        /// </summary>
        private static object get_69_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm) a).OkaySelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor69_2()
        {
            if (s_accessor69_2 != null) return s_accessor69_2;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor69_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("OkaySelectedCommand", get_69_2, null, ___type);
            return s_accessor69_2;
        }

        private static object get_69_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm) a).CancelSelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor69_3()
        {
            if (s_accessor69_3 != null) return s_accessor69_3;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor69_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_69_3, null, ___type);
            return s_accessor69_3;
        }

        /// <summary>
        /// SelectionDialogVm lives in the Core.Dialog namespace, so these accessors serve a shared
        /// dialog model rather than an M50 one.
        /// </summary>
        private static object get_81_0(object a) => ((global::Solsarel.Core.Dialog.SelectionDialogVm) a).Title;
        /// <summary>
        /// Title is writable; null passes through the string cast.
        /// </summary>
        private static void set_81_0(object a,object v) => ((global::Solsarel.Core.Dialog.SelectionDialogVm) a).Title = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor81_0()
        {
            if (s_accessor81_0 != null) return s_accessor81_0;
            var ___type = typeof(string);
            s_accessor81_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("Title", get_81_0, set_81_0, ___type);
            return s_accessor81_0;
        }

        /// <summary>
        /// Returns SelectionVm, whose concrete type can vary between dialogs.
        /// </summary>
        private static object get_81_1(object a) => ((global::Solsarel.Core.Dialog.SelectionDialogVm) a).SelectionVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor81_1()
        {
            if (s_accessor81_1 != null) return s_accessor81_1;
            // The declared type is ViewModelBase, so binding sees the selection model through that
            // base type whatever concrete model the getter returns.
            var ___type = typeof(global::Solsarel.Core.ViewModelBase);
            s_accessor81_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("SelectionVm", get_81_1, null, ___type);
            return s_accessor81_1;
        }

        /// <summary>
        /// Okay command of the shared selection dialog, read-only.
        /// </summary>
        private static object get_81_2(object a) => ((global::Solsarel.Core.Dialog.SelectionDialogVm) a).OkaySelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor81_2()
        {
            if (s_accessor81_2 != null) return s_accessor81_2;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor81_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("OkaySelectedCommand", get_81_2, null, ___type);
            return s_accessor81_2;
        }

        /// <summary>
        /// Cancel command of the shared selection dialog, read-only.
        /// </summary>
        private static object get_81_3(object a) => ((global::Solsarel.Core.Dialog.SelectionDialogVm) a).CancelSelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor81_3()
        {
            if (s_accessor81_3 != null) return s_accessor81_3;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor81_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_81_3, null, ___type);
            return s_accessor81_3;
        }

        /// <summary>
        /// Returns EntryVm from the single virtual keyboard entry dialog model.
        /// </summary>
        private static object get_95_0(object a) => ((global::Solsarel.Gui.Avalonia.SingleWindowApplication.SingleVirtualKeyboardEntryDialogVm) a).EntryVm;
        /// <summary>
        /// The entry model can be swapped through binding; the cast accepts null or a
        /// TitledTextBoxEntryVm and throws on any other type.
        /// </summary>
        private static void set_95_0(object a,object v) => ((global::Solsarel.Gui.Avalonia.SingleWindowApplication.SingleVirtualKeyboardEntryDialogVm) a).EntryVm = (global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor95_0()
        {
            if (s_accessor95_0 != null) return s_accessor95_0;
            var ___type = typeof(global::Solsarel.Gui.Avalonia.Controls.TitledTextBoxEntryVm);
            s_accessor95_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("EntryVm", get_95_0, set_95_0, ___type);
            return s_accessor95_0;
        }

        /// <summary>
        /// SystemUpdateDialogVm exposes its status text, progress state and button visibility
        /// through the accessors from here on.
        /// </summary>
        private static object get_107_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).StatusMessage;
        /// <summary>
        /// StatusMessage is writable; a null string passes the cast.
        /// </summary>
        private static void set_107_0(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).StatusMessage = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_0()
        {
            if (s_accessor107_0 != null) return s_accessor107_0;
            var ___type = typeof(string);
            s_accessor107_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("StatusMessage", get_107_0, set_107_0, ___type);
            return s_accessor107_0;
        }

        /// <summary>
        /// StatusDetail has the same read and write shape as StatusMessage but a separate getter
        /// and setter.
        /// </summary>
        private static object get_107_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).StatusDetail;
        private static void set_107_1(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).StatusDetail = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_1()
        {
            if (s_accessor107_1 != null) return s_accessor107_1;
            var ___type = typeof(string);
            s_accessor107_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("StatusDetail", get_107_1, set_107_1, ___type);
            return s_accessor107_1;
        }

        /// <summary>
        /// Returns Progress boxed as object, for example 40 becomes a boxed Int32.
        /// </summary>
        private static object get_107_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).Progress;
        /// <summary>
        /// The (int) cast is an unboxing cast, so only a boxed Int32 succeeds: a boxed 40 assigns
        /// 40, while a boxed double 40.0 or a null throws.
        /// </summary>
        private static void set_107_2(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).Progress = (int) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_2()
        {
            if (s_accessor107_2 != null) return s_accessor107_2;
            // Declaring int lets the binding convert incoming values to Int32 before the setter
            // receives them.
            var ___type = typeof(int);
            s_accessor107_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("Progress", get_107_2, set_107_2, ___type);
            return s_accessor107_2;
        }

        /// <summary>
        /// IsProgressIndeterminate is readable and writable through boxed bool values.
        /// </summary>
        private static object get_107_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).IsProgressIndeterminate;
        private static void set_107_3(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).IsProgressIndeterminate = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_3()
        {
            if (s_accessor107_3 != null) return s_accessor107_3;
            var ___type = typeof(bool);
            s_accessor107_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsProgressIndeterminate", get_107_3, set_107_3, ___type);
            return s_accessor107_3;
        }

        /// <summary>
        /// IsProgressBarVisible follows the same bool pattern.
        /// </summary>
        private static object get_107_4(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).IsProgressBarVisible;
        private static void set_107_4(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).IsProgressBarVisible = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_4()
        {
            if (s_accessor107_4 != null) return s_accessor107_4;
            var ___type = typeof(bool);
            s_accessor107_4 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsProgressBarVisible", get_107_4, set_107_4, ___type);
            return s_accessor107_4;
        }

        /// <summary>
        /// ShowFailureButtons follows the same bool pattern; writing anything but a boxed Boolean
        /// throws.
        /// </summary>
        private static object get_107_5(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowFailureButtons;
        private static void set_107_5(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowFailureButtons = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_5()
        {
            if (s_accessor107_5 != null) return s_accessor107_5;
            var ___type = typeof(bool);
            s_accessor107_5 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShowFailureButtons", get_107_5, set_107_5, ___type);
            return s_accessor107_5;
        }

        /// <summary>
        /// ExportLogCommand is declared as IAsyncRelayCommand and has no setter.
        /// </summary>
        private static object get_107_6(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ExportLogCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_6()
        {
            if (s_accessor107_6 != null) return s_accessor107_6;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor107_6 = new global::Avalonia.Data.Core.ClrPropertyInfo("ExportLogCommand", get_107_6, null, ___type);
            return s_accessor107_6;
        }

        /// <summary>
        /// RetryCommand is also asynchronous and read-only.
        /// </summary>
        private static object get_107_7(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).RetryCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_7()
        {
            if (s_accessor107_7 != null) return s_accessor107_7;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor107_7 = new global::Avalonia.Data.Core.ClrPropertyInfo("RetryCommand", get_107_7, null, ___type);
            return s_accessor107_7;
        }

        /// <summary>
        /// QuitCommand is declared as IRelayCommand, the synchronous interface, unlike the retry
        /// and export commands.
        /// </summary>
        private static object get_107_8(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).QuitCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_8()
        {
            if (s_accessor107_8 != null) return s_accessor107_8;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor107_8 = new global::Avalonia.Data.Core.ClrPropertyInfo("QuitCommand", get_107_8, null, ___type);
            return s_accessor107_8;
        }

        /// <summary>
        /// ShowRestartButton is readable and writable as a boxed bool.
        /// </summary>
        private static object get_107_9(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowRestartButton;
        private static void set_107_9(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowRestartButton = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_9()
        {
            if (s_accessor107_9 != null) return s_accessor107_9;
            var ___type = typeof(bool);
            s_accessor107_9 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShowRestartButton", get_107_9, set_107_9, ___type);
            return s_accessor107_9;
        }

        /// <summary>
        /// RestartCommand is asynchronous and read-only.
        /// </summary>
        private static object get_107_10(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).RestartCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_10()
        {
            if (s_accessor107_10 != null) return s_accessor107_10;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor107_10 = new global::Avalonia.Data.Core.ClrPropertyInfo("RestartCommand", get_107_10, null, ___type);
            return s_accessor107_10;
        }

        /// <summary>
        /// ShowCloseButton is a writable bool like the other visibility flags.
        /// </summary>
        private static object get_107_11(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowCloseButton;
        private static void set_107_11(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).ShowCloseButton = (bool) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_11()
        {
            if (s_accessor107_11 != null) return s_accessor107_11;
            var ___type = typeof(bool);
            s_accessor107_11 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShowCloseButton", get_107_11, set_107_11, ___type);
            return s_accessor107_11;
        }

        /// <summary>
        /// CloseCommand is declared as IRelayCommand and read-only.
        /// </summary>
        private static object get_107_12(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.SystemUpdateDialogVm) a).CloseCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor107_12()
        {
            if (s_accessor107_12 != null) return s_accessor107_12;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor107_12 = new global::Avalonia.Data.Core.ClrPropertyInfo("CloseCommand", get_107_12, null, ___type);
            return s_accessor107_12;
        }

        /// <summary>
        /// Reads Label from an UnresolvedReferenceIdentityRow, a class in the Tech namespace rather
        /// than a view model.
        /// </summary>
        private static object get_190_0(object a) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow) a).Label;
        /// <summary>
        /// Label accepts null through the string cast.
        /// </summary>
        private static void set_190_0(object a,object v) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow) a).Label = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor190_0()
        {
            if (s_accessor190_0 != null) return s_accessor190_0;
            var ___type = typeof(string);
            s_accessor190_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("Label", get_190_0, set_190_0, ___type);
            return s_accessor190_0;
        }

        /// <summary>
        /// Value has the same shape as Label on the same row type.
        /// </summary>
        private static object get_190_1(object a) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow) a).Value;
        private static void set_190_1(object a,object v) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow) a).Value = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor190_1()
        {
            if (s_accessor190_1 != null) return s_accessor190_1;
            var ___type = typeof(string);
            s_accessor190_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("Value", get_190_1, set_190_1, ___type);
            return s_accessor190_1;
        }

        /// <summary>
        /// Reads Header from an UnresolvedReference.
        /// </summary>
        private static object get_198_0(object a) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReference) a).Header;
        /// <summary>
        /// Header accepts null through the string cast.
        /// </summary>
        private static void set_198_0(object a,object v) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReference) a).Header = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor198_0()
        {
            if (s_accessor198_0 != null) return s_accessor198_0;
            var ___type = typeof(string);
            s_accessor198_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("Header", get_198_0, set_198_0, ___type);
            return s_accessor198_0;
        }

        /// <summary>
        /// Returns the rows list of an UnresolvedReference; the declared element type lets an item
        /// template bind to Label and Value on each row.
        /// </summary>
        private static object get_198_1(object a) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReference) a).IdentityRows;
        /// <summary>
        /// The interface cast succeeds for any object implementing IReadOnlyList of
        /// UnresolvedReferenceIdentityRow, for example a List or an array of rows, and also for
        /// null.
        /// </summary>
        private static void set_198_1(object a,object v) => ((global::Solsarel.M50.Desktop.Tech.UnresolvedReference) a).IdentityRows = (global::System.Collections.Generic.IReadOnlyList<global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow>) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor198_1()
        {
            if (s_accessor198_1 != null) return s_accessor198_1;
            // The declared type is the read-only list interface, so binding sees the rows through
            // that interface whatever collection is assigned.
            var ___type = typeof(global::System.Collections.Generic.IReadOnlyList<global::Solsarel.M50.Desktop.Tech.UnresolvedReferenceIdentityRow>);
            s_accessor198_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("IdentityRows", get_198_1, set_198_1, ___type);
            return s_accessor198_1;
        }

        /// <summary>
        /// Title of the unresolved references dialog is writable; null passes the cast.
        /// </summary>
        private static object get_205_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).Title;
        private static void set_205_0(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).Title = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor205_0()
        {
            if (s_accessor205_0 != null) return s_accessor205_0;
            var ___type = typeof(string);
            s_accessor205_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("Title", get_205_0, set_205_0, ___type);
            return s_accessor205_0;
        }

        /// <summary>
        /// Message has the same string read and write shape as Title.
        /// </summary>
        private static object get_205_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).Message;
        private static void set_205_1(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).Message = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor205_1()
        {
            if (s_accessor205_1 != null) return s_accessor205_1;
            var ___type = typeof(string);
            s_accessor205_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("Message", get_205_1, set_205_1, ___type);
            return s_accessor205_1;
        }

        /// <summary>
        /// Returns the Items collection of UnresolvedReference objects.
        /// </summary>
        private static object get_205_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).Items;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor205_2()
        {
            if (s_accessor205_2 != null) return s_accessor205_2;
            // Declared as ObservableCollection, which raises collection change events; with no
            // setter the binding can read the collection but never replace it.
            var ___type = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::Solsarel.M50.Desktop.Tech.UnresolvedReference>);
            s_accessor205_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("Items", get_205_2, null, ___type);
            return s_accessor205_2;
        }

        /// <summary>
        /// Okay command of the unresolved references dialog, read-only.
        /// </summary>
        private static object get_205_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).OkaySelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor205_3()
        {
            if (s_accessor205_3 != null) return s_accessor205_3;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor205_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("OkaySelectedCommand", get_205_3, null, ___type);
            return s_accessor205_3;
        }

        /// <summary>
        /// Cancel command of the unresolved references dialog, read-only.
        /// </summary>
        private static object get_205_4(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Dialogs.UnresolvedReferencesDialogVm) a).CancelSelectedCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor205_4()
        {
            if (s_accessor205_4 != null) return s_accessor205_4;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor205_4 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelSelectedCommand", get_205_4, null, ___type);
            return s_accessor205_4;
        }

        /// <summary>
        /// DieSetManagementVm in the Bender namespace exposes its filter model read-only.
        /// </summary>
        private static object get_226_0(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).DieSetSelectionFilterVm;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor226_0()
        {
            if (s_accessor226_0 != null) return s_accessor226_0;
            var ___type = typeof(global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetSelectionFilterVm);
            s_accessor226_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("DieSetSelectionFilterVm", get_226_0, null, ___type);
            return s_accessor226_0;
        }

        /// <summary>
        /// ClearAllFiltersCommand here reads DieSetManagementVm, not the selection dialog model,
        /// because of its cast.
        /// </summary>
        private static object get_226_1(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).ClearAllFiltersCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor226_1()
        {
            if (s_accessor226_1 != null) return s_accessor226_1;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IRelayCommand);
            s_accessor226_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("ClearAllFiltersCommand", get_226_1, null, ___type);
            return s_accessor226_1;
        }

        /// <summary>
        /// ToggleFavoriteCommand is declared as IAsyncRelayCommand and read-only.
        /// </summary>
        private static object get_226_2(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).ToggleFavoriteCommand;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor226_2()
        {
            if (s_accessor226_2 != null) return s_accessor226_2;
            var ___type = typeof(global::CommunityToolkit.Mvvm.Input.IAsyncRelayCommand);
            s_accessor226_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("ToggleFavoriteCommand", get_226_2, null, ___type);
            return s_accessor226_2;
        }

        /// <summary>
        /// Reads FavoriteIconKey as a string boxed as object.
        /// </summary>
        private static object get_226_3(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).FavoriteIconKey;
        /// <summary>
        /// FavoriteIconKey accepts null through the string cast.
        /// </summary>
        private static void set_226_3(object a,object v) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).FavoriteIconKey = (string) v;
        public static global::Avalonia.Data.Core.IPropertyInfo Accessor226_3()
        {
            if (s_accessor226_3 != null) return s_accessor226_3;
            var ___type = typeof(string);
            s_accessor226_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("FavoriteIconKey", get_226_3, set_226_3, ___type);
            return s_accessor226_3;
        }

        /// <summary>
        /// Casts the source to DieSetManagementVm and returns FavoriteToggleText as object.
        /// </summary>
        private static object get_226_4(object a) => ((global::Solsarel.M50.Desktop.ViewModels.Bender.DieSetManagementVm) a).FavoriteToggleText;
        #endregion
    }
}
