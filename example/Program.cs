// Plays the CAM system's part: runs the post with its shipped definition on the toolpath file
// named by the argument, and prints the NC program.
namespace ZalsaNia.Cam.NC.PostProcessors.BasesSheetMetal.Fanuc.Mazak.Example
{
    using System;
    using System.IO;

    public static class Program
    {
        public static void Main(String[] inArgs)
        {
            using StreamReader definition = new StreamReader(Path.Combine(AppContext.BaseDirectory, "PostProcessorBaseSheetMetalFanucMazakSpaceGear.ini"));
            using StreamReader toolpath = new StreamReader(inArgs[0]);
            new PostProcessorBaseSheetMetalFanucMazakSpaceGear().Generate(definition, toolpath, Console.Out);
        }
    }
}
