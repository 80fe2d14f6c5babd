/*
 * Runs the Mazak Space Gear post on small inline toolpaths and checks the NC lines it prints. Each
 * test passes a toolpath, often opened by the shared technology and operation declarations,
 * through Run, sometimes with a definition of its own. The expected lines fix how technologies are
 * numbered, listed and called, how the modal feed prints, and how drilling calls, control points
 * and subprogram lines come out.
 */
namespace ZalsaNia.Cam.NC.PostProcessors.BasesSheetMetal.Fanuc.Mazak.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public class PostProcessorBaseSheetMetalFanucMazakSpaceGearTests
    {
        private static readonly String Definition = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PostProcessorBaseSheetMetalFanucMazakSpaceGear.ini"));

        // Technologies 1 and 2 are numbered 100 and 110; 3 is the drilling technology of operation 1.
        private const String Declarations =
            "TECHNOLOGY 1 Pressure=1200000 Power=4000 Frequency=1000 Pulsation=50 Tempo=0.2 TECHNOLOGY_FEEDRATE=3000 LENS_FOCAL_DISTANCE=0.0075\n" +
            "TECHNOLOGY 2 TECHNOLOGY_FEEDRATE=6000 LENS_FOCAL_DISTANCE=6\nTECHNOLOGY 3 SUBPROGRAM_NUMBER=9001\n" +
            "OPERATION LeadInTechnology=1 MainTechnology=2 Technology=3\nOPERATION MainTechnology=2\n";

        /// <summary>
        /// Each call builds a new post, so no state carries over between runs. A null definition
        /// means the shipped one, and empty output lines are dropped so only printed lines are
        /// compared.
        /// </summary>
        private static String[] Run(String inToolpath, String inDefinition = null)
        {
            StringWriter output = new StringWriter();
            new PostProcessorBaseSheetMetalFanucMazakSpaceGear().Generate(new StringReader(inDefinition ?? Definition), new StringReader(inToolpath), output);
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void NumbersTechnologiesInTheOrderFirstMetAndEqualOnesShareANumber()
        {
            // Technology 4 equals 1; operation 2 has no main technology, so its profile lists are numbered.
            String[] lines = Run("TECHNOLOGY 1 Power=1\nTECHNOLOGY 2 Power=2\nTECHNOLOGY 3 Power=3\nTECHNOLOGY 4 Power=1\nTECHNOLOGY 5 Power=5\nTECHNOLOGY 6 Power=6\nTECHNOLOGY 7 Power=7\n" +
                "OPERATION LeadInTechnology=2 MainTechnology=1 LeadOutTechnology=6\n" +
                "OPERATION ProfileLeadInTechnologiesList=3 ProfileMainTechnologiesList=2,5 ProfileLeadOutTechnologiesList=4,7\nPROGRAM_BEGIN\nCUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=4\n");
            // Numbers start at 100 and step by 10 in the order met: technologies 2, 1 and 6 get
            // 100 to 120, then 3, 5 and 7 get 130 to 150. Technology 2 repeats, and 4 shares 110
            // with its equal, 1.
            Assert.Equal(new[] { "%", "O1000", "P100 S2", "P110 S1", "P120 S6", "P130 S3", "P140 S5", "P150 S7", "M98 P110" }, lines);
        }

        /// <summary>
        /// A missing first number and a missing increment both act as 1, and an increment of 0 also
        /// acts as 1.
        /// </summary>
        [Theory]
        [InlineData("", "P1 P2 P3")]
        [InlineData("[MAZAK_SPECIFIC]\nfirst_technology_subprogram_number=100\nincrement_technology_subprogram_number=0\n", "P100 P101 P102")]
        public void NumbersFromOneByOneWhenParametersAreMissingOrZero(String inParameters, String inNumbers)
        {
            String[] lines = Run("TECHNOLOGY 1 Power=1\nTECHNOLOGY 2 Power=2\nTECHNOLOGY 3 Power=3\nOPERATION LeadInTechnology=1 MainTechnology=2 LeadOutTechnology=3\nPROGRAM_BEGIN\n",
                inParameters + "[EVENTS]\nPROGRAM_BEGIN=@MYDEFINE_MAZAK_TECHNOLOGY_LIST,CALL\nDEFINE_MAZAK_TECHNOLOGY_LIST=P{MAZAK_TECHNOLOGY_NUMBER}\n");
            Assert.Equal(inNumbers, String.Join(" ", lines));
        }

        /// <summary>
        /// Focal distances 0.0004 apart share number 100 and 0.0006 apart do not; powers 0.4 apart
        /// share it and 0.6 apart do not.
        /// </summary>
        [Theory]
        [InlineData("LENS_FOCAL_DISTANCE=0.0075", "LENS_FOCAL_DISTANCE=0.0079", "M98 P100")]
        [InlineData("LENS_FOCAL_DISTANCE=0.0075", "LENS_FOCAL_DISTANCE=0.0081", "M98 P110")]
        [InlineData("Power=4000", "Power=4000.4", "M98 P100")]
        [InlineData("Power=4000", "Power=4000.6", "M98 P110")]
        public void SharesANumberOnlyWithinTheTolerances(String inDataA, String inDataB, String inCall)
        {
            String[] lines = Run($"TECHNOLOGY 1 {inDataA}\nTECHNOLOGY 2 {inDataB}\nOPERATION LeadInTechnology=1 MainTechnology=2\nCUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=2\n");
            Assert.Equal(new[] { inCall }, lines);
        }

        [Fact]
        public void ListsEachTechnologyWithItsFeedAndScaledValuesAndAFocalAbove5000As330()
        {
            // The feed printed before the list is printed again in the list.
            String[] lines = Run(Declarations + "FEEDRATE FEEDRATE=3000\nPROGRAM_BEGIN\n");
            // Focal distance 0.0075 prints as E7.5 and pressure 1200000 as R12; technology 2's
            // focal distance 6 would scale to 6000, which is above 5000, so it prints as E330.
            Assert.Equal(new[] { "F3000", "%", "O1000", "P100 E7.5 R12 S4000 H1000 Q50 T0.2 F3000", "P110 E330 F6000" }, lines);
        }

        [Fact]
        public void KeepsTheTechnologyNumberAndThePrintedFeedrateAfterTheList()
        {
            // The appended line prints P100 for technology 1 but leaves out the feed 3000, which
            // the list already printed and which has not changed; the later FEEDRATE=3000 record
            // then prints nothing.
            String[] lines = Run(Declarations + "CUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=1\nPROGRAM_BEGIN\nFEEDRATE FEEDRATE=3000\n", Definition + "PROGRAM_BEGIN=P{MAZAK_TECHNOLOGY_NUMBER} F{FEEDRATE}\n");
            Assert.Equal("P100", lines[^1]);
        }

        [Fact]
        public void CallsATechnologyWithItsFeedOnlyWhenItChangesOrAfterTheLaserIsOff()
        {
            String[] lines = Run(Declarations + "CUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=1\nCUT_BEAM_STATE,SHEETMETAL CUT_BEAM_STATE=LASER_ON\nCUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=1\n" +
                "CUT_BEAM_STATE,SHEETMETAL CUT_BEAM_STATE=LASER_OFF\nCUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=1\nCUT_TECHNOLOGY,SHEETMETAL TECHNOLOGY=2\n");
            // Technology 1 repeated with the laser on prints nothing. After LASER_OFF it is called
            // again without F, since 3000 is unchanged, and technology 2 prints its new feed
            // before its call.
            Assert.Equal(new[] { "F3000", "M98 P100", "M98 P100", "F6000", "M98 P110" }, lines);
        }

        [Fact]
        public void TakesTheFeedrateFromTheCurrentTechnologyElseFromTheRecord()
        {
            String[] lines = Run(Declarations + "FEEDRATE FEEDRATE=2500\nOPERATION_BEGIN OPERATION=1 TECHNOLOGY=1\nFEEDRATE TECHNOLOGY=2 FEEDRATE=2500\n");
            // With no technology yet, the record's own 2500 prints. Then technologies 1 and 2 give
            // 3000 and 6000, and the second record's 2500 is not used.
            Assert.Equal(new[] { "F2500", "F3000", "F6000" }, lines);
        }

        [Fact]
        public void CallsTheDrillingSubprogramOnlyForDrillingBySubprogramWithATechnology()
        {
            String[] lines = Run(Declarations + "CUT_DRILLING,SHEETMETAL OPERATION=1 SHEETMETAL_CUT_DRILLING_TYPE=DRILLING_USING_SUB_PROGRAM\n" +
                "CUT_DRILLING,SHEETMETAL SHEETMETAL_CUT_DRILLING_TYPE=DRILLING_USING_MACRO\nCUT_DRILLING,SHEETMETAL OPERATION=2 SHEETMETAL_CUT_DRILLING_TYPE=DRILLING_USING_SUB_PROGRAM\n");
            // The macro record keeps operation 1 but prints nothing, and operation 2 has no
            // drilling technology. 9001 is technology 3's subprogram number.
            Assert.Equal(new[] { "M98 P9001" }, lines);
        }

        [Fact]
        public void NumbersControlPointsPerOperationAndListsThemInTurnAtTheClearanceAltitude()
        {
            // The second operation numbers and lists its points from 1 again.
            String points = "OPERATION_BEGIN\nCYCLE_CONTROL,POINT CYCLE_X=1 CYCLE_Y=2\nCYCLE_CONTROL,POINT CYCLE_X=3 CYCLE_Y=4\n" +
                "DEFINE_LIST_CYCLE_CONTROL,POINT CYCLE_CLEARANCE_ALTITUDE=5\nDEFINE_LIST_CYCLE_CONTROL,POINT\nDEFINE_LIST_CYCLE_CONTROL,POINT\n";
            String[] lines = Run(points + points);
            // Listing cycles through the operation's two points and wraps back to P1. Every listed
            // line carries the last X3 Y4 and the clearance altitude 5, which is given only once.
            Assert.Equal(new[] { "P1 X1 Y2", "P2 X3 Y4", "P1 X3 Y4 Z5", "P2 X3 Y4 Z5", "P1 X3 Y4 Z5" }, lines[..5]);
            // OPERATION_BEGIN restarts the numbering, so both halves print the same lines.
            Assert.Equal(lines[..5], lines[5..]);
        }

        [Fact]
        public void WritesSubprogramLinesButNeverM99()
        {
            String[] lines = Run("DEFINE_SUBPROGRAM_SEQUENCE_LINE SUBPROGRAM_SEQUENCE_LINE=G40\nDEFINE_SUBPROGRAM_SEQUENCE_LINE SUBPROGRAM_SEQUENCE_LINE=M99\n");
            Assert.Equal(new[] { "G40" }, lines);
        }
    }
}
