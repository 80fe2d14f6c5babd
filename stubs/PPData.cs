// Plain stand-in for the CAM system's post-processor kernel: a named NC data item.
namespace ZalsaNia.Cam.NC.PostProcessors.Base
{
    using System;
    using System.Globalization;
    using ZalsaNia.Cam.NC.PostProcessors.BasesSheetMetal.Fanuc;

    public class PPData
    {
        private readonly PostProcessorBaseSheetMetalFanuc postProcessor;
        private readonly String name;
        private Double value = Double.NaN;
        private String text;

        public PPData(PostProcessorBaseSheetMetalFanuc inPostProcessor, String inName)
        {
            this.postProcessor = inPostProcessor;
            this.name = inName;
        }

        // While true the data prints nothing.
        public Boolean IsEmptyInFormat { get; set; }

        public Double Value
        {
            get { return this.value; }
            set
            {
                // A new value is printed again, even by a modal data.
                if (!value.Equals(this.value))
                {
                    this.IsEmptyInFormat = false;
                }

                this.value = value;
                this.text = null;
            }
        }

        public String Text
        {
            get { return this.text ?? (Double.IsNaN(this.value) ? String.Empty : this.value.ToString("0.####", CultureInfo.InvariantCulture)); }
            set
            {
                this.text = value;
                this.value = Double.NaN;
            }
        }

        public void DataVoid()
        {
            this.value = Double.NaN;
            this.text = null;
        }

        public Boolean IsDataVoid()
        {
            return Double.IsNaN(this.value) && this.text == null;
        }

        public void ReloadEmpty()
        {
            this.IsEmptyInFormat = false;
        }

        // Writes now the definition's line named after the data.
        public void Generate()
        {
            this.postProcessor.ExecuteEvent(this.name);
        }
    }
}
