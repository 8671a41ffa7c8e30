using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace NavPrmAnalyzerTrial
{
    /// <summary>
    /// Every test here can show a message box, so they all stay in one class and xunit runs them
    /// one after another. MONO_IOMAP=all turns the backslash in the log's path into a separator.
    /// </summary>
    public class AnalyzerTests : IDisposable
    {
        private string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs call, closing each message box it shows, and returns the boxes' texts ("" if none).
        /// The timer ticks inside the box's modal loop on this thread.
        /// </summary>
        private static string BoxesShown(Action call)
        {
            StringBuilder shown = new StringBuilder();
            Timer closer = new Timer();
            closer.Interval = 100;
            closer.Tick += delegate
            {
                foreach (Form box in new ArrayList(Application.OpenForms))
                {
                    // Mono's message box keeps its text in this private field.
                    shown.Append(box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            closer.Start();
            call();
            closer.Stop();
            return shown.ToString();
        }

        /// <summary>
        /// Creates the log "log" in dir as the host does, within the evaluation period.
        /// </summary>
        private iAnalyzer Start()
        {
            iAnalyzer analyzer = new Analyzer();
            Assert.Equal("", BoxesShown(() => analyzer.CreateXML(dir, "log")));
            return analyzer;
        }

        /// <summary>
        /// Each Rec as "ID Read Insert Modify Delete Execute Type".
        /// </summary>
        private static string[] Records(XmlNode logger)
        {
            return logger.ChildNodes.Cast<XmlNode>()
                .Select(rec => string.Join(" ", rec.ChildNodes.Cast<XmlNode>().Select(value => value.InnerText)))
                .ToArray();
        }

        [Fact]
        public void CreateXML_WritesAnEmptyLoggerInUtf16()
        {
            Start();

            string file = Path.Combine(dir, "log.XML");
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(file).Take(2));
            XmlDocument saved = new XmlDocument();
            saved.Load(file);
            Assert.Equal("UTF-16", ((XmlDeclaration)saved.FirstChild).Encoding);
            Assert.Equal("<Logger />", saved.DocumentElement.OuterXml);
        }

        [Fact]
        public void InitNodeAndAppendNode_LogEachObjectAndKeepEarlierRecords()
        {
            iAnalyzer analyzer = Start();
            analyzer.InitNode("18");
            analyzer.AppendNode("18", "INSERT", "");
            analyzer.InitNode("27");
            analyzer.AppendNode("27", "FIND/NEXT", "Form 21");

            Assert.Equal(new[] { "18 1 2 0 0 0 0", "27 1 0 0 0 0 0" }, Records(((Analyzer)analyzer).Logger));
        }

        [Fact]
        public void SaveXml_WritesTheLogBackToItsFile()
        {
            iAnalyzer analyzer = Start();
            analyzer.InitNode("18");
            analyzer.AppendNode("18", "DELETE", "");
            analyzer.SaveXml();

            XmlDocument saved = new XmlDocument();
            saved.Load(Path.Combine(dir, "log.XML"));
            Assert.Equal(new[] { "18 2 1 1 1 0 0" }, Records(saved.DocumentElement));
        }

        [Fact]
        public void CheckEvaluation_ShowsTheDaysLeft()
        {
            iAnalyzer analyzer = new Analyzer();
            // On a new machine the first check only creates the registry key.
            BoxesShown(analyzer.CheckEvaluation);

            Assert.Matches(@"^Evaluation periode will expire (today|in \d+ days?)\.$", BoxesShown(analyzer.CheckEvaluation));
        }

        [Fact]
        public void Evaluation_RefusesADateAfterThePeriod()
        {
            BoxesShown(new Analyzer().CheckEvaluation);
            Evaluation evaluation = new Evaluation(15);
            // The key holds a date no later than today, so the period ends before this date.
            evaluation.currDate = DateTime.Today.AddDays(16);

            Assert.Equal("Evaluation period expired.", BoxesShown(() => evaluation.validateStatus(false)));
            Assert.False(evaluation.Arranged);
        }

        [Theory]
        [InlineData("FIND/NEXT", "Form 21", "18 1 0 0 0 0 0")]
        [InlineData("FIND/NEXT", "Table 18", "18 2 0 0 0 0 0")]
        [InlineData("CALCSUMS", "Form 21", "18 1 0 0 0 0 0")]
        [InlineData("INSERT", "", "18 1 2 0 0 0 0")]
        [InlineData("MODIFY", "", "18 1 0 2 0 0 0")]
        [InlineData("MODIFY", "Form 21", "18 1 0 1 0 0 0")]
        [InlineData("MODIFYALL", "", "18 1 0 2 0 0 0")]
        [InlineData("MODIFYALL", "Form 21", "18 1 0 1 0 0 0")]
        [InlineData("DELETE", "", "18 2 1 1 1 0 0")]
        [InlineData("DELETEALL", "", "18 1 0 1 2 0 0")]
        [InlineData("LOCKTABLE", "Table 18", "18 1 1 1 0 0 0")]
        [InlineData("LOCKTABLE", "Table 5", "18 1 0 1 0 0 0")]
        public void AppendNode_TurnsEachFunctionIntoPermissionValues(string function, string data, string values)
        {
            iAnalyzer analyzer = Start();
            analyzer.InitNode("18");
            analyzer.AppendNode("18", function, data);

            Assert.Equal(new[] { values }, Records(((Analyzer)analyzer).Logger));
        }

        [Fact]
        public void AppendNode_InsertRaisesOnlyAnInsertStillAtZero()
        {
            iAnalyzer analyzer = Start();
            analyzer.InitNode("18");
            analyzer.AppendNode("18", "LOCKTABLE", "Table 18");
            analyzer.AppendNode("18", "INSERT", "");

            Assert.Equal(new[] { "18 1 1 1 0 0 0" }, Records(((Analyzer)analyzer).Logger));
        }

        [Fact]
        public void Members_ThrowWithoutALogOrARecord()
        {
            Assert.Throws<NullReferenceException>(() => new Analyzer().InitNode("18"));
            Assert.Throws<NullReferenceException>(() => Start().AppendNode("27", "INSERT", ""));
        }
    }
}
