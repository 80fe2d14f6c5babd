// Plain stand-in for the CAM system's post-processor kernel: the sheet-metal technologies and operations of a toolpath.
namespace ZalsaNia.Cam.NC.PostProcessors.BaseSheetMetal.Items
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public class PPSheetMetalTechnology
    {
        private readonly Dictionary<String, Object> dataList = new Dictionary<String, Object>();

        public void SetData(String inName, Object inValue)
        {
            this.dataList[inName] = inValue;
        }

        public Object GetData(String inName)
        {
            return this.dataList.GetValueOrDefault(inName);
        }

        public Double GetDataValue(String inName)
        {
            Object value = this.GetData(inName);
            return (value == null) ? Double.NaN : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }

    public class PPSheetMetalOperation
    {
        public PPSheetMetalTechnology MainTechnology { get; set; }

        public PPSheetMetalTechnology LeadInTechnology { get; set; }

        public PPSheetMetalTechnology LeadOutTechnology { get; set; }

        // The drilling technology.
        public PPSheetMetalTechnology Technology { get; set; }

        public List<PPSheetMetalTechnology> ProfileLeadInTechnologiesList { get; } = new List<PPSheetMetalTechnology>();

        public List<PPSheetMetalTechnology> ProfileMainTechnologiesList { get; } = new List<PPSheetMetalTechnology>();

        public List<PPSheetMetalTechnology> ProfileLeadOutTechnologiesList { get; } = new List<PPSheetMetalTechnology>();
    }
}
