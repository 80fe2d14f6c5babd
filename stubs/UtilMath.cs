// Plain stand-in for the CAM system's post-processor kernel: its math helpers.
namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.SX
{
    using System;

    public static class UtilMath
    {
        public static Boolean IsEqual(Double inValueA, Double inValueB)
        {
            // False when either is NaN, since the difference is then NaN.
            return Math.Abs(inValueA - inValueB) < 1e-9;
        }
    }
}
