/*
 * Records the outcome of one update run: its time, the product version and the files that failed
 * to copy. SaveRecord appends it as a Record element to an XML file. Each save loads the existing
 * file, or starts a document with a Root element, adds one Record and rewrites the whole file, so
 * entries accumulate across runs. Record.Save and SaveRecord both catch and log exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace TelroLin.UpdateRecord
{
    public class FileRecord
    {
        public string name { get; set; }

        public DateTime time { get; set; }

        public string msg { get; set; }
    }

    public class Record
    {
        public DateTime update_time { get; set; }

        public string version { get; set; }

        public List<FileRecord> failed { get; set; }

        public List<FileRecord> repaired { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can Add without null checks.
        /// </summary>
        public Record()
        {
            failed = new List<FileRecord>();
            repaired = new List<FileRecord>();
        }

        public void Save()
        {
            try
            {
                UpdateRecordHandler.SaveRecord(this);
            }
            catch (Exception ex)
            {
                ErrorLog.AddErrorLog(ex, "Record.Save Error:");
            }
        }
    }

    public class UpdateRecordHandler
    {
        /// <summary>
        /// The path is fixed when the type is initialised. LR_Data itself is created by
        /// ErrorLog.AddLog, which Main calls before any save.
        /// </summary>
        static string fileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\LR_Data\updaterecord.cfg";

        public static  void SaveRecord(Record record)
        {
            try
            {
                XDocument xd = null;
                if (File.Exists(fileName))
                {
                    // A malformed existing file makes Load throw. The exception is logged, and
                    // nothing is written.
                    xd = XDocument.Load(fileName);
                }
                else
                {
                    xd = new XDocument();
                    xd.Add(new XElement("Root"));
                }

                // 写数据
                // 添加Record节点
                XElement xe1 = new XElement("Record");
                // Times are written in one fixed 24-hour pattern with seconds.
                xe1.SetAttributeValue("update_time", record.update_time.ToString("yyyy-MM-dd HH:mm:ss"));
                // A null version leaves the attribute out, because SetAttributeValue with null
                // adds nothing.
                xe1.SetAttributeValue("version", record.version);

                // 添加Failed节点
                XElement failed = new XElement("Failed");
                // The Failed element is added even when the list is empty, so it appears as an
                // empty element.
                xe1.Add(failed);
                foreach (var f in record.failed)
                {
                    XElement xnew = new XElement("File");
                    // 添加File的属性
                    xnew.SetAttributeValue("name", f.name);
                    xnew.SetAttributeValue("time", f.time.ToString("yyyy-MM-dd HH:mm:ss"));
                    xnew.SetAttributeValue("msg", f.msg);
                    // 添加File节点
                    failed.Add(xnew);
                } 
          
                // 添加Records节点
                xd.Root.Add(xe1);

                // 保存到文件
                xd.Save(fileName);

            }
            catch (Exception ex)
            {
                ErrorLog.AddErrorLog(ex, "UpdateRecordHandler SaveRecord Error:");
            }
        }
    }
}
