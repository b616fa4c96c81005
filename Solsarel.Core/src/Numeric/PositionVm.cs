/*
 * Provides editable view models for a Position and for a UnitizedPosition. PositionVm owns nine
 * numeric text box view models, one per component, and pushes Model values into them. On
 * activation it rebuilds Model whenever a committed box value differs from the matching component.
 * UnitizedPositionVm wraps one PositionVm, applies its model's linear and angular units and
 * formats to the boxes, and turns each new inner Position into a new UnitizedPosition. Both offer
 * NonFrameworkActivate and NonFrameworkDeactivate, which drive activation by hand and cascade to
 * the nested view models.
 */
using Solsarel.Core.Gui;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ReactiveUI;
using DynamicData;
using DynamicData.Binding;
using Solsarel.Core.Units;

namespace Solsarel.Core.Numeric
{
    /// <summary>
    /// Each edit replaces Model with a new Position built from the old components plus the changed
    /// one.
    /// </summary>
    public class PositionVm : EditableVmBase<Position>
    {
        public TitledDoubleTextBoxVm XVm { get; private set; }
        public TitledDoubleTextBoxVm YVm { get; private set; }
        public TitledDoubleTextBoxVm ZVm { get; private set; }

        public TitledDoubleTextBoxVm AVm { get; private set; }
        public TitledDoubleTextBoxVm BVm { get; private set; }
        public TitledDoubleTextBoxVm CVm { get; private set; }

        public TitledDoubleTextBoxVm UVm { get; private set; }
        public TitledDoubleTextBoxVm VVm { get; private set; }
        public TitledDoubleTextBoxVm WVm { get; private set; }

        public PositionVm(EditingVmCommonServices services)
           : base(services)
        {
            // Each box accepts the full Double range, so no bounds are placed on any component
            // here; the title is the component's letter.
            XVm = new TitledDoubleTextBoxVm("X", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            YVm = new TitledDoubleTextBoxVm("Y", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            ZVm = new TitledDoubleTextBoxVm("Z", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);

            AVm = new TitledDoubleTextBoxVm("A", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            BVm = new TitledDoubleTextBoxVm("B", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            CVm = new TitledDoubleTextBoxVm("C", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);

            UVm = new TitledDoubleTextBoxVm("U", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            VVm = new TitledDoubleTextBoxVm("V", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);
            WVm = new TitledDoubleTextBoxVm("W", SchedulerProvider, Translator, Double.MinValue, Double.MaxValue);

            // Gives Model an all-zero starting value before any AssignModel call.
            Model = new Position();

            this.WhenActivated((CompositeDisposable disposables) =>
            {
                // Refreshes the boxes from Model before the watchers subscribe, so they start in
                // step with the model on every activation.
                UpdateVmsWithModel(Model);

                //-----------lin--------------
                this.WatchCommittedVmValue((PositionVm x) => x.XVm.UserInput.Value,
                    (double x) =>
                    {
                        // Exact comparison with the current component; an unchanged value, such as
                        // one just pushed in by UpdateVmsWithModel, leaves Model untouched instead
                        // of assigning an identical copy.
                        if (x.Equals(Model.X))
                            return;
                        // Copies the other eight components and swaps in the new X; the same
                        // pattern repeats below for each component.
                        Model = new Position(x, Model.Y, Model.Z, Model.A, Model.B, Model.C, Model.U, Model.V, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.YVm.UserInput.Value,
                    (double y) =>
                    {
                        if (y.Equals(Model.Y))
                            return;
                        Model = new Position(Model.X, y, Model.Z, Model.A, Model.B, Model.C, Model.U, Model.V, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.ZVm.UserInput.Value,
                    (double z) =>
                    {
                        if (z.Equals(Model.Z))
                            return;
                        Model = new Position(Model.X, Model.Y, z, Model.A, Model.B, Model.C, Model.U, Model.V, Model.W);
                    },
                    disposables);

                // Angular components follow the same compare-then-replace steps as the linear
                // ones.
                this.WatchCommittedVmValue((PositionVm x) => x.AVm.UserInput.Value,
                    (double a) =>
                    {
                        if (a.Equals(Model.A))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, a, Model.B, Model.C, Model.U, Model.V, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.BVm.UserInput.Value,
                    (double b) =>
                    {
                        if (b.Equals(Model.B))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, Model.A, b, Model.C, Model.U, Model.V, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.CVm.UserInput.Value,
                    (double c) =>
                    {
                        if (c.Equals(Model.C))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, Model.A, Model.B, c, Model.U, Model.V, Model.W);
                    },
                    disposables);

                this.WatchCommittedVmValue((PositionVm x) => x.UVm.UserInput.Value,
                    (double u) =>
                    {
                        if (u.Equals(Model.U))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, Model.A, Model.B, Model.C, u, Model.V, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.VVm.UserInput.Value,
                    (double v) =>
                    {
                        if (v.Equals(Model.V))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, Model.A, Model.B, Model.C, Model.U, v, Model.W);
                    },
                    disposables);
                this.WatchCommittedVmValue((PositionVm x) => x.WVm.UserInput.Value,
                    (double w) =>
                    {
                        if (w.Equals(Model.W))
                            return;
                        Model = new Position(Model.X, Model.Y, Model.Z, Model.A, Model.B, Model.C, Model.U, Model.V, w);
                    },
                    disposables);
            });
        }

        /// <summary>
        /// Activates this view model and then each box's UserInput activator, for use where no view
        /// drives activation; the WhenActivated block therefore runs before the boxes are
        /// activated.
        /// </summary>
        public void NonFrameworkActivate()
        {
            Activator.Activate();

            XVm.UserInput.Activator.Activate();
            YVm.UserInput.Activator.Activate();
            ZVm.UserInput.Activator.Activate();

            AVm.UserInput.Activator.Activate();
            BVm.UserInput.Activator.Activate();
            CVm.UserInput.Activator.Activate();

            UVm.UserInput.Activator.Activate();
            VVm.UserInput.Activator.Activate();
            WVm.UserInput.Activator.Activate();
        }
        /// <summary>
        /// Follows the same order as NonFrameworkActivate: this view model's activation
        /// subscriptions are disposed first, then each box's input is deactivated.
        /// </summary>
        public void NonFrameworkDeactivate()
        {
            Activator.Deactivate();

            XVm.UserInput.Activator.Deactivate();
            YVm.UserInput.Activator.Deactivate();
            ZVm.UserInput.Activator.Deactivate();

            AVm.UserInput.Activator.Deactivate();
            BVm.UserInput.Activator.Deactivate();
            CVm.UserInput.Activator.Deactivate();

            UVm.UserInput.Activator.Deactivate();
            VVm.UserInput.Activator.Deactivate();
            WVm.UserInput.Activator.Deactivate();
        }

        /// <summary>
        /// Stores the model through the base class, then copies its nine components into the boxes.
        /// </summary>
        public override void AssignModel(Position model)
        {
            base.AssignModel(model);
            UpdateVmsWithModel(model);
        }

        /// <summary>
        /// Does not assign Model itself, so activation can call it without producing a model change
        /// here.
        /// </summary>
        private void UpdateVmsWithModel(Position model)
        {
            XVm.SetValue(model.X);
            YVm.SetValue(model.Y);
            ZVm.SetValue(model.Z);

            AVm.SetValue(model.A);
            BVm.SetValue(model.B);
            CVm.SetValue(model.C);

            UVm.SetValue(model.U);
            VVm.SetValue(model.V);
            WVm.SetValue(model.W);
        }

        /// <summary>
        /// Applies one units abbreviation and the format's base string and precision to X, Y, Z, U,
        /// V and W, the same components GetScaledLinear scales.
        /// </summary>
        public void AssignLinearDisplayUnits(String abbr, ValueFormat format)
        {
            XVm.SetDisplayUnits(abbr);
            XVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            YVm.SetDisplayUnits(abbr);
            YVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            ZVm.SetDisplayUnits(abbr);
            ZVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);

            UVm.SetDisplayUnits(abbr);
            UVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            VVm.SetDisplayUnits(abbr);
            VVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            WVm.SetDisplayUnits(abbr);
            WVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
        }
        /// <summary>
        /// Applies the angular units and format to A, B and C only.
        /// </summary>
        public void AssignAngularDisplayUnits(String abbr, ValueFormat format)
        {
            AVm.SetDisplayUnits(abbr);
            AVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            BVm.SetDisplayUnits(abbr);
            BVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
            CVm.SetDisplayUnits(abbr);
            CVm.SetValueFormat(format.BaseFormatString, format.BasePrecision);
        }
    }

    /// <summary>
    /// Wraps a PositionVm and pairs its Position with linear and angular units. The inner view
    /// model does the editing; this one turns units into display settings and rebuilds the unitized
    /// model.
    /// </summary>
    public class UnitizedPositionVm : EditableVmBase<UnitizedPosition>
    {
        public PositionVm PositionVm { get; private set; }

        public UnitizedPositionVm(EditingVmCommonServices services)
            : base(services)
        {
            // Created once in the constructor; the watcher below follows its Model during each
            // activation.
            PositionVm = new PositionVm(Services);

            this.WhenActivated((CompositeDisposable disposables) =>
            {
                // If Model is null at activation, UpdateVmsWithModel skips it and the inner editor
                // keeps its current values.
                UpdateVmsWithModel(Model);
                
                this.WatchCommittedVmValue((UnitizedPositionVm x) => x.PositionVm.Model,
               (Position pos) =>
               {
                   // With no model yet, any inner Position creates one; otherwise a Position that
                   // passes ValueEquals against the stored one is ignored.
                   if (Model != null)
                   {
                       if (Model.Position.ValueEquals(pos))
                           return;
                   }
                   // Units come from the provider's current user units, not from the previous
                   // model, so an edit also switches the model to whatever units the user has
                   // selected at that moment.
                   Model = new UnitizedPosition(Services.UnitDetailProvider.GetUserUnit(UnitDetailType.Linear),
                                                Services.UnitDetailProvider.GetUserUnit(UnitDetailType.Angular),
                                                pos);
               },
               disposables);
            });
        }

        /// <summary>
        /// Null-checks its own Activator before use, then activates the inner PositionVm and its
        /// boxes.
        /// </summary>
        public void NonFrameworkActivate()
        {
            if (Activator != null)
                Activator.Activate();
            this.PositionVm.NonFrameworkActivate();
        }

        /// <summary>
        /// Deactivates in the same order as activation: this view model first, then the inner
        /// editor.
        /// </summary>
        public void NonFrameworkDeactivate()
        {
            if (Activator != null)
                Activator.Deactivate();
            this.PositionVm.NonFrameworkDeactivate();
        }

        public override void AssignModel(UnitizedPosition model)
        {
            // Unlike PositionVm, this rejects a null model before anything is stored.
            if (model == null) throw new ArgumentNullException(nameof(model));

            base.AssignModel(model);
            UpdateVmsWithModel(model);
        }

        private void UpdateVmsWithModel(UnitizedPosition model)
        {
            if(model != null)
            {
                // Sets the units and formats on the boxes first, then hands the Position to the
                // inner editor, which fills them.
                PositionVm.AssignLinearDisplayUnits(model.LinearUnits.Abbreviation, Services.UnitDetailProvider.GetValueFormat(model.LinearUnits));
                PositionVm.AssignAngularDisplayUnits(model.AngularUnits.Abbreviation, Services.UnitDetailProvider.GetValueFormat(model.AngularUnits));

                PositionVm.AssignModel(model.Position);
            }
        }
    }
}
