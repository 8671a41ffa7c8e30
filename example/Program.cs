// This example stands in for the host client, which is not available here: it creates Analyzer
// and uses it only through iAnalyzer, as the host does through COM.
using System;
using System.Collections.Generic;

namespace NavPrmAnalyzerTrial
{
    class Program
    {
        /// <summary>
        /// "Example.exe PATH FILENAME" logs the calls read from standard input, one a line as
        /// ObjectID, Function and Data split by tabs. "Example.exe check" shows the days left.
        /// </summary>
        static void Main(string[] args)
        {
            iAnalyzer analyzer = new Analyzer();

            if (args[0] == "check")
            {
                analyzer.CheckEvaluation();
                return;
            }

            analyzer.CreateXML(args[0], args[1]);

            HashSet<string> started = new HashSet<string>();
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split('\t');

                // A record starts the first time its object is called.
                if (started.Add(fields[0])) {analyzer.InitNode(fields[0]);}

                analyzer.AppendNode(fields[0], fields[1], fields.Length > 2 ? fields[2] : "");
            }

            analyzer.SaveXml();
        }
    }
}
