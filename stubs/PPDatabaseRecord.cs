// Plain stand-in for the CAM system's post-processor kernel: reads the records of a toolpath file.
namespace ZalsaNia.Cam.NC.PostProcessors.Kernel.DB
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class PPDatabaseRecord
    {
        public String Name { get; private set; }

        // NAME=value fields in order; a word without '=' is a field with an empty value.
        public List<KeyValuePair<String, String>> Fields { get; } = new List<KeyValuePair<String, String>>();

        // One record a line, space-separated words, ';' starts a comment.
        public static IEnumerable<PPDatabaseRecord> Read(TextReader inReader)
        {
            for (String line = inReader.ReadLine(); line != null; line = inReader.ReadLine())
            {
                String[] words = line.Split(';')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                PPDatabaseRecord record = new PPDatabaseRecord { Name = words[0] };
                for (Int32 i = 1; i < words.Length; ++i)
                {
                    String[] pair = words[i].Split('=', 2);
                    record.Fields.Add(new KeyValuePair<String, String>(pair[0], (pair.Length > 1) ? pair[1] : String.Empty));
                }

                yield return record;
            }
        }
    }
}
