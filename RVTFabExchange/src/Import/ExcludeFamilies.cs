using System.IO;
using System.Xml.Serialization;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// The categories the family tree of the mapping dialog leaves out, read from
    /// ExcludeFamilies.xml in the add-in's folder. Without that file nothing is left out.
    /// </summary>
    public class ExcludeFamilies
    {
        public const string FileName = "ExcludeFamilies.xml";

        private string directory;

        [XmlArrayItem("Category")]
        public string[] Families { get; set; }

        public ExcludeFamilies()
        {
        }

        public ExcludeFamilies(string directory)
        {
            this.directory = directory;
        }

        /// <summary>
        /// Replaces the object with the one read from the file, if there is a file.
        /// </summary>
        public static void Deserialize(ref ExcludeFamilies excludeFamilies)
        {
            string fileName = Path.Combine(excludeFamilies.directory, FileName);
            if (!File.Exists(fileName))
            {
                return;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(ExcludeFamilies));
            using (StreamReader reader = new StreamReader(fileName))
            {
                ExcludeFamilies read = (ExcludeFamilies)serializer.Deserialize(reader);
                read.directory = excludeFamilies.directory;
                excludeFamilies = read;
            }
        }
    }
}
