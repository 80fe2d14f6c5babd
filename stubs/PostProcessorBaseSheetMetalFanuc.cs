// Plain stand-in for the CAM system's post-processor kernel and its base post for Fanuc sheet-metal
// machines: it reads the post's definition and a toolpath file, replays the toolpath's records and
// writes the NC lines of each event.
namespace ZalsaNia.Cam.NC.PostProcessors.BasesSheetMetal.Fanuc
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using ZalsaNia.Cam.NC.PostProcessors.Base;
    using ZalsaNia.Cam.NC.PostProcessors.BaseSheetMetal.Items;
    using ZalsaNia.Cam.NC.PostProcessors.Kernel.DB;

    public class PostProcessorBaseSheetMetalFanuc
    {
        protected PPData FEEDRATE;
        protected PPData SUBPROGRAM_SEQUENCE_LINE;
        protected PPData CYCLE_X;
        protected PPData CYCLE_Y;
        protected PPData CYCLE_START_X;
        protected PPData CYCLE_START_Y;
        protected PPData CYCLE_START_Z;

        private static readonly Regex dataPattern = new Regex(@"\{(\w+)\}");

        private readonly Dictionary<String, PPData> ppDataList = new Dictionary<String, PPData>();
        private readonly Dictionary<(String, String), String> parameterList = new Dictionary<(String, String), String>();
        private readonly List<(String, String)> eventLineList = new List<(String, String)>();
        private readonly Dictionary<String, String> databaseFieldList = new Dictionary<String, String>();
        private readonly Dictionary<String, PPSheetMetalTechnology> technologyList = new Dictionary<String, PPSheetMetalTechnology>();
        private readonly List<(String, Action<PPData>)> databaseValueChangeList = new List<(String, Action<PPData>)>();
        private readonly List<(String, Func<String, Boolean>)> databaseEventList = new List<(String, Func<String, Boolean>)>();
        private readonly List<(String, Func<String, Boolean>)> eventBeforeExecuteList = new List<(String, Func<String, Boolean>)>();
        private TextWriter output;

        protected List<PPSheetMetalOperation> SheetMetalOperationList { get; } = new List<PPSheetMetalOperation>();

        protected PPSheetMetalOperation CurrentSheetMetalOperation { get; private set; }

        protected PPSheetMetalTechnology CurrentSheetMetalTechnology { get; private set; }

        // Runs the post: reads the definition, loads the data and delegates, reads the toolpath's
        // declarations, then replays its records in order.
        public void Generate(TextReader inDefinition, TextReader inToolpath, TextWriter inOutput)
        {
            this.output = inOutput;
            this.ReadDefinition(inDefinition);
            this.LoadNewPPData();
            this.LoadDelegateDatabaseData();
            this.LoadDelegateDatabaseEvent();
            this.LoadDelegateEvent();

            List<PPDatabaseRecord> records = PPDatabaseRecord.Read(inToolpath).ToList();
            records.RemoveAll(this.ReadDeclaration);
            this.InitializeGenerate();
            records.ForEach(this.ReplayRecord);
        }

        public virtual void LoadNewPPData()
        {
            this.FEEDRATE = this.AddPPData("FEEDRATE");
            this.SUBPROGRAM_SEQUENCE_LINE = this.AddPPData("SUBPROGRAM_SEQUENCE_LINE");
            this.CYCLE_X = this.AddPPData("CYCLE_X");
            this.CYCLE_Y = this.AddPPData("CYCLE_Y");
            this.CYCLE_START_X = this.AddPPData("CYCLE_START_X");
            this.CYCLE_START_Y = this.AddPPData("CYCLE_START_Y");
            this.CYCLE_START_Z = this.AddPPData("CYCLE_START_Z");
        }

        public virtual void LoadDelegateDatabaseData()
        {
        }

        public virtual void LoadDelegateDatabaseEvent()
        {
        }

        public virtual void LoadDelegateEvent()
        {
        }

        public virtual void InitializeGenerate()
        {
        }

        public PPData AddPPData(String inName)
        {
            PPData ppData = new PPData(this, inName);
            this.ppDataList[inName] = ppData;
            return ppData;
        }

        public void AddDelegateDatabaseValueChange(String inDataName, Action<PPData> inDelegate)
        {
            this.databaseValueChangeList.Add((inDataName, inDelegate));
        }

        public void AddDelegateDatabaseEvent(String inEventName, Func<String, Boolean> inDelegate)
        {
            this.databaseEventList.Add((inEventName, inDelegate));
        }

        public void AddDelegateEventBeforeExecute(String inEventName, Func<String, Boolean> inDelegate)
        {
            this.eventBeforeExecuteList.Add((inEventName, inDelegate));
        }

        // Writes the event's definition lines, unless a delegate run before it returns false.
        public void ExecuteEvent(String inEventName)
        {
            if (!RunDelegates(this.eventBeforeExecuteList, inEventName))
            {
                return;
            }

            foreach ((String inName, String inLine) in this.eventLineList.Where(inEventLine => inEventLine.Item1 == inEventName))
            {
                if (inLine.StartsWith('@'))
                {
                    this.ExecuteEvent(inLine.Substring(1));
                }
                else
                {
                    this.WriteLine(inLine);
                }
            }
        }

        public Double GetParameterValue(String inSection, String inName)
        {
            return ParseValue(this.parameterList.GetValueOrDefault((inSection, inName)));
        }

        // The last value of that toolpath field, null when missing.
        public String DatabaseText(String inName)
        {
            return this.databaseFieldList.GetValueOrDefault(inName);
        }

        public Double DatabaseValue(String inName)
        {
            return ParseValue(this.DatabaseText(inName));
        }

        private static Double ParseValue(String inText)
        {
            return Double.TryParse(inText, NumberStyles.Float, CultureInfo.InvariantCulture, out Double value) ? value : Double.NaN;
        }

        // True when no delegate added for the name returns false; every one of them runs.
        private static Boolean RunDelegates(List<(String, Func<String, Boolean>)> inDelegateList, String inEventName)
        {
            Boolean isExecuted = true;
            foreach ((String inName, Func<String, Boolean> inDelegate) in inDelegateList.Where(inItem => inItem.Item1 == inEventName))
            {
                isExecuted &= inDelegate(inEventName);
            }

            return isExecuted;
        }

        // INI: [SECTION], NAME=value and ';' comments; the lines of [EVENTS] are the events' NC lines.
        private void ReadDefinition(TextReader inDefinition)
        {
            String section = String.Empty;
            for (String line = inDefinition.ReadLine()?.Trim(); line != null; line = inDefinition.ReadLine()?.Trim())
            {
                Int32 equal = line.IndexOf('=');
                if (line.StartsWith('['))
                {
                    section = line.Trim('[', ']');
                }
                else if (!line.StartsWith(';') && equal > 0)
                {
                    if (section == "EVENTS")
                    {
                        this.eventLineList.Add((line.Substring(0, equal), line.Substring(equal + 1)));
                    }
                    else
                    {
                        this.parameterList[(section, line.Substring(0, equal))] = line.Substring(equal + 1);
                    }
                }
            }
        }

        // True for a declaration, read before the replay: TECHNOLOGY id NAME=number ..., or
        // OPERATION NAME=id ..., where a list takes ids separated by commas.
        private Boolean ReadDeclaration(PPDatabaseRecord inRecord)
        {
            if (inRecord.Name == "TECHNOLOGY")
            {
                PPSheetMetalTechnology technology = new PPSheetMetalTechnology();
                this.technologyList[inRecord.Fields[0].Key] = technology;
                foreach (KeyValuePair<String, String> inField in inRecord.Fields.Skip(1))
                {
                    technology.SetData(inField.Key, ParseValue(inField.Value));
                }

                return true;
            }

            if (inRecord.Name != "OPERATION")
            {
                return false;
            }

            PPSheetMetalOperation operation = new PPSheetMetalOperation();
            this.SheetMetalOperationList.Add(operation);
            foreach (KeyValuePair<String, String> inField in inRecord.Fields)
            {
                PropertyInfo property = typeof(PPSheetMetalOperation).GetProperty(inField.Key);
                List<PPSheetMetalTechnology> technologies = inField.Value.Split(',').Select(inId => this.technologyList[inId]).ToList();
                if (property.PropertyType == typeof(PPSheetMetalTechnology))
                {
                    property.SetValue(operation, technologies[0]);
                }
                else
                {
                    ((List<PPSheetMetalTechnology>)property.GetValue(operation)).AddRange(technologies);
                }
            }

            return true;
        }

        private void ReplayRecord(PPDatabaseRecord inRecord)
        {
            foreach (KeyValuePair<String, String> inField in inRecord.Fields)
            {
                this.databaseFieldList[inField.Key] = inField.Value;
                if (inField.Key == "OPERATION")
                {
                    this.CurrentSheetMetalOperation = this.SheetMetalOperationList[Int32.Parse(inField.Value) - 1];
                }
                else if (inField.Key == "TECHNOLOGY")
                {
                    this.CurrentSheetMetalTechnology = this.technologyList[inField.Value];
                }
                else if (this.ppDataList.TryGetValue(inField.Key, out PPData ppData))
                {
                    Double value = ParseValue(inField.Value);
                    if (Double.IsNaN(value))
                    {
                        ppData.Text = inField.Value;
                    }
                    else
                    {
                        ppData.Value = value;
                    }

                    foreach ((String inName, Action<PPData> inDelegate) in this.databaseValueChangeList.Where(inItem => inItem.Item1 == inField.Key))
                    {
                        inDelegate(ppData);
                    }
                }
            }

            if (RunDelegates(this.databaseEventList, inRecord.Name))
            {
                this.ExecuteEvent(inRecord.Name);
            }
        }

        // {DATA} gives the data's text; a word whose data is void or empty in format is left out,
        // and a line whose every such word is left out is not written.
        private void WriteLine(String inLine)
        {
            List<String> words = new List<String>();
            List<PPData> printedList = new List<PPData>();
            Boolean hasData = false;
            foreach (String inWord in inLine.Split(' '))
            {
                List<PPData> dataList = dataPattern.Matches(inWord).Select(inMatch => this.ppDataList.GetValueOrDefault(inMatch.Groups[1].Value)).ToList();
                hasData |= dataList.Count > 0;
                if (dataList.Any(inData => inData == null || inData.IsDataVoid() || inData.IsEmptyInFormat))
                {
                    continue;
                }

                words.Add(dataPattern.Replace(inWord, inMatch => this.ppDataList[inMatch.Groups[1].Value].Text));
                printedList.AddRange(dataList);
            }

            if (hasData && printedList.Count == 0)
            {
                return;
            }

            this.output.WriteLine(String.Join(" ", words));
            // FEEDRATE is modal: once printed it stays empty until its value changes.
            if (printedList.Contains(this.FEEDRATE))
            {
                this.FEEDRATE.IsEmptyInFormat = true;
            }
        }
    }
}
