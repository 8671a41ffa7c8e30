/*
 * Keeps an XML log of access flags for numbered objects and exposes it to COM clients through the
 * IDispatch interface iAnalyzer. The log is written only after a 15-day evaluation check, which is
 * based on a date stored in the registry. CreateXML runs that check and, if it passes, builds the
 * document with a Logger root and one reusable set of record elements. InitNode must then be
 * called for an ID before AppendNode updates that ID's flags, and SaveXml writes the result.
 * Evaluation computes the remaining days from an encoded install date that it reads or creates
 * under HKEY_CLASSES_ROOT.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Text;

namespace NavPrmAnalyzerTrial
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through the iAnalyzer
    /// members.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class Analyzer : iAnalyzer

    {
        /// <summary>
        /// These fields are public but set only by CreateXML, so they stay null if the evaluation
        /// check fails and any later call will then throw.
        /// </summary>
        public XmlDocument XmlDoc= null;
        public XmlNode Logger=null;
        /// <summary>
        /// Rec and the element fields below are single instances that are never recreated. Every
        /// InitNode call moves and refills these same nodes.
        /// </summary>
        public XmlNode Rec=null;

        public XmlElement ID=null;
        public XmlElement Read=null;
        public XmlElement Insert=null;
        public XmlElement Modify=null;
        public XmlElement Delete=null;
        public XmlElement Execute=null;
        public XmlElement Type=null;

        /// <summary>
        /// FileName and Filter are set by CreateXML, so SaveXml and AppendNode depend on it having
        /// run successfully.
        /// </summary>
        private string FileName;
        private string Filter;

        public  void CreateXML(string path, string filename)
        {
            // With show set to false, the only message this check can show here is the expired one
            // (or the first-run administrator prompt).
            Evaluation evalObj = new Evaluation(15);
            evalObj.validateStatus(false);

            // Arranged is true only if the registry key was found or created and the period has
            // not expired; otherwise nothing is built and all fields stay null.
            if(evalObj.Arranged)
            {   
              XmlDoc = new XmlDocument();

              XmlDeclaration xDec = XmlDoc.CreateXmlDeclaration("1.0", "UTF-16", "no");
              XmlDoc.AppendChild(xDec);
        
              Logger = XmlDoc.CreateElement("Logger");
              XmlDoc.AppendChild(Logger);
            
              // Rec is created but not attached here; the first InitNode call attaches it to
              // Logger.
              Rec = XmlDoc.CreateElement("Rec");
          
              ID = XmlDoc.CreateElement("ID");

              Read = XmlDoc.CreateElement("Read");
              Insert = XmlDoc.CreateElement("Insert");
              Modify = XmlDoc.CreateElement("Modify");
              Delete = XmlDoc.CreateElement("Delete");
              Execute= XmlDoc.CreateElement("Execute");
              Type = XmlDoc.CreateElement("Type");

              FileName = path + "\\" + filename + ".XML";
              // The ID is later put verbatim between the single quotes of this XPath filter.
              Filter = "//Logger/Rec[ID = '%1']";

              XmlDoc.Save(FileName);
            }
        }

        /// <summary>
        /// Before the shared Rec is reused, a deep clone of the last record is appended, so the
        /// previous values remain as a separate copy. AppendChild then moves Rec, which is already
        /// a child, to the end. The first call finds no children, so nothing is cloned. The child
        /// order ID, Read, Insert, Modify, Delete, Execute, Type is what AppendNode's sibling steps
        /// rely on.
        /// </summary>
        public void InitNode(string ObjectID)
        {
            if (Logger.ChildNodes.Count != 0)
            {
                XmlNode newSibling = Logger.LastChild.Clone();
                Logger.AppendChild(newSibling);
            }

            Logger.AppendChild(Rec);

            Rec.AppendChild(ID);
            ID.InnerText = ObjectID;

            Rec.AppendChild(Read);
            // Read starts at "2" and every other flag starts at "0". AppendNode changes them to
            // "1" or "2".
            Read.InnerText = "2";

            Rec.AppendChild(Insert);
            Insert.InnerText = "0";

            Rec.AppendChild(Modify);
            Modify.InnerText = "0";

            Rec.AppendChild(Delete);
            Delete.InnerText = "0";

            Rec.AppendChild(Execute);
            Execute.InnerText = "0";

            Rec.AppendChild(Type);
            Type.InnerText = "0";
        }

        /// <summary>
        /// Looks up the record for ObjectID and changes its flags according to Function and the
        /// prefix of Data. If InitNode was never called for this ID, SelectSingleNode returns null
        /// and the loop throws. If an ID was initialised twice, the cloned copy comes first in
        /// document order and is the one updated.
        /// </summary>
        public void AppendNode(string ObjectID, string Function, string Data)
        {
            string FindString = Filter.Replace("%1", ObjectID);
            // For ObjectID "18" this becomes "Table 18", which LOCKTABLE matches as a prefix of
            // Data; "Table 180..." would match as well.
            string DataString = "Table %1";
            DataString = DataString.Replace("%1", ObjectID);

            XmlNode recNode = Logger.SelectSingleNode(FindString);

            // The flag turns on at Read and off after Execute, so ID and Type are never changed by
            // the switch.
            bool read = false;

            foreach (XmlNode childNode in recNode.ChildNodes)
            {	
                if (childNode.Name == "Read"){read = true;}

                if (read == true)
                {
                    switch (Function)
                    {
                        case "FIND/NEXT":
                            // IndexOf(...) == 0 tests that Data begins with "Form".
                            if (childNode.Name == "Read" && Data.IndexOf("Form") == 0) {childNode.InnerText = "1";}
                            break;

                        case "CALCSUMS":
                            if (childNode.Name == "Read" && Data.IndexOf("Form") == 0) {childNode.InnerText = "1";}
                            break;

                        case "INSERT":
                            // This fires only while Insert is still "0", so only the first INSERT
                            // changes it. Read, the previous sibling, is set to "1" even if it
                            // held "2".
                            if (childNode.Name == "Insert" & childNode.InnerText == "0")
                            {
                                childNode.InnerText = "2"; 
                                XmlNode InsReadSibling = childNode.PreviousSibling;
                                InsReadSibling.InnerText = "1";
                            }
                            break;

                        case "MODIFY":
                            // Modify's second previous sibling is Read, skipping Insert.
                            if (childNode.Name == "Modify" & childNode.InnerText == "0")
                            {
                                childNode.InnerText = "2";
                                XmlNode ModReadSibling = childNode.PreviousSibling.PreviousSibling;
                                ModReadSibling.InnerText = "1";
                            }

                            // When Data begins with "Form", Modify ends as "1" even if the branch
                            // above just set it to "2". For example, a first MODIFY with Data
                            // "Form 21" leaves Modify "1" and Read "1".
                            if (Data.IndexOf("Form") == 0 & childNode.Name == "Modify") {childNode.InnerText = "1";}
                            break;

                        case "MODIFYALL":
                            if (childNode.Name == "Modify" & childNode.InnerText == "0")
                            {
                                childNode.InnerText = "2";
                                XmlNode ModReadSibling = childNode.PreviousSibling.PreviousSibling;
                                ModReadSibling.InnerText = "1";
                            }

                            if (Data.IndexOf("Form") == 0 & childNode.Name == "Modify") {childNode.InnerText = "1";}
                            break;

                        case "DELETEALL":
                            // Going back from Delete, the siblings are Modify, then two steps
                            // further back, Read. All three flags change only the first time,
                            // while Delete is "0".
                            if (childNode.Name == "Delete" & childNode.InnerText == "0")
                            {
                                childNode.InnerText = "2";
                                XmlNode delModifySibling = childNode.PreviousSibling;
                                XmlNode delReadSibling = delModifySibling.PreviousSibling.PreviousSibling;
                                delModifySibling.InnerText = "1";
                                delReadSibling.InnerText = "1";
                            }
                            break;

                        case "DELETE":
                            // Unlike DELETEALL, this runs on every call and sets Delete, Modify
                            // and Insert to "1", leaving Read alone.
                            if (childNode.Name == "Delete") 
                            {
                                childNode.InnerText = "1";
                                XmlNode delModifySibling = childNode.PreviousSibling;
                                XmlNode delInsertSibling = delModifySibling.PreviousSibling;
                                delModifySibling.InnerText = "1";
                                delInsertSibling.InnerText = "1";
                            }
                            break;

                        case "LOCKTABLE":
                            // The Insert and Read flags need the exact "Table <ID>" prefix. The
                            // Modify branch below accepts any Data starting with "Table".
                            if (Data.IndexOf(DataString) == 0 & childNode.Name == "Insert") 
                            {
                                childNode.InnerText = "1";
                                XmlNode lockReadSibling = childNode.PreviousSibling;
                                lockReadSibling.InnerText = "1";
                            }

                            if (Data.IndexOf("Table") == 0 & childNode.Name == "Modify")
                            {
                                childNode.InnerText = "1";
                                XmlNode lockReadSibling = childNode.PreviousSibling.PreviousSibling;
                                lockReadSibling.InnerText = "1";
                            }
                            break;
                    }

                    if (childNode.Name == "Execute") { read = false; }
                }

            }



        }

        /// <summary>
        /// Writes to the path built by CreateXML and throws if that method did not get past the
        /// evaluation check.
        /// </summary>
        public void SaveXml()
        {
            XmlDoc.Save(FileName);
        }

        /// <summary>
        /// Shows the number of remaining days, or the expiry message; the result is not returned.
        /// </summary>
        public void CheckEvaluation()
        {
            Evaluation evalObj = new Evaluation(15);
            evalObj.validateStatus(true);
        }

    }


    /// <summary>
    /// Determines whether the evaluation period is still running. The result is held in Arranged
    /// for CreateXML to read.
    /// </summary>
    class Evaluation
    {

        private bool arranged;
        public bool Arranged
        {
            get { return arranged; }
            set { arranged = value; }
        }

        /// <summary>
        /// daysRemaining holds the length of the period, added to the install date; it is not a
        /// countdown.
        /// </summary>
        int daysRemaining;
        DateTime instDate;
        public DateTime currDate = DateTime.Today;
        DateTime endDate;

        Random x = new Random();
        Random y = new Random();

        public Evaluation(int daysToSet)
        {
            daysRemaining = daysToSet;
        }

        /// <summary>
        /// If the key is missing, it is created with today's encoded date and the method returns
        /// false, so on the first run validateStatus skips the date check while Arranged is true.
        /// If creation throws, Arranged stays false. If the key exists, its value goes into
        /// keyValue and the method returns true.
        /// </summary>
        private bool CheckCreateKey(ref string keyValue)
        {
            string regLocation = @"{61498DFF-8CC8-43D7-8A2B-BA96FAFAFAB8}";
            char[] charsToTrim = { '{', '}' };
            bool found = false;

            regLocation = regLocation.Trim(charsToTrim);

            RegistryKey rootLocation = Registry.ClassesRoot;
            RegistryKey subKey = rootLocation.OpenSubKey(regLocation, false);
            DateTime instDate = DateTime.Today;

            if (subKey == null)
            {
                try
                {
                    RegistryKey createKey;

                    createKey = rootLocation.OpenSubKey(regLocation, true);
                    createKey = rootLocation.CreateSubKey(regLocation);

                    createKey.SetValue("Default", EncodeDate(instDate));
                    createKey.Close();
                    arranged = true;
                }
                catch
                {
                    MessageBox.Show("The first time you need to run Navision as administrator.");
                }
            }
            else
            {
                keyValue = subKey.GetValue("Default").ToString();
                found = true;
                arranged = true;
                subKey.Close();
            }
            rootLocation.Close();
            return found;
        }

        /// <summary>
        /// Builds a 36-character string with dashes at 8, 13, 18 and 23. The hex month is placed at
        /// 12, the first three hex year digits at 17, 22 and 27, and the hex day at 3 and 7; every
        /// other position is random. For day 26 ("1A") the string gets '1' at 3 and 'A' at 7. Month
        /// 12 gives 'C' at 12.
        /// </summary>
        private string EncodeDate(DateTime dateToEncode)
        {
            string encodedTime = "{";
            string encodedDay, encodedMonth, encodedYear;
            StringBuilder fillupTemplate = new StringBuilder(String.Empty);

            int day = dateToEncode.Day;
            int month = dateToEncode.Month;
            int year = dateToEncode.Year;

            encodedDay = String.Format("{0:X}", day);
            encodedMonth = String.Format("{0:X}", month);
            encodedYear = String.Format("{0:X}", year);

            for (int i = 0; i < 36; i++)
                fillupTemplate.Append("*");

            fillupTemplate.Replace('*', '-', 8, 1);
            fillupTemplate.Replace('*', '-', 13, 1);
            fillupTemplate.Replace('*', '-', 18, 1);
            fillupTemplate.Replace('*', '-', 23, 1);

            fillupTemplate.Replace('*', encodedMonth[0], 12, 1);

            fillupTemplate.Replace('*', encodedYear[0], 17, 1);
            fillupTemplate.Replace('*', encodedYear[1], 22, 1);
            fillupTemplate.Replace('*', encodedYear[2], 27, 1);

            // Days below 16 have a single hex digit, so '0' fills position 3 and DecodeDate reads
            // that '0' as the marker for a one-digit day.
            if (day < 16)
            {
                //before for char , gave error for adding leading zero
                fillupTemplate.Replace('*', '0', 3, 1);
                fillupTemplate.Replace('*', encodedDay[0], 7, 1);

            }
            else
            {
                fillupTemplate.Replace('*', encodedDay[0], 3, 1);
                fillupTemplate.Replace('*', encodedDay[1], 7, 1);
            }

            // Only the positions still holding '*' are filled, so the fixed date digits are kept.
            for (int i = 0; i < 36; i++)
            {
                if (fillupTemplate.ToString()[i] == '*')
                {
                    fillupTemplate.Replace('*', GetRandomValue(), i, 1);
                }
            }

            encodedTime = "{" + fillupTemplate.ToString() + "}";
            return encodedTime;
        }

        /// <summary>
        /// Next(52) returns 0 to 51, so a letter comes back about half the time. Otherwise Next(9)
        /// picks a digit from 0 to 8.
        /// </summary>
        private char GetRandomValue()
        {
            int randomIndex;
            string charsA = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string charsB = "0123456789";

            randomIndex = x.Next(52);
            if (randomIndex < 26) { return charsA[randomIndex]; }

            randomIndex = y.Next(9);
            return charsB[randomIndex];
        }

        /// <summary>
        /// Reverses EncodeDate by reading the same positions as base-16 digits, so the two layouts
        /// must change together. For example, '1' at 3 and 'A' at 7 give day 26. A value with
        /// non-hex characters at these positions makes Convert throw.
        /// </summary>
        private void DecodeDate(string keyValue, out DateTime instDate)
        {
            char[] charsToTrim = { '{', '}' };
            int day, month, year;

            keyValue = keyValue.Trim(charsToTrim);

            if (keyValue[3] == '0')
            {
                day = Convert.ToInt32(keyValue[7].ToString(), 16);
            }
            else
            {
                day = Convert.ToInt32(keyValue[3].ToString() + keyValue[7].ToString(), 16);
            }
            month = Convert.ToInt32(keyValue[12].ToString(), 16);
            year = Convert.ToInt32(keyValue[17].ToString() + keyValue[22].ToString() + keyValue[27].ToString(), 16);

            instDate = new DateTime(year, month, day);
        }

        public void validateStatus(bool show)
        {
            string encodedValue = "";

            if (CheckCreateKey(ref encodedValue))
            {
                DecodeDate(encodedValue, out instDate);

                // With 15 days, the end date is install day plus 15. On that day temp is 0 and the
                // "today" message appears, and from the next day on the period counts as expired.
                endDate = instDate.AddDays(daysRemaining);


                if (currDate > endDate)	
                {
                    MessageBox.Show("Evaluation period expired.");
                    Arranged = false;
                }
                else 
                 {
                     int temp = (endDate - currDate).Days;

                         if (show == true)
                         {
                             switch (temp)
                             {
                                 case 0 :
                                     MessageBox.Show("Evaluation periode will expire today.");
                                     break;

                                 case 1 :
                                     MessageBox.Show("Evaluation periode will expire in " + temp + " day.");
                                     break;

                                 default:
                                     MessageBox.Show("Evaluation periode will expire in " + temp + " days.");
                                     break;
                             }         
                         }

                 }

            }
        }
    }

    /// <summary>
    /// As IDispatch, the interface is called by name at runtime. Only CreateXML has a fixed
    /// dispatch ID; the others get default IDs.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface iAnalyzer
    {
        [DispId(2)]
        void CreateXML(string path, string filename);
        void InitNode(string ObjectID);
        void AppendNode(string ObjectID, string Function, string Data);
        void SaveXml();
        void CheckEvaluation();
    }

}
