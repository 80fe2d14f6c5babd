/*
 * Extends the Fanuc sheet-metal post processor with numbered laser-cutting technologies and
 * control-point numbering. At generation start, every operation's technologies are scanned and
 * each distinct parameter set gets a number, with near-identical sets sharing one. A list event
 * later writes that table one entry at a time through the MAZAK_TECHNOLOGY_* data. During cutting,
 * database events load the current technology's number and feedrate, leaving the number empty when
 * it repeats the last one emitted; a laser-off event clears that memory. Control points are
 * counted per operation and handed out again in rotation when a control-point list is written.
 */
namespace ZalsaNia.Cam.NC.PostProcessors.BasesSheetMetal.Fanuc.Mazak
{
    using System;
    using System.Collections.Generic;
    using ZalsaNia.Cam.NC.PostProcessors.Base;
    using ZalsaNia.Cam.NC.PostProcessors.BaseSheetMetal.Items;
    using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB;
    using ZalsaNia.Cam.NC.PostProcessors.Kernel.SX;

    public class PostProcessorBaseSheetMetalFanucMazakSpaceGear : PostProcessorBaseSheetMetalFanuc
    {
        // POST
        protected PPData MAZAK_TECHNOLOGY_NUMBER;

        /// <summary>
        /// Created and registered by name in LoadNewPPData, so they are only usable after that
        /// override has run.
        /// </summary>
        protected PPData MAZAK_DRILLING_NUMBER;
        protected PPData MAZAK_TECHNOLOGY_FOCAL;
        protected PPData MAZAK_TECHNOLOGY_PRESSURE;
        protected PPData MAZAK_TECHNOLOGY_POWER;
        protected PPData MAZAK_TECHNOLOGY_FREQUENCY;
        protected PPData MAZAK_TECHNOLOGY_PULSATION;
        protected PPData MAZAK_TECHNOLOGY_TEMPO;
        protected PPData MAZAK_CONTROL_POINT_NUMBER;

        /// <summary>
        /// Distinct technologies in first-seen order, rebuilt on each InitializeGenerate; each
        /// entry carries its assigned "MAZAK_TECHNOLOGY_NUMBER" data.
        /// </summary>
        private List<PPSheetMetalTechnology> mazakTechnologyList;
        /// <summary>
        /// Number of the last technology emitted; NaN means none since generation start or the last
        /// laser-off.
        /// </summary>
        private double currentTechnoNumber;
        /// <summary>
        /// Control points seen in the current operation; reset at OPERATION_BEGIN.
        /// </summary>
        private int controlPointCount;
        /// <summary>
        /// Rotating 1-based index used when listing control points; also reset at OPERATION_BEGIN.
        /// </summary>
        private int controlPointIndex;

        public override void LoadNewPPData()
        {
            base.LoadNewPPData();

            // The string names are the lookup keys for these data; "MAZAK_TECHNOLOGY_NUMBER" is
            // also the key written onto each technology during numbering.
            this.MAZAK_TECHNOLOGY_NUMBER = this.AddPPData("MAZAK_TECHNOLOGY_NUMBER");
            this.MAZAK_DRILLING_NUMBER = this.AddPPData("MAZAK_DRILLING_NUMBER");
            this.MAZAK_TECHNOLOGY_FOCAL = this.AddPPData("MAZAK_TECHNOLOGY_FOCAL");
            this.MAZAK_TECHNOLOGY_PRESSURE = this.AddPPData("MAZAK_TECHNOLOGY_PRESSURE");
            this.MAZAK_TECHNOLOGY_POWER = this.AddPPData("MAZAK_TECHNOLOGY_POWER");
            this.MAZAK_TECHNOLOGY_FREQUENCY = this.AddPPData("MAZAK_TECHNOLOGY_FREQUENCY");
            this.MAZAK_TECHNOLOGY_PULSATION = this.AddPPData("MAZAK_TECHNOLOGY_PULSATION");
            this.MAZAK_TECHNOLOGY_TEMPO = this.AddPPData("MAZAK_TECHNOLOGY_TEMPO");
            this.MAZAK_CONTROL_POINT_NUMBER = this.AddPPData("MAZAK_CONTROL_POINT_NUMBER");
        }

        public override void InitializeGenerate()
        {
            base.InitializeGenerate();

            // Clearing the memory makes sure the first technology event of a run does not treat
            // its number as a repeat of an earlier run.
            this.currentTechnoNumber = Double.NaN;

            // Numbering must happen here, before any event reads "MAZAK_TECHNOLOGY_NUMBER" from a
            // technology or writes the list.
            this.MazakUpdateTechnologyNumbers();
        }

        private void MazakUpdateTechnologyNumbers()
        {
            this.mazakTechnologyList = new List<PPSheetMetalTechnology>();

            // Math.Round keeps a NaN parameter as NaN, so a missing setting falls back to 1.
            // Example: first 100 and increment 10 give 100, 110, 120.
            Double parameterValue = Math.Round(this.GetParameterValue("MAZAK_SPECIFIC", "first_technology_subprogram_number"));
            Int32 currentTechnologyNumber = (Double.IsNaN(parameterValue)) ? 1 : (Int32)parameterValue;
            parameterValue = Math.Round(this.GetParameterValue("MAZAK_SPECIFIC", "increment_technology_subprogram_number"));
            // A zero increment is replaced by 1, so that distinct technologies never share a
            // number.
            Int32 incrementTechnologyNumber = (Double.IsNaN(parameterValue) || UtilMath.IsEqual(parameterValue, 0)) ? 1 : (Int32)parameterValue;

            foreach (PPSheetMetalOperation inOperation in this.SheetMetalOperationList)
            {
                // Operations with no single main technology carry per-profile lists instead; their
                // lead-in, main and lead-out lists are numbered in that order.
                if (inOperation.MainTechnology == null)
                {
                    foreach (PPSheetMetalTechnology inTechno in inOperation.ProfileLeadInTechnologiesList)
                    {
                        if (!this.IsTechnologyAlreadyInList(inTechno))
                        {
                            // A number is only consumed when no matching entry exists, so numbers
                            // stay consecutive steps of the increment.
                            inTechno.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                            mazakTechnologyList.Add(inTechno);
                            currentTechnologyNumber += incrementTechnologyNumber;
                        }
                    }

                    foreach (PPSheetMetalTechnology inTechno in inOperation.ProfileMainTechnologiesList)
                    {
                        if (!this.IsTechnologyAlreadyInList(inTechno))
                        {
                            inTechno.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                            mazakTechnologyList.Add(inTechno);
                            currentTechnologyNumber += incrementTechnologyNumber;
                        }
                    }

                    foreach (PPSheetMetalTechnology inTechno in inOperation.ProfileLeadOutTechnologiesList)
                    {
                        if (!this.IsTechnologyAlreadyInList(inTechno))
                        {
                            inTechno.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                            mazakTechnologyList.Add(inTechno);
                            currentTechnologyNumber += incrementTechnologyNumber;
                        }
                    }
                }
                else
                {
                    // Lead-in and lead-out are optional here, but MainTechnology is known to be
                    // non-null in this branch.
                    if (inOperation.LeadInTechnology != null && !this.IsTechnologyAlreadyInList(inOperation.LeadInTechnology))
                    {
                        inOperation.LeadInTechnology.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                        mazakTechnologyList.Add(inOperation.LeadInTechnology);
                        currentTechnologyNumber += incrementTechnologyNumber;
                    }

                    if (!this.IsTechnologyAlreadyInList(inOperation.MainTechnology))
                    {
                        inOperation.MainTechnology.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                        mazakTechnologyList.Add(inOperation.MainTechnology);
                        currentTechnologyNumber += incrementTechnologyNumber;
                    }

                    if (inOperation.LeadOutTechnology != null && !this.IsTechnologyAlreadyInList(inOperation.LeadOutTechnology))
                    {
                        inOperation.LeadOutTechnology.SetData("MAZAK_TECHNOLOGY_NUMBER", currentTechnologyNumber);
                        mazakTechnologyList.Add(inOperation.LeadOutTechnology);
                        currentTechnologyNumber += incrementTechnologyNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Has a side effect: on a match, the probe technology is given the existing entry's
        /// number. That is how duplicates receive a number without being added. The first matching
        /// entry wins.
        /// </summary>
        private Boolean IsTechnologyAlreadyInList(PPSheetMetalTechnology inTechno)
        {
            foreach (PPSheetMetalTechnology inSelectedTechno in this.mazakTechnologyList)
            {
                if (this.IsMazakSameTechnology(inSelectedTechno, inTechno))
                {
                    inTechno.SetData("MAZAK_TECHNOLOGY_NUMBER", inSelectedTechno.GetData("MAZAK_TECHNOLOGY_NUMBER"));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two technologies match when every listed value differs by no more than its tolerance.
        /// Example: powers 2000 and 2000.4 are within 0.5 and match, but 2000 and 2001 are not.
        /// Matching is not transitive, so the result depends on the order in which technologies
        /// were listed.
        /// </summary>
        private Boolean IsMazakSameTechnology(PPSheetMetalTechnology inTechnoA, PPSheetMetalTechnology inTechnoB)
        {
            if (Math.Abs(inTechnoA.GetDataValue("Pressure") - inTechnoB.GetDataValue("Pressure")) > 0.05)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("Power") - inTechnoB.GetDataValue("Power")) > 0.5)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("Frequency") - inTechnoB.GetDataValue("Frequency")) > 0.5)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("Pulsation") - inTechnoB.GetDataValue("Pulsation")) > 0.5)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("Frequency") - inTechnoB.GetDataValue("Frequency")) > 0.5)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("Tempo") - inTechnoB.GetDataValue("Tempo")) > 0.05)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("TECHNOLOGY_FEEDRATE") - inTechnoB.GetDataValue("TECHNOLOGY_FEEDRATE")) > 0.5)
            {
                return false;
            }

            if (Math.Abs(inTechnoA.GetDataValue("LENS_FOCAL_DISTANCE") - inTechnoB.GetDataValue("LENS_FOCAL_DISTANCE")) > 0.0005)
            {
                return false;
            }

            return true;
        }

        public override void LoadDelegateDatabaseData()
        {
            base.LoadDelegateDatabaseData();

            // Runs whenever the database FEEDRATE changes, so the technology's feedrate always
            // overrides it while a technology is current.
            this.AddDelegateDatabaseValueChange("FEEDRATE", this.MazakSheetMetalDatabaseFeedrateChange);
        }

        /// <summary>
        /// Leaves FEEDRATE as the database set it when no technology is current; the argument is
        /// not used, which is why other handlers pass null.
        /// </summary>
        private void MazakSheetMetalDatabaseFeedrateChange(PPData inPpData)
        {
            if (this.CurrentSheetMetalTechnology != null)
            {
                this.FEEDRATE.Value = this.CurrentSheetMetalTechnology.GetDataValue("TECHNOLOGY_FEEDRATE");
            }
        }

        public override void LoadDelegateDatabaseEvent()
        {
            base.LoadDelegateDatabaseEvent();

            this.AddDelegateDatabaseEvent("OPERATION_BEGIN", this.MazakSheetMetalDatabaseOperationBegin);

            this.AddDelegateDatabaseEvent("CYCLE_CONTROL,POINT", this.MazakSheetMetalDatabaseCycleControlPoint);

            this.AddDelegateDatabaseEvent("CUT_TECHNOLOGY,SHEETMETAL", this.MazakSheetMetalDatabaseTechnology);

            this.AddDelegateDatabaseEvent("CUT_DRILLING,SHEETMETAL", this.MazakSheetMetalDatabaseCutDrilling);

            this.AddDelegateDatabaseEvent("CUT_BEAM_STATE,SHEETMETAL", this.MazakSheetMetalDatabaseCutBeamState);
        }

        private Boolean MazakSheetMetalDatabaseOperationBegin(String inEventName)
        {
            // Both counters start fresh for each operation, so control-point numbers restart at 1
            // per operation.
            this.controlPointCount = 0;
            this.controlPointIndex = 0;
            this.MazakSheetMetalDatabaseFeedrateChange(null);
            return true;
        }

        private Boolean MazakSheetMetalDatabaseCycleControlPoint(String inEventName)
        {
            // Numbers are 1-based: the first control point gets 1.
            ++this.controlPointCount;
            this.MAZAK_CONTROL_POINT_NUMBER.Value = this.controlPointCount;
            return true;
        }

        private Boolean MazakSheetMetalDatabaseTechnology(String inEventName)
        {
            // Cleared first, so the number stays empty when there is no current technology.
            this.MAZAK_TECHNOLOGY_NUMBER.DataVoid();

            if (this.CurrentSheetMetalTechnology != null)
            {
                this.MAZAK_TECHNOLOGY_NUMBER.Value = this.CurrentSheetMetalTechnology.GetDataValue("MAZAK_TECHNOLOGY_NUMBER");
            }

            if (!this.MAZAK_TECHNOLOGY_NUMBER.IsDataVoid())
            {
                Double technologyNumber = this.MAZAK_TECHNOLOGY_NUMBER.Value;
                // A technology equal to the last one emitted leaves the number empty, so it is not
                // output again. currentTechnoNumber is still updated from the local copy taken
                // before clearing.
                if (UtilMath.IsEqual(technologyNumber, this.currentTechnoNumber))
                {
                    this.MAZAK_TECHNOLOGY_NUMBER.DataVoid();
                }

                this.currentTechnoNumber = technologyNumber;
            }

            // The feedrate is refreshed from the new technology and generated at every technology
            // event, even when the number is suppressed.
            this.MazakSheetMetalDatabaseFeedrateChange(null);
            this.FEEDRATE.Generate();
            return true;
        }

        private Boolean MazakSheetMetalDatabaseCutDrilling(String inEventName)
        {
            this.MAZAK_DRILLING_NUMBER.DataVoid();

            // The drilling number is only filled for sub-program drilling on an operation that has
            // a technology; otherwise it stays empty.
            if (this.DatabaseText("SHEETMETAL_CUT_DRILLING_TYPE") == "DRILLING_USING_SUB_PROGRAM" && this.CurrentSheetMetalOperation.Technology != null)
            {
                this.MAZAK_DRILLING_NUMBER.Value = this.CurrentSheetMetalOperation.Technology.GetDataValue("SUBPROGRAM_NUMBER");
            }

            return true;
        }

        private Boolean MazakSheetMetalDatabaseCutBeamState(String inEventName)
        {
            if (this.DatabaseText("CUT_BEAM_STATE") == "LASER_OFF")
            {
                // Forgetting the last number after laser-off makes the next technology event
                // output its number again, even if it is unchanged.
                this.currentTechnoNumber = Double.NaN;
            }

            return true;
        }

        public override void LoadDelegateEvent()
        {
            base.LoadDelegateEvent();

            this.AddDelegateEventBeforeExecute("MYDEFINE_MAZAK_TECHNOLOGY_LIST,CALL", this.MazakSheetMetalTechnologyList);
            this.AddDelegateEventBeforeExecute("DEFINE_SUBPROGRAM_SEQUENCE_LINE", this.MazakSheetMetalSubprogramSequenceLine);
            this.AddDelegateEventBeforeExecute("DEFINE_LIST_CYCLE_CONTROL,POINT", this.MazakSheetMetalListCycleControlPoint);
        }

        /// <summary>
        /// Writes one DEFINE_MAZAK_TECHNOLOGY_LIST event per distinct technology, in numbering
        /// order, reusing the shared data objects for each entry.
        /// </summary>
        private Boolean MazakSheetMetalTechnologyList(String inPpEventName)
        {
            // The number, feedrate value and its IsEmptyInFormat flag are saved and restored, so
            // the list does not alter the modal state seen by later output. The other
            // MAZAK_TECHNOLOGY_* values keep the last entry's values.
            Double savedTechnologyNumber = this.MAZAK_TECHNOLOGY_NUMBER.Value;
            Double savedFeedrate = this.FEEDRATE.Value;
            Boolean savedFeedrateIsEmptyInFormat = this.FEEDRATE.IsEmptyInFormat;

            foreach (PPSheetMetalTechnology inTechno in this.mazakTechnologyList)
            {
                this.MAZAK_TECHNOLOGY_NUMBER.Value = inTechno.GetDataValue("MAZAK_TECHNOLOGY_NUMBER");
                // The focal distance is scaled by 1000 before output. Results above 5000 are
                // replaced by the fixed value 330.
                this.MAZAK_TECHNOLOGY_FOCAL.Value = inTechno.GetDataValue("LENS_FOCAL_DISTANCE") * 1000;
                if (this.MAZAK_TECHNOLOGY_FOCAL.Value > 5000)
                {
                    this.MAZAK_TECHNOLOGY_FOCAL.Value = 330;
                }

                // Pressure is divided by 100000 for output; the other values are passed through
                // unchanged.
                this.MAZAK_TECHNOLOGY_PRESSURE.Value = inTechno.GetDataValue("Pressure") / 100000.0;
                this.MAZAK_TECHNOLOGY_POWER.Value = inTechno.GetDataValue("Power");
                this.MAZAK_TECHNOLOGY_FREQUENCY.Value = inTechno.GetDataValue("Frequency");
                this.MAZAK_TECHNOLOGY_PULSATION.Value = inTechno.GetDataValue("Pulsation");
                this.MAZAK_TECHNOLOGY_TEMPO.Value = inTechno.GetDataValue("Tempo");

                this.FEEDRATE.Value = inTechno.GetDataValue("TECHNOLOGY_FEEDRATE");
                // ReloadEmpty is called after each feedrate assignment, before the list event
                // runs; the saved IsEmptyInFormat flag is restored after the loop.
                this.FEEDRATE.ReloadEmpty();

                this.ExecuteEvent("DEFINE_MAZAK_TECHNOLOGY_LIST");
            }

            this.MAZAK_TECHNOLOGY_NUMBER.Value = savedTechnologyNumber;
            this.FEEDRATE.Value = savedFeedrate;
            this.FEEDRATE.IsEmptyInFormat = savedFeedrateIsEmptyInFormat;

            return true;
        }

        /// <summary>
        /// Returns false only when the subprogram sequence line is exactly "M99", and true for any
        /// other text.
        /// </summary>
        private Boolean MazakSheetMetalSubprogramSequenceLine(String inPpEventName)
        {
            return this.SUBPROGRAM_SEQUENCE_LINE.Text != "M99";
        }

        /// <summary>
        /// Hands out numbers 1..controlPointCount in rotation. Example: with 3 counted points,
        /// successive calls give 1, 2, 3, 1. With no counted points, every call gives 1.
        /// </summary>
        private Boolean MazakSheetMetalListCycleControlPoint(String inPpEventName)
        {
            ++this.controlPointIndex;
            if (this.controlPointIndex > this.controlPointCount)
            {
                this.controlPointIndex = 1;
            }

            this.MAZAK_CONTROL_POINT_NUMBER.Value = this.controlPointIndex;
            // The cycle start takes the current cycle X/Y and uses the database clearance altitude
            // as its Z.
            this.CYCLE_START_X.Value = this.CYCLE_X.Value;
            this.CYCLE_START_Y.Value = this.CYCLE_Y.Value;
            this.CYCLE_START_Z.Value = this.DatabaseValue("CYCLE_CLEARANCE_ALTITUDE");

            return true;
        }
    }
}
