using System;
using System.IO;
using System.Xml.Serialization;

namespace Shared
{
    /// <summary>
    /// File and XML helpers. The XML readers and writers log failures and return null (or an
    /// empty string) instead of throwing.
    /// </summary>
    public static class XFile
    {
        /// <summary>
        /// Deserializes an object from XML text; empty or invalid text gives null.
        /// </summary>
        public static T ReadFromXmlString<T>(string xml) where T : class
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringReader reader = new StringReader(xml))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to read {0} from XML: {1}", typeof(T).Name, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deserializes an object from an XML file; a missing or invalid file gives null.
        /// </summary>
        public static T ReadFromXmlFile<T>(string fileName) where T : class
        {
            try
            {
                return ReadFromXmlString<T>(File.ReadAllText(fileName));
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to read {0}: {1}", fileName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Serializes an object to XML text; a failure gives an empty string.
        /// </summary>
        public static string SaveToXmlString<T>(T obj)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, obj);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to write {0} to XML: {1}", typeof(T).Name, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the rest of the source stream into the target stream.
        /// </summary>
        public static void CopyStream(Stream source, Stream target)
        {
            source.CopyTo(target);
        }

        /// <summary>
        /// Date and time as a file name part, in the form used for recordings, for example
        /// "03-25-2024-14-05-09".
        /// </summary>
        public static string GetFileNameFromTime(DateTime time)
        {
            return time.ToString("MM-dd-yyyy-HH-mm-ss");
        }

        /// <summary>
        /// Date as a file or folder name, for example "03-25-2024".
        /// </summary>
        public static string GetFileNameFromDate(DateTime time)
        {
            return time.ToString("MM-dd-yyyy");
        }

        /// <summary>
        /// Inserts the current date and time before the extension, so
        /// "C:\out\GeneratedConfigFile.h" becomes "C:\out\GeneratedConfigFile-03-25-2024-14-05-09.h".
        /// </summary>
        public static string GetDateTimeFile(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName) + "-" + GetFileNameFromTime(DateTime.Now) + Path.GetExtension(fileName);
            return Path.Combine(Path.GetDirectoryName(fileName) ?? string.Empty, name);
        }
    }
}
