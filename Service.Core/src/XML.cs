using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Service.Core
{
    /// <summary>
    /// Reads the settings file (a Settings element and a Jobs element of Job elements) and writes
    /// the status file.
    /// </summary>
    public class XML
    {
        public Dictionary<string, string> Settings { get; private set; }
        public List<XmlJob> Jobs { get; private set; }

        /// <summary>
        /// Returns false when the file can't be read or is not XML.
        /// </summary>
        public bool ReadXml(string path)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;

                Settings = new Dictionary<string, string>();
                foreach (XElement setting in root.Elements("Settings").Elements())
                {
                    Settings[setting.Name.LocalName] = setting.Value;
                }

                Jobs = root.Elements("Jobs").Elements("Job").Select(ReadJob).ToList();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each child element sets the property of its name. Text that doesn't parse keeps the
        /// default, as TypeConverter does.
        /// </summary>
        private static XmlJob ReadJob(XElement element)
        {
            XmlJob job = new XmlJob();

            foreach (PropertyInfo property in typeof(XmlJob).GetProperties())
            {
                string value = (string)element.Element(property.Name);
                if (value == null)
                {
                    continue;
                }

                object current = property.GetValue(job);
                if (property.PropertyType == typeof(int))
                {
                    property.SetValue(job, TypeConverter.ToInt(value, (int)current));
                }
                else if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(job, TypeConverter.ToBool(value, (bool)current));
                }
                else if (property.PropertyType == typeof(DateTime))
                {
                    property.SetValue(job, TypeConverter.ToDateTime(value, (DateTime)current));
                }
                else
                {
                    property.SetValue(job, value);
                }
            }

            return job;
        }

        /// <summary>
        /// Writes Main.XmlInfo: per job what the service updates while it runs. A failure is
        /// ignored; the next call writes it again.
        /// </summary>
        public void WriteInfo()
        {
            try
            {
                XElement info = new XElement("Info", Main.ListJobs.Select(job => new XElement("Job",
                    new XElement("Id", job.Id),
                    new XElement("Name", job.Name),
                    new XElement("Checked", job.Checked),
                    new XElement("Counter", job.Counter),
                    new XElement("PreviousScan", job.PreviousScan.ToString(CultureInfo.InvariantCulture)),
                    new XElement("NextScan", job.NextScan))));

                lock (this)
                {
                    info.Save(Main.XmlInfo);
                }
            }
            catch { }
        }
    }
}
