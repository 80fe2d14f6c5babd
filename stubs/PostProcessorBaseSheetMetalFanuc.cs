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
        private readonly Dictionary<String, List<String>> eventLineList = new Dictionary<String, List<String>>();
        private readonly Dictionary<String, String> databaseFieldList = new Dictionary<String, String>();
        private readonly Dictionary<String, PPSheetMetalTechnology> technologyList = new Dictionary<String, PPSheetMetalTechnology>();
        private readonly Dictionary<String, List<Action<PPData>>> databaseValueChangeList = new Dictionary<String, List<Action<PPData>>>();
        private readonly Dictionary<String, List<Func<String, Boolean>>> databaseEventList = new Dictionary<String, List<Func<String, Boolean>>>();
        private readonly Dictionary<String, List<Func<String, Boolean>>> eventBeforeExecuteList = new Dictionary<String, List<Func<String, Boolean>>>();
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
            foreach (PPDatabaseRecord inRecord in records)
            {
                if (inRecord.Name == "TECHNOLOGY")
                {
                    this.ReadTechnology(inRecord);
                }
                else if (inRecord.Name == "OPERATION")
                {
                    this.ReadOperation(inRecord);
                }
            }

            this.InitializeGenerate();

            foreach (PPDatabaseRecord inRecord in records.Where(inRecord => inRecord.Name != "TECHNOLOGY" && inRecord.Name != "OPERATION"))
            {
                this.ReplayRecord(inRecord);
            }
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
            AddToList(this.databaseValueChangeList, inDataName, inDelegate);
        }

        public void AddDelegateDatabaseEvent(String inEventName, Func<String, Boolean> inDelegate)
        {
            AddToList(this.databaseEventList, inEventName, inDelegate);
        }

        public void AddDelegateEventBeforeExecute(String inEventName, Func<String, Boolean> inDelegate)
        {
            AddToList(this.eventBeforeExecuteList, inEventName, inDelegate);
        }

        // Writes the event's definition lines, unless a delegate run before it returns false.
        public void ExecuteEvent(String inEventName)
        {
            if (!RunDelegates(this.eventBeforeExecuteList, inEventName) || !this.eventLineList.TryGetValue(inEventName, out List<String> lines))
            {
                return;
            }

            foreach (String inLine in lines)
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

        private static void AddToList<T>(Dictionary<String, List<T>> inListByName, String inName, T inItem)
        {
            if (!inListByName.TryGetValue(inName, out List<T> items))
            {
                inListByName[inName] = items = new List<T>();
            }

            items.Add(inItem);
        }

        // True when no delegate added for the name returns false; every one of them runs.
        private static Boolean RunDelegates(Dictionary<String, List<Func<String, Boolean>>> inListByName, String inEventName)
        {
            Boolean isExecuted = true;
            foreach (Func<String, Boolean> inDelegate in inListByName.GetValueOrDefault(inEventName, new List<Func<String, Boolean>>()))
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
                else if (!line.StartsWith(';') && equal > 0 && section == "EVENTS")
                {
                    AddToList(this.eventLineList, line.Substring(0, equal), line.Substring(equal + 1));
                }
                else if (!line.StartsWith(';') && equal > 0)
                {
                    this.parameterList[(section, line.Substring(0, equal))] = line.Substring(equal + 1);
                }
            }
        }

        // TECHNOLOGY id NAME=number ...
        private void ReadTechnology(PPDatabaseRecord inRecord)
        {
            PPSheetMetalTechnology technology = new PPSheetMetalTechnology();
            foreach (KeyValuePair<String, String> inField in inRecord.Fields.Skip(1))
            {
                technology.SetData(inField.Key, ParseValue(inField.Value));
            }

            this.technologyList[inRecord.Fields[0].Key] = technology;
        }

        // OPERATION NAME=id ..., where a list takes ids separated by commas.
        private void ReadOperation(PPDatabaseRecord inRecord)
        {
            PPSheetMetalOperation operation = new PPSheetMetalOperation();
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

            this.SheetMetalOperationList.Add(operation);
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

                    foreach (Action<PPData> inDelegate in this.databaseValueChangeList.GetValueOrDefault(inField.Key, new List<Action<PPData>>()))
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
